/*
 * Checks how LaunchOptions.Parse reads command-line arguments and how Resolve turns them into one
 * game preset. Provider names on the command line differ from the enum: "Kestrel" parses to
 * ProviderId.Tig3r, and "djules" is refused. Resolve finds a preset by name, executable path or Id
 * and returns a copy carrying the requested provider, leaving state unchanged.
 */
using Mirinor.OpenXR;
using Xunit;

namespace Mirinor.Tests;

public class LaunchOptionsTests
{
    /// <summary>
    /// Each row gives the expected message first, then the arguments; for example "--game" directly
    /// followed by "--provider" counts as a missing value.
    /// </summary>
    [Theory]
    [InlineData("Duplicate option: --tray", "--minimized", "--tray")]
    [InlineData("Unknown option: --fast", "--fast")]
    [InlineData("Provider must be off, harbor, marlow, vectorxr or kestrel.", "--game", "x", "--provider", "djules")]
    [InlineData("--result requires an absolute .json output path.", "--apply-default", "--result", "out.json")]
    [InlineData("--result requires an apply command.", "--tray", "--result", "/tmp/out.json")]
    [InlineData("Use --apply-default OR --game with --provider.", "--apply-default", "--game", "x", "--provider", "off")]
    [InlineData("--game and --provider must be supplied together.", "--game", "x")]
    [InlineData("Missing value for --game", "--game", "--provider", "off")]
    public void ParseRefusesBadArguments(string message, params string[] args) =>
        Assert.Equal(message, Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(args)).Message);

    [Fact]
    public void ParseReadsAnApplyCommand()
    {
        var options = LaunchOptions.Parse(["--game", "Sim", "--provider", "Kestrel", "--start-minimized", "--result", "/tmp/r.json"]);
        // The provider name is matched regardless of case, and giving a game with a provider makes
        // ApplyOnce true.
        Assert.Equal(new LaunchOptions(false, "Sim", ProviderId.Tig3r, true, "/tmp/r.json"), options);
        Assert.True(options.ApplyOnce);
    }

    [Fact]
    public void ResolveFindsOnePresetAndLeavesStateAlone()
    {
        var sim = new GamePreset { Name = "Sim", Executable = "/games/sim.exe", Provider = ProviderId.Djules };
        var other = new GamePreset { Name = "Other", Executable = "/games/other.exe" };
        var state = new AppState { Games = [sim, other], Startup = new() { GameId = other.Id, Provider = ProviderId.Elliott } };

        // The name "sim" matches "Sim" regardless of case; the result carries Off while sim itself
        // keeps Djules, so Resolve works on a copy.
        var byName = LaunchOptions.Parse(["--game", "sim", "--provider", "off"]).Resolve(state);
        Assert.Equal((sim.Id, ProviderId.Off, ProviderId.Djules), (byName.Id, byName.Provider, sim.Provider));
        // --apply-default takes the game and provider from Startup.
        Assert.Equal(ProviderId.Elliott, LaunchOptions.Parse(["--apply-default"]).Resolve(state).Provider);
        Assert.Equal(sim.Id, LaunchOptions.Parse(["--game", "/games/sim.exe", "--provider", "off"]).Resolve(state).Id);

        // A second preset named "Sim" makes the name ambiguous, while a path or Id still resolves.
        state.Games.Add(new GamePreset { Name = "Sim", Executable = "/games/sim2.exe" });
        Assert.Equal("Game name is ambiguous. Use its executable path or preset ID.",
            Assert.Throws<InvalidOperationException>(() => LaunchOptions.Parse(["--game", "Sim", "--provider", "off"]).Resolve(state)).Message);
        Assert.Equal("The startup game preset was not found.",
            Assert.Throws<InvalidOperationException>(() => LaunchOptions.Parse(["--game", "None", "--provider", "off"]).Resolve(state)).Message);
        state.Startup = new() { GameId = null };
        Assert.Equal("Choose a default game and provider in Startup settings first.",
            Assert.Throws<InvalidOperationException>(() => LaunchOptions.Parse(["--apply-default"]).Resolve(state)).Message);
        // The undefined provider value 42 is refused as invalid data, not as a missing preset.
        state.Startup = new() { GameId = other.Id, Provider = (ProviderId)42 };
        Assert.Throws<InvalidDataException>(() => LaunchOptions.Parse(["--apply-default"]).Resolve(state));
    }
}
