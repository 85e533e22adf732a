/*
 * Holds one provider's tuning choices as a record, so two instances compare equal when every
 * property matches. Defaults supplies the starting values for each provider. Any provider not
 * listed, including Off, gets the plain property initialisers.
 */
using System.IO.Compression;

namespace Mirinor.OpenXR;

public sealed record EngineSettings
{
    public string Method { get; set; } = "nvidia";
    public string Multiplier { get; set; } = "2x";
    public string Quality { get; set; } = "medium";
    public int FlowResolution { get; set; } = 50;
    public bool PreferFps { get; set; } = true;
    public bool LowerVram { get; set; } = true;
    public bool Overlay { get; set; } = true;
    public string OverlayPosition { get; set; } = "upper_right";
    public bool Hybrid { get; set; }
    public bool HybridDepthSearch { get; set; }
    public bool HudFix { get; set; }
    public string OverlaySize { get; set; } = "big";
    public bool OverlayLatency { get; set; } = true;
    public bool OverlayMultiplier { get; set; } = true;
    public bool OverlayHybridStatus { get; set; } = true;

    /// <summary>
    /// VectorXR, Tig3r and Djules override only the listed properties and keep every other
    /// initialiser value.
    /// </summary>
    public static EngineSettings Defaults(ProviderId id) => id switch
    {
        ProviderId.VectorXR => new EngineSettings { Method = "interpolate", Multiplier = "dynamic", Quality = "balanced" },
        ProviderId.Tig3r => new EngineSettings { Method = "ofxr_new", LowerVram = false, OverlayPosition = "elliott_bottom" },
        ProviderId.Djules => new EngineSettings { Method = "fidelityfx" },
        _ => new EngineSettings()
    };
}
