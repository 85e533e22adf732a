/*
 * Installs, identifies, checks, opens and removes provider installations, and rolls back those
 * operations when they are interrupted. Every installation it returns or records must first pass
 * catalog.Verify against the signed catalog. VectorXR goes through its official installer and
 * uninstaller, so a journal file is written before that external process runs and deleted only
 * once the result is confirmed; RecoverInstallation replays that journal. OFXR packages are
 * extracted into a staging folder and moved into place. Their removal backs up every hashed file
 * and writes a removal journal, so RecoverRemoval can put the files back. Remove refuses to start
 * while any journal exists, and Install either resumes a matching VectorXR journal or refuses.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Mirinor.OpenXR;

/// <summary>
/// Keeps no fields beyond the constructor parameters; durable state lives in journal files under
/// storage.Root and in the AppState that each public method receives.
/// </summary>
public sealed class ProviderManager(Storage storage, Catalog catalog, ISwitchHost host)
{
    public Catalog Catalog => catalog;

    /// <summary>
    /// The mere existence of this file is what InstallationRecoveryPending reports; VectorXR
    /// installs and uninstalls share it, and uninstalls mark it with Operation "Uninstall".
    /// </summary>
    private string InstallJournalPath => Path.Combine(storage.Root, "installation-recovery.json");
    public bool InstallationRecoveryPending => File.Exists(InstallJournalPath);

    /// <summary>
    /// Lazy iterator: recorded installations are checked first, then candidate folders on disk.
    /// Callers using FirstOrDefault stop early, so later roots are never probed once a match is
    /// found.
    /// </summary>
    public IEnumerable<Installation> Discover(AppState state)
    {
        // A recorded installation that no longer verifies is skipped here but stays in
        // state.Installations.
        foreach (var installation in state.Installations)
        {
            try { catalog.Verify(installation); }
            catch { continue; }
            yield return installation;
        }

        // Automatic discovery is intentionally limited to known bridge layout names.
        // Selecting any executable still requires the reviewed-version hash check.
        var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            @"C:\OFXRBridge",
            @"C:\OFXRBridge_morgan",
        };
        // For each VectorXR layer, the manifest folder and up to three ancestors become roots if
        // any VectorXR release executable sits there; for manifest C:\A\B\C\m.json the folders
        // C:\A\B\C, C:\A\B, C:\A and C:\ are checked.
        foreach (var registration in host.Layers().Where(r => r.Vector))
        {
            var directory = Path.GetDirectoryName(registration.Manifest);
            for (int depth = 0; directory != null && depth < 4; depth++)
            {
                if (catalog.Document.Releases.Any(r => r.Provider == ProviderId.VectorXR &&
                    File.Exists(SafeFiles.Child(directory, r.Executable))))
                    roots.Add(directory);
                directory = Path.GetDirectoryName(directory);
            }
        }
        // The case-insensitive set means a folder reached through several layers is identified
        // once; folders that don't match a release are dropped silently.
        foreach (var root in roots)
        {
            Installation? found = null;
            try { found = Identify(root); }
            catch { /* Ignore arbitrary nearby directories. */ }
            if (found is not null) yield return found;
        }
    }

    /// <summary>
    /// Tries catalog releases from last to first and returns the first whose executable exists and
    /// verifies, so a later catalog entry wins when two releases share an executable name.
    /// </summary>
    public Installation Identify(string directory)
    {
        directory = Path.GetFullPath(directory);
        SafeFiles.NoLinks(directory);
        foreach (var release in catalog.Document.Releases.AsEnumerable().Reverse())
        {
            var executable = SafeFiles.Child(directory, release.Executable);
            if (!File.Exists(executable)) continue;
            var candidate = new Installation(release.Provider, release.Version, directory, executable, release.Key);
            // IO, format and cryptographic failures only move on to the next release; any other
            // exception propagates to the caller.
            try
            {
                catalog.Verify(candidate);
                return candidate;
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException) { }
        }
        // Reached when no release executable exists in the folder or none of the candidates
        // verifies.
        throw new InvalidDataException("This folder does not match a reviewed release. MIRINOR has not changed it. Install a supported version from its provider card.");
    }

    /// <summary>
    /// The order is: idle and journal gates, then a cached or fresh download, then a fingerprint
    /// comparison, then a branch into the official-installer path or the archive path.
    /// </summary>
    public async Task<Installation> Install(CatalogRelease release, AppState state, Action<string> status,
        CancellationToken cancellation = default)
    {
        host.RequireIdle(state.Games);
        if (RemovalRecoveryPending)
            throw new InvalidOperationException("Use Recover operation to restore the interrupted removal first.");
        if (File.Exists(storage.JournalPath))
            throw new InvalidOperationException("Recover the interrupted switch before installing.");
        // Rerunning Install for the same VectorXR key after the external installer closes finishes
        // that pending installation instead of starting over; any other pending install journal
        // blocks.
        if (InstallationRecoveryPending)
        {
            var recovery = Json.Read<VectorInstallJournal>(File.ReadAllText(InstallJournalPath));
            if (recovery.Operation == "Install" && release.Provider == ProviderId.VectorXR &&
                recovery.RequestedKey == release.Key)
            {
                return await CompleteVectorInstallation(release, state, status);
            }
            throw new InvalidOperationException("Recover the interrupted VectorXR installation first.");
        }

        var root = Path.Combine(storage.Root, "downloads");
        Directory.CreateDirectory(root);
        // This coordinator is only used to fingerprint the setup before and after the download, so
        // changes made while waiting on the network stop the install before anything is written.
        var setupWatcher = new SwitchCoordinator(storage, host, catalog.Verify, null, null);
        var beforeDownload = setupWatcher.Fingerprint();
        var extension = release.Provider == ProviderId.VectorXR ? ".exe" : ".zip";
        // The expected SHA-256 is part of the file name, so a cached package is reused only while
        // its hash still matches; RecoverInstallation relies on this same naming for VectorXR
        // installers.
        var package = Path.Combine(root, $"{release.Provider}-{release.Sha256}{extension}");
        status($"Downloading {ProviderInfo.NameOf(release.Provider)} {release.Version}…");
        if (!File.Exists(package) || SafeFiles.HashFile(package) != release.Sha256)
        {
            // The download is capped at release.Size, and both length and hash must match the
            // catalog before the package is written atomically.
            var bytes = await Downloads.Get(new(release.Url), release.Size, cancellation);
            if (bytes.Length != release.Size || SafeFiles.Hash(bytes) != release.Sha256)
                throw new InvalidDataException("Provider download does not match the signed catalog.");
            SafeFiles.AtomicWrite(package, bytes);
        }
        // Checked again because games may have started during the download await.
        host.RequireIdle(state.Games);
        if (setupWatcher.Fingerprint() != beforeDownload)
            throw new InvalidOperationException("Setup changed while downloading. Rescan setup before installing.");

        if (ProviderAdapters.For(release.Provider).UsesOfficialInstaller)
        {
            Authenticode.RequireDienerTech(package);
            var settings = host.VectorSettingsPath;
            // A destination is computed only when VectorXR is already present or a provider root
            // is configured; otherwise null is passed on to the installer launch.
            var existing = Discover(state).FirstOrDefault(i => i.Provider == ProviderId.VectorXR);
            var destination = existing is not null || state.ProviderRoot is not null
                ? ProviderPaths.Destination(storage, state, release, existing) : null;
            // Snapshot for rollback: the previous installation, the settings file, both framegen
            // files (null when absent) and every VectorXR layer registration with its current
            // flag.
            var pending = new VectorInstallJournal(release.Key, existing, ReadOptional(settings), ReadOptional(OriginalFg),
                ReadOptional(LastFg),
                host.Layers().Where(r => r.Vector).ToList()) { RequestedDirectory = destination };
            // Written before the installer starts, so a crash or a cancelled installer always
            // leaves a record for Recover operation.
            SafeFiles.AtomicWrite(InstallJournalPath, Json.Write(pending));
            status("Complete the official VectorXR installer. Windows may request administrator permission. Close VectorXR afterwards.");
            using var process = ProcessLaunch.StartInstaller(package, CompleteInstallJournal, false, false, destination);
            await process.WaitForExitAsync(cancellation);
            // The journal is left in place on failure, so either Recover operation or a repeated
            // Install can continue from it.
            if (process.ExitCode != 0)
                throw new IOException("VectorXR installation was cancelled or failed. Use Recover operation; temporary recovery data is retained until this is resolved.");
            return await CompleteVectorInstallation(release, state, status);
        }

        var final = ProviderPaths.Destination(storage, state, release, null);
        Installation? repair = null;
        // An existing folder that already verifies as this release is reused without extraction.
        // One that fails identification is left alone, and a sibling is used whose name is the
        // folder name plus "-repair-" and a 17-digit UTC timestamp.
        if (Directory.Exists(final))
        {
            try { repair = Identify(final); }
            catch (Exception ex) when (ex is IOException or InvalidDataException)
            { final += "-repair-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"); }
        }
        Installation installation;
        if (repair is not null) installation = repair;
        else
        {
            var stagingRoot = SafeFiles.Child(ProviderPaths.Root(storage, state), ".staging");
            // Each attempt extracts into its own GUID-named folder under .staging, so it never
            // mixes with files left by another attempt.
            var staging = SafeFiles.Child(stagingRoot, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                await Task.Run(() => Downloads.Extract(File.ReadAllBytes(package), staging), cancellation);
                // An empty ArchiveRoot means the package files sit at the top level of the
                // archive; otherwise only that subfolder is verified and moved.
                var content = release.ArchiveRoot.Length == 0 ? staging : SafeFiles.Child(staging, release.ArchiveRoot);
                var staged = new Installation(release.Provider, release.Version, content,
                    SafeFiles.Child(content, release.Executable), release.Key);
                // Verification happens before the move, so an archive that doesn't match never
                // appears at the final path.
                catalog.Verify(staged);
                Directory.CreateDirectory(Path.GetDirectoryName(final)!);
                Directory.Move(content, final);
                // Same record with both paths rewritten to point at the moved folder.
                installation = staged with { Directory = final, Executable = SafeFiles.Child(final, release.Executable) };
            }
            finally
            {
                // Runs on success and failure alike: staging leftovers, such as wrapper folders
                // around ArchiveRoot, are deleted, and .staging itself is removed once empty.
                SafeFiles.NoLinks(staging);
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                if (Directory.Exists(stagingRoot) && !Directory.EnumerateFileSystemEntries(stagingRoot).Any())
                    Directory.Delete(stagingRoot);
            }
        }
        // Verified again at its final location, which also covers the repair path that skipped
        // extraction.
        catalog.Verify(installation);
        // OFXR entries are replaced only for the same version, so several versions can be recorded
        // side by side; every VectorXR entry is replaced whatever its version.
        state.Installations.RemoveAll(i => i.Provider == installation.Provider &&
            (i.Version == installation.Version || installation.Provider == ProviderId.VectorXR));
        state.Installations.Add(installation);
        storage.Save(state);
        if (release.Provider == ProviderId.VectorXR) CompleteInstallJournal();
        storage.CleanupCompletedOperations();
        status($"{ProviderInfo.NameOf(release.Provider)} {release.Version} installed. Apply a setup when games are closed.");
        return installation;
    }

    private string OriginalFg => Path.Combine(storage.Root, "vector-framegen-original.json");
    private string LastFg => Path.Combine(storage.Root, "vector-framegen-last.json");
    /// <summary>
    /// A missing file reads as null, and WriteOptional turns null back into a deletion, so a
    /// restore reproduces the file's absence as well as its content.
    /// </summary>
    private static byte[]? ReadOptional(string path)
    {
        SafeFiles.NoLinks(path);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
    private static void WriteOptional(string path, byte[]? bytes)
    {
        SafeFiles.NoLinks(path);
        if (bytes is null)
        {
            if (File.Exists(path)) File.Delete(path);
        }
        else SafeFiles.AtomicWrite(path, bytes);
    }

    /// <summary>
    /// Returns quietly when the journal is already gone, so completion paths may call it more than
    /// once.
    /// </summary>
    private void CompleteInstallJournal()
    {
        if (!File.Exists(InstallJournalPath)) return;
        File.Delete(InstallJournalPath);
        storage.CleanupCompletedOperations();
    }

    /// <summary>
    /// Finishes a VectorXR install after the external installer has run, using only what is on disk
    /// and in the journal.
    /// </summary>
    private async Task<Installation> CompleteVectorInstallation(CatalogRelease release, AppState state, Action<string> status)
    {
        host.RequireIdle(state.Games);
        var journal = Json.Read<VectorInstallJournal>(File.ReadAllText(InstallJournalPath));
        if (journal.RequestedKey != release.Key)
            throw new InvalidDataException("Installation target changed.");
        // Discovery runs with an empty AppState so only folders found on disk count, not
        // installations recorded earlier.
        var discovered = Discover(new AppState()).FirstOrDefault(i => i.Provider == ProviderId.VectorXR && i.CatalogKey == release.Key)
            ?? throw new IOException("Installation is incomplete. Finish the official installer, close VectorXR, and choose Finish setup. Use Recover operation if the installer was cancelled.");
        // Only checked when a destination was requested; the paths are normalized, stripped of a
        // trailing backslash and compared case-insensitively, so "C:\X\" equals "c:\x".
        if (journal.RequestedDirectory is not null &&
            !Path.GetFullPath(discovered.Directory).TrimEnd('\\')
            .Equals(Path.GetFullPath(journal.RequestedDirectory).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException($"VectorXR was installed at {discovered.Directory}, instead of the requested {journal.RequestedDirectory}. Use Recover operation before continuing; MIRINOR has not moved its files.");
        // A default settings file is created only when none exists; an existing file is kept as it
        // is.
        if (!File.Exists(host.VectorSettingsPath))
            SafeFiles.AtomicWrite(host.VectorSettingsPath,
                "{\"version\":3,\"core\":{\"enabled\":true,\"logLevel\":\"info\",\"logRetentionFiles\":7,\"trackSeenApps\":true},\"applications\":[],\"modules\":{}}");
        // Writes value 1 to each VectorXR layer currently reported as enabled; RecoverInstallation
        // uses the same value for layers missing from its journal.
        await host.SetVector(host.Layers().Where(r => r.Vector && r.Enabled)
            .Select(r => new RegistryChange(r, 1)).ToArray());
        catalog.Verify(discovered);
        state.Installations.RemoveAll(i => i.Provider == ProviderId.VectorXR);
        state.Installations.Add(discovered);
        // Cleared because the layer registrations have just changed.
        state.LastAppliedFingerprint = null;
        storage.Save(state);
        CompleteInstallJournal();
        status($"VectorXR {release.Version} installed and verified. Select VectorXR and Apply setup to prepare this game's profile.");
        return discovered;
    }

    /// <summary>
    /// Does nothing without a journal. It handles install and uninstall journals alike, because in
    /// both cases Previous is the installation to bring back.
    /// </summary>
    public async Task RecoverInstallation(AppState state, Action<string> status)
    {
        if (!InstallationRecoveryPending) return;
        host.RequireIdle(state.Games);
        var journal = Json.Read<VectorInstallJournal>(File.ReadAllText(InstallJournalPath));
        if (catalog.Get(journal.RequestedKey).Provider != ProviderId.VectorXR)
            throw new InvalidDataException("Unexpected installation recovery record.");
        // The on-disk state is compared with the journal; a missing VectorXR install or a
        // different version both trigger reinstalling the previous one.
        var current = Discover(new AppState()).FirstOrDefault(i => i.Provider == ProviderId.VectorXR);
        if (journal.Previous is not null)
        {
            var previous = catalog.Get(journal.Previous.CatalogKey);
            if (previous.Provider != ProviderId.VectorXR) throw new InvalidDataException("Unexpected recovery provider.");
            if (current?.CatalogKey != journal.Previous.CatalogKey)
            {
                status("Restoring the previous VectorXR version through its official installer…");
                var package = Path.Combine(storage.Root, "downloads", $"VectorXR-{previous.Sha256}.exe");
                if (!File.Exists(package) || SafeFiles.HashFile(package) != previous.Sha256)
                {
                    // This download uses no cancellation token, so once started it runs to
                    // completion or failure.
                    var bytes = await Downloads.Get(new(previous.Url), previous.Size, default);
                    if (bytes.Length != previous.Size || SafeFiles.Hash(bytes) != previous.Sha256)
                        throw new InvalidDataException("Recovery installer hash mismatch.");
                    SafeFiles.AtomicWrite(package, bytes);
                }
                Authenticode.RequireDienerTech(package);
                using var process = ProcessLaunch.StartInstaller(package, () => { }, true, false,
                    journal.Previous.Directory);
                await process.WaitForExitAsync();
                if (process.ExitCode != 0) throw new IOException("Recovery installer did not complete. Originals remain saved.");
                host.RequireIdle(state.Games);
                // Throws if the recovery installer did not put the previous release back where the
                // journal recorded it.
                catalog.Verify(journal.Previous);
            }
        }
        var changes = new List<RegistryChange>();
        foreach (var registration in host.Layers().Where(r => r.Vector))
        {
            // A layer absent from the journal, such as one added by the failed install, gets 1. If
            // the journal has layer X at 0 and X now reads 1, only X is changed back to 0.
            var desired = journal.Registrations.FirstOrDefault(r => r.Identity == registration.Identity)?.Value ?? 1;
            // Only 0 and 1 are accepted from the journal; anything else stops recovery before any
            // flag is written.
            if (desired is not (0 or 1)) throw new InvalidDataException("Invalid recovery flag.");
            if (registration.Value != desired) changes.Add(new(registration, desired));
        }
        await host.SetVector(changes);
        // The settings and both framegen files are written back byte for byte, or deleted when the
        // journal recorded them as absent.
        WriteOptional(host.VectorSettingsPath, journal.Configuration);
        WriteOptional(OriginalFg, journal.OriginalFramegen);
        WriteOptional(LastFg, journal.LastFramegen);
        state.Installations.RemoveAll(i => i.Provider == ProviderId.VectorXR);
        // VectorXR entries are rebuilt purely from what is now on disk.
        state.Installations.AddRange(Discover(new AppState()).Where(i => i.Provider == ProviderId.VectorXR));
        storage.Save(state);
        CompleteInstallJournal();
        status(journal.Previous is null
            ? "Installation recovered. Any newly installed VectorXR layer is disabled; its official uninstaller remains available."
            : "Previous VectorXR version, settings, and enable flags restored.");
    }

    /// <summary>
    /// Queries each provider's GitHub releases in parallel under one 12-second deadline linked to
    /// the caller's token. Lines keep ProviderInfo.All order because WhenAll preserves input order.
    /// </summary>
    public async Task<List<string>> CheckReleases(CancellationToken cancellation = default, AppState? state = null)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(12));
        var lines = await Task.WhenAll(ProviderInfo.All.Select(async provider =>
        {
            try
            {
                // For Tig3r a page of up to ten releases is fetched and ReleaseTag picks from it;
                // other providers read the single latest release.
                var path = provider.Id == ProviderId.Tig3r ? "/releases?per_page=10" : "/releases/latest";
                var bytes = await Downloads.Get(new($"https://api.github.com/repos/{provider.Repository}{path}"),
                    2 * 1024 * 1024, timeout.Token);
                var tag = ReleaseTag(provider.Id, bytes);
                var reviewed = catalog.Latest(provider.Id).Version;
                // A catalog release that carries the upstream tag but that this build's
                // catalog.Supports rejects.
                var newer = catalog.Document.Releases.FirstOrDefault(r => r.Provider == provider.Id && r.Version == tag && !catalog.Supports(r));
                var installable = state is not null && !state.Installations.Any(i => i.Provider == provider.Id && i.Version == reviewed);
                // With reviewed 1.4 and upstream 1.4, the text is "available" only when a state
                // was passed and has no 1.4 install; with a null state it always reads "is
                // current".
                return provider.Name + ": " + (newer is not null ? tag + " needs MIRINOR " + newer.MinimumSwitcherVersion + "+ for new settings." :
                    tag == reviewed ? reviewed + (installable ? " available — choose it in Version to download." : " is current.") :
                    "New upstream " + tag + " awaiting compatibility review. Downloadable here: " + reviewed + ".");
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
            { return provider.Name + ": update check unavailable. Installed versions remain usable."; }
        }));
        // Only the caller's own cancellation escapes; the internal 12-second timeout has already
        // been turned into per-provider lines.
        cancellation.ThrowIfCancellationRequested();
        return [.. lines];
    }
    /// <summary>
    /// Tig3r opens in settings-only mode and VectorXR starts its executable in its own folder.
    /// Every other provider throws with guidance, and the message depends on whether its tray is
    /// the running one.
    /// </summary>
    public void OpenAdvanced(Installation installation)
    {
        catalog.Verify(installation);
        if (installation.Provider == ProviderId.Tig3r)
        {
            // The verified local tray is passed as a subprocess argv item; never through a shell.
            var startup = ProcessLaunch.ForFile(installation.Executable, false);
            startup.ArgumentList.Add("--settings-only");
            Process.Start(startup)?.Dispose();
        }
        else if (installation.Provider != ProviderId.VectorXR)
        {
            if (!string.Equals(host.RunningTray(), installation.Executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Apply this OFXR provider first, then use its icon in the Windows notification area.");
            throw new InvalidOperationException("Right-click the active OFXR icon in the Windows notification area for advanced settings. Refresh MIRINOR after making changes.");
        }
        else Process.Start(new ProcessStartInfo(installation.Executable) { UseShellExecute = false, WorkingDirectory = installation.Directory })?.Dispose();
    }

    /// <summary>
    /// Reads the release tag from a GitHub API response.
    /// </summary>
    public static string ReleaseTag(ProviderId provider, byte[] bytes)
    {
        var root = JsonNode.Parse(bytes);
        if (provider == ProviderId.Tig3r)
        {
            // AsArray throws InvalidOperationException on a non-array root, which CheckReleases
            // catches; a JSON null root gives the "Missing release list" error.
            if (root?.AsArray() is not { } releases)
                throw new InvalidDataException("Missing release list.");
            // Drafts are excluded and the newest published_at wins; entries with missing or
            // unparsable dates sort last, and prereleases are not filtered.
            var tag = releases.OfType<JsonObject>().Where(r => r["draft"]?.GetValue<bool>() != true)
                .OrderByDescending(r => DateTimeOffset.TryParse(r["published_at"]?.GetValue<string>(),
                    out var published) ? published : DateTimeOffset.MinValue)
                .FirstOrDefault()?["tag_name"]?.GetValue<string>();
            return tag ?? throw new InvalidDataException("No published provider release.");
        }
        return root?["tag_name"]?.GetValue<string>() ?? throw new InvalidDataException("Missing provider release tag.");
    }

    /// <summary>
    /// Exists only between a completed backup and the end of the OFXR file deletion.
    /// </summary>
    private string RemovalJournalPath => Path.Combine(storage.Root, "removal-recovery.json");
    public bool RemovalRecoveryPending => File.Exists(RemovalJournalPath);
    /// <summary>
    /// Parses the install journal on every read; true only for journals that Remove wrote.
    /// </summary>
    public bool VectorRemovalPending => InstallationRecoveryPending &&
        Json.Read<VectorInstallJournal>(File.ReadAllText(InstallJournalPath)).Operation == "Uninstall";
    /// <summary>
    /// Verification and the uninstaller signature check run first, so a failing check throws before
    /// any confirmation text is produced.
    /// </summary>
    public string RemovalDescription(Installation installation)
    {
        catalog.Verify(installation);
        if (installation.Provider == ProviderId.VectorXR)
        {
            Authenticode.RequireDienerTech(Uninstaller(installation));
            return "Open VectorXR’s official uninstaller for:\n" + installation.Directory +
                "\n\nWindows may ask for administrator permission. This removes VectorXR and its OpenXR registration. " +
                "MIRINOR presets and test notes are kept; no installation backup is retained after completion.";
        }
        // The file count comes from the catalog entry, so it matches exactly what RemoveOfxrFiles
        // backs up and deletes.
        return "Remove " + ProviderInfo.NameOf(installation.Provider) + " " + installation.Version + " from:\n" +
            installation.Directory + "\n\nOnly the " + catalog.Get(installation.CatalogKey).Files.Count +
            " verified package files will be removed. Other installed versions, unrelated files, " +
            "saved presets and test notes are kept. Temporary recovery files are deleted after completion.";
    }
    private static string Uninstaller(Installation installation) => SafeFiles.Child(installation.Directory, "uninstall.exe");

    /// <summary>
    /// observedFingerprint must be the fingerprint the user reviewed; any drift since then aborts
    /// before anything is changed.
    /// </summary>
    public async Task Remove(Installation installation, AppState state, string observedFingerprint, Action<string> status)
    {
        host.RequireIdle(state.Games);
        // Blocks while any removal, install or switch journal exists, so the journals never
        // overlap.
        if (RemovalRecoveryPending || InstallationRecoveryPending || File.Exists(storage.JournalPath))
            throw new InvalidOperationException("Use Recover operation before removing a provider.");
        catalog.Verify(installation);
        if (installation.Provider == ProviderId.VectorXR) Authenticode.RequireDienerTech(Uninstaller(installation));
        var switches = new SwitchCoordinator(storage, host, catalog.Verify, catalog.ValidateCoexistence, catalog.Get);
        if (switches.Fingerprint() != observedFingerprint)
            throw new InvalidOperationException("Provider settings changed. Use Rescan setup and review before removing.");
        // The snapshot is taken before deactivation, so recovery restores the flags and settings
        // as they were before removal began.
        var vectorJournal = installation.Provider == ProviderId.VectorXR ? new VectorInstallJournal(installation.CatalogKey, installation,
            ReadOptional(host.VectorSettingsPath), ReadOptional(OriginalFg), ReadOptional(LastFg),
            host.Layers().Where(r => r.Vector).ToList()) { Operation = "Uninstall" } : null;
        var running = host.RunningTray();
        // VectorXR counts as active when any of its layers is enabled; an OFXR provider counts as
        // active when its executable is the running tray.
        bool activeRemoval = installation.Provider == ProviderId.VectorXR
            ? host.Layers().Any(r => r.Vector && r.Enabled)
            : string.Equals(running, installation.Executable, StringComparison.OrdinalIgnoreCase);
        if (activeRemoval)
        {
            // A fresh preset read back from JSON is edited below, not state.AppliedSetup itself.
            var cleanup = state.AppliedSetup is null ? new GamePreset { Name = "Provider removal" }
                : Json.Read<GamePreset>(Json.Write(state.AppliedSetup));
            cleanup.KeepVectorFeatures = false;
            Installation? fallback = null;
            // Removing VectorXR while the applied setup uses an OFXR provider whose tray is
            // running keeps that exact installation; every other case switches the provider Off.
            if (installation.Provider == ProviderId.VectorXR && ProviderInfo.IsOfxr(cleanup.Provider))
            {
                // Only the currently running OFXR installation is kept as the fallback, never an arbitrary installed version.
                fallback = state.Installations.FirstOrDefault(i =>
                    i.Provider == cleanup.Provider && i.Executable.Equals(running, StringComparison.OrdinalIgnoreCase));
            }
            if (fallback is null) cleanup.Provider = ProviderId.Off;
            status("Deactivating the provider before removal…");
            await switches.Apply(state, cleanup, fallback, observedFingerprint);
        }
        // Rechecked because Apply may take time and games may have started meanwhile.
        host.RequireIdle(state.Games);
        catalog.Verify(installation);
        if (installation.Provider == ProviderId.VectorXR)
        {
            SafeFiles.AtomicWrite(InstallJournalPath, Json.Write(vectorJournal!));
            status("Complete the official VectorXR uninstaller. MIRINOR will verify removal afterwards.");
            // The uninstaller is not awaited; the process handle is disposed on return, and
            // TryCompleteVectorRemoval or CompleteVectorRemoval later confirms the result.
            using var _ = ProcessLaunch.StartInstaller(Uninstaller(installation), () => { }, true, true, null);
            status("Complete the official uninstaller. MIRINOR will detect removal automatically. If cancelled, use Recover operation.");
            return;
        }
        // Even after deactivation, any OFXR layer whose manifest or library lies inside this
        // folder blocks deletion.
        if (host.Layers().Any(r => r.Ofxr && (IsWithin(r.Manifest, installation.Directory) || IsWithin(r.Library, installation.Directory))))
            throw new InvalidOperationException("This OFXR installation still has a layer registration. Close its tray and use Rescan setup before removing it. No package files were removed.");
        // The fingerprint is taken after deactivation, so RemoveOfxrFiles compares against the
        // post-Apply setup.
        try { await RemoveOfxrFiles(installation, state, status, switches.Fingerprint()); }
        finally { storage.CleanupCompletedOperations(); }
    }

    /// <summary>
    /// Strict containment: relative paths never match and the folder itself isn't inside itself;
    /// "C:\P\v10\x" is not within "C:\P\v1" because a separator is appended.
    /// </summary>
    private static bool IsWithin(string path, string directory)
    {
        if (!Path.IsPathFullyQualified(path)) return false;
        var full = Path.GetFullPath(path);
        var boundary = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        return full.StartsWith(boundary + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The user-triggered variant, which throws when nothing is pending or VectorXR is still
    /// present.
    /// </summary>
    public void CompleteVectorRemoval(AppState state, Action<string> status)
    {
        host.RequireIdle(state.Games);
        if (!VectorRemovalPending) throw new InvalidOperationException("No VectorXR removal is pending.");
        if (!FinishVectorRemoval(state, status))
            throw new IOException("VectorXR is still installed or registered. Finish its official uninstaller; MIRINOR will detect removal automatically. If cancelled, choose Recover operation.");
    }

    /// <summary>
    /// A polling variant that returns false rather than throwing when other journals exist or games
    /// are running.
    /// </summary>
    public bool TryCompleteVectorRemoval(AppState state, Action<string> status)
    {
        if (!VectorRemovalPending || RemovalRecoveryPending || File.Exists(storage.JournalPath)) return false;
        try { host.RequireIdle(state.Games); }
        catch (InvalidOperationException) { return false; }
        return FinishVectorRemoval(state, status);
    }

    /// <summary>
    /// Returns false without changing anything while the executable or any VectorXR layer remains;
    /// the journal must describe a VectorXR install whose executable matches the release layout.
    /// </summary>
    private bool FinishVectorRemoval(AppState state, Action<string> status)
    {
        var journal = Json.Read<VectorInstallJournal>(File.ReadAllText(InstallJournalPath));
        var previous = journal.Previous ?? throw new InvalidDataException("Missing removal installation.");
        var release = catalog.Get(journal.RequestedKey);
        if (release.Provider != ProviderId.VectorXR || previous.CatalogKey != release.Key || previous.Provider != ProviderId.VectorXR ||
            !SafeFiles.Child(previous.Directory, release.Executable).Equals(previous.Executable, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unexpected VectorXR removal record.");
        if (File.Exists(previous.Executable) || host.Layers().Any(r => r.Vector))
            return false;
        state.Installations.RemoveAll(i => i.Provider == ProviderId.VectorXR);
        state.LastAppliedFingerprint = null;
        storage.Save(state);
        CompleteInstallJournal();
        status("VectorXR uninstalled. Presets and test notes kept; no installation backup retained.");
        return true;
    }

    /// <summary>
    /// Backs up every package file, then deletes each one only if its hash is still the catalog
    /// value.
    /// </summary>
    private async Task RemoveOfxrFiles(Installation installation, AppState state, Action<string> status, string fingerprint)
    {
        var files = catalog.Get(installation.CatalogKey).Files;
        var backupId = Guid.NewGuid().ToString("N");
        var backup = Path.Combine(storage.Root, "backups", "removed-" + backupId);
        var journal = new RemovalJournal(installation, backupId, new(files));
        // The backup manifest is written before any copies and again after; RecoverRemoval
        // requires it to match the journal exactly.
        SafeFiles.AtomicWrite(Path.Combine(backup, "removal-manifest.json"), Json.Write(journal));
        status("Backing up " + ProviderInfo.NameOf(installation.Provider) + " before removal…");
        foreach (var file in files)
        {
            var source = SafeFiles.Child(installation.Directory, file.Key);
            var bytes = await File.ReadAllBytesAsync(source);
            // Until the journal below exists, a mismatch only aborts; no package file has been
            // deleted yet.
            if (SafeFiles.Hash(bytes) != file.Value) throw new IOException("The installation changed. Nothing was removed.");
            SafeFiles.AtomicWrite(SafeFiles.Child(Path.Combine(backup, "files"), file.Key), bytes);
        }
        SafeFiles.AtomicWrite(Path.Combine(backup, "removal-manifest.json"), Json.Write(journal));
        // Written only after every copy matched its hash, so a pending removal always points at a
        // complete backup.
        SafeFiles.AtomicWrite(RemovalJournalPath, Json.Write(journal));
        // From here on, any failure restores the deleted files through RecoverRemoval and then
        // rethrows.
        try
        {
            host.RequireIdle(state.Games);
            catalog.Verify(installation);
            if (new SwitchCoordinator(storage, host, catalog.Verify, null, null).Fingerprint() != fingerprint)
                throw new IOException("Provider settings or registrations changed during backup. No package files were removed.");
            foreach (var file in files)
            {
                var path = SafeFiles.Child(installation.Directory, file.Key);
                // Re-hashed immediately before each delete, so a file edited after the backup
                // stops the removal.
                if (SafeFiles.HashFile(path) != file.Value) throw new IOException("A package file changed during removal. Recovery copies were preserved.");
                File.Delete(path);
            }
            // Matched by executable path, so other recorded versions of the same provider stay.
            state.Installations.RemoveAll(i => i.Executable.Equals(installation.Executable, StringComparison.OrdinalIgnoreCase));
            storage.Save(state);
            File.Delete(RemovalJournalPath);
            // Runs after the journal is deleted; it logs its own IO and access failures instead of
            // throwing.
            PruneEmptyInstallationFolders(installation, state);
            storage.CleanupCompletedOperations();
            status(ProviderInfo.NameOf(installation.Provider) + " " + installation.Version + " removed. Presets, notes and unrelated files kept; no installation backup retained.");
        }
        catch
        {
            await RecoverRemoval(state);
            throw;
        }
    }

    /// <summary>
    /// Deletes empty directories bottom-up inside the installation folder, then the provider and
    /// root folders above it when empty.
    /// </summary>
    private void PruneEmptyInstallationFolders(Installation installation, AppState state)
    {
        var boundary = Path.GetFullPath(installation.Directory).TrimEnd(Path.DirectorySeparatorChar);
        // True when the folder is gone or was deleted; a non-empty folder or a logged failure
        // gives false.
        bool RemoveIfEmpty(string path)
        {
            try
            {
                SafeFiles.NoLinks(path);
                if (!Directory.Exists(path)) return true;
                if (Directory.EnumerateFileSystemEntries(path).Any()) return false;
                Directory.Delete(path, false);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { storage.Log("Kept removal folder: " + path + " (" + ex.Message + ")"); return false; }
        }
        void Visit(string path)
        {
            // Any folder outside the installation boundary stops the whole cleanup.
            if (!path.Equals(boundary, StringComparison.OrdinalIgnoreCase) && !IsWithin(path, boundary))
                throw new IOException("Removal cleanup escaped its installation directory.");
            SafeFiles.NoLinks(path);
            if (!Directory.Exists(path)) return;
            // Never follow reparse points here.
            foreach (var child in Directory.EnumerateDirectories(path).ToArray())
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) == 0) Visit(child);
            RemoveIfEmpty(path);
        }
        // Drive roots are never pruned: "C:\" trims to "C:", whose length equals that of its path
        // root.
        if (boundary.Length <= (Path.GetPathRoot(boundary)?.Length ?? 0)) return;
        try
        {
            Visit(boundary);
            var parent = ProviderPaths.Root(storage, state);
            var versions = SafeFiles.Child(parent, installation.Provider.ToString());
            // With root D:\XR and installation D:\XR\Tig3r\1.2, the Tig3r folder and then D:\XR
            // are removed if empty, but only for the standard or "-repair-" folder name and never
            // when the root is storage.Root.
            if (Path.GetDirectoryName(boundary)?.Equals(versions, StringComparison.OrdinalIgnoreCase) == true &&
                (Path.GetFileName(boundary) == installation.Version ||
                 Path.GetFileName(boundary).StartsWith(installation.Version + "-repair-", StringComparison.Ordinal)) &&
                !parent.Equals(storage.Root, StringComparison.OrdinalIgnoreCase) && RemoveIfEmpty(versions))
                RemoveIfEmpty(parent);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { storage.Log("Empty-folder cleanup incomplete: " + ex.Message); }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task; it does nothing when no removal journal
    /// exists.
    /// </summary>
    public Task RecoverRemoval(AppState state)
    {
        if (!RemovalRecoveryPending) return Task.CompletedTask;
        host.RequireIdle(state.Games);
        var journal = Json.Read<RemovalJournal>(File.ReadAllText(RemovalJournalPath));
        // A GUID in "N" form is 32 hex digits, so the backup folder name cannot contain path
        // separators.
        if (!Guid.TryParseExact(journal.BackupId, "N", out _) ||
            !ProviderInfo.IsOfxr(journal.Installation.Provider))
            throw new InvalidDataException("Unexpected removal recovery record.");
        // The journal must match the catalog release in provider, version, executable location and
        // the full file-to-hash inventory.
        var release = catalog.Get(journal.Installation.CatalogKey);
        if (release.Provider != journal.Installation.Provider ||
            release.Version != journal.Installation.Version ||
            !SafeFiles.Child(journal.Installation.Directory, release.Executable)
                .Equals(journal.Installation.Executable, StringComparison.OrdinalIgnoreCase) ||
            journal.Files.Count != release.Files.Count ||
            journal.Files.Any(p => !release.Files.TryGetValue(p.Key, out var expected) || expected != p.Value))
            throw new InvalidDataException("Removal recovery does not match the signed package inventory.");
        var backup = Path.Combine(storage.Root, "backups", "removed-" + journal.BackupId);
        var manifest = Path.Combine(backup, "removal-manifest.json");
        SafeFiles.NoLinks(manifest);
        // Both records are compared as re-serialized JSON, so any field difference rejects the
        // recovery.
        if (!File.Exists(manifest) || Json.Write(Json.Read<RemovalJournal>(File.ReadAllText(manifest))) != Json.Write(journal))
            throw new InvalidDataException("Removal recovery does not match its original backup record.");
        // Preflight every file before restoring any package file.
        foreach (var file in journal.Files)
        {
            var destination = SafeFiles.Child(journal.Installation.Directory, file.Key);
            var current = SafeFiles.HashFile(destination);
            // A missing file or one already holding the catalog hash is accepted; any other
            // content aborts before a single file is restored.
            if (current is not null && current != file.Value)
                throw new IOException("An external edit conflicts with removal recovery. The file and backup were preserved: " + destination);
            if (SafeFiles.HashFile(SafeFiles.Child(Path.Combine(backup, "files"), file.Key)) != file.Value)
                throw new InvalidDataException("Removal backup verification failed.");
        }
        foreach (var file in journal.Files)
        {
            var destination = SafeFiles.Child(journal.Installation.Directory, file.Key);
            // Existing files are skipped, so an interrupted recovery can be run again safely.
            if (!File.Exists(destination))
                SafeFiles.AtomicWrite(destination, File.ReadAllBytes(SafeFiles.Child(Path.Combine(backup, "files"), file.Key)));
        }
        // AtomicWrite keeps no Unix permissions, so on Unix the restored tray is made executable (0755) again.
        if (Path.DirectorySeparatorChar == '/') File.SetUnixFileMode(journal.Installation.Executable, (UnixFileMode)0x1ED);
        // The restored installation must verify before state is updated and the journal removed.
        catalog.Verify(journal.Installation);
        // Replaces any entry with the same executable, so recovery never leaves duplicate records.
        state.Installations.RemoveAll(i => i.Executable.Equals(journal.Installation.Executable, StringComparison.OrdinalIgnoreCase));
        state.Installations.Add(journal.Installation);
        storage.Save(state);
        File.Delete(RemovalJournalPath);
        storage.CleanupCompletedOperations();
        return Task.CompletedTask;
    }
}
