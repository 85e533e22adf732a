/*
 * Runs the VectorXR provider end to end: install from a pre-filled download cache, apply, recovery
 * after a cancelled install, removal, and layer flags in both registry hives. xUnit builds a new
 * instance for each test, so each one gets fresh Storage, state and game; the constructor points
 * MIRINOR_WIN32_CA at the build's CA, and Dispose restores the earlier value and deletes both
 * Khronos trees and the settings file. Settings, Profiles and Layer re-read disk or registry on
 * every access. Every test installs first because Layer and Settings depend on what the installer
 * leaves behind.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

/// <summary>VectorXR through ProviderManager, SwitchCoordinator and WindowsHost with its signed installer, uninstaller and layer stand-ins and the layer helper.</summary>
public class VectorFlowTests : IDisposable
{
    /// <summary>
    /// Loaded once and shared by every test; Switches can swap in another catalog only for the
    /// coexistence check.
    /// </summary>
    private static readonly Catalog Embedded = StandInCatalog();
    private readonly WindowsHost host = new();
    /// <summary>
    /// The variable's value from before this test, restored in Dispose.
    /// </summary>
    private readonly string? trusted = Environment.GetEnvironmentVariable("MIRINOR_WIN32_CA");
    private readonly Storage storage = new(Folder());
    private readonly AppState state;
    private readonly GamePreset game;

    public VectorFlowTests()
    {
        // Only these tests trust the stand-in CA that signed the VectorXR stand-ins.
        Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", Path.Combine(StandIns, "ca.pem"));
        // The executable path sits in this test's storage root, so its location is unique to the
        // test.
        game = new GamePreset { Name = "Made-up game", Executable = Path.Combine(storage.Root, "VectorFlowGame.exe"), Provider = ProviderId.VectorXR };
        state = new AppState { Games = [game], ProviderRoot = Path.Combine(storage.Root, "mods") };
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", trusted);
        // Passing false lets the delete succeed silently when a test never created the key.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Khronos", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Khronos", false);
        File.Delete(host.VectorSettingsPath);
    }

    /// <summary>
    /// A new ProviderManager is built on each access, so no cached state carries between calls
    /// within a test.
    /// </summary>
    private ProviderManager Providers => new(storage, Embedded, host);
    /// <summary>
    /// Signature checks and release lookups always use the embedded catalog; only
    /// ValidateCoexistence comes from the catalog passed in.
    /// </summary>
    private SwitchCoordinator Switches(Catalog? catalog = null) =>
        new(storage, host, Embedded.Verify, (catalog ?? Embedded).ValidateCoexistence, Embedded.Get);
    private JsonNode Settings => JsonNode.Parse(File.ReadAllText(host.VectorSettingsPath))!;
    private JsonArray Profiles => Settings["modules"]!["framegen"]!["profiles"]!.AsArray();
    /// <summary>
    /// Single throws if the installer registered no VectorXR layer or more than one.
    /// </summary>
    private LayerRegistration Layer => host.Layers().Single(r => r.Vector);

    /// <summary>Installs a release from the download cache, as Download &amp; install does once it has the package.</summary>
    private async Task<Installation> Install(string key = "VectorXR:v0.19.2")
    {
        var release = Embedded.Get(key);
        // The cache name is provider, SHA-256 and extension (.exe for VectorXR, .zip otherwise),
        // so Install finds the package already in place.
        string cached = Path.Combine(storage.Root, "downloads", $"{release.Provider}-{release.Sha256}{(release.Provider == ProviderId.VectorXR ? ".exe" : ".zip")}");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.Copy(Package(release), cached, true);
        // The progress callback is ignored.
        return await Providers.Install(release, state, _ => { });
    }

    /// <summary>Sets a layer's flag to 1 (off) and closes the key, so this process sees later changes by others.</summary>
    private static void SetFlag(RegistryKey hive, string manifest)
    {
        using var key = hive.CreateSubKey(OpenXrRegistry.OpenXr);
        key.SetValue(manifest, 1, RegistryValueKind.DWord);
    }

    private Task Apply(GamePreset preset, Installation installation, Catalog? catalog = null) =>
        Switches(catalog).Apply(state, preset, installation, Switches().Fingerprint());

    [Fact]
    public async Task InstallRunsTheOfficialInstallerInTheModFolderAndFinishesWithItsLayerOff()
    {
        var installed = await Install();
        Assert.Equal(Path.Combine(state.ProviderRoot!, "VectorXR"), installed.Directory);
        Assert.Equal(installed, Assert.Single(storage.Load().Installations));
        // The installer leaves the settings at version 3 and its layer registered with value 1,
        // off.
        Assert.Equal((3, 1), (Settings["version"]!.GetValue<int>(), Layer.Value));
        Assert.False(Providers.InstallationRecoveryPending);
    }

    [Fact]
    public async Task RecoverRestoresWhatACancelledInstallerFoundBeforeIt()
    {
        var installed = await Install();
        await Apply(game, installed);
        byte[] settings = File.ReadAllBytes(host.VectorSettingsPath);
        // The environment variable makes the installer cancel, and finally clears it so that later
        // installs run normally.
        Environment.SetEnvironmentVariable("VECTORXR_STUB_CANCEL", "1");
        try { Assert.StartsWith("VectorXR installation was cancelled", (await Assert.ThrowsAsync<IOException>(() => Install())).Message); }
        finally { Environment.SetEnvironmentVariable("VECTORXR_STUB_CANCEL", null); }
        // What a half-run installer may leave behind: its own settings, the layer off, a snapshot gone.
        File.WriteAllText(host.VectorSettingsPath, """{"version":3}""");
        SetFlag(Registry.CurrentUser, Layer.Manifest);
        File.Delete(Path.Combine(storage.Root, "vector-framegen-last.json"));

        // Recovery must undo all three changes: restore the settings bytes captured before the
        // cancelled install, set the layer back to 0 and bring the snapshot file back.
        await Providers.RecoverInstallation(state, _ => { });
        Assert.Equal(settings, File.ReadAllBytes(host.VectorSettingsPath));
        Assert.Equal(0, Layer.Value);
        Assert.True(File.Exists(Path.Combine(storage.Root, "vector-framegen-last.json")));
        Assert.False(Providers.InstallationRecoveryPending);
    }

    [Fact]
    public async Task ApplyGivesTheGameItsOneEnabledMirinorProfileAndEnablesTheLayer()
    {
        var installed = await Install();
        // The "3x" multiplier is expected to become the profile's frameMultiplier.
        game.For(ProviderId.VectorXR).Multiplier = "3x";
        await Apply(game, installed);
        Assert.Equal("VectorFlowGame.exe", Settings["applications"]![0]!["match"]!["exe"]!.GetValue<string>());
        // Single fails if more than one profile is enabled, which enforces the one-profile rule
        // the test name states.
        var profile = Profiles.Single(p => p!["enabled"]!.GetValue<bool>())!;
        // The profile name is "MIRINOR • " followed by the game's Id.
        Assert.Equal(("MIRINOR • " + game.Id, "3x"), (profile["name"]!.GetValue<string>(), profile["settings"]!["frameMultiplier"]!.GetValue<string>()));
        Assert.Equal((0, ProviderId.VectorXR), (Layer.Value, storage.Load().ActiveProvider));
    }

    [Fact]
    public async Task AnEditInVectorXRsOwnSettingsSurvivesRescanAndTheNextApply()
    {
        var installed = await Install();
        await Apply(game, installed);
        var settings = Settings;
        // A user-added, disabled profile named "Mine" is written straight into the file.
        settings["modules"]!["framegen"]!["profiles"]!.AsArray().Add(new JsonObject { ["name"] = "Mine", ["enabled"] = false });
        File.WriteAllText(host.VectorSettingsPath, settings.ToJsonString());
        // Reconcile runs between the edit and the next Apply, as a rescan does, and the user's
        // profile must still be there afterwards.
        VectorSnapshots.Reconcile(storage, host.VectorSettingsPath);
        await Apply(game, installed);
        Assert.Contains(Profiles, p => p!["name"]!.GetValue<string>() == "Mine");
    }

    [Fact]
    public async Task KeptFeaturesRunBesideDjulesWithVectorFgOffUnlessTheCatalogBlocksThePair()
    {
        var vector = await Install();
        var djules = await Install("Djules:0.2.14.3");
        await Apply(game, vector);
        var kept = game with { Provider = ProviderId.Djules, KeepVectorFeatures = true, ExperimentalAcknowledged = true };
        // The blocking catalog is the embedded document with one blocked pair added, re-signed
        // with the test key and checked against PublicPem.
        var blocked = new Catalog(Sign(Embedded.Document with { BlockedCombinations = [new(ProviderId.Djules, "0.2.14.3", "v0.19.2", "Both pace frames.")] }), PublicPem);
        Assert.Equal("This combination has a known conflict: Both pace frames.",
            (await Assert.ThrowsAsync<InvalidOperationException>(() => Apply(kept, djules, blocked))).Message);
        // The tray that Apply starts is stopped in finally, even when an assertion fails.
        try
        {
            // With the embedded catalog the same preset applies: the Djules tray runs, the
            // VectorXR layer stays on (0) and no profile is enabled.
            await Apply(kept, djules);
            Assert.Equal(djules.Executable, host.RunningTray());
            Assert.Equal(0, Layer.Value);
            Assert.DoesNotContain(Profiles, p => p!["enabled"]!.GetValue<bool>());
        }
        finally { await host.StopTray(); }
    }

    [Fact]
    public async Task UninstallRunsTheOfficialUninstallerAndTheCheckRecordsTheRemovalOnceItIsGone()
    {
        var installed = await Install();
        await Apply(game, installed);
        // The removal description names the installation folder.
        Assert.Contains(installed.Directory, Providers.RemovalDescription(installed));
        await Providers.Remove(installed, state, Switches().Fingerprint(), _ => { });
        // Remove leaves the removal pending; TryCompleteVectorRemoval records it only once the
        // installation is gone.
        Assert.True(Providers.VectorRemovalPending);
        // Polls every 100 ms for at most 100 tries, about 10 seconds.
        for (int i = 0; i < 100 && !Providers.TryCompleteVectorRemoval(state, _ => { }); i++) await Task.Delay(100);
        Assert.False(Providers.VectorRemovalPending);
        Assert.Empty(storage.Load().Installations);
        // After removal the settings file remains, with its core switch off.
        Assert.False(Settings["core"]!["enabled"]!.GetValue<bool>());
    }

    [Fact]
    public async Task ApplySetsAMachineWideFlagThroughTheLayerHelper()
    {
        var installed = await Install();
        string manifest = Layer.Manifest;
        // Deleting the user key leaves the machine-wide registration, at value 1, as the only one,
        // so Apply has to change that hive.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Khronos");
        SetFlag(Registry.LocalMachine, manifest);
        await Apply(game, installed);
        Assert.Equal(("Machine", 0), (Layer.Hive, Layer.Value));
    }

    [Fact]
    public async Task SetVectorBatchChecksEveryRowBeforeWritingAndUndoesItsWritesWhenALaterOneFails()
    {
        await Install();
        var user = Layer;
        // Registering the same manifest under the machine hive gives two VectorXR rows, one per
        // hive, both at 1.
        SetFlag(Registry.LocalMachine, user.Manifest);
        var machine = host.Layers().Single(r => r.Hive == "Machine");
        // The second row's library no longer matches the registry, so validation fails before any
        // value is written.
        Assert.Equal("Layer changed since inspection.", Assert.Throws<InvalidDataException>(() =>
            OpenXrRegistry.SetVectorBatch([new(user, 0), new(machine with { Library = "/elsewhere.dll" }, 0)])).Message);
        // Both flags are still 1, showing that nothing was written.
        Assert.All(host.Layers(), r => Assert.Equal(1, r.Value));
        // The third change finds the value the first one wrote, so the second and then the first are undone.
        Assert.Throws<IOException>(() => OpenXrRegistry.SetVectorBatch([new(user, 0), new(machine, 0), new(user, 0)]));
        // The rollback leaves every flag at 1 again.
        Assert.All(host.Layers(), r => Assert.Equal(1, r.Value));
    }
}
