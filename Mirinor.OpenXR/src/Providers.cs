namespace Mirinor.OpenXR;

public enum ProviderId { Off, Djules, Elliott, VectorXR, Tig3r }
public enum BackgroundCheckMode { Stopped, VisibleStatus, PendingRemoval }

public interface IProviderAdapter
{
    ProviderId Id { get; }

    /// <summary>
    /// True when the provider's own official installer and uninstaller own this asset, and MIRINOR only
    /// prepares its settings and recovery records. False means MIRINOR installs the catalog package itself.
    /// </summary>
    bool UsesOfficialInstaller { get; }

    /// <summary>
    /// release defaults to null, so a configuration can be prepared without a catalogue release.
    /// </summary>
    string PrepareConfiguration(string existing, GamePreset game, bool enableFrameGeneration, bool keepOtherFeatures,
        CatalogRelease? release = null);

    /// <summary>Fail before activation when MIRINOR could not express feature choices losslessly.</summary>
    void ValidateCapabilities(CatalogRelease release, EngineSettings settings);
}
