/*
 * Manages the OFXR tray process and OpenXR/Vulkan layer state on Windows, and decides when a
 * switch may proceed. Tray processes are found by top-level window class plus owning process name,
 * through EnumWindows and the PID-to-window map built by TrayWindows. StopTray, RunningTray and
 * Verify all depend on that map. StartTray records the process it launches in startingTray until
 * that process shows its tray window, and StopTray refuses to act while such a process is alive
 * without a window. Layer state comes from OpenXrRegistry, and Verify polls it together with the
 * running tray until the requested end state appears.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Mirinor.OpenXR;

/// <summary>
/// Host operations a switch needs (settings paths, idle checks, tray lifecycle, Vector flag changes
/// and final verification); WindowsHost below implements them.
/// </summary>
public interface ISwitchHost
{
    string TraySettingsPath { get; }
    string VectorSettingsPath { get; }
    string Tig3rSettingsPath { get; }
    string Tig3rGameSettingsPath(GamePreset game);
    IEnumerable<string> Tig3rConfigurationPaths();
    IReadOnlyList<LayerRegistration> Layers();
    void RequireIdle(IEnumerable<GamePreset> games);
    string? RunningTray();
    Task StopTray();
    Task StartTray(string executable);
    Task SetVector(IReadOnlyList<RegistryChange> changes);
    /// <summary>Confirms the desired final state: matching tray and OFXR activation, and a VectorXR layer only when it is kept.</summary>
    Task Verify(Installation installation, bool keepVector, CatalogRelease? release = null);
}

public sealed class WindowsHost : ISwitchHost
{
    /// <summary>
    /// Standard Win32 close message, posted so the tray shuts itself down rather than being
    /// terminated.
    /// </summary>
    private const uint WM_CLOSE = 0x0010;

    /// <summary>
    /// Process launched by StartTray that has not yet exposed its tray window; set back to null
    /// once the window appears, and kept if startup times out.
    /// </summary>
    private Process? startingTray;

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindow callback, nint parameter);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int size);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(nint window, uint message, nint wParam, nint lParam);

    public string TraySettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OFXR Bridge", "tray.ini");

    /// <summary>
    /// Refuses to return a path while the profile-directory override variable is set, because the
    /// returned path is always the default LocalApplicationData location.
    /// </summary>
    public string Tig3rSettingsPath
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OFXR_BRIDGE_PROFILE_DIR")))
                throw new InvalidOperationException(
                    "A custom OFXR_BRIDGE_PROFILE_DIR is set. Remove the override before MIRINOR manages kestrelfox OFXR.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ofxr-bridge", "ofxr-bridge.ini");
        }
    }

    public string Tig3rGameSettingsPath(GamePreset game) => Tig3rConfiguration.GamePath(Tig3rSettingsPath, game.Executable);
    /// <summary>
    /// The main settings file comes first, followed by every profile path that
    /// Tig3rConfiguration.Profiles derives from it.
    /// </summary>
    public IEnumerable<string> Tig3rConfigurationPaths() => [Tig3rSettingsPath, .. Tig3rConfiguration.Profiles(Tig3rSettingsPath)];

    /// <summary>
    /// Same guard as Tig3rSettingsPath: any non-blank override variable throws instead of returning
    /// the default path.
    /// </summary>
    public string VectorSettingsPath
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VECTORXR_CONFIG_PATH")))
                throw new InvalidOperationException(
                    "A custom VECTORXR_CONFIG_PATH is set. Remove the override before MIRINOR manages VectorXR.");
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VectorXR", "config", "settings.json");
        }
    }

    public IReadOnlyList<LayerRegistration> Layers() => OpenXrRegistry.Read();

    /// <summary>
    /// Throws if the settings window is open, then checks every running process against a
    /// case-insensitive set of executable base names. For example, "C:\Games\Foo.exe" becomes
    /// "Foo", and names that reduce to empty are dropped. Two flight simulator names are always
    /// added to the set. The first non-null reason from IdleBlockReason is thrown.
    /// </summary>
    public void RequireIdle(IEnumerable<GamePreset> games)
    {
        if (Tig3rSettingsEditorOpen())
            throw new InvalidOperationException(
                "Close kestrelfox's settings window and Rescan setup before applying here.");
        var executables = new HashSet<string>(games
        .Select(g => Path.GetFileNameWithoutExtension(g.Executable))
        .Where(n => n.Length > 0)
        .Append("FlightSimulator2024")
        .Append("FlightSimulator"), StringComparer.OrdinalIgnoreCase);
        // Each Process is disposed after inspection, even when a reason is thrown. The name and
        // module list are passed as delegates, so they are read only if IdleBlockReason invokes
        // them.
        foreach (var process in Process.GetProcesses()) using (process)
        {
            var reason = ProcessInspection.IdleBlockReason(
                process.Id,
                () => process.ProcessName,
                () => [.. process.Modules.Cast<ProcessModule>().Select(module => module.ModuleName)],
                executables);
            if (reason != null) throw new InvalidOperationException(reason);
        }
    }

    /// <summary>
    /// Returns null when no tray is found and throws when more than one is found. Otherwise it
    /// returns the tray's main module path, and the finally block disposes every Process handle it
    /// opened.
    /// </summary>
    public string? RunningTray()
    {
        // OfType drops the nulls FindProcess returns for PIDs whose process has already exited.
        var processes = TrayWindows().Keys.Select(FindProcess).OfType<Process>().ToArray();
        try
        {
            if (processes.Length > 1)
                throw new InvalidOperationException("Multiple OFXR trays are running. Close them before continuing.");
            var process = processes.SingleOrDefault();
            if (process is null) return null;
            try { return process.MainModule?.FileName; }
            catch (InvalidOperationException) { return null; } // exited between discovery and inspection
        }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process with that id is running; that case
    /// becomes null.
    /// </summary>
    static Process? FindProcess(int id)
    {
        try { return Process.GetProcessById(id); } catch (ArgumentException) { return null; }
    }

    public static bool IsVectorEditor(string name) =>
        name.Equals("vectorxr-app", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("VectorXR", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds a map from PID to tray window handle. A window counts only when its class name
    /// matches and its owning process is named OFXRBridgeTray, so another program reusing the class
    /// name is ignored. If one process owns several matching windows, the last one enumerated is
    /// kept.
    /// </summary>
    private static Dictionary<int, nint> TrayWindows()
    {
        var result = new Dictionary<int, nint>();
        EnumWindows((window, _) =>
        {
            // Class names longer than the 255-character buffer come back truncated and never
            // match.
            var builder = new StringBuilder(256);
            GetClassName(window, builder, builder.Capacity);
            if (builder.ToString() == "OFXRBridgeTrayWindow")
            {
                GetWindowThreadProcessId(window, out var processId);
                using var process = FindProcess((int)processId);
                if (process is not null && ProcessInspection.Read(() => process.ProcessName)?.Equals(
                    "OFXRBridgeTray", StringComparison.OrdinalIgnoreCase) == true)
                    result[(int)processId] = window;
            }
            // Returning true tells EnumWindows to continue to the next window.
            return true;
        }, nint.Zero);
        return result;
    }

    /// <summary>
    /// Uses the same class-plus-process filter as TrayWindows, but for the settings window class,
    /// and stops at the first match.
    /// </summary>
    static bool Tig3rSettingsEditorOpen()
    {
        var open = false;
        EnumWindows((window, _) =>
        {
            var builder = new StringBuilder(256);
            GetClassName(window, builder, builder.Capacity);
            if (builder.ToString() == "OFXRBridgeSettingsV449")
            {
                GetWindowThreadProcessId(window, out var processId);
                using var process = FindProcess((int)processId);
                if (process is not null && ProcessInspection.Read(() => process.ProcessName)?.Equals(
                    "OFXRBridgeTray", StringComparison.OrdinalIgnoreCase) == true)
                {
                    open = true;
                    // Returning false stops EnumWindows as soon as one matching window is found.
                    return false;
                }
            }
            return true;
        }, nint.Zero);
        return open;
    }

    /// <summary>
    /// Posts WM_CLOSE to each tray window and waits up to 12 seconds for its process to exit. A
    /// timeout throws and the process is never killed. Afterwards it polls for up to 20 × 100 ms,
    /// about 2 s, until no enabled Ofxr layer row remains.
    /// </summary>
    public async Task StopTray()
    {
        // A process launched by StartTray that is still alive but has no tray window yet is left
        // alone, and the call fails instead.
        if (startingTray is { HasExited: false } && !TrayWindows().ContainsKey(startingTray.Id))
            throw new IOException("The provider is still starting or showing a startup error. Close it manually before recovering; MIRINOR did not terminate it.");
        foreach (var entry in TrayWindows())
            using (var p = FindProcess(entry.Key))
            {
                if (p is null) continue;
                PostMessage(entry.Value, WM_CLOSE, nint.Zero, nint.Zero);
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                try { await p.WaitForExitAsync(timeout.Token); }
                catch (OperationCanceledException) { throw new IOException("OFXR did not close cleanly. Close its tray manually, then use Recover. MIRINOR did not terminate it."); }
            }
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (!Layers().Any(r => r.Ofxr && r.Enabled)) return;
            await Task.Delay(100);
        }
        throw new IOException("An OFXR registration remains after the tray closed. Use its original tray to disarm it before retrying.");
    }

    /// <summary>
    /// Launches the executable with its own folder as working directory and polls 60 × 200 ms (12
    /// s) for its tray window. An early exit throws immediately. Success disposes the handle and
    /// clears startingTray. On timeout startingTray is kept, which makes StopTray refuse until that
    /// process exits or shows its window.
    /// </summary>
    public async Task StartTray(string executable)
    {
        SafeFiles.NoLinks(executable);
        // Releases the handle of any earlier launch before it is overwritten.
        startingTray?.Dispose();
        startingTray = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        }) ?? throw new IOException("OFXR did not start.");
        for (var attempt = 0; attempt < 60; attempt++)
        {
            if (startingTray.HasExited)
                throw new IOException("OFXR exited during startup. Check its dependencies and provider logs.");
            if (TrayWindows().ContainsKey(startingTray.Id))
            {
                startingTray.Dispose();
                startingTray = null;
                return;
            }
            await Task.Delay(200);
        }
        throw new IOException("OFXR did not expose its tray window. Close any provider startup error and use Recover.");
    }

    /// <summary>
    /// An empty list does nothing. Machine-hive changes go to the helper executable, launched with
    /// the runas verb. A non-zero exit code throws before any User-hive change is attempted.
    /// User-hive changes are then applied in-process through SetVectorBatch.
    /// </summary>
    public async Task SetVector(IReadOnlyList<RegistryChange> changes)
    {
        if (changes.Count == 0) return;
        var machine = changes.Where(c => c.Before.Hive == "Machine").ToList();
        if (machine.Count > 0)
        {
            var psi = ProcessLaunch.ForFile(Path.Combine(AppContext.BaseDirectory, "MIRINOR OpenXR FG Switcher.LayerHelper.exe"), true);
            psi.Verb = "runas"; psi.WindowStyle = ProcessWindowStyle.Hidden;
            psi.ArgumentList.Add("--vector-flags");
            // The Machine changes are serialized to JSON, UTF-8 encoded and Base64 encoded, so
            // they travel as a single command-line argument.
            psi.ArgumentList.Add(Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(machine))));
            using var p = Process.Start(psi) ?? throw new IOException("Unable to launch layer helper.");
            await p.WaitForExitAsync();
            if (p.ExitCode != 0)
                throw new IOException($"VectorXR registration change failed (code {p.ExitCode}). Refresh or recover; no unrelated layers were changed.");
        }
        OpenXrRegistry.SetVectorBatch(changes.Where(c => c.Before.Hive == "User").ToArray());
    }

    /// <summary>
    /// Polls up to 30 × 200 ms (6 s). If the provider needs Ofxr, the running tray's path must
    /// match installation.Executable case-insensitively and OfxrActivation.Matches must accept the
    /// layers. Otherwise no enabled Ofxr row may exist under either key and no tray may run. For
    /// Vector, exactly one enabled Vector row in the 64-bit view is required when needed, and none
    /// otherwise. For example, two enabled 64-bit Vector rows keep the loop polling until it times
    /// out.
    /// </summary>
    public async Task Verify(Installation installation, bool keepVector, CatalogRelease? release = null)
    {
        // With a null installation, needsOfxr is false and needsVector equals keepVector.
        var needsOfxr = installation is not null && ProviderInfo.IsOfxr(installation.Provider);
        var needsVector = installation?.Provider == ProviderId.VectorXR || keepVector;
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var layers = Layers();
            var ofxrOpenXr = layers.Where(r => r.Ofxr && r.Enabled && r.Key == OpenXrRegistry.OpenXr).ToArray();
            var ofxrVulkan = layers.Where(r => r.Ofxr && r.Enabled && r.Key == OpenXrRegistry.Vulkan).ToArray();
            var vector = layers.Where(r => r.Vector && r.Enabled).ToArray();
            if ((needsOfxr
                    ? RunningTray()?.Equals(installation!.Executable, StringComparison.OrdinalIgnoreCase) == true &&
                      OfxrActivation.Matches(installation!, layers, release)
                    : ofxrOpenXr.Length == 0 && ofxrVulkan.Length == 0 && RunningTray() is null) &&
                (needsVector ? vector.Count(r => r.View == 64) == 1 : vector.Length == 0))
                return;
            await Task.Delay(200);
        }
        throw new IOException("Provider activation could not be verified. The previous setup will be restored.");
    }

    /// <summary>
    /// Signature of the EnumWindows callback; a false return ends the enumeration.
    /// </summary>
    private delegate bool EnumWindow(nint window, nint parameter);
}
