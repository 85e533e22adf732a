/*
 * Builds and checks configuration for a frame-generation layer and its launcher. Validate and
 * Patch turn EngineSettings into INI values for an [ofxr] section and a per-route section, and
 * SameOutsideTray compares two INI files while ignoring the [tray] section. GamePath and Profiles
 * find per-executable profile files in a Profiles folder beside the global file. VectorSnapshots
 * keeps a JSON baseline of a framegen module in step with launcher-owned changes, and Authenticode
 * checks a file's signature and signer name through wintrust.dll. WindowPlacement fits a saved
 * window into a screen area, and LayerRegistration describes one registered API layer.
 */
namespace Mirinor.OpenXR;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public static class Tig3rConfiguration
{
    public const string Contract = "tig3r-v663";
    /// <summary>
    /// Accepted values for EngineSettings.Method; Validate rejects any other string, and Patch maps
    /// each one to frame, backend and section names.
    /// </summary>
    public static readonly string[] Routes = { "fidelityfx", "ofxr_reference", "ofxr_djules", "ofxr_new", "hybrid", "fsr3", "dlss" };
    /// <summary>
    /// Validate uses this to reject a "3x" multiplier on every other route.
    /// </summary>
    public static bool SupportsThreeX(string route) => route is "ofxr_djules" or "dlss";
    /// <summary>
    /// The index of each entry is what Patch writes as overlay_position, so "off" must stay at
    /// index 0 and reordering changes the stored numbers.
    /// </summary>
    public static readonly string[] OverlayPositions = { "off", "upper_left", "upper_right", "lower_left", "lower_right", "elliott_controller", "elliott_bottom" };

    public static bool UsesOpticalFlow(string route) =>
        route is "fidelityfx" or "ofxr_reference" or "ofxr_djules" or "ofxr_new" or "hybrid";

    // Comparisons outside the telemetry tray. The tray section and its
    // flow metrics are presentation-specific and must not invalidate a mast3r-equal patch.
    public static bool SameOutsideTray(byte[] expected, byte[] actual) =>
        LineView(expected).SequenceEqual(LineView(actual));

    /// <summary>
    /// Yields the non-blank lines outside the [tray] section, untrimmed, so whitespace changes
    /// elsewhere still count as differences. Any bracketed header updates the flag before the
    /// check, so the [tray] header itself is dropped and the lines after the next header are kept.
    /// For example "[tray]\nfps=1\n[ofxr]\nscale=2" yields "[ofxr]" and "scale=2".
    /// </summary>
    private static IEnumerable<string> LineView(byte[] bytes)
    {
        bool tray = false;
        foreach (string line in Encoding.UTF8.GetString(bytes)
            .Replace("\r\n", "\n").Split('\n'))
        {
            string name = line.Trim();
            if (name.StartsWith('[') && name.EndsWith(']')) tray = name.Equals("[tray]", StringComparison.OrdinalIgnoreCase);
            if (!tray && name.Length > 0) yield return line;
        }
    }

    /// <summary>
    /// Only the file name of the executable is used, so "C:\Games\x.exe" maps to "x.exe.ini" in the
    /// Profiles folder beside the global file.
    /// </summary>
    public static string GamePath(string globalPath, string executable)
    {
        string name = Path.GetFileName(executable);
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("Choose a game executable for the tig3rmast3r profile.");
        return SafeFiles.Child(Path.Combine(Path.GetDirectoryName(globalPath)!, "Profiles"), name + ".ini");
    }

    /// <summary>
    /// Returns an empty list when the folder is missing. It throws if there are more than 1000
    /// top-level .ini files or any one is larger than 1 MiB (1048576 bytes).
    /// </summary>
    public static IEnumerable<string> Profiles(string globalPath)
    {
        string folder = Path.Combine(Path.GetDirectoryName(globalPath)!, "Profiles");
        SafeFiles.NoLinks(folder);
        if (!Directory.Exists(folder)) return Array.Empty<string>();
        string[] files = Directory.GetFiles(folder, "*.ini", SearchOption.TopDirectoryOnly);
        if (files.Length > 1000) throw new InvalidDataException("Too many tig3rmast3r profiles to review.");
        foreach (string file in files)
        {
            SafeFiles.NoLinks(file);
            if (new FileInfo(file).Length > 1048576) throw new InvalidDataException("A tig3rmast3r profile is too large.");
        }
        return files;
    }

    /// <summary>
    /// Throws one generic error for any bad field. FlowResolution must be exactly 25, 50, 75 or
    /// 100, and "3x" is only allowed on routes for which SupportsThreeX is true.
    /// </summary>
    public static void Validate(EngineSettings settings)
    {
        if (!Routes.Contains(settings.Method) || !new[] { "2x", "3x" }.Contains(settings.Multiplier) ||
            (settings.Multiplier == "3x" && !SupportsThreeX(settings.Method)) ||
            !new[] { "slow", "medium", "fast" }.Contains(settings.Quality) ||
            settings.FlowResolution is not (25 or 50 or 75 or 100) || !OverlayPositions.Contains(settings.OverlayPosition))
            throw new InvalidDataException("Unsupported tig3rmast3r settings.");
    }

    public static string Patch(string existing, EngineSettings settings, bool enabled = true)
    {
        Validate(settings);
        // Example: "fsr3" gives frame 1, backend 0 and section "route.fsr"; "ofxr_djules" gives
        // frame 0, backend 3 and section "route.ofxr_djules".
        int frame = settings.Method switch { "hybrid" => 3, "fsr3" => 1, "dlss" => 2, _ => 0 };
        int backend = settings.Method switch { "ofxr_reference" => 1, "ofxr_new" => 2, "ofxr_djules" => 3, _ => 0 };
        string mast3rRoute = settings.Method switch { "fidelityfx" => "ofxr_fidelityfx", "fsr3" => "fsr", "dlss" => "dlssg", _ => settings.Method };
        // Values derived from settings. Quality slow/medium/fast becomes preset 0/1/2, and
        // FlowResolution 100/75/50/25 becomes scale 0/1/2/3. LowerVram sets both lower_vram and
        // separate_synthesis.
        var managed = new Dictionary<string, string>
        {
            ["preset"] = settings.Quality == "slow" ? "0" : settings.Quality == "fast" ? "2" : "1",
            ["scale"] = settings.FlowResolution == 100 ? "0" : settings.FlowResolution == 75 ? "1" : settings.FlowResolution == 25 ? "3" : "2",
            ["lower_vram"] = settings.LowerVram ? "1" : "0",
            ["separate_synthesis"] = settings.LowerVram ? "1" : "0",
            ["triple_frame_gen"] = settings.Multiplier == "3x" ? "1" : "0"
        };
        // These four keys keep whatever the route section already holds and fall back to the
        // defaults shown only when ReadValue finds nothing.
        foreach (var pair in new Dictionary<string, string> { ["motion_vectors"] = frame == 0 ? "0" : "1", ["backward"] = "0", ["prefer_fps"] = "1", ["native_scale"] = "100" })
            managed[pair.Key] = ReadValue(existing, "route." + mast3rRoute, pair.Key) ?? pair.Value;
        // Motion vectors are forced on when the route uses frame generation, even if the existing
        // section had them off.
        if (frame != 0) managed["motion_vectors"] = "1";
        // The [ofxr] section gets the managed keys plus global switches. With Overlay off,
        // overlay_position is 0, the same value as "off".
        var global = new Dictionary<string, string>(managed)
        {
            ["enabled"] = enabled ? "1" : "0",
            ["frame_generation"] = frame.ToString(),
            ["backend"] = backend.ToString(),
            ["overlay_position"] = (settings.Overlay ? Array.IndexOf(OverlayPositions, settings.OverlayPosition) : 0).ToString()
        };
        // [ofxr] is patched first, and the route section is then patched into that result.
        return OfxrConfiguration.PatchSection(OfxrConfiguration.PatchSection(existing, "ofxr", global), "route." + mast3rRoute, managed);
    }

    /// <summary>
    /// Returns the trimmed text after the first '=' for the key in the named section. Section and
    /// key match case-insensitively, lines starting with ';' or '#' are skipped, and a later
    /// duplicate overrides an earlier one. Returns null when the key is absent.
    /// </summary>
    private static string? ReadValue(string text, string section, string key)
    {
        bool inSection = false;
        string? found = null;
        foreach (var lineValue in text.Replace("\r\n", "\n").Split('\n'))
        {
            string line = lineValue.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) inSection = line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
            else if (inSection && !SafeFiles.StartsWithAny(line, ';', '#'))
            {
                int split = line.IndexOf('=');
                // split > 0 rejects lines with an empty key such as "=1".
                if (split > 0 && line[..split].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) found = line[(split + 1)..].Trim();
            }
        }
        return found;
    }
}

/// <summary>Managed-launcher state snapshots that do not penalize unrelated VectorXR profile edits.</summary>
public static class VectorSnapshots
{
    /// <summary>
    /// Starts from a copy of the baseline and, for each current profile whose name has the "MIRINOR
    /// • " prefix, replaces every baseline entry of that name with a disabled copy. If the current
    /// object has no profiles array, the baseline copy is returned unchanged. When the current list
    /// repeats a name, the last one wins.
    /// </summary>
    public static JsonObject PreserveManagedProfiles(JsonObject baseline, JsonObject current)
    {
        JsonObject result = baseline.DeepClone().AsObject();
        if (current["profiles"] is not JsonArray profiles) return result;
        result["profiles"] ??= new JsonArray();
        JsonArray target = result["profiles"]!.AsArray();
        foreach (JsonObject variant in profiles.OfType<JsonObject>())
        {
            string? name = variant["name"]?.GetValue<string>();
            if (name?.StartsWith("MIRINOR • ", StringComparison.Ordinal) != true) continue;
            foreach (JsonObject old in target.OfType<JsonObject>().Where(n => n["name"]?.GetValue<string>() == name).ToArray()) target.Remove(old);
            JsonObject stored = variant.DeepClone().AsObject();
            // Never persist a managed activation in the repair baseline.
            stored["enabled"] = false;
            target.Add(stored);
        }
        return result;
    }

    /// <summary>Updates only a compatible launcher-owned snapshot change, never a user edit.</summary>
    public static void Reconcile(Storage storage, string configPath)
    {
        // Uses three JSON files: the live config, the stored baseline and the last snapshot the
        // launcher wrote. Nothing is done if any file is missing, the config version is not 3, it
        // has no modules.framegen object, or that object still equals the last snapshot.
        string baselinePath = Path.Combine(storage.Root, "vector-framegen-original.json");
        string lastPath = Path.Combine(storage.Root, "vector-framegen-last.json");
        if (!File.Exists(configPath) || !File.Exists(baselinePath) || !File.Exists(lastPath)) return;
        var current = JsonNode.Parse(File.ReadAllText(configPath)); if (current?["version"]?.GetValue<int>() != 3) return;
        JsonObject? presentCore = current["modules"]?["framegen"]?.DeepClone()?.AsObject(); if (presentCore is null) return;
        var last = JsonNode.Parse(File.ReadAllText(lastPath))!.AsObject();
        if (JsonNode.DeepEquals(presentCore, last)) return;
        var baseline = JsonNode.Parse(File.ReadAllText(baselinePath))!.AsObject();
        // If the top-level enabled flag is unchanged since the last snapshot, the difference is
        // not the user's, so the baseline value is restored, defaulting to false.
        if (JsonNode.DeepEquals(presentCore["enabled"], last["enabled"])) presentCore["enabled"] = baseline["enabled"]?.DeepClone() ?? JsonValue.Create(false);
        // Managed variants are always stored disabled; user-owned presets keep
        // their baseline state unless the user changed them.
        if (presentCore["profiles"] is JsonArray profiles)
            foreach (JsonObject variant in profiles.OfType<JsonObject>().ToArray())
            {
                string? name = variant["name"]?.GetValue<string>();
                if (name?.StartsWith("MIRINOR • ", StringComparison.Ordinal) == true) { variant["enabled"] = false; continue; }
                JsonObject? basePreset = baseline["profiles"]?.AsArray().OfType<JsonObject>().FirstOrDefault(n => n["name"]?.GetValue<string>() == name);
                JsonObject? matchingLast = last["profiles"]?.AsArray().OfType<JsonObject>().FirstOrDefault(n => n["name"]?.GetValue<string>() == name);
                // A preset takes its baseline flag back only if it exists in both baseline and
                // last snapshot and its flag still equals the snapshot. Presets new to the user
                // keep their current value.
                if (basePreset is not null && matchingLast is not null && JsonNode.DeepEquals(variant["enabled"], matchingLast["enabled"])) variant["enabled"] = basePreset["enabled"]?.DeepClone();
            }
        // The adjusted module becomes the new baseline. The last-snapshot file is not rewritten
        // here.
        SafeFiles.AtomicWrite(baselinePath, presentCore.ToJsonString(Json.Options));
    }
}

public sealed record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized)
{
    /// <summary>
    /// Size is clamped first, never below the smaller of minimum and working area. The position is
    /// then clamped so the window stays inside. Example: area 0,0,1920x1080, minimum 800x600 and
    /// X=1500, Width=1000 give width 1000 and X 920.
    /// </summary>
    public Rectangle Fit(Rectangle workingArea, Size minimum)
    {
        int width = Math.Clamp(Width, Math.Min(minimum.Width, workingArea.Width), workingArea.Width);
        int height = Math.Clamp(Height, Math.Min(minimum.Height, workingArea.Height), workingArea.Height);
        return new Rectangle(
            Math.Clamp(X, workingArea.Left, workingArea.Right - width),
            Math.Clamp(Y, workingArea.Top, workingArea.Bottom - height),
            width, height);
    }
}

/// <summary>Strict post-install verification of the launcher-owned VectorXR artifact.</summary>
public static class Authenticode
{
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    /// <summary>
    /// Throws unless WinVerifyTrust accepts the file's embedded signature and the signer
    /// certificate's simple name equals the fixed publisher string, compared case-sensitively. The
    /// file is never deleted.
    /// </summary>
    public static void RequireDienerTech(string path)
    {
        SafeFiles.NoLinks(path);
        var info = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = Path.GetFullPath(path) };
        IntPtr infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        try
        {
            // The native structure needs the path as an unmanaged wide string, so the struct is
            // marshalled into unmanaged memory that the finally block destroys and frees.
            Marshal.StructureToPtr(info, infoPtr, false);
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = infoPtr, State = 1, Flags = 0x00001000 };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            int hr = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The second call with State 2 releases the state the first call allocated. Only the
            // first call's result decides trust.
            data.State = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (hr != 0) throw new InvalidDataException("VectorXR's Windows signature could not be verified. File preserved: " + path);
            using X509Certificate2 publisher = new(X509Certificate.CreateFromSignedFile(path));
            if (!publisher.GetNameInfo(X509NameType.SimpleName, false).Equals("DienerTech LLC", StringComparison.Ordinal))
                throw new InvalidDataException("Unexpected VectorXR publisher.");
        }
        finally { Marshal.DestroyStructure<FileInfo>(infoPtr); Marshal.FreeHGlobal(infoPtr); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)] public string Path;
        public IntPtr Handle, Subject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustData
    {
        public uint Size;
        public IntPtr Policy, Sip;
        public uint Ui, Revocation, Choice;
        public IntPtr File;
        public uint State;
        public IntPtr StateData;
        public IntPtr Url;
        public uint Flags, Context;
    }
}

public sealed record LayerRegistration(string Hive, int View, string Key, string Manifest, int Value, string LayerName, string Library)
{
    public bool Vector => LayerName == "XR_APILAYER_DIENERTECH_VECTORXR";
    /// <summary>
    /// Matches either substring case-insensitively, so one registration can be both Ofxr and
    /// non-Vector.
    /// </summary>
    public bool Ofxr => LayerName.Contains("XRFrameBridge", StringComparison.OrdinalIgnoreCase) || LayerName.Contains("OFXR", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A stored value of 0 means the layer is enabled; any non-zero value counts as disabled.
    /// </summary>
    public bool Enabled => Value == 0;
    /// <summary>
    /// Joins hive, view, key and manifest with ':' so registrations of the same manifest under
    /// different keys or views stay distinct.
    /// </summary>
    public string Identity => Hive + ":" + View + ":" + Key + ":" + Manifest;
}
