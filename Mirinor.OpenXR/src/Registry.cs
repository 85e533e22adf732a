/*
 * Lists implicit OpenXR and Vulkan layer registrations from the registry as LayerRegistration
 * rows, each carrying its hive ("User"/"Machine"), view (64/32), key, manifest path, DWORD value,
 * and the name and library read from the manifest. SetVectorBatch changes only existing Vector
 * enable flags. It validates every change first, then writes each one with a compare-and-set
 * against the value seen at inspection. If a write fails, it undoes the writes already made, in
 * reverse order. Validate and Write map the hive and view strings in a row back to registry
 * handles, so rows must keep the exact forms Read produces.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Mirinor.OpenXR;

/// <summary>
/// Before is the row as it was read, including its current Value; After is the DWORD to write.
/// Validate limits both values to 0 or 1.
/// </summary>
public sealed record RegistryChange(LayerRegistration Before, int After);

public static class OpenXrRegistry
{
    public const string OpenXr = @"SOFTWARE\Khronos\OpenXR\1\ApiLayers\Implicit";
    public const string Vulkan = @"SOFTWARE\Khronos\Vulkan\ImplicitLayers";

    /// <summary>
    /// Visits HKCU 64-bit, then HKLM 64-bit and HKLM 32-bit, reading both keys in each. Only values
    /// whose data is an int are listed.
    /// </summary>
    public static List<LayerRegistration> Read()
    {
        var rows = new List<LayerRegistration>();

        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })

        foreach (var key in new[] { OpenXr, Vulkan })
        {
            // HKCU software keys are shared between the 32- and 64-bit views, so reading both
            // would list every user value twice. Off Windows (Mono) HKLM has one view too.
            if (view is RegistryView.Registry32 && (hive is RegistryHive.CurrentUser || Path.DirectorySeparatorChar == '/'))
                continue;

            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var openKey = baseKey.OpenSubKey(key);

            if (openKey == null)
                continue;

            foreach (var manifest in openKey.GetValueNames())
            {
                var raw = openKey.GetValue(manifest);
                if (raw is not int disableValue)
                    continue;

                var name = "Unknown";
                var library = "";
                try
                {
                    // Manifests larger than 1 MiB (1,048,576 bytes) are skipped entirely and get
                    // no row.
                    if (new FileInfo(manifest).Length > 1_048_576)
                        continue;

                    var doc = JsonNode.Parse(File.ReadAllText(manifest));
                    // OpenXR manifests use "api_layer" and Vulkan manifests use "layer".
                    var layer = doc?["api_layer"] ?? doc?["layer"];
                    name = layer?["name"]?.GetValue<string>() ?? "Unknown";
                    var pathValue = layer?["library_path"]?.GetValue<string>();

                    if (!string.IsNullOrEmpty(pathValue))
                    {
                        // A relative library_path is resolved against the manifest's folder, so
                        // "bin\a.dll" in C:\L\x.json gives C:\L\bin\a.dll. A rooted path replaces
                        // the folder, because Path.Combine returns the second argument when it is
                        // rooted.
                        var manifestDir = Path.GetDirectoryName(manifest)!;
                        library = Path.GetFullPath(Path.Combine(manifestDir, pathValue));
                    }
                }
                catch (Exception ex) when (
                    ex is IOException
                    or UnauthorizedAccessException
                    or System.Text.Json.JsonException
                    or ArgumentException)
                {
                    // A missing, unreadable or malformed manifest still produces a row with an
                    // empty library. Its name is taken from the file name, so stale registrations
                    // stay visible.
                    var manifestName = Path.GetFileName(manifest);
                    if (manifestName.Contains("XRFrameBridge", StringComparison.OrdinalIgnoreCase) ||
                        manifestName.Contains("OFXR", StringComparison.OrdinalIgnoreCase))
                        name = "OFXR stale registration";
                    if (manifestName == "XR_APILAYER_DIENERTECH_VECTORXR.json")
                        name = "XR_APILAYER_DIENERTECH_VECTORXR";
                }

                rows.Add(new LayerRegistration(
                    hive == RegistryHive.CurrentUser ? "User" : "Machine",
                    view == RegistryView.Registry64 ? 64 : 32,
                    key,
                    manifest,
                    disableValue,
                    name,
                    library));
            }
        }

        return rows;
    }

    /// <summary>
    /// Changes only VectorXR's existing enable flag(s). All validation happens before any mutation and a
    /// failed multi-hive change is restored to the previous values before reporting failure.
    /// </summary>
    public static void SetVectorBatch(IReadOnlyList<RegistryChange> changes)
    {
        // At most 16 changes are accepted in one batch.
        if (changes.Count > 16)
            throw new InvalidDataException("Too many layer changes.");

        // Every change is validated before the first write, so a single invalid change aborts the
        // batch with nothing written.
        foreach (var change in changes)
            Validate(change);

        var applied = new List<RegistryChange>();
        try
        {
            foreach (var change in changes)
            {
                // Write checks that the current value still equals Before.Value, which catches
                // edits made between validation and writing.
                Write(change.Before, change.Before.Value, change.After);
                applied.Add(change);
            }
        }
        catch
        {
            // Only changes that were already written are reverted, newest first, each expecting
            // its After value and restoring Before.Value.
            foreach (var change in applied.AsEnumerable().Reverse())
                Write(change.Before, change.After, change.Before.Value);
            throw;
        }
    }

    /// <summary>
    /// Checks the row shape, then reads the manifest again. Its name must match, and its resolved
    /// library must equal the library recorded at inspection. The library must pass the
    /// Authenticode check, and the live registry value must still equal Before.Value. Unlike Read,
    /// it accepts only the "api_layer" form.
    /// </summary>
    static void Validate(RegistryChange c)
    {
        var row = c.Before;
        bool inputInvalid = !row.Vector ||
                            row.Key != OpenXr ||
                            row.Hive is not ("Machine" or "User") ||
                            row.View is not (32 or 64) ||
                            row.Value is not (0 or 1) ||
                            c.After is not (0 or 1) ||
                            Path.GetFileName(row.Manifest) != "XR_APILAYER_DIENERTECH_VECTORXR.json";
        if (inputInvalid)
            throw new InvalidDataException("The helper only changes existing VectorXR enable flags.");

        SafeFiles.NoLinks(row.Manifest);
        var manifest = JsonNode.Parse(File.ReadAllText(row.Manifest));
        var layer = manifest?["api_layer"];

        if (layer?["name"]?.GetValue<string>() != "XR_APILAYER_DIENERTECH_VECTORXR")
            throw new InvalidDataException("Invalid VectorXR manifest.");

        var manifestDir = Path.GetDirectoryName(row.Manifest)!;
        var library = Path.GetFullPath(Path.Combine(manifestDir, layer["library_path"]!.GetValue<string>()));
        if (!library.Equals(row.Library, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Layer changed since inspection.");

        Authenticode.RequireDienerTech(library);

        using var hive = RegistryKey.OpenBaseKey(
            row.Hive == "Machine" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            row.View == 64 ? RegistryView.Registry64 : RegistryView.Registry32);
        using var key = hive.OpenSubKey(row.Key);
        if (key?.GetValue(row.Manifest) is not int currentValue || currentValue != row.Value)
            throw new InvalidDataException("Layer registration changed. Refresh and retry.");
    }

    /// <summary>
    /// Compare-and-set: fails if the key is missing or its value is not expected, otherwise writes
    /// desired as a DWORD and flushes the key.
    /// </summary>
    static void Write(LayerRegistration r, int expected, int desired)
    {
        using var root = RegistryKey.OpenBaseKey(
            r.Hive == "Machine" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            r.View == 64 ? RegistryView.Registry64 : RegistryView.Registry32);
        using var key = root.OpenSubKey(r.Key, writable: true) ??
                        throw new IOException("Layer key disappeared.");
        if (key.GetValue(r.Manifest) is not int current || current != expected)
            throw new IOException("Layer registration changed during the operation.");

        key.SetValue(r.Manifest, desired, RegistryValueKind.DWord);

        key.Flush();
    }

    /// <summary>
    /// Reads ActiveRuntime from the 64-bit HKLM view. A missing key or a non-string value yields
    /// the fallback text.
    /// </summary>
    public static string Runtime()
    {
        using var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var k = root.OpenSubKey(@"SOFTWARE\Khronos\OpenXR\1");
        return k?.GetValue("ActiveRuntime") as string ?? "OpenXR runtime not registered";
    }
}
