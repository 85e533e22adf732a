/*
 * Records one comparison run of a game under a provider, with its settings, runtime and observed
 * frame rates.
 */
using System.Text.Json;
namespace Mirinor.OpenXR;

public sealed record ComparisonNote(DateTimeOffset Time, string Game, string Executable, ProviderId Provider,
    string Version, EngineSettings Settings, bool KeepVectorFeatures, string Runtime, string RenderFps,
    string DisplayFps, string Notes)
{
    public string SetupSource { get; init; } = "Selected preset (legacy note)";
}
