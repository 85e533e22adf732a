/*
 * Entry point of the switcher, with two modes. UI preview flags run against throwaway fixture data
 * and write screenshots and checks to a folder. Normal runs parse launch options, refuse an
 * elevated process, and allow one instance through a named mutex. Main then loads state, finds
 * games, waits out or starts an app update, and loads the signed catalog. After that it either
 * runs a one-shot apply command, whose outcome goes to a JSON result file and the exit code, or
 * shows MainForm. Exit codes are 0 for success, 1 for failure, 2 for a failure before options were
 * built and 3 for an instance already running.
 */
using System.Security.Principal;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

/// <summary>Composition root for the MIRINOR switcher.</summary>
internal static class Program
{
    /// <summary>
    /// Reads an embedded manifest resource as text; a missing resource throws IOException instead
    /// of returning null.
    /// </summary>
    internal static string Resource(string name)
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new IOException("Missing application resource: " + name);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    [STAThread]
    private static int Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        LaunchOptions? options = null;
        Storage? storage = null;
        try
        {
            // Each preview flag needs exactly two arguments: the flag, then an output folder in
            // args[1].
            bool uiExitPreview = args.Length == 2 && args[0] is "--ui-exit-idle" or "--ui-exit-busy" or "--ui-exit-tray";
            bool uiIdlePreview = args.Length == 2 && args[0] == "--ui-idle";
            bool uiFailurePreview = args.Length == 2 && args[0] == "--ui-startup-failure";
            bool uiPreview = uiExitPreview || uiIdlePreview || uiFailurePreview || (args.Length == 2 && args[0] is "--ui-smoke" or "--ui-preview");
            // Previews skip argument parsing and use fixed options; if Parse throws, options stays
            // null and the catch returns 2.
            options = uiPreview ? new(false, null, null, false, null) : LaunchOptions.Parse(args);
            if (!uiPreview && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) throw new InvalidOperationException("Open MIRINOR normally, without Run as administrator. Only the VectorXR installer and layer helper request elevation when needed.");
            // Preview and normal runs use different mutex names, so a preview can run beside the
            // real app. created is false when another process already holds the name.
            using var mutex = new Mutex(true, uiPreview ? @"Local\MIRINOROpenXRSmoke" : @"Local\MIRINOROpenXRFGSwitcher", out var created);
            if (!created)
            {
                // A second instance given an apply command still writes a failure result with code
                // 3, so whatever called it can read why nothing was applied.
                if (options.ApplyOnce)
                {
                    const string message = "MIRINOR is already running. Exit it before running an apply command.";
                    var alreadyRunningCode = RecordCommandFailure(storage = new Storage(null), options, 3, message);
                    CenteredMessageBox.Show(null, message, "Startup setup needs attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return alreadyRunningCode;
                }
                CenteredMessageBox.Show(null, "MIRINOR OpenXR FG Switcher is already running. Restore it from the Windows notification area.", "MIRINOR OpenXR FG Switcher");
                return 3;
            }
            // Each preview gets a new GUID folder under fixture-data, so runs never share or reuse
            // stored data.
            var appStorage = storage = new Storage(uiPreview ? Path.Combine(Path.GetFullPath(args[1]), "fixture-data", Guid.NewGuid().ToString("N")) : null); var state = appStorage.Load();
            if (!uiPreview) appStorage.CleanupCompletedOperations();
            if (uiPreview) state.Games.Add(new() { Name = "Microsoft Flight Simulator 2024", Executable = @"C:\MSFS2024\FlightSimulator2024.exe", Provider = ProviderId.VectorXR });
            else if (state.Games.Count == 0) state.Games.AddRange(GameDiscovery.Discover());
            if (!uiPreview) GameDiscovery.Normalize(state);
            var host = new WindowsHost();
            // The gate lives until Main returns; a null gate means an update already holds it, and
            // a normal launch stops there.
            using var updateGate = uiPreview ? null : AppUpdate.Enter(AppContext.BaseDirectory);
            if (!uiPreview && updateGate == null) throw new IOException("An app update is in progress. Reopen MIRINOR after it finishes.");
            // A startup update is tried only for a plain interactive launch: no apply command, not
            // apply-on-launch and not minimized. If RequireIdle or the update throws, the error is
            // logged and startup continues; a true result ends Main with 0 before any window
            // opens.
            if (!uiPreview && !options.ApplyOnce && !state.Startup.ApplyOnLaunch && !options.Minimized && !state.Startup.StartMinimized && AppUpdate.Enabled)
            {
                try
                {
                    host.RequireIdle(state.Games);
                    if (AppUpdate.Startup(AppContext.BaseDirectory)) return 0;
                }
                catch (Exception updateError) { appStorage.Log("Startup update deferred: " + updateError.Message); }
            }
            var catalog = new Catalog(Resource("catalog.signed.json"), Resource("trust-public.pem"));
            if (!uiPreview) ProviderCatalogUpdates.LoadSaved(appStorage, catalog);
            // The apply path returns the command's exit code. Its failure callback opens a normal
            // MainForm showing the error message.
            if (options.ApplyOnce) return ApplyCommand(appStorage, state, options, preset => StartupLaunch.Apply(appStorage, state, host, catalog, preset), message =>
            {
                using var form = new MainForm(appStorage, state, host, catalog, false, false, message);
                Application.Run(form);
            });
            using var main = new MainForm(appStorage, state, host, catalog, uiPreview, options.Minimized);
            if (uiIdlePreview) main.Shown += async (_, _) => await main.VerifyBackgroundPreview(Path.GetFullPath(args[1]));
            // The scenario name is the text after the flag's last hyphen, for example
            // "--ui-exit-busy" gives "busy".
            if (uiExitPreview) main.Shown += async (_, _) => await main.RunExitUiScenario(args[0][(args[0].LastIndexOf('-') + 1)..], Path.GetFullPath(args[1]));
            if (uiFailurePreview) main.Shown += async (_, _) => await main.VerifyStartupFailurePreview(Path.GetFullPath(args[1]));
            // The smoke run saves dark, busy and light screenshots of the main window, adds a
            // fixture note, and renders NotesForm unapplied in both themes. It then runs the
            // settings check; finally always closes the window, with AllowClose set first.
            if (uiPreview && args[0] == "--ui-smoke") main.Shown += async (_, _) =>
            {
                try
                {
                    await Task.Delay(150);
                    Directory.CreateDirectory(Path.GetFullPath(args[1]));
                    main.SavePreview(Path.Combine(args[1], "switcher-dark.png"));
                    await main.SaveBusyPreview(Path.Combine(args[1], "switcher-dark-busy.png"));
                    main.SetLight(true);
                    main.SavePreview(Path.Combine(args[1], "switcher-light.png"));
                    var preset = state.Games[0];
                    appStorage.AddNote(new(DateTimeOffset.Now, preset.Name, preset.Executable, preset.Provider, "UI fixture", preset.For(preset.Provider), false, "UI fixture runtime", "45", "90", "UI test fixture only — no hardware measurements.") { SetupSource = "UI fixture" });
                    foreach (bool light in new[] { false, true })
                    {
                        using var notes = new NotesForm(appStorage, preset, "UI fixture", "UI fixture runtime", light, false);
                        notes.Show(main);
                        notes.Refresh();
                        using var image = new Bitmap(notes.Width, notes.Height);
                        notes.DrawScreenToBitmap(image, new(Point.Empty, notes.Size));
                        image.Save(Path.Combine(args[1], light ? "notes-light.png" : "notes-dark.png"));
                        notes.Close();
                    }
                    main.VerifySettingsPreview(Path.GetFullPath(args[1]));
                }
                finally { main.AllowClose = true; main.Close(); }
            };
            // Under Mono the message loop can outlive the main window after nested dialog loops, so
            // the app ends with its main window.
            main.FormClosed += (_, _) => Application.Exit();
            Application.Run(main);
            return 0;
        }
        catch (Exception error)
        {
            // Apply-command failures still write a result file with code 1 before the message is
            // shown.
            if (options?.ApplyOnce == true)
            {
                var failureCode = RecordCommandFailure(storage, options, 1, error.Message);
                CenteredMessageBox.Show(null, error.Message, "Startup setup needs attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return failureCode;
            }
            // options is still null only if the failure came before options were created, so
            // arguments were given but not accepted; the message also goes to stderr and the exit
            // code is 2.
            if (options == null && args.Length > 0) { Console.Error.WriteLine(error.Message); CenteredMessageBox.Show(null, error.Message, "MIRINOR OpenXR FG Switcher", MessageBoxButtons.OK, MessageBoxIcon.Error); return 2; }
            CenteredMessageBox.Show(null, error.Message, "MIRINOR OpenXR FG Switcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Writes a JSON result with success, exit code, message, time and, when known, the game, its
    /// provider and that provider's version. The write is atomic, to ResultPath or to
    /// startup-result.json in the storage root. The payload is also logged and printed to stdout,
    /// and the code is returned unchanged; any failure becomes an IOException.
    /// </summary>
    private static int WriteCommandResult(Storage storage, LaunchOptions options, int code, string message, GamePreset? preset = null)
    {
        try
        {
            var payload = Json.Write(new { success = code == 0, exitCode = code, message, time = DateTimeOffset.Now, game = preset?.Name, gameId = preset?.Id, provider = preset?.Provider.ToString(), version = preset == null ? null : preset.Versions.GetValueOrDefault(preset.Provider) });
            SafeFiles.AtomicWrite(options.ResultPath ?? Path.Combine(storage.Root, "startup-result.json"), payload);
            storage.Log("Startup command: " + message);
            Console.WriteLine(payload);
            return code;
        }
        catch (Exception storageError) { throw new IOException("Could not write the startup result. Review the current setup in MIRINOR before starting your game.\n\n" + storageError.Message, storageError); }
    }

    internal static int ApplyCommand(Storage storage, AppState state, LaunchOptions options, Func<GamePreset, Task> apply, Action<string> showFailure)
    {
        GamePreset? preset = null;
        // The apply task runs on the thread pool while this thread blocks for it, so its
        // continuations never need this thread. Success always reports code 0 with "Ready for next
        // launch".
        try { var target = preset = options.Resolve(state); Task.Run(() => apply(target)).GetAwaiter().GetResult(); return WriteCommandResult(storage, options, 0, "Ready for next launch", target); }
        catch (Exception error)
        {
            var exitCode = RecordCommandFailure(storage, options, 1, error.Message);
            // When the preset was resolved, the state is pointed at that game and provider, so the
            // failure window opens on the setup that failed.
            if (preset != null) { state.SelectedGameId = preset.Id; state.Games.Single(g => g.Id == preset.Id).Provider = preset.Provider; }
            showFailure(error.Message);
            return exitCode;
        }
    }

    /// <summary>
    /// Never throws: a null storage becomes a default Storage, and if writing the result fails,
    /// both messages go to stderr. The code passed in is always returned.
    /// </summary>
    private static int RecordCommandFailure(Storage? storage, LaunchOptions options, int code, string message)
    {
        try { WriteCommandResult(storage ?? new Storage(null), options, code, message); }
        catch (Exception storageError) { Console.Error.WriteLine(message + "\n" + storageError.Message); }
        return code;
    }
}
