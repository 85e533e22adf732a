namespace Mirinor.OpenXR;

public enum ProviderId { Off, Djules, Elliott, VectorXR, Tig3r }
public enum BackgroundCheckMode { Stopped, VisibleStatus, PendingRemoval }

public interface IProviderAdapter
{
    ProviderId Id { get; }

    /// <summary>
    /// True when the managed Catalogue use step owns this asset. False means MIRINOR only prepares MIRINOR
    /// settings and ownership records for an external provider's own documented install/uninstaller.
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
