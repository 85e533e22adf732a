/*
 * Checks the patchers that turn EngineSettings and GamePreset choices into each provider's
 * configuration, plus several game-preset helpers. OfxrConfiguration and Tig3rConfiguration edit
 * INI text in place, keeping unknown keys and other sections, with CRLF line endings.
 * VectorConfiguration edits a JSON document so that only the game's own profile is active. The
 * remaining tests cover per-route memory for Tig3r, the applied-setup comparison, game labels and
 * preferred paths.
 */
using System.Text.Json.Nodes;
using Mirinor.OpenXR;
using Xunit;

namespace Mirinor.Tests;

public class ConfigurationTests
{
    [Fact]
    public void OfxrPatchWritesTheForkKeysAndKeepsOtherLines()
    {
        var elliott = new EngineSettings { Method = "hybrid", Multiplier = "auto", Overlay = false };
        // The input has a comment line, a [tray] section with an unknown key custom, and an
        // [other] section; custom and [other] must survive unchanged.
        string text = OfxrConfiguration.Patch("; user\r\n[tray]\r\nbackend=x\r\ncustom=1\r\n[other]\r\nkeep=1\r\n", ProviderId.Elliott, elliott);
        Assert.Contains("custom=1\r\n", text);
        Assert.Contains("[other]\r\nkeep=1\r\n", text);
        // Splitting on "[other]" keeps the text before that section, so each written key must land
        // there and not be appended after [other].
        foreach (var line in new[] { "backend=nvidia", "dlss_hybrid=1", "motion_vectors=dlss", "frames_auto=1", "deep_pipeline=1", "overlay_position=off" })
            Assert.Contains(line + "\r\n", text.Split(["[other]"], StringSplitOptions.None)[0]);

        var fourX = new EngineSettings { Method = "fidelityfx", Multiplier = "4x", Hybrid = true, FlowResolution = 25 };
        // A 4x multiplier for Djules is refused without a release; with one whose DjulesFourX and
        // DjulesHybrid are set, the same settings give frame_multiplier=4, hybrid=1, and
        // nvidia_input_scale=25 from FlowResolution.
        Assert.Equal("4X requires djules OFXR 0.2.14.3 or a later reviewed version.",
            Assert.Throws<InvalidDataException>(() => OfxrConfiguration.Patch("", ProviderId.Djules, fourX)).Message);
        var release = new CatalogRelease { Provider = ProviderId.Djules, DjulesHybrid = true, DjulesFourX = true };
        string djules = OfxrConfiguration.Patch("", ProviderId.Djules, fourX, release);
        Assert.Contains("frame_multiplier=4\r\n", djules);
        Assert.Contains("hybrid=1\r\n", djules);
        Assert.Contains("nvidia_input_scale=25\r\n", djules);
    }

    [Fact]
    public void Tig3rPatchKeepsTheUsersRouteValuesButForcesMotionVectorsForFrameGeneration()
    {
        // The existing route section sets motion_vectors=0 and prefer_fps=0 and has an unknown key
        // mine.
        string existing = "[route.dlssg]\r\nmotion_vectors=0\r\nprefer_fps=0\r\nmine=2\r\n";
        var settings = EngineSettings.Defaults(ProviderId.Tig3r) with { Method = "dlss", Multiplier = "3x" };
        string text = Tig3rConfiguration.Patch(existing, settings);
        Assert.Contains("[ofxr]\r\n", text);
        Assert.Contains("frame_generation=2\r\n", text);
        string route = text[text.IndexOf("[route.dlssg]", StringComparison.Ordinal)..];
        // motion_vectors is forced to 1 for frame generation, while the user's prefer_fps=0 and
        // mine=2 survive.
        Assert.Contains("motion_vectors=1\r\n", route);
        Assert.Contains("prefer_fps=0\r\n", route);
        Assert.Contains("mine=2\r\n", route);
        // Patch refuses settings whose Method is "ofxr_new".
        Assert.Throws<InvalidDataException>(() => Tig3rConfiguration.Patch("", settings with { Method = "ofxr_new" }));
    }

    [Fact]
    public void VectorPatchEnablesOnlyTheGamesMirinorProfile()
    {
        var game = new GamePreset { Name = "Sim", Executable = "/games/Sim.exe" };
        game.For(ProviderId.VectorXR).Multiplier = "3x";
        // Core is disabled, one application app1 matches sim.exe, and the user's profile "Mine" is
        // enabled for app1 with its own settings.
        string existing = """{"version":3,"core":{"enabled":false},"applications":[{"id":"app1","match":{"exe":"sim.exe"}}],"modules":{"framegen":{"enabled":true,"defaults":{"x":1},"profiles":[{"name":"Mine","enabled":true,"applicationIds":["app1"],"settings":{"y":2}}]}}}""";
        var doc = JsonNode.Parse(VectorConfiguration.Patch(existing, game, true, false))!;
        var profiles = doc["modules"]!["framegen"]!["profiles"]!.AsArray();
        // The new profile goes first, named with a fixed prefix and the game's Id, and reuses app1
        // instead of adding an application. Its settings merge the module default x=1, the matched
        // profile's y=2, and the game's "3x".
        Assert.Equal("MIRINOR • " + game.Id, profiles[0]!["name"]!.GetValue<string>());
        Assert.Equal(["app1"], profiles[0]!["applicationIds"]!.AsArray().Select(a => a!.GetValue<string>()));
        var values = profiles[0]!["settings"]!;
        Assert.Equal((1, 2, "3x", "interpolate"), (values["x"]!.GetValue<int>(), values["y"]!.GetValue<int>(), values["frameMultiplier"]!.GetValue<string>(), values["synthesisMode"]!.GetValue<string>()));
        // The user's own profile is turned off, and core and framegen are turned on.
        Assert.False(profiles[1]!["enabled"]!.GetValue<bool>());
        Assert.True(doc["core"]!["enabled"]!.GetValue<bool>());
        Assert.True(doc["modules"]!["framegen"]!["enabled"]!.GetValue<bool>());
        Assert.Single(doc["applications"]!.AsArray());

        // With the enable argument false, core stays disabled; a document with version 2 is
        // refused outright.
        var off = JsonNode.Parse(VectorConfiguration.Patch(existing, game, false, false))!;
        Assert.False(off["core"]!["enabled"]!.GetValue<bool>());
        Assert.Throws<InvalidDataException>(() => VectorConfiguration.Patch("""{"version":2}""", game, true, false));
    }

    [Fact]
    public void Tig3rRoutesRememberTheirOwnValuesAndShareTheOverlay()
    {
        var game = new GamePreset();
        game.For(ProviderId.Tig3r).Quality = "slow";
        // Selecting the dlss route sets Method and gives Quality "medium"; switching to ofxr_new
        // brings back "slow". Each route therefore keeps its own quality, while OverlayPosition
        // carries across routes, and "nvidia" is not a route.
        game.SelectTig3rRoute("dlss");
        Assert.Equal(("dlss", "medium"), (game.For(ProviderId.Tig3r).Method, game.For(ProviderId.Tig3r).Quality));
        game.For(ProviderId.Tig3r).OverlayPosition = "upper_left";
        game.SelectTig3rRoute("ofxr_new");
        Assert.Equal(("slow", "upper_left"), (game.For(ProviderId.Tig3r).Quality, game.For(ProviderId.Tig3r).OverlayPosition));
        Assert.Throws<InvalidDataException>(() => game.SelectTig3rRoute("nvidia"));
    }

    [Fact]
    public void AppliedSetupMatchesOnlyTheSameVerifiedSelection()
    {
        var game = new GamePreset { Provider = ProviderId.Djules, Versions = { [ProviderId.Djules] = "1" } };
        // The JSON round trip makes AppliedSetup a separate copy, so changes to game afterwards do
        // not reach it.
        var state = new AppState { ActiveProvider = ProviderId.Djules, AppliedSetup = Json.Read<GamePreset>(Json.Write(game)) };
        // The same selection matches only when the third argument is true.
        Assert.True(SetupSelection.MatchesApplied(state, game, true));
        Assert.False(SetupSelection.MatchesApplied(state, game, false));
        // A changed multiplier breaks the match; once game, applied setup and active provider are
        // all Off, it matches again despite that multiplier.
        game.For(ProviderId.Djules).Multiplier = "3x";
        Assert.False(SetupSelection.MatchesApplied(state, game, true));
        game.Provider = state.AppliedSetup.Provider = state.ActiveProvider = ProviderId.Off;
        Assert.True(SetupSelection.MatchesApplied(state, game, true));
    }

    [Fact]
    public void GameLabelsAndPreferredPaths()
    {
        GamePreset a = new() { Name = "Sim", Executable = "a.exe" }, b = new() { Name = "sim", Executable = "b.exe" }, c = new() { Name = "Other" };
        // Names equal apart from case, "Sim" and "sim", get their executable appended; the unique
        // name "Other" stays as it is.
        var labels = GameDiscovery.Labels([a, b, c]);
        Assert.Equal(["Sim — a.exe", "sim — b.exe", "Other"], new[] { labels[a.Id], labels[b.Id], labels[c.Id] });
        // A path under XboxGames is preferred over both others; without it, the plain path is
        // preferred over the WindowsApps one.
        Assert.Equal(@"D:\XboxGames\Sim\x.exe", GameDiscovery.PreferredPath([@"C:\Program Files\WindowsApps\x.exe", @"C:\Sim\x.exe", @"D:\XboxGames\Sim\x.exe"]));
        Assert.Equal(@"C:\Sim\x.exe", GameDiscovery.PreferredPath([@"C:\Program Files\WindowsApps\x.exe", @"C:\Sim\x.exe"]));
    }
}
