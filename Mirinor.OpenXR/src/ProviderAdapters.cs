/*
 * Maps each provider to an adapter that turns a game preset into that provider's configuration
 * text and checks that a catalog release supports the chosen engine settings. Two adapters share
 * one configuration patcher, and each of the others uses its own. Only one adapter reports that it
 * uses the official installer. ProviderAdapters holds one instance per provider and looks them up
 * by id.
 */
namespace Mirinor.OpenXR;

public sealed class DjulesAdapter : IProviderAdapter
{
    public ProviderId Id => ProviderId.Djules;
    public bool UsesOfficialInstaller => false;
    public string PrepareConfiguration(string? existing, GamePreset game, bool enableFrameGeneration,
        bool keepOtherFeatures, CatalogRelease? release = null)
        => OfxrConfiguration.Patch(existing, Id, game.For(Id), release);

    public void ValidateCapabilities(CatalogRelease release, EngineSettings settings)
    {
        if (release.Provider != Id) throw new InvalidDataException("Incorrect provider capabilities.");
        // Capabilities are checked by patching an empty configuration with these settings and this
        // release; the text it returns is discarded.
        OfxrConfiguration.Patch("", Id, settings, release);
    }
}

public sealed class ElliottAdapter : IProviderAdapter
{
    public ProviderId Id => ProviderId.Elliott;
    public bool UsesOfficialInstaller => false;
    public string PrepareConfiguration(string? existing, GamePreset game, bool enableFrameGeneration,
        bool keepOtherFeatures, CatalogRelease? release = null)
        => OfxrConfiguration.Patch(existing, Id, game.For(Id), release);

    public void ValidateCapabilities(CatalogRelease release, EngineSettings settings)
    {
        // General settings validation runs first, then the dlss method also needs a release
        // flagged with native DLSS.
        OfxrConfiguration.Validate(Id, settings);
        if (settings.Method == "dlss" && !release.NativeDlss)
            throw new InvalidDataException("This Elliott release does not include native DLSS frame generation.");
    }
}

public sealed class VectorAdapter : IProviderAdapter
{
    public ProviderId Id => ProviderId.VectorXR;
    public bool UsesOfficialInstaller => true;
    public string PrepareConfiguration(string? existing, GamePreset game, bool enableFrameGeneration,
        bool keepOtherFeatures, CatalogRelease? release = null)
        => VectorConfiguration.Patch(existing, game, enableFrameGeneration, keepOtherFeatures);

    public void ValidateCapabilities(CatalogRelease release, EngineSettings settings)
    {
        // Only interpolate and extrapolate are accepted, compared case-sensitively; the release is
        // not consulted.
        if (!new[] { "interpolate", "extrapolate" }.Contains(settings.Method, StringComparer.Ordinal))
            throw new InvalidDataException("Unsupported VectorXR method.");
    }
}

public sealed class Tig3rAdapter : IProviderAdapter
{
    public ProviderId Id => ProviderId.Tig3r;
    public bool UsesOfficialInstaller => false;
    public string PrepareConfiguration(string? existing, GamePreset game, bool enableFrameGeneration,
        bool keepOtherFeatures, CatalogRelease? release = null)
    {
        // A release is required here; without one, preparation stops before any patching, and
        // otherwise the same checks as ValidateCapabilities run first.
        ValidateCapabilities(release ?? throw new InvalidDataException("Verified tig3rmast3r settings metadata is required."), game.For(Id));
        return Tig3rConfiguration.Patch(existing, game.For(Id), enableFrameGeneration);
    }

    public void ValidateCapabilities(CatalogRelease release, EngineSettings settings)
    {
        // The release must belong to this provider and use the settings contract this code
        // understands; any other contract is reported as needing a newer version.
        if (release.Provider != Id || release.SettingsContract != Tig3rConfiguration.Contract)
            throw new InvalidDataException("This tig3rmast3r settings format requires a newer MIRINOR version.");
        if (settings.Method == "dlss" && !release.NativeDlss)
            throw new InvalidDataException("This release does not include DLSS frame generation.");
        Tig3rConfiguration.Validate(settings);
    }
}

public static class ProviderAdapters
{
    private static readonly IProviderAdapter[] Adapters =
        { new DjulesAdapter(), new ElliottAdapter(), new VectorAdapter(), new Tig3rAdapter() };
    /// <summary>
    /// Single throws if zero or several adapters have the id, so each ProviderId value needs
    /// exactly one entry in the array.
    /// </summary>
    public static IProviderAdapter For(ProviderId id) => Adapters.Single(a => a.Id == id);
}
