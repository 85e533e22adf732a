/*
 * Lists the known upscaling providers with their display names and repositories. NameOf and IsOfxr
 * answer lookups by id, and DisplayOrder sets the order in which providers are shown.
 */
namespace Mirinor.OpenXR;

public sealed record ProviderInfo(ProviderId Id, string Name, string Repository)
{
    public static readonly ProviderInfo[] All =
    [
        new(ProviderId.Djules, "djules OFXR", "djules75/OFXR-Bridge"),
        new(ProviderId.Elliott, "elliott OFXR", "elliotttate/OFXR-Bridge"),
        new(ProviderId.VectorXR, "VectorXR", "DienerTech/vectorxr"),
        new(ProviderId.Tig3r, "tig3rmast3r OFXR", "tig3rmast3r/OFXR-Bridge")
    ];

    /// <summary>
    /// Off is not in All, so it and any unlisted id resolve to "Off".
    /// </summary>
    public static string NameOf(ProviderId id) => All.FirstOrDefault(p => p.Id == id)?.Name ?? "Off";

    public static bool IsOfxr(ProviderId id) => id is ProviderId.Djules or ProviderId.Elliott or ProviderId.Tig3r;

    /// <summary>
    /// Each access builds a new array that ends with Off.
    /// </summary>
    public static ProviderId[] DisplayOrder => [ProviderId.Djules, ProviderId.Elliott, ProviderId.Tig3r, ProviderId.VectorXR, ProviderId.Off];
}
