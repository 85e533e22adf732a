/*
 * Models for a compatibility catalog: per-provider releases with URL, SHA-256 hash, size and
 * feature flags, blocked provider and version combinations, and a payload paired with a signature.
 */
namespace Mirinor.OpenXR;

public sealed record CatalogRelease
{
    public ProviderId Provider { get; set; }
    public string Version { get; set; } = "";
    public string Repository { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Executable { get; set; } = "OFXRBridgeTray.exe";
    public string ArchiveRoot { get; set; } = "";
    /// <summary>
    /// Record equality compares this dictionary by reference, so two releases with identical file
    /// entries in separate dictionaries are unequal.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new();
    public string Compatibility { get; set; } = "Experimental — headset validation pending";
    public bool NativeDlss { get; set; }
    public bool DjulesHybrid { get; set; }
    public bool DjulesFourX { get; set; }
    public bool DjulesHudFix { get; set; }
    public string SettingsContract { get; set; } = string.Empty;
    public bool Prerelease { get; set; }
    public string MinimumSwitcherVersion { get; set; } = "0.1.0";
    /// <summary>
    /// Computed on every read from Provider's string form and Version, e.g. Version "1.2.0" gives
    /// "&lt;provider&gt;:1.2.0".
    /// </summary>
    public string Key => Provider + ":" + Version;
}
public sealed record CompatibilityBlock(ProviderId Provider, string Version, string VectorVersion, string Reason);
/// <summary>
/// BlockedCombinations defaults to null rather than an empty list, so readers must handle null.
/// </summary>
public sealed record CompatibilityCatalog(int Schema, string Product, List<CatalogRelease> Releases, List<CompatibilityBlock>? BlockedCombinations = null, long Revision = 0);
public sealed record SignedDocument(string Payload, string Signature);
