/*
 * Decides whether the selected game's setup matches the last applied one. It first checks
 * verification, provider, id and the KeepVectorFeatures flag. It then compares that provider's
 * version and engine settings.
 */
namespace Mirinor.OpenXR;

public static class SetupSelection
{
    public static bool MatchesApplied(AppState state, GamePreset? selected, bool verified)
    {
        var applied = state.AppliedSetup;
        if (!verified || selected is null || applied is null ||
            state.ActiveProvider != applied.Provider ||
            applied.Id != selected.Id || applied.Provider != selected.Provider ||
            applied.KeepVectorFeatures != selected.KeepVectorFeatures)
            return false;
        // Missing settings entries are compared as the provider defaults, so an absent entry
        // equals explicitly stored defaults under record value equality.
        return selected.Provider == ProviderId.Off ||
            applied.Versions.GetValueOrDefault(selected.Provider) == selected.Versions.GetValueOrDefault(selected.Provider) &&
            applied.Settings.GetValueOrDefault(selected.Provider, EngineSettings.Defaults(selected.Provider)) ==
                selected.Settings.GetValueOrDefault(selected.Provider, EngineSettings.Defaults(selected.Provider));
    }
}
