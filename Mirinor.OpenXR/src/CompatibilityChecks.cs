/*
 * Checks whether an OpenXR Toolkit Turbo setting, read from the Windows registry, conflicts with
 * saved VectorXR settings, and rewrites two configuration texts for a chosen frame-generation
 * provider. Read checks the provider, reads the JSON file and calls ReadToolkit, which builds
 * per-profile results with ResolveToolkitProfile; both results go to Evaluate, and Read may add a
 * duplicate-registration finding. OfxrConfiguration.Patch validates the settings, maps them to INI
 * key/value strings and merges them into the [tray] section through PatchSection.
 * VectorConfiguration.Patch edits the version-3 JSON tree, disabling every frame-generation
 * profile before re-enabling one generated profile for the game.
 */
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Mirinor.OpenXR;

public static class CompatibilityChecks
{
    /// <summary>
    /// ReadToolkit requires an enabled 64-bit registration with this exact layer name under the
    /// OpenXr key.
    /// </summary>
    public const string ToolkitLayer = "XR_APILAYER_MBUCCHIA_toolkit";
    /// <summary>
    /// Read under HKLM for the global safe_mode and the fallback turbo value, and under HKCU, where
    /// each subkey is one application profile.
    /// </summary>
    public const string ToolkitKey = @"SOFTWARE\OpenXR_Toolkit";

    /// <summary>
    /// Returns a tri-state: Enabled null means unknown, false means off or bypassed, and true means
    /// Turbo is on. Example: bypass null, turbo null and fallback 1 give On, while a turbo of 2
    /// gives unknown.
    /// </summary>
    public static ToolkitTurboState ResolveToolkitProfile(string name, object? turbo, object? bypass, object? fallback)
    {
        // A missing bypass counts as 0. A bypass that is not an int makes the state unknown before
        // Turbo is looked at.
        if ((bypass ?? 0) is not int b) return new(null, $"Unknown Toolkit bypass value for {name}");
        if (b != 0) return new(false, $"Toolkit profile {name} is bypassed.");
        // The profile's own turbo takes priority over the fallback even when it is 0, because ??
        // only skips null.
        var turboValue = turbo ?? fallback ?? 0;
        if (turboValue is not int t || t is not (0 or 1))
            return new(null, $"Unknown Toolkit Turbo value for {name}");
        return new(t == 1, $"OpenXR Toolkit profile {name}: Turbo {(t == 1 ? "On." : "Off.")}");
    }

    /// <summary>
    /// Checks three things in order: the layer is registered, safe mode is off, and HKCU profiles
    /// point at this game. Profiles count when their module path resolves to the same executable
    /// identity as the game. Exactly one match decides the result. Zero or several matches give an
    /// unknown state with advice to check Toolkit.
    /// </summary>
    public static ToolkitTurboState ReadToolkit(GamePreset game, IReadOnlyList<LayerRegistration> layers)
    {
        // Only a 64-bit registration under the OpenXr key counts, so a 32-bit registration alone
        // is reported as disabled.
        if (!layers.Any(l => l.View == 64 && l.Key == OpenXrRegistry.OpenXr
           && l.LayerName == ToolkitLayer && l.Enabled))
            return new(false, "OpenXR Toolkit's 64-bit layer is disabled or not registered.");
        try
        {
            // The 64-bit registry view is forced so the same keys are read whatever the bitness of
            // the process.
            using var local = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var hklm = local.OpenSubKey(ToolkitKey);
            var safe = hklm?.GetValue("safe_mode");
            // Any nonzero int safe_mode returns Off before profiles are read. A missing or non-int
            // value is ignored.
            if (safe is int s && s != 0) return new(false, "OpenXR Toolkit is in safe mode.");
            using var user = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
            using var store = user.OpenSubKey(ToolkitKey);
            var matches = new List<ToolkitTurboState>();
            // The game's identity is computed once and compared with each profile's module
            // identity, ignoring case.
            var exe = GameDiscovery.Identity(game.Executable);
            if (store is not null) foreach (var name in store.GetSubKeyNames())
            {
                using var profile = store.OpenSubKey(name);
                // Profiles without a string module, or with a relative module path, are skipped
                // and never count toward matches.
                if (profile?.GetValue("module") is not string module
                    || !Path.IsPathFullyQualified(module)) continue;
                if (!GameDiscovery.Identity(module).Equals(exe, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The HKLM turbo value is the fallback for profiles that lack their own turbo.
                // When hklm is null there is no fallback, and Turbo defaults to 0.
                matches.Add(ResolveToolkitProfile(name, profile.GetValue("turbo"), profile.GetValue("bypass"),
                    hklm?.GetValue("turbo")));
            }
            return matches.Count == 1 ? matches[0] : new(null, matches.Count == 0
                ? "Cannot identify OpenXR Toolkit's application profile for this executable. Check Turbo in Toolkit."
                : "Multiple Toolkit profiles map to this executable. Check Turbo in Toolkit.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        { return new(null, $"Could not read OpenXR Toolkit settings: {e.Message}"); }
    }

    /// <summary>
    /// Findings for VectorXR's saved settings (JSON version 3) beside OpenXR Toolkit's Turbo state.
    /// VectorXR suppresses its own Turbo while its FG runs, so only retained VectorXR Turbo beside
    /// another provider conflicts with Toolkit Turbo.
    /// </summary>
    public static List<CompatibilityIssue> Evaluate(GamePreset game, string vectorSettingsJson, ToolkitTurboState toolkit)
    {
        JsonNode? settings;
        // Malformed JSON is handled like an unsupported version: settings becomes null and the
        // unknown-format finding is returned.
        try { settings = JsonNode.Parse(vectorSettingsJson); }
        catch (System.Text.Json.JsonException) { settings = null; }
        // Anything other than a JSON object whose version reads as the integer 3 stops here,
        // before the Toolkit state is consulted.
        if (settings is not JsonObject || settings["version"] is not JsonValue version || !version.TryGetValue<int>(out var number) || number != 3)
            return [new(false, "VectorXR settings use an unknown format, so compatibility was not checked.", true)];
        // vectorTurbo is true only when modules.turbo.enabled holds the boolean true. A missing
        // path or a non-boolean value counts as off.
        bool vectorTurbo = settings["modules"]?["turbo"]?["enabled"] is JsonValue turbo && turbo.TryGetValue<bool>(out var on) && on;
        // An unknown Toolkit state is reported before any provider check and becomes the only
        // finding.
        if (toolkit.Enabled is null) return [new(false, toolkit.Detail, true)];
        // When the game's provider is VectorXR, Toolkit Turbo being on gives a finding with first
        // argument false, and the retained-Turbo check below is never reached.
        if (toolkit.Enabled == true && game.Provider == ProviderId.VectorXR)
            return [new(false, "Toolkit Turbo is enabled. Review its pacing override before testing VectorXR FG.", true)];
        // This is the only finding built with true as its first argument. It needs Toolkit Turbo
        // on, KeepVectorFeatures set and VectorXR Turbo on, for a game whose provider is not
        // VectorXR.
        if (toolkit.Enabled == true && game.KeepVectorFeatures && vectorTurbo)
            return [new(true, "Toolkit Turbo and retained VectorXR Turbo are both enabled. Turn one off, save, then Rescan setup.")];
        // Otherwise the Toolkit detail comes back as a single finding, so Evaluate never returns
        // an empty list.
        return [new(false, toolkit.Detail)];
    }

    /// <summary>
    /// Returns no findings unless VectorXR is the provider or its features are kept. A missing
    /// settings file yields one pending finding. Otherwise Evaluate's list is returned, possibly
    /// with one extra finding.
    /// </summary>
    public static List<CompatibilityIssue> Read(GamePreset game, string vectorPath,
        IReadOnlyList<LayerRegistration> layers)
    {
        if (game.Provider != ProviderId.VectorXR && !game.KeepVectorFeatures) return [];
        try
        {
            if (!File.Exists(vectorPath))
                return [new(false,
                    "VectorXR compatibility checks will be available after installation and setup.", false)];
            // ReadToolkit catches its own registry errors. File read errors here fall to the catch
            // below and produce a single incomplete-check finding.
            var issues = Evaluate(game, File.ReadAllText(vectorPath), ReadToolkit(game, layers));
            // Two or more 64-bit VectorXR registrations under the OpenXr key add a finding with
            // true as its first argument.
            if (layers.Count(l => l.Vector && l.View == 64 && l.Key == OpenXrRegistry.OpenXr) > 1)
                issues.Add(new(true,
                    "Multiple 64-bit VectorXR registrations found. Repair the installation before applying.", false));
            return issues;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return [new(false, $"Compatibility check incomplete: {e.Message}", true)]; }
    }
}
public static class OfxrConfiguration
{
    /// <summary>
    /// Validates first, then checks release gates. 4x and the HUD fix need a release whose Provider
    /// matches and whose flag is set. Hybrid options and 25% flow need the hybrid flag on the
    /// provider that allows 25.
    /// </summary>
    public static string Patch(string existing, ProviderId provider, EngineSettings settings, CatalogRelease? release = null)
    {
        Validate(provider, settings);
        // hybridRelease is false whenever release is null, because == true on a null bool? is
        // false.
        var hybridRelease = provider == ProviderId.Djules && release?.DjulesHybrid == true;
        // With a null release, release?.Provider is null and differs from provider, so 4x is
        // rejected before !release.DjulesFourX is ever evaluated.
        if (settings.Multiplier == "4x" && (provider != ProviderId.Djules || release?.Provider != provider || !release.DjulesFourX))
            throw new System.IO.InvalidDataException("4X requires djules OFXR 0.2.14.3 or a later reviewed version.");
        if (settings.HudFix && (provider != ProviderId.Djules || release?.Provider != provider || !release.DjulesHudFix))
            throw new System.IO.InvalidDataException("HUD fix requires djules OFXR 0.2.14.3 or a later reviewed version.");
        // Validate already rejects 25 for every other provider, so this gate only narrows the
        // provider whose list includes 25.
        if (provider == ProviderId.Djules && !hybridRelease && (settings.Hybrid || settings.HybridDepthSearch || settings.FlowResolution == 25))
            throw new System.IO.InvalidDataException("Hybrid and 25% flow resolution require djules OFXR 0.2.14.1 or a later reviewed version.");
        // These keys are written for every provider. Example: "3x" gives deep_pipeline 1,
        // triple_frame_gen 1 and frame_multiplier 3, while "auto" gives deep_pipeline 1 but
        // frame_multiplier 2.
        var changes = new Dictionary<string, string>
        {
            ["backend"] = settings.Method == "fidelityfx" ? "fidelityfx" : "nvidia",
            ["nvidia_preset"] = settings.Quality,
            ["nvidia_input_scale"] = settings.FlowResolution.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["deep_pipeline"] = settings.PreferFps || settings.Multiplier is "3x" or "4x" or "auto" ? "1" : "0",
            ["triple_frame_gen"] = settings.Multiplier is "3x" or "4x" ? "1" : "0",
            ["frame_multiplier"] = settings.Multiplier == "4x" ? "4" : settings.Multiplier == "3x" ? "3" : "2",
            ["hud_fix"] = settings.HudFix ? "1" : "0",
            ["single_swapchain_rings"] = settings.LowerVram ? "1" : "0",
            ["overlay_position"] = settings.Overlay ? settings.OverlayPosition : "off"
        };
        // Only the provider with the six-method list gets method-dependent values. Example: Method
        // "hybrid" gives frame_generation ofxr, motion_vectors dlss and dlss_hybrid 1.
        if (provider == ProviderId.Elliott)
        {
            changes["frame_generation"] = settings.Method == "dlss" ? "dlss" : "ofxr";
            changes["motion_vectors"] = settings.Method is "dlss" or "vectors" or "hybrid" or "extrapolate" ? "dlss" : "off";
            changes["dlss_hybrid"] = settings.Method == "hybrid" ? "1" : "0";
            changes["extrapolate"] = settings.Method == "extrapolate" ? "1" : "0";
            changes["frames_auto"] = settings.Multiplier == "auto" ? "1" : "0";
        }
        else
        {
            // Other providers get fixed values, so these keys are overwritten with neutral values
            // rather than left as the file had them.
            changes["frame_generation"] = "ofxr";
            changes["motion_vectors"] = "off";
            changes["frames_auto"] = "0";
            changes["dlss_hybrid"] = "0";
            changes["extrapolate"] = "0";
            // Without a hybrid-capable release these keys are not in changes, so PatchSection
            // leaves any existing lines for them untouched.
            if (hybridRelease)
            {
                changes["hybrid"] = settings.Hybrid ? "1" : "0";
                // Depth search is written as 1 only when Hybrid is also on.
                changes["hybrid_depth_search"] = settings.Hybrid && settings.HybridDepthSearch ? "1" : "0";
                changes["overlay_size"] = settings.OverlaySize;
                changes["overlay_latency"] = settings.OverlayLatency ? "1" : "0";
                changes["overlay_multiplier"] = settings.OverlayMultiplier ? "1" : "0";
                changes["overlay_hybrid"] = settings.OverlayHybridStatus ? "1" : "0";
            }
        }
        return PatchSection(existing, "tray", changes);
    }

    /// <summary>
    /// Throws InvalidDataException when any value falls outside the lists for the provider. Array
    /// Contains compares strings exactly, so case matters.
    /// </summary>
    public static void Validate(ProviderId provider, EngineSettings settings)
    {
        var methods = provider == ProviderId.Elliott ? new[] { "nvidia", "fidelityfx", "vectors", "dlss", "hybrid", "extrapolate" } : new[] { "nvidia", "fidelityfx" };
        // "auto" is allowed only for the six-method provider, and "4x" only for the others.
        var multipliers = provider == ProviderId.Elliott ? new[] { "2x", "3x", "auto" } : new[] { "2x", "3x", "4x" };
        var flowResolutions = provider == ProviderId.Djules ? new[] { 25, 50, 75, 100 } : new[] { 50, 75, 100 };
        if (!methods.Contains(settings.Method) || !multipliers.Contains(settings.Multiplier)
            || !new[] { "fast", "medium", "slow" }.Contains(settings.Quality)
            || !flowResolutions.Contains(settings.FlowResolution)
            || !new[] { "big", "medium", "small" }.Contains(settings.OverlaySize)
            || !new[] { "upper_left", "upper_right", "lower_left", "lower_right" }.Contains(settings.OverlayPosition))
            throw new System.IO.InvalidDataException("Unsupported OFXR settings.");
    }

    /// <summary>
    /// Rewrites listed keys inside the matching section and inserts unseen keys just before the
    /// next header. If the section is absent, a header and the keys are appended at the end.
    /// Example: changes {a=1,b=2} on "[tray]\na=0\n[x]" give [tray], a=1, b=2, [x].
    /// </summary>
    public static string PatchSection(string text, string section, Dictionary<string, string> changes)
    {
        // Input may use \r\n or \n. Output always uses \r\n and ends with exactly one newline,
        // because trailing whitespace is trimmed.
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        var found = false;
        var inside = false;
        // Keys match in any letter case; pending loses each key once it is written.
        var known = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
        var pending = new Dictionary<string, string>(known, StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                if (inside)
                {
                    // Insert at i++ keeps i on the header line, so the loop continues past the
                    // inserted keys.
                    foreach (var change in pending) lines.Insert(i++, $"{change.Key}={change.Value}");
                    // Clearing here means a later repeat of the same header only gets its existing
                    // keys rewritten, never duplicate inserts.
                    pending.Clear();
                }
                // Header matching ignores case and outer whitespace, but not spaces inside the
                // brackets.
                inside = t.Equals($"[{section}]", StringComparison.OrdinalIgnoreCase);
                found |= inside;
                continue;
            }
            // Lines starting with ; or #, and lines without =, are left as they are.
            if (!inside || SafeFiles.StartsWithAny(t, ';', '#') || !t.Contains('=')) continue;
            var key = t[..t.IndexOf('=')].Trim();
            if (!known.TryGetValue(key, out var value)) continue;
            // The line is rebuilt from the trimmed key, so the file's key casing is kept but
            // indentation and spacing around = are dropped.
            lines[i] = $"{key}={value}";
            pending.Remove(key);
        }
        // Keys still pending here go after the file's last line. That is inside the section when
        // it came last, or under the new header when it was absent.
        if (!found) lines.Add($"[{section}]");
        foreach (var change in pending) lines.Add($"{change.Key}={change.Value}");
        return string.Join("\r\n", lines).TrimEnd() + "\r\n";
    }
}
public static class VectorConfiguration
{
    /// <summary>
    /// Throws InvalidDataException unless the document is version 3 with core and modules objects.
    /// An absent framegen module is created empty.
    /// </summary>
    public static string Patch(string existing, GamePreset game, bool enableFg, bool keepFeatures)
    {
        var doc = JsonNode.Parse(existing)?.AsObject()
            ?? throw new System.IO.InvalidDataException("VectorXR settings are missing.");
        if (doc["version"]?.GetValue<int>() != 3)
            throw new System.IO.InvalidDataException("This VectorXR configuration version is not supported. Open VectorXR to initialize or upgrade it first.");
        var core = doc["core"]?.AsObject()
            ?? throw new System.IO.InvalidDataException("VectorXR core settings are missing.");
        var modules = doc["modules"]?.AsObject()
            ?? throw new System.IO.InvalidDataException("VectorXR module settings are missing.");
        var frameGen = modules["framegen"]?.AsObject();
        if (frameGen is null)
        {
            frameGen = new() { ["enabled"] = false, ["profiles"] = new JsonArray() };
            modules["framegen"] = frameGen;
        }
        // Enabled profiles are captured before everything is disabled, so their settings can still
        // seed the new profile.
        var oldProfiles = frameGen["profiles"]?.AsArray().OfType<JsonObject>()
            .Where(p => p["enabled"]?.GetValue<bool>() ?? false).ToArray() ?? [];
        // The module and all profiles are disabled first. With FG, the module and only the MIRINOR
        // profile are enabled again below.
        frameGen["enabled"] = false;
        if (frameGen["profiles"] is JsonArray profiles)
            foreach (var profile in profiles.OfType<JsonObject>()) profile["enabled"] = false;
        // When enableFg is false, framegen and all profiles stay disabled, and core.enabled
        // follows keepFeatures.
        if (enableFg)
        {
            core["enabled"] = true;
            frameGen["enabled"] = true;
            var settings = game.For(ProviderId.VectorXR);
            // Checked only when enabling, so disabling still works when saved game settings are
            // unsupported.
            if (settings.Method is not ("interpolate" or "extrapolate")
                || settings.Multiplier is not ("dynamic" or "auto" or "2x" or "3x" or "4x")
                || settings.Quality is not ("performance" or "balanced" or "quality"))
                throw new System.IO.InvalidDataException("Unsupported VectorXR settings.");
            var apps = doc["applications"]?.AsArray()
                ?? throw new System.IO.InvalidDataException("VectorXR application registry is missing.");
            var exe = Path.GetFileName(game.Executable);
            // Applications match by file name alone, ignoring case. An existing entry's id is
            // reused; otherwise a new entry with id mirinor-<game.Id> is added.
            var app = apps.OfType<JsonObject>().FirstOrDefault(a => string.Equals(a["match"]?["exe"]?.GetValue<string>(),
                exe, StringComparison.OrdinalIgnoreCase));
            var appId = app?["id"]?.GetValue<string>() ?? $"mirinor-{game.Id}";
            if (app is null)
            {
                app = new JsonObject { ["id"] = appId, ["name"] = game.Name, ["match"] = new JsonObject { ["exe"] = exe } };
                apps.Add(app);
            }
            app["enabled"] = true;
            // When profiles is missing, a new array is attached so that the profile inserted later
            // is stored in the document.
            var configured = frameGen["profiles"]?.AsArray() ?? new JsonArray();
            frameGen["profiles"] ??= configured;
            var name = $"MIRINOR • {game.Id}";
            // Any existing MIRINOR profile is removed here and reinserted at index 0, so exactly one
            // copy exists and it comes first.
            var old = configured.OfType<JsonObject>().FirstOrDefault(p => p["name"]?.GetValue<string>() == name);
            if (old is not null) configured.Remove(old);
            // Defaults are deep-cloned so later writes to values leave frameGen.defaults
            // unchanged.
            var values = frameGen["defaults"]?.DeepClone()?.AsObject() ?? new JsonObject();
            // Settings are layered in this order: a copy of defaults, then the previous MIRINOR
            // profile's settings, or else an earlier enabled profile listing this appId, then the
            // three chosen values.
            var source = old?["settings"]?.AsObject()
                ?? oldProfiles.FirstOrDefault(p => p["applicationIds"] is JsonArray a
                    && a.Any(value => value?.GetValue<string>() == appId))?["settings"]?.AsObject();
            // Each entry is deep-cloned because a JsonNode can have only one parent.
            if (source is not null) foreach (var entry in source) values[entry.Key] = entry.Value?.DeepClone();
            values["synthesisMode"] = settings.Method;
            values["flowQuality"] = settings.Quality;
            values["frameMultiplier"] = settings.Multiplier;
            // The removed old object is reused, so its other keys survive. mode is dropped, and
            // applicationIds is replaced with this app alone.
            old ??= new JsonObject(); old["name"] = name; old["enabled"] = true;
            old["applicationIds"] = new JsonArray(appId); old.Remove("mode"); old["settings"] = values;
            configured.Insert(0, old);
            // osd.enabled always follows Overlay, while the two showFramegen keys are set only
            // when absent.
            core["osd"] ??= new JsonObject();
            if (core["osd"] is JsonObject osd)
            { osd["enabled"] = settings.Overlay; osd["showFramegen"] ??= true; osd["showFramegenFps"] ??= true; }
        }
        else if (!keepFeatures) core["enabled"] = false;
        else core["enabled"] = true;
        return doc.ToJsonString(Json.Options);
    }
}
