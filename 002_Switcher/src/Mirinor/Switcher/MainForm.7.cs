using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm
{
    /// <summary>
    /// Order matters: removal and installation are recovered before the coordinator, and the
    /// fingerprint is taken only after all three so that later checks compare against the recovered
    /// setup.
    /// </summary>
    private async Task RecoverAsync()
    {
        await providers.RecoverRemoval(state);
        await providers.RecoverInstallation(state, SetStatus);
        await coordinator.Recover(state);
        observed = coordinator.Fingerprint();
        PopulateVersions();
        SetStatus("Recovery complete. Review the current setup before applying your next configuration.");
    }

    private async Task InstallAsync(ProviderInfo provider)
    {
        if (preview) throw new InvalidOperationException("UI preview: provider installation is disabled.");

        // Save the visible choices first.
        SaveControls(null);
        // Falls back to the latest catalog release when no version is selected or the selected one
        // has no matching release.
        CatalogRelease release = providers.Catalog.Document.Releases
            .FirstOrDefault(r => r.Provider == provider.Id &&
                r.Version == versions[provider.Id].SelectedItem as string)
            ?? providers.Catalog.Latest(provider.Id);

        // Pending recovery continues in its own directory; a new installation
        // requires the observed setup.
        if (!providers.InstallationRecoveryPending) RequireObservedSetup();

        // Only used to work out the install folder shown in the confirmation dialog.
        Installation? existingVector = state.Installations.FirstOrDefault(
            i => i.Provider == ProviderId.VectorXR);
        // Resuming a pending recovery skips the confirmation and continues straight to
        // installation.
        if (provider.Id == ProviderId.VectorXR &&
            !providers.InstallationRecoveryPending &&
            CenteredMessageBox.Show(this,
                $"MIRINOR will download the official signed VectorXR installer and keep temporary " +
                $"recovery data until setup finishes. Windows may ask for administrator " +
                $"permission.\n\nInstall folder: " +
                $"{ProviderPaths.Destination(storage, state, release, existingVector)}\n\n" +
                $"Complete the installer and leave its app closed afterwards.",
                "Set up VectorXR", MessageBoxButtons.OKCancel, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button1) != DialogResult.OK)
            return;

        // The setup may have changed while the dialog was open.
        if (!providers.InstallationRecoveryPending) RequireObservedSetup();
        Installation installation = await providers.Install(release, state, SetStatus);
        // The installed version is recorded on the loaded game before the state is saved below.
        if (loadedGame != null) loadedGame.Versions[provider.Id] = installation.Version;
        PopulateVersions();
        // Refreshing the fingerprint makes this installation part of the observed setup instead of
        // an outside change.
        observed = coordinator.Fingerprint();
        storage.Save(state);
    }

    private Task OpenAdvancedSelectedAsync()
    {
        if (preview) throw new InvalidOperationException("UI preview: provider launch is disabled.");
        GamePreset? game = loadedGame;
        // With no loaded game, or any other provider, this does nothing.
        if (game?.Provider is not (ProviderId.WiVRn or ProviderId.VectorXR))
            return Task.CompletedTask;

        SaveControls(null);
        providers.OpenAdvanced(SelectedInstallation() ??
            throw new InvalidOperationException("Install this provider first."));
        SetStatus("Close the provider editor and Rescan setup before applying here.");
        return Task.CompletedTask;
    }

    private void ConfigureFormEvents(string? startupFailure)
    {
        KeyPreview = true;
        FormClosing += (_, e) =>
        {
            // SaveBeforeExit also runs after a failed startup so pending state
            // updates are not lost.
            SaveBeforeExit();
            // After a failed startup the close is never intercepted, so the window really closes.
            if (startupFailure != null) return;
            // Windows shutdown is never cancelled; otherwise closing only hides to the tray.
            if (AllowClose || e.CloseReason == CloseReason.WindowsShutDown) return;
            e.Cancel = true;
            Hide();
            if (!preview)
                tray.ShowBalloonTip(2500, Text,
                    "Still available in the notification area. Use Exit for cleanup after games close.",
                    ToolTipIcon.Info);
        };
        // Persist the window placement when minimized and keep MIRINOR available
        // from the notification area.
        Resize += (_, _) =>
        {
            if (WindowState == FormWindowState.Minimized && !preview)
            {
                SaveWindowPlacement();
                Hide();
            }
        };
        FormClosed += (_, _) => { exitTimer.Stop(); exitTimer.Dispose(); tray.Dispose(); };
        if (menuHelp != null) menuHelp.Click += (_, _) => OpenHelp();
        if (menuHelpLink != null) menuHelpLink.Click += (_, _) => OpenHelp();
        if (menuAbout != null) menuAbout.Click += (_, _) => OpenAbout();
        if (menuAboutLink != null) menuAboutLink.Click += (_, _) => OpenAbout();
        if (menuStartup != null) menuStartup.Click += (_, _) => ChooseStartup();
        if (menuStartupLink != null) menuStartupLink.Click += (_, _) => ChooseStartup();
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F1) { e.SuppressKeyPress = true; OpenHelp(); }
        };
        tray.DoubleClick += (_, _) => Restore();
        open.Click += (_, _) => Restore();
        exit.Click += async (_, _) =>
        {
            exitRequested = true;
            // Outside preview, exit is always deferred to the timer, which calls RequestExit once
            // no operation is busy.
            if (busy || !preview)
            {
                Restore();
                SetStatus("Cleanup will run when setup is safe.");
                exitTimer.Start();
            }
            else await RequestExit();
        };
        exitTimer.Tick += async (_, _) =>
        {
            if (!busy && exitRequested) await RequestExit();
        };
        game.SelectedIndexChanged += (_, _) =>
        {
            // The loading flag keeps programmatic population of controls from saving or reloading.
            if (loading) return;
            SaveControls(null);
            LoadGame();
        };
        game.DropDown += (_, _) => SizeGameDropDown();
        method.SelectedIndexChanged += (_, _) =>
        {
            if (!loading) ChangeGenerationMethod();
        };
        disablePrimary.CheckedChanged += (_, _) => { if (!loading) UpdateCapabilityControls(); };
        disableSecondary.CheckedChanged += (_, _) => { if (!loading) UpdateCapabilityControls(); };
        enableOculus.CheckedChanged += (_, _) => { if (!loading) UpdateCapabilityControls(); };
        foreach (ComboBox combo in versions.Values)
            combo.SelectedIndexChanged += (_, _) => { if (!loading) UpdateVersionControls(); };
        // Save VR-layer choices as soon as they change.
        reprojection.CheckedChanged += (_, _) =>
        {
            if (!loading) { SaveControls(null); UpdateSelection(); }
        };
        keepVector.CheckedChanged += (_, _) =>
        {
            if (loading) return;
            // Asked once per game; after acceptance the flag stops later prompts.
            if (keepVector.Checked && loadedGame is { ExperimentalAcknowledged: false })
            {
                if (CenteredMessageBox.Show(this,
                    "This keeps VectorXR enhancements such as Pivot alongside the selected " +
                    "provider. Frame generation will run through one provider only.\n\n" +
                    "This combination has not been headset-tested by MIRINOR. Close all games " +
                    "before applying it. Continue with experimental coexistence?",
                    "VectorXR coexistence", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                    MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                {
                    // This raises CheckedChanged again with Checked false, and that pass saves the
                    // unchecked state.
                    keepVector.Checked = false;
                    return;
                }
                loadedGame.ExperimentalAcknowledged = true;
            }
            SaveControls(null);
        };
        runtime.SelectedIndexChanged += (_, _) =>
        {
            if (!loading) { SaveControls(null); UpdateSelection(); }
        };
        apply.Click += async (_, _) => await Run(ApplySelected);
        remove.Click += async (_, _) => await Run(RemoveSelected);
        menuRescan.Click += async (_, _) => await Run(RefreshObservedStateAsync, confirmCancel: true);
        menuDiagnostics.Click += async (_, _) => await Run(ExportDiagnosticsAsync);
        menuOpenData.Click += (_, _) => OpenDataFolder();
        // After a failed startup, show the saved state without starting the
        // normal status polling and loading.
        if (startupFailure != null)
        {
            PopulateControlsFromState(null);
            return;
        }

        statusTimer.Tick += (_, _) => PollStatus();
        Activated += (_, _) =>
        {
            RefreshPollingMode();
            // Refreshes only once the session is ready and no operation is running.
            if (sessionReady && Visible && !busy) RefreshOnReturn();
        };
        VisibleChanged += (_, _) =>
        {
            if (sessionReady && Visible && !busy) RefreshOnReturn();
        };
        FormClosed += (_, _) => statusTimer.Dispose();
        // Finish loading after the form is first shown.
        Shown += async (_, e) => await InitializeLoadedFormAsync(PublishFormReady);
    }

    /// <summary>
    /// Throws with the check name as message; passed checks are recorded in order.
    /// </summary>
    private static void Require(List<string> checks, bool value, string name)
    {
        if (!value) throw new Exception(name);
        checks.Add(name);
    }

    /// <summary>
    /// Polling must be off during an operation, and no periodic check may run during a short wait.
    /// </summary>
    private async Task CheckStatusPollingSuspendedAsync(List<string> checks)
    {
        Require(checks, !statusTimer.Enabled, "An active operation suspends status polling");
        int current = periodicChecks;
        await Task.Delay(130);
        Require(checks, periodicChecks == current, "Status timer cannot overlap a change");
    }

    /// <summary>
    /// The delegate ignores its preset and always yields a faulted task.
    /// </summary>
    private static Func<GamePreset, Task> FailingStartup(string message) =>
        _ => Task.FromException(new IOException(message));

    private sealed class StartupFailureProbe
    {
        public List<string> Checks = new();
        public Storage Fixture = null!;
        public MainForm Recovery = null!;
        public int Calls;
        public bool ObservedDialog;

        public void Check(bool value, string name) => Require(Checks, value, name);

        // Confirms the recovery form's open dialog and records whether the
        // form itself was fully visible at that moment.
        public void ConfirmDialog(object? sender, EventArgs e)
        {
            // With no popup open this returns the form's own handle or zero, so there is nothing
            // to confirm.
            nint popup = GetLastActivePopup(Recovery.Handle);
            if (popup == Recovery.Handle || popup == IntPtr.Zero) return;
            ObservedDialog = Recovery.Visible && Recovery.Opacity == 1d && Recovery.ShowInTaskbar &&
                Recovery.WindowState != FormWindowState.Minimized &&
                IsWindowVisible(Recovery.Handle);
            // WM_COMMAND with IDOK.
            PostMessage(popup, 0x0111u, new IntPtr(1), IntPtr.Zero);
        }

        /// <summary>
        /// Each call is counted; the result file must already show failure with exit code 1 when
        /// the message is shown.
        /// </summary>
        public void VerifyRecordedFailure(string flag, string message, string shown)
        {
            Calls++;
            JsonNode result = JsonNode.Parse(File.ReadAllText(
                Path.Combine(Fixture.Root, "startup-result.json")))!;
            Check(!result["success"]!.GetValue<bool>() &&
                result["exitCode"]!.GetValue<int>() == 1 && shown == message,
                flag + ": failure is recorded before showing " + message);
        }
    }
}
