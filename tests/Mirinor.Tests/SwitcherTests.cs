/*
 * Runs Program.ApplyCommand with injected apply and show-error delegates and checks the JSON
 * result file it writes, then checks the one-line settings summaries NotesForm builds for each
 * provider. The second ApplyCommand call reuses the same state and result path, so its result
 * replaces the first one.
 */
using System.Text.Json.Nodes;
using Mirinor.OpenXR;
using Mirinor.Switcher;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

public class SwitcherTests
{
    [Fact]
    public void ApplyCommandWritesItsResultAndRecordsAFailureBeforeShowingIt()
    {
        var storage = new Storage(Folder());
        var game = new GamePreset { Name = "Sim", Executable = "/games/sim.exe", Versions = { [ProviderId.Djules] = "0.2.14.3" } };
        var state = new AppState { Games = [game, new GamePreset { Name = "Other" }] };
        string result = Path.Combine(storage.Root, "result.json");
        var options = LaunchOptions.Parse(["--game", "Sim", "--provider", "harbor", "--result", result]);

        // The show delegate throws, so any attempt to display an error after a success would fail
        // the test; exit code 0 is expected.
        Assert.Equal(0, Program.ApplyCommand(storage, state, options, preset => Task.CompletedTask, _ => throw new InvalidOperationException("no window on success")));
        var success = JsonNode.Parse(File.ReadAllText(result))!;
        // The result reports provider Djules and the version that game.Versions holds for that
        // provider.
        Assert.Equal((true, 0, "Ready for next launch", "Djules", "0.2.14.3"), (success["success"]!.GetValue<bool>(), success["exitCode"]!.GetValue<int>(),
            success["message"]!.GetValue<string>(), success["provider"]!.GetValue<string>(), success["version"]!.GetValue<string>()));

        JsonNode? recorded = null;
        // The apply delegate throws, and the show delegate reads the result file at the moment it
        // is called, which proves the failure was recorded before the message was shown.
        int code = Program.ApplyCommand(storage, state, options, _ => throw new IOException("OFXR did not start."), shown =>
        {
            recorded = JsonNode.Parse(File.ReadAllText(result));
            Assert.Equal("OFXR did not start.", shown);
        });
        Assert.Equal(1, code);
        Assert.Equal((false, 1), (recorded!["success"]!.GetValue<bool>(), recorded["exitCode"]!.GetValue<int>()));
        // Even after the failed apply, the game stays selected and its provider is set to Djules.
        Assert.Equal((game.Id, ProviderId.Djules), (state.SelectedGameId, game.Provider));
    }

    [Fact]
    public void NoteSummariesShowEachProvidersOwnSettings()
    {
        var djules = EngineSettings.Defaults(ProviderId.Djules) with { Hybrid = true, OverlayLatency = false };
        // Parts are joined with " • "; Djules lists the most fields, and each other provider shows
        // only its own shorter set.
        Assert.Equal("FidelityFX optical flow • 2x • overlay on • flow 50% • prefer FPS on • reduced VRAM on • Hybrid on • depth search off • upper_right / big • latency off • multiplier on • Hybrid status on",
            NotesForm.SettingsSummary(ProviderId.Djules, djules));
        Assert.Equal("DLSS + FidelityFX • auto • overlay on • flow 75% • prefer FPS on • reduced VRAM off",
            NotesForm.SettingsSummary(ProviderId.Elliott, new EngineSettings { Method = "hybrid", Multiplier = "auto", FlowResolution = 75, LowerVram = false }));
        Assert.Equal("Interpolate • dynamic • balanced • overlay on", NotesForm.SettingsSummary(ProviderId.VectorXR, EngineSettings.Defaults(ProviderId.VectorXR)));
        Assert.Equal("NVIDIA optical flow • 2x • medium • overlay off", NotesForm.SettingsSummary(ProviderId.Off, new EngineSettings { Overlay = false }));
    }
}
