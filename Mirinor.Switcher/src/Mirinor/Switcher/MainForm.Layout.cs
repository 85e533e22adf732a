/*
 * Lays out the main window: a sidebar of navigation actions beside a scrolling page of rows
 * stacked in `DisclosureBody` panels, each row stretched to the page width. `BuildLayout` creates
 * the cards, version rows and option groups, wires their click handlers through `Run`, then fills
 * the game list with `loading` set and loads the first game. Alongside the layout sit helpers for
 * the current-setup card, saving state outside preview, a DPI property for Mono, and applying the
 * Startup dialog's choices.
 */
using System.Windows.Forms;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm
{
    /// <summary>
    /// Appends the control in a new auto-sized row. The post-increment places it at the old
    /// `RowCount`, then grows the count: with 2 rows, the control goes into row 2 and `RowCount`
    /// becomes 3.
    /// </summary>
    private void AddStartupChoiceRow(TableLayoutPanel content, Control control)
    {
        content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        content.Controls.Add(control, 0, content.RowCount++);
    }

    /// <summary>
    /// Builds the whole window: the sidebar of actions beside a scrolling workspace that stacks
    /// the current setup, the game, the provider cards, the provider's version and settings, its
    /// sections, Apply and the status line, each row as wide as the workspace.
    /// </summary>
    private void BuildLayout()
    {
        // Paired with `ResumeLayout(true)` at the end, so the many additions below cause a single
        // layout pass.
        SuspendLayout();
        // Adapts a synchronous action to the `Func<Task>` that `AddNav` and `Run` take.
        static Func<Task> Sync(Action action) => () => { action(); return Task.CompletedTask; };
        var sidebar = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 196, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(14, 16, 14, 16) };
        AddNav(sidebar, "Rescan setup", RefreshState);
        AddNav(sidebar, "Check for updates", () => CheckUpdates(true));
        // The recovery and exit buttons are kept in fields so other code can reach them.
        recoveryButton = AddNav(sidebar, "Recover operation", RecoverAsync);
        // AddGame opens its own dialog and refuses while busy, so it runs outside Run.
        AddNav(sidebar, "Add game", Sync(AddGame), exitAction: true);
        AddNav(sidebar, "Test notes", Sync(ShowNotes));
        AddNav(sidebar, "Startup", Sync(ChooseStartup));
        AddNav(sidebar, "Mod folder", Sync(ChooseModFolder));
        AddNav(sidebar, "Clean stored files", CleanStored);
        AddNav(sidebar, "Diagnostics", Sync(ShowDiagnostics));
        AddNav(sidebar, "Help", Sync(() => { using var help = new HelpForm(state.LightTheme); help.ShowDialog(this); }));
        AddNav(sidebar, "Use light appearance", Sync(() => SetLight(!state.LightTheme)), theme: true);
        exitButton = AddNav(sidebar, "Exit", RequestExit, exitAction: true);

        var page = Stack(new Padding(0, 18, 0, 18));
        page.Dock = DockStyle.Top;
        var current = Stack(new Padding(16, 12, 16, 8), currentHeading, currentName, currentDetail, runtime);
        current.Margin = new Padding(0, 0, 0, 14);
        surfaces.Add(current);

        var gameRow = Row("Game preset", games);
        games.Width = 420;
        // Five equal columns of 20% each. Height 104 is the 60-pixel card row plus the 44-pixel
        // status row.
        var cards = new TableLayoutPanel { ColumnCount = 5, RowCount = 2, Height = 104, Margin = new Padding(0, 4, 0, 8) };
        cards.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        cards.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        foreach (var id in ProviderInfo.DisplayOrder)
        {
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            choices[id] = new RadioButton { Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, Margin = new Padding(4), Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), Cursor = Cursors.Hand };
            providerStatus[id] = new WrappingLabel { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, TextAlign = ContentAlignment.TopCenter, Font = new Font("Segoe UI", 9f), Margin = new Padding(4, 2, 4, 0) };
            // The column comes from the control count halved. The first choice goes in at count 0,
            // giving column 0, and its status at count 1, giving 1/2 = 0. The next provider starts
            // at count 2, giving column 1.
            cards.Controls.Add(choices[id], cards.Controls.Count / 2, 0);
            cards.Controls.Add(providerStatus[id], cards.Controls.Count / 2, 1);
        }

        foreach (var box in new[] { hybrid, hybridDepth, hudFix }) djulesOptions.Controls.Add(box);
        var sizeLabel = new Label { Text = "Size", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
        overlaySize.Width = 110;
        overlaySize.Margin = new Padding(0, 3, 18, 3);
        foreach (Control control in new Control[] { sizeLabel, overlaySize, overlayLatency, overlayMultiplier, overlayHybrid })
        {
            // Checkboxes get a larger top margin than the size combo so they line up with it
            // vertically.
            if (control is CheckBox) control.Margin = new Padding(0, 6, 18, 0);
            overlayDetails.Controls.Add(control);
        }
        overlayOptionsHeading.Margin = new Padding(0, 6, 0, 4);
        var overlayRow = Stack(Padding.Empty, Row("FPS overlay", overlayPosition), overlayOptionsHeading, overlayDetails);

        moreOptions.SetTitle("More options");
        foreach (var row in new Control[] { preferFps, lowerVram, keepVector, coexistHint, djulesOptions }) moreOptions.AddRow(row);

        // Every provider in `ProviderInfo.All` gets its own version combo, install button and row.
        // Each button's click captures that provider's info.
        foreach (var provider in ProviderInfo.All)
        {
            versions[provider.Id] = Combo();
            versions[provider.Id].Width = 480;
            installButtons[provider.Id] = Button("Download & install");
            installButtons[provider.Id].Width = 180;
            installButtons[provider.Id].Font = new Font("Segoe UI", 9f);
            installButtons[provider.Id].Click += async (_, _) => await Run(() => InstallAsync(provider));
            var row = Row("Version", versions[provider.Id]);
            row.Controls.Add(installButtons[provider.Id]);
            // Brings the button to the front within its row, then aligns it with the version
            // combo.
            installButtons[provider.Id].BringToFront();
            AlignInlineButton(installButtons[provider.Id], versions[provider.Id]);
            versionRows[provider.Id] = row;
        }
        var find = Button("Find installation…");
        // Import runs through `Run`, like the other actions that change the setup.
        find.Click += async (_, _) => await Run(Sync(ImportInstallation));
        var actions = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
        actions.Controls.Add(find);
        actions.Controls.Add(remove);
        var advancedRow = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        advancedRow.Controls.Add(advanced);
        foreach (var row in new Control[] { actions, advancedRow, vectorProfile, installLocation, updateStatus }) installationDetails.AddRow(row);
        compatibilityDetails.AddRow(compatibility);

        apply.AutoSize = false;
        apply.Height = 46;
        apply.Margin = new Padding(0, 6, 0, 6);
        status.Margin = new Padding(0, 4, 0, 0);
        // The version chosen decides which settings a provider offers, so it leads them.
        foreach (var row in new Control[] { current, gameRow, cards, settingsHeading, setupHint, offHint }
            .Concat(versionRows.Values).Concat([providerUpdateHint, Row("Generation method", method), Row("Multiplier", multiplier), Row("Flow quality", quality), Row("Flow resolution", scale),
            overlay, overlayRow, moreOptions, installationDetails, compatibilityDetails, apply, pendingHint, status]))
        {
            // Side margins rather than page padding, so stacks nested in the page measure to its width.
            row.Margin = new Padding(24, row.Margin.Top, 24, row.Margin.Bottom);
            // Rows receive tab order in the order they are added here.
            Add(page, row);
        }
        workspace.Controls.Add(page);
        Controls.Add(workspace);
        Controls.Add(sidebar);
        ResumeLayout(true);
        // Fills the game list with `loading` set, so `GameChanged` ignores the selection changes.
        // The first game is then loaded explicitly.
        loading = true; ReloadGames(); loading = false;
        LoadGame();
    }

    /// <summary>A stack of rows at their preferred heights, as a disclosure body lays them out.</summary>
    private static DisclosureBody Stack(Padding padding, params Control[] rows)
    {
        // Grows and shrinks with its rows. Margin is zero, so spacing comes only from each row's
        // own margin and the given padding.
        var stack = new DisclosureBody { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = padding, Margin = Padding.Empty };
        foreach (var row in rows) Add(stack, row);
        return stack;
    }

    private static void Add(DisclosureBody stack, Control row)
    {
        // Docking is cleared because anchoring controls the width here. Tab index follows the
        // order rows are added.
        row.Dock = DockStyle.None;
        // Rows stretch across the stack; auto-sized ones still take their preferred height.
        row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        row.TabIndex = stack.Controls.Count;
        stack.Controls.Add(row);
    }

    /// <summary>A caption beside one control, centred on it.</summary>
    private static Panel Row(string caption, Control control)
    {
        // The caption starts at x 0 and the control at x 190, so captions share one column.
        var label = new Label { Text = caption, AutoSize = true, Location = new Point(0, 10) };
        control.Location = new Point(190, 4);
        var row = new Panel { Height = 40, Margin = new Padding(0, 0, 0, 2) };
        row.Controls.Add(label);
        row.Controls.Add(control);
        // Re-centres the caption on the control at each layout. For a 28-pixel control at top 4
        // and a 15-pixel label: 4 + (28 − 15) / 2 = 4 + 6 = 10.
        row.Layout += (_, _) => label.Top = control.Top + (control.Height - label.Height) / 2;
        return row;
    }

    /// <summary>Whether the applied setup still matches the live fingerprint, shown on the current-setup card.</summary>
    private void UpdateCurrentSetup()
    {
        string? problem = null;
        try
        {
            // Verified only when no recovery is pending, a fingerprint was recorded at the last
            // apply, and the live fingerprint still equals it.
            appliedVerified = !coordinator.RecoveryPending && state.LastAppliedFingerprint is not null
                && coordinator.Fingerprint() == state.LastAppliedFingerprint;
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or InvalidDataException or UnauthorizedAccessException)
        {
            appliedVerified = false;
            problem = error.Message;
        }
        GamePreset? applied = state.AppliedSetup;
        // An empty version string is trimmed off the provider name, leaving just the name.
        string version = applied?.Versions.GetValueOrDefault(state.ActiveProvider) ?? "";
        currentName.Text = !appliedVerified ? (state.LastAppliedFingerprint is null ? "No verified setup" : "Setup changed")
            : state.ActiveProvider == ProviderId.Off ? "Off" : (ProviderInfo.NameOf(state.ActiveProvider) + " " + version).Trim();
        // The error message, when there is one, takes precedence. Otherwise the detail states:
        // ready, never applied, recovery required, or changed outside the app, in that order of
        // checks.
        currentDetail.Text = problem ?? (appliedVerified
            ? (applied?.Name ?? "All games") + (applied is { KeepVectorFeatures: true, Provider: not ProviderId.VectorXR } ? " • VectorXR features kept" : "") + " • Ready for next launch"
            : state.LastAppliedFingerprint is null ? "Choose a game and a mod, then Apply."
            : coordinator.RecoveryPending ? "Recovery required. Use Recover operation."
            : "Settings or registrations changed outside MIRINOR. Rescan setup and review before applying.");
        UpdateSelection();
    }

    /// <summary>Saves state as the rest of the window does: never in preview.</summary>
    private void Persist()
    {
        if (!preview) storage.Save(state);
    }

    /// <summary>Preview only: shows a pending VectorXR removal for the background self-check.</summary>
    private void StartPreviewRemoval()
    {
        if (!preview) throw new InvalidOperationException("UI preview only.");
        providerStatus[ProviderId.VectorXR].Text = "Removal pending";
        SetStatus("Waiting for VectorXR removal to finish. MIRINOR checks automatically while games are closed.");
    }

    /// <summary>Mono's WinForms lacks Control.DeviceDpi; the screen's DPI stands in for it.</summary>
    private new int DeviceDpi
    {
        // Disposes the graphics object after reading it. The horizontal DPI is truncated to an
        // int.
        get { using var graphics = CreateGraphics(); return (int)graphics.DpiX; }
    }

    private bool IsStartupGame(GamePreset game) => game.Id == state.Startup.GameId;

    private void ApplyStartupChoice(ComboBox provider, ComboBox game,
        ProviderId[] idList, Form dialog, ThemeCheckBox auto, ThemeCheckBox minimized)
    {
        // Returns without closing the dialog when no provider is chosen, or when apply-on-launch
        // is ticked but no game preset is selected.
        if (provider.SelectedIndex < 0 ||
            (auto.Checked && game.SelectedItem is not GamePreset))
            return;
        // `idList` runs parallel to the provider combo's items, so the selected index maps
        // straight to a provider id.
        ProviderId selectedId = idList[provider.SelectedIndex];
        state.Startup = new StartupPreferences
        {
            GameId = (game.SelectedItem as GamePreset)?.Id,
            Provider = selectedId,
            ApplyOnLaunch = auto.Checked,
            StartMinimized = minimized.Checked,
        };
        // Preview does not persist startup choices.
        if (!preview) storage.Save(state);
        // Setting `DialogResult` on the modal dialog closes it with OK.
        dialog.DialogResult = DialogResult.OK;
    }
}
