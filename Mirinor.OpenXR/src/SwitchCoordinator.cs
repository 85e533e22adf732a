/*
 * Switches a game's provider setup as a journaled, all-or-nothing operation. Apply checks
 * preconditions and a fingerprint of layer registrations and settings files. It then builds a
 * SwitchJournal of planned file contents and registry value changes and saves it before anything
 * changes. After that it stops the tray, writes the files, sets the registrations, starts the
 * selected tray and verifies the result. If Apply fails, or later through Recover while the
 * journal file still exists, Rollback puts back each file's recorded Before bytes and the original
 * registry values; Apply and Recover share one semaphore that turns away overlapping calls instead
 * of queueing them.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace Mirinor.OpenXR;

/// <summary>
/// Checks are injected as delegates. When verifyCoexistence is absent, the coexistence check is
/// skipped. When resolveRelease is absent, release metadata is null, which Tig3r selections reject.
/// </summary>
public sealed class SwitchCoordinator(
    Storage storage,
    ISwitchHost host,
    Action<Installation> verifyInstallation,
    Action<Installation, Installation>? verifyCoexistence = null,
    Func<string, CatalogRelease?>? resolveRelease = null)
{
    /// <summary>
    /// One slot, taken with WaitAsync(0), so a second Apply or Recover fails at once instead of
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    public bool Busy { get; private set; }
    /// <summary>
    /// The journal file on disk is the only marker of an unfinished switch, and only
    /// CompleteJournal deletes it.
    /// </summary>
    public bool RecoveryPending => File.Exists(storage.JournalPath);

    /// <summary>
    /// Hashes everything an outside edit could change: sorted layer registrations, the tray and
    /// VectorXR settings files, the running tray path and each existing tig3rmast3r configuration.
    /// Apply compares this value with the one the caller saw, to catch changes made since the user
    /// reviewed the setup.
    /// </summary>
    public string Fingerprint()
    {
        // Sorting by Identity with ordinal comparison keeps the hash stable no matter what order
        // the host returns registrations in.
        var layers = string.Join('\n',
            host.Layers().OrderBy(r => r.Identity, StringComparer.Ordinal).Select(r => Json.Write(r)));
        var tig3r = new StringBuilder();
        foreach (var p in host.Tig3rConfigurationPaths().Where(File.Exists).Order(StringComparer.OrdinalIgnoreCase))
        {
            SafeFiles.NoLinks(p);
            // The limit is 1,048,576 bytes per configuration file.
            if (new FileInfo(p).Length > 1024 * 1024)
                throw new InvalidDataException("A tig3rmast3r configuration is too large.");
            // The path is included with the hash, so adding, removing or renaming a configuration
            // also changes the fingerprint.
            tig3r.Append('\n').Append(p).Append('\n').Append(SafeFiles.HashFile(p));
        }
        return SafeFiles.Hash(Encoding.UTF8.GetBytes(layers + "\n" +
            SafeFiles.HashFile(host.TraySettingsPath) + "\n" +
            SafeFiles.HashFile(host.VectorSettingsPath) + "\n" +
            host.RunningTray() + tig3r));
    }

    public async Task Apply(AppState state, GamePreset game, Installation? selected, string observedFingerprint)
    {
        // WaitAsync(0) returns false at once when the slot is held, so this throws before Busy or
        // the semaphore is touched, and the finally below never releases a slot this call did not
        // take.
        if (!await gate.WaitAsync(0)) throw new InvalidOperationException("Another operation is in progress.");
        Busy = true;
        try
        {
            // A new journal would overwrite the pending one at the same path and lose its Before
            // data, so an unfinished switch must be recovered first.
            if (RecoveryPending) throw new InvalidOperationException(
                "Recover the interrupted operation before applying another setup.");
            host.RequireIdle(state.Games);
            if (Fingerprint() != observedFingerprint)
                throw new InvalidOperationException("Provider settings or layers changed outside MIRINOR. Refresh and review before applying.");
            // Only ProviderId.Off may run without a selected installation, and any selection must
            // match the game's provider.
            if (game.Provider != ProviderId.Off &&
                (selected is null || selected.Provider != game.Provider))
                throw new InvalidOperationException("Install or select a verified provider version first.");
            if (selected is not null) verifyInstallation(selected);
            if (game.KeepVectorFeatures && !game.ExperimentalAcknowledged)
                throw new InvalidOperationException("Acknowledge experimental coexistence before keeping VectorXR features.");
            var layers = host.Layers();
            // VectorXR is needed both when it is the chosen provider and when its features are
            // kept alongside another provider.
            if (game.KeepVectorFeatures || game.Provider == ProviderId.VectorXR)
            {
                // SingleOrDefault also throws if more than one VectorXR installation is recorded.
                var vector = state.Installations.SingleOrDefault(i => i.Provider == ProviderId.VectorXR) ??
                    throw new InvalidOperationException("Import or install a catalog-reviewed VectorXR version first.");
                verifyInstallation(vector);
                if (game.KeepVectorFeatures && selected is not null && ProviderInfo.IsOfxr(selected.Provider))
                    verifyCoexistence?.Invoke(selected, vector);
                // Exactly one registration must have Vector set and View 64; zero or two both
                // fail.
                if (layers.Count(r => r.Vector && r.View == 64) != 1)
                    throw new InvalidOperationException("Install or repair VectorXR first. Exactly one 64-bit registration is required.");
                if (!File.Exists(host.VectorSettingsPath))
                    throw new InvalidOperationException("Open VectorXR once to initialize its settings, then close it and retry.");
            }
            var running = host.RunningTray();
            // The running tray is matched to a known installation by executable path, ignoring
            // case.
            var previousTray = running is null
                ? null
                : state.Installations.SingleOrDefault(i => i.Executable.Equals(running, StringComparison.OrdinalIgnoreCase));
            if (running is not null && previousTray is null)
                throw new InvalidOperationException("An unmanaged OFXR tray is running. Close it or import its verified installation first.");
            if (previousTray is not null) verifyInstallation(previousTray);
            // With no tray running, an enabled OFXR registration is refused.
            if (running is null && layers.Any(r => r.Ofxr && r.Enabled))
                throw new InvalidOperationException("An OFXR registration is active without its tray. Disarm it with its original provider before switching.");
            // Previous is a deep copy made by a JSON round-trip, so later changes to state do not
            // reach the snapshot Rollback restores from.
            var journal = new SwitchJournal { Previous = Json.Read<AppState>(Json.Write(state)), PreviousTray = previousTray };
            bool enableVector = game.Provider == ProviderId.VectorXR || game.KeepVectorFeatures;
            // The target value is 0 when VectorXR is to be enabled and 1 otherwise. Only
            // registrations not already at the target are recorded; for example, with enableVector
            // true, a registration whose Value is 1 becomes a change to 0.
            journal.Registry = layers
                .Where(r => r.Vector && r.Value != (!enableVector ? 1 : 0))
                .Select(r => new RegistryChange(r, !enableVector ? 1 : 0))
                .ToList();
            if (File.Exists(host.VectorSettingsPath))
            {
                // The original framegen snapshot is created once, from the live framegen section
                // or "{}". Later switches merge into it instead of replacing it.
                var originalPath = Path.Combine(storage.Root, "vector-framegen-original.json");
                var settings = JsonNode.Parse(File.ReadAllText(host.VectorSettingsPath))!.AsObject();
                // Nothing has been written or saved yet at this point, so throwing leaves every
                // file as it was.
                if (settings["version"]?.GetValue<int>() != 3)
                    throw new InvalidDataException("Unknown VectorXR configuration format. Settings were not changed.");
                if (!File.Exists(originalPath))
                    AddFile(journal, originalPath, Encoding.UTF8.GetBytes(
                        settings["modules"]?["framegen"]?.ToJsonString() ?? "{}"));
                else
                {
                    // The merged result is also put back into the live settings, so
                    // PrepareConfiguration starts from it.
                    var existing = JsonNode.Parse(File.ReadAllText(originalPath))!.AsObject();
                    var sourceProfiles = settings["modules"]?["framegen"]?.AsObject() ?? new JsonObject();
                    var merged = VectorSnapshots.PreserveManagedProfiles(existing, sourceProfiles);
                    AddFile(journal, originalPath, Encoding.UTF8.GetBytes(merged.ToJsonString(Json.Options)));
                    settings["modules"]!["framegen"] = merged;
                }
                // The two flags passed are whether VectorXR is the chosen provider and whether its
                // features are kept.
                var changed = ProviderAdapters.For(ProviderId.VectorXR).PrepareConfiguration(settings.ToJsonString(), game,
                    game.Provider == ProviderId.VectorXR, game.KeepVectorFeatures);
                AddFile(journal, host.VectorSettingsPath, Encoding.UTF8.GetBytes(changed));
                // Records the framegen section of the prepared output, as it will be written.
                var lastPath = Path.Combine(storage.Root, "vector-framegen-last.json");
                var lastProfiles = JsonNode.Parse(changed)!["modules"]!["framegen"];
                AddFile(journal, lastPath, Encoding.UTF8.GetBytes(lastProfiles!.ToJsonString()));
            }
            // Falls back to the game matching ActiveGameId when no applied setup is recorded.
            var applied = state.AppliedSetup ?? state.Games.FirstOrDefault(g => g.Id == state.ActiveGameId);
            // A Tig3r tray keeps its settings in a per-game file, while other trays use the shared
            // tray settings file.
            var previousSettings = previousTray?.Provider == ProviderId.Tig3r && applied is not null
                ? host.Tig3rGameSettingsPath(applied) : host.TraySettingsPath;
            // Saves the outgoing tray's live settings into its preset for the active game. This
            // value is read again after the tray stops.
            if (previousTray is not null && state.ActiveGameId is not null)
                AddFile(journal, storage.PresetPath(state.ActiveGameId, previousTray.Provider, previousTray.Version), Read(previousSettings));
            string? nativeTarget = null;
            var nativeSeed = "";
            CatalogRelease? nativeRelease = null;
            // Paths ignore case to match the comparison in ValidateJournal.
            var nativeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (selected?.Provider == ProviderId.Tig3r || previousTray?.Provider == ProviderId.Tig3r)
            {
                nativeFiles.Add(host.Tig3rSettingsPath);
                if (previousTray?.Provider == ProviderId.Tig3r && applied is not null) nativeFiles.Add(previousSettings);
                if (selected?.Provider == ProviderId.Tig3r)
                {
                    nativeTarget = host.Tig3rGameSettingsPath(game);
                    nativeFiles.Add(nativeTarget);
                    var seed = storage.PresetPath(game.Id, selected.Provider, selected.Version);
                    // Seed order: the saved preset for this game and version, then the shared
                    // Tig3r settings, then an empty string.
                    nativeSeed = File.Exists(seed) ? File.ReadAllText(seed) : File.Exists(host.Tig3rSettingsPath) ? File.ReadAllText(host.Tig3rSettingsPath) : "";
                    // Throws when there is no resolver or the resolver returns null.
                    nativeRelease = resolveRelease?.Invoke(selected.CatalogKey) ?? throw new InvalidDataException("Verified tig3rmast3r settings metadata is required.");
                }
                // Each native file is first recorded with its current content as After. That makes
                // the entry a no-op write that Rollback can still restore and RequireCurrent still
                // guards. The AddFile calls below then replace only After.
                foreach (var path in nativeFiles) AddFile(journal, path, Read(path));
                if (nativeTarget is not null)
                {
                    // If the shared Tig3r settings file is missing, it is created with Tig3r
                    // defaults. Its entry already has a null Before, so Rollback deletes it again.
                    if (!File.Exists(host.Tig3rSettingsPath))
                        AddFile(journal, host.Tig3rSettingsPath, Encoding.UTF8.GetBytes(Tig3rConfiguration.Patch("", EngineSettings.Defaults(ProviderId.Tig3r), true)));
                    // An existing per-game file wins over the seed, so earlier per-game edits are
                    // kept.
                    var seed = File.Exists(nativeTarget) ? File.ReadAllText(nativeTarget) : nativeSeed;
                    var prepared = Encoding.UTF8.GetBytes(ProviderAdapters.For(ProviderId.Tig3r)
                        .PrepareConfiguration(seed, game, true, false, nativeRelease));
                    AddFile(journal, nativeTarget, prepared);
                }
            }
            // For Djules and Elliott, the live tray settings replace the saved preset when this
            // game and provider are already active, so the latest tray edits carry over.
            if (selected?.Provider is ProviderId.Djules or ProviderId.Elliott)
            {
                var presetPath = storage.PresetPath(game.Id, selected.Provider, selected.Version);
                var saved = File.Exists(presetPath) ? File.ReadAllText(presetPath) : "";
                if (state.ActiveGameId == game.Id && state.ActiveProvider == selected.Provider && File.Exists(host.TraySettingsPath))
                    saved = File.ReadAllText(host.TraySettingsPath);
                // Capabilities are checked only when a release resolves; otherwise preparation
                // gets a null release.
                var release = resolveRelease?.Invoke(selected.CatalogKey);
                if (release is not null) ProviderAdapters.For(selected.Provider).ValidateCapabilities(release, game.For(selected.Provider));
                var ofxr = Encoding.UTF8.GetBytes(ProviderAdapters.For(selected.Provider)
                    .PrepareConfiguration(saved, game, true, false, release));
                AddFile(journal, host.TraySettingsPath, ofxr);
            }
            else AddFile(journal, host.TraySettingsPath, Read(host.TraySettingsPath));
            // The journal is saved before any change, so a crash from here on leaves
            // RecoveryPending true.
            SafeFiles.AtomicWrite(storage.JournalPath, Json.Write(journal));
            try
            {
                // Files are read again once the tray has stopped, because their content may differ
                // from what was captured while it ran.
                await host.StopTray();
                for (var i = 0; i < journal.Files.Count; i++)
                {
                    var file = journal.Files[i];
                    // Tray settings keep their planned After and get a fresh Before.
                    if (file.Path == host.TraySettingsPath)
                        journal.Files[i] = file with { Before = Read(file.Path) };
                    else if (previousTray is not null && state.ActiveGameId is not null &&
                             file.Path == storage.PresetPath(state.ActiveGameId, previousTray.Provider, previousTray.Version))
                        journal.Files[i] = file with { After = Read(previousSettings) };
                    else if (nativeFiles.Contains(file.Path))
                    {
                        // Native files get a fresh Before. The per-game target is prepared again
                        // from its latest content, or from nativeSeed if it is missing. Other
                        // native files keep their latest content, or the planned After when
                        // missing, such as generated defaults.
                        var latest = Read(file.Path);
                        var after = file.Path == nativeTarget
                            ? Encoding.UTF8.GetBytes(ProviderAdapters.For(ProviderId.Tig3r)
                                .PrepareConfiguration(latest is null ? nativeSeed : Encoding.UTF8.GetString(latest),
                                    game, true, false, nativeRelease))
                            : latest ?? file.After;
                        journal.Files[i] = file with { Before = latest, After = after };
                    }
                }
                // The refreshed Before values are saved, so a crash from here rolls back against
                // what is actually on disk.
                journal.Phase = "Applying";
                SafeFiles.AtomicWrite(storage.JournalPath, Json.Write(journal));
                host.RequireIdle(state.Games);
                foreach (var file in journal.Files)
                {
                    // Every file must still equal its Before before it is overwritten. Otherwise
                    // the switch stops, and the edit is kept because Rollback also refuses it.
                    RequireCurrent(file, allowAfter: false);
                    Write(file.Path, file.After);
                }
                // Registry values are set only after every file has been written.
                await host.SetVector(journal.Registry);
                if (selected is not null && ProviderInfo.IsOfxr(selected.Provider))
                {
                    verifyInstallation(selected);
                    try
                    {
                        await host.StartTray(selected.Executable);
                    }
                    finally
                    {
                        // This runs even if StartTray throws. When the tray has changed the shared
                        // Tig3r settings only outside its tray part, the new content becomes
                        // After, so Rollback's RequireCurrent accepts it instead of reporting an
                        // external edit. The entry always exists here, because nativeFiles adds
                        // that path for every Tig3r selection.
                        if (selected.Provider == ProviderId.Tig3r)
                        {
                            var settingsIndex = journal.Files.FindIndex(f => f.Path == host.Tig3rSettingsPath);
                            var file = journal.Files[settingsIndex];
                            var current = Read(file.Path);
                            if (current is not null && file.After is not null &&
                                Tig3rConfiguration.SameOutsideTray(file.After, current))
                            {
                                journal.Files[settingsIndex] = file with { After = current };
                                SafeFiles.AtomicWrite(storage.JournalPath, Json.Write(journal));
                            }
                        }
                    }
                }
                await host.Verify(selected, game.KeepVectorFeatures,
                    selected is null ? null : resolveRelease?.Invoke(selected.CatalogKey));
                // State changes only after Verify passes, and AppliedSetup is a deep copy of the
                // game.
                state.ActiveGameId = game.Id;
                state.ActiveProvider = game.Provider;
                state.AppliedSetup = Json.Read<GamePreset>(Json.Write(game));
                // The fingerprint is taken after every write, so the next Apply compares against
                // the new setup.
                state.LastAppliedFingerprint = Fingerprint();
                storage.Save(state);
                // Committed is saved before the journal is deleted, so if a crash happens in
                // between, Recover only finishes the cleanup and does not roll back.
                journal.Phase = "Committed";
                SafeFiles.AtomicWrite(storage.JournalPath, Json.Write(journal));
                CompleteJournal(journal);
                storage.Log($"Applied {game.Provider} for {game.Name}. Ready for next launch; no in-game performance claim.");
            }
            catch (Exception ex)
            {
                storage.Log("Switch failed: " + ex.Message);
                // If rollback also fails, CompleteJournal is never reached, so the journal stays
                // for Recover.
                try { await Rollback(journal, state); }
                catch (Exception rollbackFailure)
                {
                    throw new IOException(ex.Message + " Recovery requires attention: " +
                        rollbackFailure.Message + " The recovery journal and originals were preserved.", rollbackFailure);
                }
                throw new IOException(ex.Message + " The previous setup was restored.", ex);
            }
        }
        finally { Busy = false; gate.Release(); }
    }

    public async Task Recover(AppState state)
    {
        if (!await gate.WaitAsync(0)) throw new InvalidOperationException("Another operation is in progress.");
        Busy = true;
        try
        {
            // Returning inside try still runs the finally, which releases the semaphore.
            if (!RecoveryPending) return;
            host.RequireIdle(state.Games);
            // The journal comes from disk, so it is checked before any of its paths or values are
            // used.
            var journal = Json.Read<SwitchJournal>(File.ReadAllText(storage.JournalPath));
            ValidateJournal(journal);
            if (journal.Phase == "Committed") { CompleteJournal(journal); return; }
            await Rollback(journal, state);
        }
        finally { Busy = false; gate.Release(); }
    }

    /// <summary>
    /// Every file is checked before anything changes; each must match its Before or After. Then the
    /// tray stops, registry values and files are restored, the previous tray is restarted and
    /// verified, and the recorded state fields come back.
    /// </summary>
    private async Task Rollback(SwitchJournal journal, AppState state)
    {
        ValidateJournal(journal);
        host.RequireIdle(state.Games);
        foreach (var file in journal.Files) RequireCurrent(file, allowAfter: true);
        await host.StopTray();
        var current = host.Layers();
        var registryRestore = new List<RegistryChange>();
        foreach (var change in journal.Registry)
        {
            // Registrations are matched by Identity, and one that is gone stops recovery.
            LayerRegistration live = current.SingleOrDefault(r => r.Identity == change.Before.Identity) ??
                throw new IOException("A VectorXR registration disappeared during recovery.");
            // The live value must be either Before or After. For Before 1 and After 0: live 1
            // needs nothing, live 0 is set back to 1, and any other value throws.
            if (live.Value != change.Before.Value && live.Value != change.After)
                throw new IOException("VectorXR registration was edited externally.");
            if (live.Value != change.Before.Value)
                registryRestore.Add(new RegistryChange(live, change.Before.Value));
        }
        await host.SetVector(registryRestore);
        // Files are restored in reverse order of how they were applied; a null Before deletes the
        // file.
        foreach (var file in ((IEnumerable<FileMutation>)journal.Files).Reverse())
        {
            RequireCurrent(file, allowAfter: true);
            Write(file.Path, file.Before);
        }
        if (journal.PreviousTray is not null)
        {
            verifyInstallation(journal.PreviousTray);
            await host.StartTray(journal.PreviousTray.Executable);
        }
        // Verify is told whether any VectorXR registration is enabled after the restore.
        if (journal.PreviousTray is not null)
            await host.Verify(journal.PreviousTray, host.Layers().Any(r => r.Vector && r.Enabled),
                resolveRelease?.Invoke(journal.PreviousTray.CatalogKey));
        // Only these three fields return to their previous values; games and installations keep
        // their current values.
        state.ActiveGameId = journal.Previous.ActiveGameId;
        state.ActiveProvider = journal.Previous.ActiveProvider;
        state.AppliedSetup = journal.Previous.AppliedSetup;
        state.LastAppliedFingerprint = Fingerprint();
        storage.Save(state);
        journal.Phase = "Recovered";
        CompleteJournal(journal);
    }

    /// <summary>
    /// Rejects a journal with another schema, more than 20 files or more than 16 registry changes.
    /// It also rejects any path outside a set built from the host paths, the two framegen
    /// snapshots, per-game Tig3r files and OFXR preset paths, and any duplicate path.
    /// </summary>
    private void ValidateJournal(SwitchJournal journal)
    {
        if (journal.Schema != 1 || journal.Files.Count > 20 || journal.Registry.Count > 16)
            throw new InvalidDataException("Unknown recovery journal.");
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            host.TraySettingsPath, host.VectorSettingsPath,
            Path.Combine(storage.Root, "vector-framegen-original.json"),
            Path.Combine(storage.Root, "vector-framegen-last.json"),
            host.Tig3rSettingsPath
        };
        // Each previous game, plus the previous applied setup, adds its Tig3r file (when it has an
        // executable) and one preset path per OFXR installation.
        foreach (var game in journal.Previous.Games.Concat(
            journal.Previous.AppliedSetup is null ? [] : [journal.Previous.AppliedSetup]))
        {
            if (!string.IsNullOrWhiteSpace(game.Executable)) allowed.Add(host.Tig3rGameSettingsPath(game));
            foreach (var installation in journal.Previous.Installations.Where(i =>
                         ProviderInfo.IsOfxr(i.Provider)))
                allowed.Add(storage.PresetPath(game.Id, installation.Provider, installation.Version));
        }
        if (journal.Files.Any(f => !allowed.Contains(f.Path)) ||
            journal.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() !=
                journal.Files.Count)
            throw new InvalidDataException("Recovery contains an unexpected file.");
        if (journal.PreviousTray is not null) verifyInstallation(journal.PreviousTray);
        // Registry changes must target a VectorXR registration under OpenXrRegistry.OpenXr with
        // both values 0 or 1.
        if (journal.Registry.Any(c =>
                !c.Before.Vector || c.Before.Key != OpenXrRegistry.OpenXr ||
                    c.Before.Value is not (0 or 1) || c.After is not (0 or 1)))
            throw new InvalidDataException("Recovery contains an unexpected registration.");
    }
    private void CompleteJournal(SwitchJournal journal)
    {
        // Deleting the journal is what clears RecoveryPending.
        File.Delete(storage.JournalPath); storage.CleanupCompletedOperations();
    }
    /// <summary>
    /// Null stands for an absent file throughout the journal.
    /// </summary>
    private static byte[]? Read(string path)
    {
        SafeFiles.NoLinks(path);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
    private static void Write(string path, byte[]? bytes)
    {
        SafeFiles.NoLinks(path);
        // If the file's hash already equals the hash of the wanted bytes, the file is left
        // untouched; null bytes delete it.
        if (SafeFiles.HashFile(path) == (bytes is null ? null : SafeFiles.Hash(bytes))) return;
        if (bytes is null) { if (File.Exists(path)) File.Delete(path); }
        else SafeFiles.AtomicWrite(path, bytes);
    }
    /// <summary>
    /// The first call for a path takes Before from disk. Later calls replace only After, so Before
    /// stays the earliest snapshot and each path appears once.
    /// </summary>
    private static void AddFile(SwitchJournal journal, string path, byte[]? after)
    {
        var index = journal.Files.FindIndex(f => f.Path == path);
        if (index >= 0) journal.Files[index] = journal.Files[index] with { After = after };
        else journal.Files.Add(new FileMutation(path, Read(path), after));
    }
    private static void RequireCurrent(FileMutation file, bool allowAfter)
    {
        var current = SafeFiles.HashFile(file.Path);
        var before = file.Before is null ? null : SafeFiles.Hash(file.Before);
        var after = file.After is null ? null : SafeFiles.Hash(file.After);
        // Passing requires the current hash to equal Before, or, when allowAfter is set, After.
        if (current != before && (!allowAfter || current != after))
            throw new IOException("An external edit was preserved: " + file.Path);
    }
}
