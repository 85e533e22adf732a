/*
 * Holds the application's saved state: game presets, detected installations, window and theme
 * choices, startup preferences and fingerprints of the last applied and reviewed setups. Each
 * GamePreset keeps engine settings per provider, created lazily by For, and for the Tig3r provider
 * also keeps one settings set per generation route, so switching routes brings back earlier
 * choices.
 */
namespace Mirinor.OpenXR;

public sealed record GamePreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "New game";
    public string Executable { get; set; } = "";
    public ProviderId Provider { get; set; }
    public bool KeepVectorFeatures { get; set; }
    public bool ExperimentalAcknowledged { get; set; }
    public Dictionary<ProviderId, EngineSettings> Settings { get; set; } = [];
    public Dictionary<ProviderId, string> Versions { get; set; } = [];
    public Dictionary<string, EngineSettings> Tig3rRoutes { get; set; } = [];
    /// <summary>
    /// The first lookup for a provider stores EngineSettings.Defaults for it, so this getter
    /// changes Settings.
    /// </summary>
    public EngineSettings For(ProviderId id) { if (!Settings.TryGetValue(id, out var s)) Settings[id] = s = EngineSettings.Defaults(id); return s; }
    public void SelectTig3rRoute(string route) {
        // An unsupported route throws before any state changes.
        if (!Tig3rConfiguration.Routes.Contains(route)) throw new InvalidDataException("Unsupported tig3rmast3r generation mode.");
        var current = For(ProviderId.Tig3r);
        // A copy of the outgoing settings is saved under its own Method, so returning to that
        // route later restores it.
        Tig3rRoutes[current.Method] = current with { };
        var chosen = Tig3rRoutes.GetValueOrDefault(route) ?? EngineSettings.Defaults(ProviderId.Tig3r) with { Method = route };
        // Overlay and its position always follow the user across routes: switching from route A to
        // B and back restores A's settings but keeps B's overlay.
        Settings[ProviderId.Tig3r] = chosen with { Overlay = current.Overlay, OverlayPosition = current.OverlayPosition };
    }
    public override string ToString() => Name;
}
public sealed record Installation(ProviderId Provider, string Version, string Directory, string Executable, string CatalogKey);
public sealed record AppState
{ public int Schema { get; set; } = 1; public List<GamePreset> Games { get; set; } = []; public List<GamePreset> DuplicateGamePresets { get; set; } = [];
public string? ProviderRoot { get; set; } public WindowPlacement? Window { get; set; } public List<Installation> Installations { get; set; } = [];
public string? SelectedGameId { get; set; } public bool LightTheme { get; set; } public string? ActiveGameId { get; set; } public ProviderId ActiveProvider { get; set; }
public string? LastAppliedFingerprint { get; set; } public string? LastReviewedFingerprint { get; set; } public GamePreset? AppliedSetup { get; set; } public StartupPreferences Startup { get; set; } = new(); }
public sealed record StartupPreferences { public string? GameId { get; set; } public ProviderId Provider { get; set; } public bool ApplyOnLaunch { get; set; } public bool StartMinimized { get; set; } }
