using System.Diagnostics;
using System.Text;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

/// <summary>An OFXR fork through StartupLaunch, SwitchCoordinator and ProviderManager with WindowsHost, the tray stand-in and the embedded catalog.</summary>
public class OfxrFlowTests
{
    private static readonly Catalog Embedded = StandInCatalog();
    private readonly WindowsHost host = new();

    /// <summary>
    /// Tests build a new coordinator for each call and compare their results, so Fingerprint and
    /// RecoveryPending must come from storage and host.
    /// </summary>
    private SwitchCoordinator Switches(Storage storage) => new(storage, host, Embedded.Verify, Embedded.ValidateCoexistence, Embedded.Get);

    /// <summary>A data folder with a made-up game set to djules 0.2.14.3, installed from the download cache.</summary>
    private async Task<(Storage, AppState, GamePreset, Installation)> Installed()
    {
        var release = Embedded.Get("Djules:0.2.14.3");
        var storage = new Storage(Folder());
        // Filling the download cache lets Install run without a network download.
        string cached = Path.Combine(storage.Root, "downloads", $"{release.Provider}-{release.Sha256}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.Copy(Package(release), cached);
        var game = new GamePreset { Name = "Made-up game", Executable = Path.Combine(storage.Root, "OfxrFlowGame.exe"), Provider = ProviderId.Djules, Versions = { [ProviderId.Djules] = release.Version } };
        // A copy of /bin/sleep lets the removal test start the game as a process that keeps
        // running for 60 seconds.
        File.Copy("/bin/sleep", game.Executable);
        var state = new AppState { Games = [game], ProviderRoot = Path.Combine(storage.Root, "mods") };
        return (storage, state, game, await new ProviderManager(storage, Embedded, host).Install(release, state, _ => { }));
    }

    [Fact]
    public async Task ApplyArmsTheTraysLayerWithTheChosenSettingsAndOffStopsIt()
    {
        var (storage, state, game, djules) = await Installed();
        game.For(ProviderId.Djules).FlowResolution = 25;
        try
        {
            await StartupLaunch.Apply(storage, state, host, Embedded, game);
            Assert.Equal(djules.Executable, host.RunningTray());
            // The installation must match the host's layers both with its catalog release and
            // without it.
            Assert.True(OfxrActivation.Matches(djules, host.Layers(), Embedded.Get(djules.CatalogKey)));
            Assert.True(OfxrActivation.Matches(djules, host.Layers()));
            Assert.Contains("nvidia_input_scale=25", File.ReadAllText(host.TraySettingsPath));
            // The state saved after Apply must record Djules as active and a fingerprint equal to
            // a fresh one taken now.
            Assert.Equal((ProviderId.Djules, Switches(storage).Fingerprint()), (storage.Load().ActiveProvider, storage.Load().LastAppliedFingerprint));

            // The copy with Provider Off must stop the tray and leave no enabled OFXR layer.
            await StartupLaunch.Apply(storage, state, host, Embedded, game with { Provider = ProviderId.Off });
            Assert.Null(host.RunningTray());
            Assert.DoesNotContain(host.Layers(), r => r.Ofxr && r.Enabled);
        }
        finally { await host.StopTray(); }
    }

    [Fact]
    public async Task ATrayThatExitsAtStartRestoresThePreviousSetup()
    {
        var (storage, state, game, _) = await Installed();
        string before = Switches(storage).Fingerprint();
        // This variable makes the tray exit at start, so Apply throws and restores the previous
        // setup. The variable is cleared in finally before the asserts that follow.
        Environment.SetEnvironmentVariable("MIRINOR_TRAY_EXIT_AT_START", "1");
        try
        {
            var error = await Assert.ThrowsAsync<IOException>(() => StartupLaunch.Apply(storage, state, host, Embedded, game));
            Assert.StartsWith("OFXR exited during startup.", error.Message);
            Assert.EndsWith("The previous setup was restored.", error.Message);
        }
        finally { Environment.SetEnvironmentVariable("MIRINOR_TRAY_EXIT_AT_START", null); }
        // A restored setup means the fingerprint is the same as before, Off is active, and no
        // recovery is pending.
        Assert.Equal(before, Switches(storage).Fingerprint());
        Assert.Equal((ProviderId.Off, false), (storage.Load().ActiveProvider, Switches(storage).RecoveryPending));
    }

    [Fact]
    public async Task RecoverRollsBackTheJournalAnInterruptedSwitchLeft()
    {
        var (storage, state, game, djules) = await Installed();
        try
        {
            await StartupLaunch.Apply(storage, state, host, Embedded, game);
            // Keeps the first applied settings so they can be compared after Recover.
            byte[] applied = File.ReadAllBytes(host.TraySettingsPath);
            // Changing Overlay makes the second Apply write different settings.
            game.For(ProviderId.Djules).Overlay = false;
            // Neither the new start nor the rollback's restart succeeds, so the journal stays on disk.
            Environment.SetEnvironmentVariable("MIRINOR_TRAY_EXIT_AT_START", "1");
            // Both the new start and the rollback's restart fail, so Apply reports that recovery
            // needs attention and leaves the journal.
            try { Assert.Contains("Recovery requires attention", (await Assert.ThrowsAsync<IOException>(() => StartupLaunch.Apply(storage, state, host, Embedded, game))).Message); }
            finally { Environment.SetEnvironmentVariable("MIRINOR_TRAY_EXIT_AT_START", null); }
            Assert.True(Switches(storage).RecoveryPending);

            // Recover must restart the tray and restore the first applied settings byte for byte.
            await Switches(storage).Recover(state);
            Assert.Equal(djules.Executable, host.RunningTray());
            Assert.Equal(applied, File.ReadAllBytes(host.TraySettingsPath));
            Assert.False(Switches(storage).RecoveryPending);
        }
        finally { await host.StopTray(); }
    }

    [Fact]
    public async Task RemoveBacksUpDeletesAndPrunesAndRecoversARemovalStoppedAfterItsBackup()
    {
        var (storage, state, game, djules) = await Installed();
        var manager = new ProviderManager(storage, Embedded, host);
        await StartupLaunch.Apply(storage, state, host, Embedded, game);
        // The game starts during the backup, so the removal stops with its backup and journal kept.
        Process? started = null;
        try
        {
            // When the status starts with "Backing up", the game process starts, and Remove throws
            // with its backup and journal kept. The process is killed in finally whatever happens.
            await Assert.ThrowsAsync<InvalidOperationException>(() => manager.Remove(djules, state, Switches(storage).Fingerprint(),
                status => { if (status.StartsWith("Backing up")) started = Process.Start(new ProcessStartInfo(game.Executable, "60") { UseShellExecute = false }); }));
        }
        finally { started?.Kill(); started?.WaitForExit(); }
        Assert.Null(host.RunningTray());
        Assert.True(manager.RemovalRecoveryPending);
        // Deleting the executable means only RecoverRemoval restoring it from the backup can let
        // Verify pass.
        File.Delete(djules.Executable);

        await manager.RecoverRemoval(state);
        Embedded.Verify(djules);
        await StartupLaunch.Apply(storage, state, host, Embedded, game);
        // With no game running, Remove deletes the provider folder and the installation record,
        // and prunes the backups folder.
        await manager.Remove(djules, state, Switches(storage).Fingerprint(), _ => { });
        Assert.Null(host.RunningTray());
        Assert.False(Directory.Exists(Path.Combine(state.ProviderRoot!, "Djules")));
        Assert.Empty(storage.Load().Installations);
        Assert.False(Directory.Exists(Path.Combine(storage.Root, "backups")));
    }

    [Fact]
    public async Task ARecoveryJournalNamingAnyOtherFileIsRefused()
    {
        var storage = new Storage(Folder());
        string other = Path.Combine(storage.Root, "other.ini");
        File.WriteAllText(other, "after");
        // The journal names a file outside the set a switch writes, so Recover must refuse it and
        // leave "after" in place.
        SafeFiles.AtomicWrite(storage.JournalPath, Json.Write(new SwitchJournal { Files = [new(other, Encoding.UTF8.GetBytes("before"), Encoding.UTF8.GetBytes("after"))] }));
        Assert.Equal("Recovery contains an unexpected file.", (await Assert.ThrowsAsync<InvalidDataException>(() => Switches(storage).Recover(new AppState()))).Message);
        Assert.Equal("after", File.ReadAllText(other));
    }

    [Fact]
    public async Task ApplyRefusesWhenSetupChangedSinceItWasRead()
    {
        var storage = new Storage(Folder());
        string fingerprint = Switches(storage).Fingerprint();
        Directory.CreateDirectory(Path.GetDirectoryName(host.TraySettingsPath)!);
        // Editing the tray settings after the fingerprint was taken makes Apply refuse without
        // leaving a recovery journal.
        File.AppendAllText(host.TraySettingsPath, "; edited outside MIRINOR\n");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Switches(storage).Apply(new AppState(), new GamePreset(), null, fingerprint));
        Assert.StartsWith("Provider settings or layers changed outside MIRINOR.", error.Message);
        Assert.False(Switches(storage).RecoveryPending);
    }
}
