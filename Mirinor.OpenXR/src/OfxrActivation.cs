/*
 * Decides whether the enabled OpenXR and Vulkan layer registrations of this layer family point at
 * the files of a given installation. Expected hashes come from a catalog release's file list when
 * one is given. Otherwise the matching DLLs found under the installation directory are hashed. The
 * registered libraries are then hashed and compared against those expected values.
 */
namespace Mirinor.OpenXR;

public static class OfxrActivation
{
    private const string LayerDll = "XR_APILAYER_XRFrameBridge_diagnostic.dll";
    private const string X86Dll = "ofxr_x86/XR_APILAYER_XRFrameBridge_diagnostic.dll";
    private const string VulkanDll = "OFXR_vulkan_queue_layer.dll";

    public static bool Matches(Installation installation, IReadOnlyList<LayerRegistration> layers,
        CatalogRelease? release = null)
    {
        var active = layers.Where(r => r.Ofxr && r.Enabled &&
            r.Key == OpenXrRegistry.OpenXr).ToArray();
        var vulkan = layers.Where(r => r.Ofxr && r.Enabled &&
            r.Key == OpenXrRegistry.Vulkan).ToArray();
        // One or two OpenXR registrations are allowed, the main layer plus an optional companion,
        // and at most one Vulkan registration; any other count fails.
        if (active.Length is < 1 or > 2 || vulkan.Length > 1) return false;
        string? mainHash;
        string? companionHash = null;
        string? vulkanHash;
        if (release is not null)
        {
            // The release must describe this exact installation, so a key or provider mismatch
            // fails before any hashing.
            if (release.Key != installation.CatalogKey || release.Provider != installation.Provider) return false;
            var main = release.Files.Where(p => Path.GetFileName(p.Key) == LayerDll && p.Key != X86Dll).ToArray();
            var layerVulkan = release.Files.Where(p => Path.GetFileName(p.Key) == VulkanDll).ToArray();
            if (main.Length != 1 || layerVulkan.Length > 1) return false;
            mainHash = main[0].Value;
            // With no Vulkan entry, SingleOrDefault yields a default pair whose Value is null, so
            // vulkanHash stays null.
            vulkanHash = layerVulkan.SingleOrDefault().Value;
            // Only this provider's release supplies a companion hash for the x86 copy; for other
            // providers a second OpenXR registration cannot match.
            if (release.Provider == ProviderId.Djules) companionHash = release.Files.GetValueOrDefault(X86Dll);
        }
        else
        {
            // As above, the x86 copy is left out of the main match.
            var x86 = Path.GetFullPath(Path.Combine(installation.Directory, X86Dll));
            var dlls = Directory.GetFiles(installation.Directory, LayerDll, SearchOption.AllDirectories)
                .Where(p => !string.Equals(Path.GetFullPath(p), x86, StringComparison.OrdinalIgnoreCase)).ToArray();
            var layerVulkan = Directory.GetFiles(installation.Directory, VulkanDll, SearchOption.AllDirectories);
            if (dlls.Length != 1 || layerVulkan.Length > 1) return false;
            // This branch never sets companionHash, so only a single OpenXR registration can pass
            // here.
            mainHash = SafeFiles.HashFile(dlls[0]);
            vulkanHash = layerVulkan.Length == 1 ? SafeFiles.HashFile(layerVulkan[0]) : null;
        }
        // A companion with the same hash as the main DLL would make the counts below ambiguous, so
        // that case is rejected.
        if (mainHash is null || mainHash == companionHash) return false;
        var hashes = active.Select(r => SafeFiles.HashFile(r.Library)).ToArray();
        // Exactly one registration must hash to the main DLL; two registrations both pointing at
        // it fail here.
        if (hashes.Count(h => h == mainHash) != 1) return false;
        if (hashes.Length == 2 && (companionHash is null || hashes.Count(h => h == companionHash) != 1)) return false;
        // A registered Vulkan layer needs a known Vulkan hash to match; with no Vulkan
        // registration the check passes.
        return vulkan.Length == 0 || vulkanHash is not null && SafeFiles.HashFile(vulkan[0].Library) == vulkanHash;
    }
}
