/*
 * Exercises the OpenXR layer registry reader, the compatibility checks and the layer helper
 * executable. The registry test writes real values under the current user's Khronos key and always
 * deletes that whole tree afterwards, so it relies on the assembly-wide serial test order. The
 * compatibility test drives CompatibilityChecks.Read from a settings file path and
 * CompatibilityChecks.Evaluate from JSON text plus a Toolkit Turbo state. The helper test looks
 * only at process exit codes: 2 for refused arguments, 1 for a failure after parsing.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

public class RegistryTests
{
    /// <summary>
    /// Writes a minimal api_layer manifest named after the layer and returns its full path, which
    /// also serves as the registry value name; the $$$ raw string keeps single braces literal and
    /// interpolates only inside triple braces.
    /// </summary>
    private static string Manifest(string folder, string name, string library)
    {
        string path = Path.Combine(folder, name + ".json");
        File.WriteAllText(path, $$$"""{"api_layer":{"name":"{{{name}}}","library_path":"{{{library}}}"}}""");
        return path;
    }

    [Fact]
    public void ReadListsUserLayersWithTheirResolvedLibraries()
    {
        string folder = Folder();
        string ofxr = Manifest(folder, "XR_APILAYER_XRFrameBridge_diagnostic", "bin/layer.dll");
        using (var key = Registry.CurrentUser.CreateSubKey(OpenXrRegistry.OpenXr))
        {
            // A DWORD of 0 marks the layer enabled; the second value points at a file that was
            // never written, and the third is a string, which Read is expected to skip because
            // only two rows come back.
            key.SetValue(ofxr, 0, RegistryValueKind.DWord);
            key.SetValue(Path.Combine(folder, "missing-OFXR.json"), 1, RegistryValueKind.DWord);
            key.SetValue("text", "not a flag");
        }
        try
        {
            // Other user registrations may share the key, so rows are filtered to this test's
            // folder; ordering by Value puts the enabled row (0) before the stale one (1).
            var rows = OpenXrRegistry.Read().Where(r => r.Manifest.StartsWith(folder, StringComparison.Ordinal)).OrderBy(r => r.Value).ToArray();
            Assert.Equal(2, rows.Length);
            // The relative library_path "bin/layer.dll" is expected to resolve against the
            // manifest's own folder.
            Assert.Equal(new LayerRegistration("User", 64, OpenXrRegistry.OpenXr, ofxr, 0, "XR_APILAYER_XRFrameBridge_diagnostic", Path.Combine(folder, "bin", "layer.dll")), rows[0]);
            Assert.True(rows[0].Ofxr && rows[0].Enabled);
            // A manifest that cannot be read still yields a row, with a placeholder name, an empty
            // library and Enabled false from its value of 1.
            Assert.Equal(("OFXR stale registration", "", false), (rows[1].LayerName, rows[1].Library, rows[1].Enabled));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Khronos"); }
    }

    [Fact]
    public void CompatibilityFindingsFollowTheProviderAndToolkitState()
    {
        var vector = new GamePreset { Provider = ProviderId.VectorXR };
        string settings = Path.Combine(Folder(), "settings.json");
        // A ProviderId.Djules preset without kept features gets no findings, even though no
        // settings file exists yet.
        Assert.Empty(CompatibilityChecks.Read(new GamePreset { Provider = ProviderId.Djules }, settings, []));
        Assert.Equal("VectorXR compatibility checks will be available after installation and setup.", CompatibilityChecks.Read(vector, settings, []).Single().Message);
        File.WriteAllText(settings, """{"version":3,"modules":{"turbo":{"enabled":true}}}""");
        Assert.Equal(new CompatibilityIssue(false, "OpenXR Toolkit's 64-bit layer is disabled or not registered."), CompatibilityChecks.Read(vector, settings, []).Single());

        string json = File.ReadAllText(settings);
        var kept = new GamePreset { Provider = ProviderId.Djules, KeepVectorFeatures = true };
        ToolkitTurboState on = new(true, "Turbo On."), unknown = new(null, "Check Turbo in Toolkit.");
        // With Toolkit Turbo on, a ProviderId.VectorXR preset gets a warning, the retained-Turbo
        // preset on the next line gets a different finding with true first, and settings without
        // modules fall back to the Toolkit's own message.
        Assert.Equal(new CompatibilityIssue(false, "Toolkit Turbo is enabled. Review its pacing override before testing VectorXR FG.", true), CompatibilityChecks.Evaluate(vector, json, on).Single());
        Assert.Equal(new CompatibilityIssue(true, "Toolkit Turbo and retained VectorXR Turbo are both enabled. Turn one off, save, then Rescan setup."), CompatibilityChecks.Evaluate(kept, json, on).Single());
        Assert.Equal(new CompatibilityIssue(false, "Turbo On."), CompatibilityChecks.Evaluate(kept, """{"version":3}""", on).Single());
        // When the Toolkit state is unknown (null), its own message comes back flagged as a
        // warning.
        Assert.Equal(new CompatibilityIssue(false, "Check Turbo in Toolkit.", true), CompatibilityChecks.Evaluate(kept, json, unknown).Single());
        Assert.True(CompatibilityChecks.Evaluate(vector, "{\"version\":2}", on).Single() is { BlocksApply: false, Warning: true });
    }

    /// <summary>
    /// Starts the layer helper from the test output folder, wraps each argument in quotes, blocks
    /// until it exits and returns its exit code.
    /// </summary>
    private static int Helper(params string[] args)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "MIRINOR OpenXR FG Switcher.LayerHelper.exe"),
            string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void LayerHelperRefusesBadArgumentsWith2AndFailsWith1()
    {
        Assert.Equal(2, Helper());
        Assert.Equal(2, Helper("--other", "x"));
        Assert.Equal(1, Helper("--vector-flags", "not base64!"));
        string user = Json.Write(new[] { new RegistryChange(new LayerRegistration("User", 64, OpenXrRegistry.OpenXr, "/x/XR_APILAYER_DIENERTECH_VECTORXR.json", 1, "XR_APILAYER_DIENERTECH_VECTORXR", "/x/l.dll"), 0) });
        // Even a well-formed base64 JSON list of changes is refused with 2 when its only change
        // targets the User hive.
        Assert.Equal(2, Helper("--vector-flags", Convert.ToBase64String(Encoding.UTF8.GetBytes(user))));
    }
}
