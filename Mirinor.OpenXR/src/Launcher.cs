/*
 * Turns command-line arguments into launch options, picks one saved game preset with a provider
 * from them, and applies that preset without user interaction. Parse enforces which options may be
 * combined. Resolve matches the preset in AppState and returns a copy with its Provider
 * overwritten. StartupLaunch.Apply refuses to run while a recovery is pending, when setup drifted
 * since the last apply, or when the saved provider version is missing or a compatibility issue
 * blocks, and only then hands the preset to the switch coordinator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Mirinor.OpenXR;

public sealed record LaunchOptions(bool ApplyDefault = false,
    string? Game = null, ProviderId? Provider = null, bool Minimized = false,
    string? ResultPath = null)
{
    /// <summary>
    /// True for either apply form; Parse only lets Game be set together with Provider.
    /// </summary>
    public bool ApplyOnce => ApplyDefault || Game is not null;

    public static LaunchOptions Parse(string[] args)
    {
        bool applyDefault = false, tray = false;
        string? game = null, resultPath = null;
        ProviderId? provider = null;
        // Keys are recorded after alias mapping, so "--minimized" after "--tray" is a duplicate;
        // ordinal comparison makes "--TRAY" a separate, unknown option.
        HashSet<string> seen = new(StringComparer.Ordinal);
        for (int i = 0; i < args.Length; i++)
        {
            string key = args[i] is "--minimized" or "--start-minimized"
                ? "--tray" : args[i];
            if (!seen.Add(key)) throw new ArgumentException(
                "Duplicate option: " + key);
            switch (key)
            {
                case "--apply-default": applyDefault = true; break;
                case "--tray": tray = true; break;
                case "--game": game = Value(args, ref i, key); break;
                case "--provider":
                    // The value is lower-cased first, so "Kestrel" and "KESTRELWING" both map to
                    // ProviderId.Tig3r.
                    provider = Value(args, ref i, key).ToLowerInvariant() switch
                    {
                        "off" => ProviderId.Off,
                        "harbor" => ProviderId.Djules,
                        "marlow" => ProviderId.Elliott,
                        "vectorxr" => ProviderId.VectorXR,
                        "kestrel" or "kestrelwing" => ProviderId.Tig3r,
                        _ => throw new ArgumentException("Provider must be off, harbor, marlow, vectorxr or kestrel.")
                    };
                    break;
                case "--result":
                    resultPath = Value(args, ref i, key);
                    // "C:\out\r.json" passes; "r.json" or "C:\out\r.txt" fails.
                    if (!Path.IsPathFullyQualified(resultPath)
                        || !resultPath.EndsWith(".json",
                            StringComparison.OrdinalIgnoreCase))
                        throw new ArgumentException(
                            "--result requires an absolute .json output path.");
                    break;
                default: throw new ArgumentException("Unknown option: " + key);
            }
        }
        // Accepted shapes are "--apply-default" alone or "--game" with "--provider"; "--provider
        // off" without "--game" fails at the next check.
        if (applyDefault && (game is not null || provider is not null))
            throw new ArgumentException(
                "Use --apply-default OR --game with --provider.");
        if ((game is null) != (provider is null))
            throw new ArgumentException(
                "--game and --provider must be supplied together.");
        // "--tray" may stand alone, but "--result" needs one of the apply shapes.
        if (resultPath is not null && !applyDefault && game is null)
            throw new ArgumentException("--result requires an apply command.");
        return new(applyDefault, game, provider, tray, resultPath);
    }

    public GamePreset Resolve(AppState state)
    {
        string? selector = ApplyDefault ? state.Startup.GameId : Game;
        if (string.IsNullOrWhiteSpace(selector))
            throw new InvalidOperationException(
                "Choose a default game and provider in Startup settings first.");
        // Preset ID is matched first; name or executable is tried only for "--game", so a stale
        // startup ID reports "not found" instead of matching by name.
        GamePreset[] games = [.. state.Games.Where(g =>
            g.Id.Equals(selector, StringComparison.OrdinalIgnoreCase))];
        if (games.Length == 0 && !ApplyDefault)
            games = [.. state.Games.Where(g => g.Name.Equals(
                    selector, StringComparison.OrdinalIgnoreCase)
                || g.Executable.Equals(selector, StringComparison.OrdinalIgnoreCase))];
        // Both zero and several matches fail, so two presets sharing a name need the executable or
        // ID.
        if (games.Length != 1)
            throw new InvalidOperationException(games.Length == 0
                ? "The startup game preset was not found."
                : "Game name is ambiguous. Use its executable path or preset ID.");
        // The matched preset is round-tripped through Json before its Provider is set;
        // Provider!.Value relies on Parse pairing "--game" with "--provider".
        GamePreset clone = Json.Read<GamePreset>(Json.Write(games[0]));
        clone.Provider = ApplyDefault ? state.Startup.Provider : Provider!.Value;
        // The startup provider comes from saved state, so an undefined enum value is caught here.
        if (!Enum.IsDefined(clone.Provider))
            throw new InvalidDataException("Invalid startup provider.");
        return clone;
    }

    static string Value(string[] args, ref int i, string key)
    {
        // Advancing i makes the loop skip the consumed value; a following "--" token or blank
        // counts as missing.
        if (++i >= args.Length || args[i].StartsWith("--", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(args[i]))
            throw new ArgumentException("Missing value for " + key);
        return args[i];
    }
}

public static class StartupLaunch
{
    public static async Task Apply(Storage storage, AppState state,
        ISwitchHost host, Catalog catalog, GamePreset preset)
    {
        host.RequireIdle(state.Games);
        ProviderManager providers = new(storage, catalog, host);
        SwitchCoordinator switches = new(storage, host, catalog.Verify,
            catalog.ValidateCoexistence, catalog.Get);
        // A pending install, removal or switch recovery stops automatic application.
        if (providers.InstallationRecoveryPending
            || providers.RemovalRecoveryPending || switches.RecoveryPending)
            throw new InvalidOperationException(
                "Recover the pending operation in MIRINOR before automatic application.");
        string current = switches.Fingerprint();
        // Fails only when an earlier apply saved a fingerprint, the current one differs, and that
        // exact fingerprint was not reviewed; with no saved fingerprint it passes.
        if (state.LastAppliedFingerprint is not null
            && state.LastAppliedFingerprint != current
            && state.LastReviewedFingerprint != current)
            throw new InvalidOperationException(
                "Setup changed outside MIRINOR. Open MIRINOR and Rescan setup before automatic application.");
        // Off needs no game executable.
        if (preset.Provider != ProviderId.Off && !File.Exists(preset.Executable))
            throw new IOException("The startup game executable is missing.");
        // Installations sharing an executable path, ignoring case, keep only the first.
        List<Installation> discovered = [.. providers.Discover(state)
            .DistinctBy(i => i.Executable, StringComparer.OrdinalIgnoreCase)];
        Installation? target = null;
        if (preset.Provider != ProviderId.Off)
        {
            // With no saved version for the provider, selectedVersion is null and only an
            // installation whose Version is null can match.
            string? selectedVersion = preset.Versions.GetValueOrDefault(preset.Provider);
            target = discovered.FirstOrDefault(i => i.Provider == preset.Provider
                && i.Version == selectedVersion)
                ?? throw new InvalidOperationException(
                    "The saved provider version is not installed. Install and save the desired version in MIRINOR first.");
            ProviderAdapters.For(target.Provider)
                .ValidateCapabilities(catalog.Get(target.CatalogKey), preset.For(target.Provider));
        }
        CompatibilityIssue? blocking = CompatibilityChecks
            .Read(preset, host.VectorSettingsPath, host.Layers())
            .FirstOrDefault(i => i.BlocksApply);
        if (blocking is not null)
            throw new InvalidOperationException(blocking.Message);
        // Installations are replaced only after every check passed, and the fingerprint taken
        // earlier goes to the switch.
        state.Installations = discovered;
        await switches.Apply(state, preset, target, current);
    }
}

public static class BackgroundMonitoring
{
    /// <summary>
    /// Busy always stops; a visible window gets status checks; hidden, it checks only while a
    /// removal is pending, so Mode(false, false, false) is Stopped.
    /// </summary>
    public static BackgroundCheckMode Mode(bool visible, bool busy, bool pendingRemoval)
    {
        if (busy) return BackgroundCheckMode.Stopped;
        if (visible) return BackgroundCheckMode.VisibleStatus;
        return pendingRemoval ? BackgroundCheckMode.PendingRemoval : BackgroundCheckMode.Stopped;
    }
}
