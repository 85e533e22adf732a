/*
 * Handles the switcher's startup behaviour and window geometry. It applies the saved startup
 * preset, edits that preset in a modal dialog, and reports startup problems by restoring the
 * window before showing an error box. In isolated preview mode it self-checks how the one-shot
 * command reports failures and writes the results to checks.json. It also saves the window's
 * bounds and maximized state as the window moves or resizes, and reapplies them on load and on
 * restore.
 */
using System.Drawing;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Restores the window first, so the error box opens over a visible switcher; the status line
    /// keeps the message after the box is dismissed.
    /// </summary>
    void ShowStartupProblem(string message)
    {
        Restore();
        SetStatus("Startup setup needs attention: " + message);
        CenteredMessageBox.Show(this, message + "\n\nFix this issue, then close this window and retry your launcher before starting the game.",
            "Startup setup needs attention", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    /// <summary>
    /// Resolves a preset through LaunchOptions, makes it the selected game and copies its provider
    /// onto the stored game before the UI reloads and the preset is applied.
    /// </summary>
    async Task ApplyStartupPreset()
    {
        GamePreset preset = new LaunchOptions(true, null, null, false, null).Resolve(state);
        state.SelectedGameId = preset.Id;
        // Single throws if no stored game, or more than one, has the resolved id.
        state.Games.Single(g => g.Id == preset.Id).Provider = preset.Provider;
        // The loading flag is set only around ReloadGames, so LoadGame runs with it cleared.
        loading = true;
        ReloadGames();
        loading = false;
        LoadGame();
        SetStatus("Applying startup preset…");
        await StartupLaunch.Apply(storage, state, host, providers.Catalog, preset);
        // Records the coordinator's fingerprint after the apply step finishes.
        observed = coordinator.Fingerprint();
        SetStatus("Startup preset applied. Ready for the next game launch.");
    }

    void ChooseStartup()
    {
        // Current control values go into state first, so the dialog starts from the latest edits;
        // the using disposes the dialog once ShowDialog returns.
        SaveControls();
        using Form dialog = CreateStartupDialog();
        dialog.ShowDialog(this);
    }

    Form CreateStartupDialog()
    {
        // The zero minimum height leaves height to AutoSize, which grows and shrinks the dialog to
        // fit the content rows.
        Form dialog = new()
        {
            Text = "Startup",
            Font = Font,
            ClientSize = new Size(680, 380),
            MinimumSize = new Size(700, 0),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            FormBorderStyle = FormBorderStyle.FixedDialog
        };
        TableLayoutPanel content = new()
        {
            AutoSize = true,
            MinimumSize = new Size(680, 0),
            Padding = new Padding(20),
            ColumnCount = 1
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        dialog.Controls.Add(content);
        // Controls are stacked in the single column in the order Add is called.
        void Add(Control control) => content.Controls.Add(control);

        Add(TextLabel("Default startup preset", 13, true));
        ComboBox game = Combo();
        game.Width = 620;
        game.AccessibleName = "Startup game preset";
        game.Tag = GameDiscovery.Labels(state.Games);
        foreach (GamePreset item in state.Games) game.Items.Add(item);
        // Picks the saved startup game, else the loaded game; if both are missing nothing is
        // selected.
        game.SelectedItem = state.Games.FirstOrDefault(g => g.Id == state.Startup.GameId) ?? loadedGame;
        Add(game);
        ComboBox provider = Combo();
        provider.Width = 250;
        provider.AccessibleName = "Startup provider";
        // Off comes first, and the item order matches ids, so SelectedIndex maps straight back to
        // a ProviderId.
        var ids = new[] { ProviderId.Off }.Concat(ProviderInfo.DisplayOrder.Where(id => id != ProviderId.Off)).ToArray();
        provider.Items.AddRange(ids.Select(ProviderInfo.NameOf).Cast<object>().ToArray());
        // With no saved startup game the loaded game's provider is preselected, or Off when no
        // game is loaded; otherwise the saved startup provider.
        provider.SelectedIndex = Array.IndexOf(ids, state.Startup.GameId == null ? loadedGame?.Provider ?? ProviderId.Off : state.Startup.Provider);
        Add(provider);
        Add(TextLabel("Uses this game's saved version and settings for the chosen mod.", 9, false));
        ThemeCheckBox auto = new()
        {
            Text = "Apply this preset when MIRINOR starts",
            Checked = state.Startup.ApplyOnLaunch,
            AutoSize = true
        };
        ThemeCheckBox minimized = new()
        {
            Text = "Start in tray",
            Checked = state.Startup.StartMinimized,
            AutoSize = true
        };
        Add(auto);
        Add(minimized);
        Add(TextLabel("Launch script: --apply-default applies once and exits, leaving the setup active. Wait for exit code 0 before starting the game.\n--tray opens MIRINOR in the tray. Startup errors are shown.", 9, false));
        // Right-to-left flow puts the first added control at the right edge, so Cancel sits
        // rightmost with Save to its left.
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        Button cancel = Button("Cancel");
        cancel.DialogResult = DialogResult.Cancel;
        Button save = Button("Save");
        // Save replaces the whole Startup object, persists it and closes with OK; Cancel only
        // closes, so nothing edited in the dialog is kept.
        save.Click += (_, _) =>
        {
            GamePreset selected = (GamePreset)game.SelectedItem!;
            state.Startup = new()
            {
                GameId = selected.Id,
                Provider = ids[provider.SelectedIndex],
                ApplyOnLaunch = auto.Checked,
                StartMinimized = minimized.Checked
            };
            Persist();
            SetStatus("Startup preset saved.");
            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };
        actions.Controls.Add(cancel);
        actions.Controls.Add(save);
        Add(actions);
        // Esc triggers Cancel and Enter triggers Save.
        dialog.CancelButton = cancel;
        dialog.AcceptButton = save;
        WindowTheme.Bind(dialog, state.LightTheme);
        return dialog;
    }

    /// <summary>
    /// Runs only in preview mode. Each Check throws on its first false condition, so checks.json
    /// lists only the checks that passed before that point.
    /// </summary>
    internal async Task VerifyStartupFailurePreview(string output)
    {
        if (!preview) throw new InvalidOperationException("Startup checks require isolated preview mode.");
        Directory.CreateDirectory(output);
        var checks = new List<string>();
        void Check(bool passed, string message)
        {
            if (!passed) throw new InvalidOperationException(message);
            checks.Add(message);
        }
        try
        {
            Storage fixture = new(Path.Combine(output, "command-fixture"));
            GamePreset preset = new() { Name = "Fixture", Executable = @"C:\fixture.exe", Provider = ProviderId.Off };
            AppState appState = new()
            {
                Games = [preset],
                Startup = new() { GameId = preset.Id, Provider = ProviderId.Off, ApplyOnLaunch = true, StartMinimized = true }
            };
            // Counts how often the apply delegate runs across all failing commands.
            int calls = 0;
            foreach (string flag in new[] { "--tray", "--minimized", "--start-minimized" })
            {
                LaunchOptions options = LaunchOptions.Parse(["--apply-default", flag]);
                // Each of the four messages is thrown as a GuardedLaunchException from the apply
                // step, and ApplyCommand must return exit code 1 for it.
                foreach (string message in new[] {
                    "Setup changed outside MIRINOR. Open MIRINOR and Rescan setup before automatic application.",
                    "The saved provider version is not installed.",
                    "Close FlightSimulator2024 before changing setup.",
                    "Recover the pending operation in MIRINOR before automatic application."
                }) Check(Program.ApplyCommand(fixture, appState, options, _ =>
                {
                    calls++;
                    throw new GuardedLaunchException(message);
                }, _ => { }) == 1, flag + ": acknowledgement preserves the failed exit code");
                // The last delegate throws if it is called, so this case expects the success path
                // to return 0 without calling it.
                int success = Program.ApplyCommand(fixture, appState, options, _ => Task.CompletedTask,
                    _ => throw new Exception("Success must remain silent"));
                Check(success == 0, flag + ": successful one-shot still exits without a window");
            }
            // Three flags times four messages gives 12 calls; the success runs do not add to the
            // count.
            Check(calls == 12 && appState.Startup.ApplyOnLaunch && appState.Startup.StartMinimized,
                "Failure reporting does not alter saved startup choices or automatically retry");

            using var recovery = new MainForm(fixture, appState, host, providers.Catalog, true, true,
                "Setup changed outside MIRINOR. Use Rescan setup before automatic application.");
            using System.Windows.Forms.Timer dismiss = new() { Interval = 100 };
            bool observedDialog = false;
            dismiss.Tick += (_, _) =>
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form == recovery || !form.Modal) continue;
                    observedDialog = true;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                }
            };
            dismiss.Start();
            recovery.Show();
            // The 500 ms wait gives the timer about five ticks to find the dialog.
            await Task.Delay(500);
            dismiss.Stop();
            Check(observedDialog, "Failed one-shot opens the full switcher before its standard error dialog");
            Check(recovery.Visible && recovery.status.Text.Contains("Rescan setup"),
                "Actionable error remains visible after acknowledgement");
            // Captures the form with the error still shown, as an image beside checks.json.
            using var errorVisible = new Bitmap(recovery.Width, recovery.Height);
            recovery.DrawScreenToBitmap(errorVisible, new Rectangle(Point.Empty, recovery.Size));
            errorVisible.Save(Path.Combine(output, "startup-error-visible.png"));
            recovery.Close();
            // A shown, non-modal form is disposed by Close, so IsDisposed here means it closed
            // rather than hid.
            Check(recovery.IsDisposed, "Closing a failed command exits instead of hiding in the tray");
            File.WriteAllText(Path.Combine(output, "checks.json"), Json.Write(new { passed = true, checks }));
        }
        catch (Exception failure)
        {
            // Any failure, including a failed Check, is written as passed false with the checks
            // done so far and the exception text.
            File.WriteAllText(Path.Combine(output, "checks.json"), Json.Write(new { passed = false, checks, error = failure.ToString() }));
        }
        finally
        {
            // Runs whether the checks passed or failed, so the preview window always closes after
            // its result is written.
            AllowClose = true;
            Close();
        }
    }

    void InitializeWindowPlacement()
    {
        // On Load, a saved placement with a positive size is applied; saving starts only after
        // that, so the resizes caused by applying it are not written back.
        Load += (_, _) =>
        {
            if (preview) return;
            WindowPlacement saved = state.Window;
            if (saved != null && saved.Width > 0 && saved.Height > 0)
            {
                // Manual start position keeps WinForms from moving the window away from the
                // restored bounds.
                StartPosition = FormStartPosition.Manual;
                RestoreWindowPlacement(saved);
            }
            lastVisibleWindowState = WindowState;
            windowPlacementReady = true;
        };
        // While the user drags, resizingWindow blocks saving, and ResizeEnd saves once at the end.
        ResizeBegin += (_, _) => resizingWindow = true;
        ResizeEnd += (_, _) =>
        {
            resizingWindow = false;
            SaveWindowPlacement();
        };
        Resize += (_, _) =>
        {
            if (!windowPlacementReady || preview) return;
            // A minimized state is never recorded, so a restore returns the window to normal or
            // maximized.
            if (WindowState != FormWindowState.Minimized) lastVisibleWindowState = WindowState;
            SaveWindowPlacement();
        };
    }

    void RestoreWindowPlacement(WindowPlacement saved)
    {
        // Uses the screen under the saved top-left corner and caps the minimum size at 1050×800 or
        // the working area, whichever is smaller; a 1366×728 working area gives 1050×728.
        Rectangle workingArea = Screen.FromPoint(new Point(saved.X, saved.Y)).WorkingArea;
        MinimumSize = new Size(Math.Min(1050, workingArea.Width), Math.Min(800, workingArea.Height));
        Bounds = saved.Fit(workingArea, MinimumSize);
        // The state is set after Bounds, so a maximized window un-maximizes to the fitted bounds.
        WindowState = saved.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    void SaveWindowPlacement()
    {
        // Skips saving in preview mode, before Load finishes, and during a drag.
        if (preview || !windowPlacementReady || resizingWindow) return;
        // A minimized WinForms window reports -32000,-32000; never persist that chrome position.
        Rectangle visible = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
        if (visible.Width <= 0 || visible.Height <= 0) return;
        // Maximized comes from the last non-minimized state, so minimizing a maximized window
        // still saves Maximized as true.
        if (WindowState != FormWindowState.Minimized) lastVisibleWindowState = WindowState;
        WindowPlacement next = new(visible.X, visible.Y, visible.Width, visible.Height,
            lastVisibleWindowState == FormWindowState.Maximized);
        // Writes nothing when the placement equals the stored one, since Resize calls this often.
        if (next == state.Window) return;
        state.Window = next;
        // Only IO and access errors are caught and logged; other exceptions propagate to the
        // caller.
        try { storage.Save(state); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { storage.Log("Could not save window position: " + failure.Message); }
    }

    void Restore()
    {
        // Placement saving is off while the state is switched to Normal, the bounds are reapplied
        // and the window is shown, so the Resize handlers cannot persist the in-between sizes.
        windowPlacementReady = false;
        if (!preview && state.Window is { Width: > 0, Height: > 0 } saved)
        {
            WindowState = FormWindowState.Normal;
            RestoreWindowPlacement(saved);
            lastVisibleWindowState = WindowState;
        }
        else
            WindowState = lastVisibleWindowState;
        CenteredMessageBox.Restore(this);
        // In preview mode saving stays off after a restore.
        windowPlacementReady = !preview;
    }

    /// <summary>
    /// Walks the control tree and disables every enabled button, combo box and text box except
    /// exitButton, adding each one to disabled, so the list holds exactly what this call turned
    /// off. Other controls are treated as containers and searched.
    /// </summary>
    void LockInputs(Control parent, List<Control> disabled)
    {
        foreach (Control control in parent.Controls)
        {
            if (control is ButtonBase or ComboBox or TextBoxBase)
            {
                if (control != exitButton && control.Enabled)
                {
                    disabled.Add(control);
                    control.Enabled = false;
                }
            }
            else
            {
                LockInputs(control, disabled);
            }
        }
    }

    /// <summary>
    /// A game counts as active when its id equals the stored active game id.
    /// </summary>
    bool IsActive(GamePreset g) => g.Id == state.ActiveGameId;
}
