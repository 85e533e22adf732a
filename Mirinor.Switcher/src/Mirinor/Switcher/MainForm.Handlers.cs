/*
 * Event handlers for the main window: sidebar and per-provider actions (install, recover, open the
 * provider editor), the visible settings controls, hiding to the notification area on close or
 * minimize, a timer-driven deferred exit, and the first-shown startup sequence. Most control
 * handlers return early while the shared `loading` flag is set, so filling controls from code does
 * not save or recompute anything. Actions that change the setup refresh the `observed` fingerprint
 * afterwards, so the next `RequireObservedSetup` compares against the new state. The nested probe
 * and `Require` helpers record named self-checks and throw on the first one that fails.
 */
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm
{
    /// <summary>
    /// Runs the removal recovery, then the installation recovery, then the coordinator's own
    /// recovery. It then takes a fresh fingerprint so later actions compare against the recovered
    /// setup rather than the one seen before recovery.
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

    /// <summary>
    /// Preview mode throws instead of installing. A VectorXR install needs confirmation first,
    /// unless a recovery is pending. After installing, it records the new version, refreshes the
    /// fingerprint and saves state.
    /// </summary>
    private async Task InstallAsync(ProviderInfo provider)
    {
        if (preview) throw new InvalidOperationException("UI preview: provider installation is disabled.");

        // Save the visible choices first.
        SaveControls(null);
        // Picks the catalog release whose version matches the text selected in this provider's
        // version combo. If nothing is selected, `SelectedItem as string` is null, no release
        // matches, and the catalog's latest release for the provider is used.
        CatalogRelease release = providers.Catalog.Document.Releases
            .FirstOrDefault(r => r.Provider == provider.Id &&
                r.Version == versions[provider.Id].SelectedItem as string)
            ?? providers.Catalog.Latest(provider.Id);

        // Pending recovery continues in its own directory; a new installation
        // requires the observed setup.
        if (!providers.InstallationRecoveryPending) RequireObservedSetup();

        // Used only to work out the install folder shown in the confirmation dialog.
        Installation? existingVector = state.Installations.FirstOrDefault(
            i => i.Provider == ProviderId.VectorXR);
        // Only a fresh VectorXR install is confirmed; resuming a pending recovery skips the
        // dialog. Any answer other than OK returns without installing.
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
        // Progress messages reach the status line through `SetStatus`.
        Installation installation = await providers.Install(release, state, SetStatus);
        // Points the loaded preset at the version just installed, so `PopulateVersions` can select
        // it.
        if (loadedGame != null) loadedGame.Versions[provider.Id] = installation.Version;
        PopulateVersions();
        // The installation changed the setup on disk, so the baseline fingerprint is retaken
        // before state is saved.
        observed = coordinator.Fingerprint();
        storage.Save(state);
    }

    /// <summary>
    /// Synchronous work returned as a completed task, so it fits `Run` alongside the async actions.
    /// </summary>
    private Task OpenAdvancedSelectedAsync()
    {
        if (preview) throw new InvalidOperationException("UI preview: provider launch is disabled.");
        GamePreset? game = loadedGame;
        // Only presets using Tig3r or VectorXR have an advanced editor; with no preset or another
        // provider this does nothing.
        if (game?.Provider is not (ProviderId.Tig3r or ProviderId.VectorXR))
            return Task.CompletedTask;

        SaveControls(null);
        // Throws with this message when the preset has no installation selected.
        providers.OpenAdvanced(SelectedInstallation() ??
            throw new InvalidOperationException("Install this provider first."));
        SetStatus("Close the provider editor and Rescan setup before applying here.");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves first, then decides whether to close. A failed startup, `AllowClose`, or a Windows
    /// shutdown let the form close. Otherwise the close is cancelled and the window hides to the
    /// notification area.
    /// </summary>
    private void MainFormClosing(object? sender, FormClosingEventArgs e)
    {
        // SaveBeforeExit also runs after a failed startup so pending state
        // updates are not lost.
        SaveBeforeExit();
        if (startupFailure != null) return;
        if (AllowClose || e.CloseReason == CloseReason.WindowsShutDown) return;
        e.Cancel = true;
        Hide();
        if (!preview)
            tray.ShowBalloonTip(2500, Text,
                "Still available in the notification area. Use Exit for cleanup after games close.",
                ToolTipIcon.Info);
    }

    // Persist the window placement when minimized and keep MIRINOR available
    // from the notification area. Not while Restore shows the window: under Mono it still reads
    // as minimized until the window manager has mapped it again.
    private void MainFormResized(object? sender, EventArgs e)
    {
        // Placement is saved only once `windowPlacementReady` is set, and never in preview.
        if (WindowState == FormWindowState.Minimized && !preview && windowPlacementReady)
        {
            SaveWindowPlacement();
            Hide();
        }
    }

    /// <summary>
    /// Stops the exit timer before disposing it, so no tick fires on a disposed timer.
    /// </summary>
    private void MainFormClosed(object? sender, FormClosedEventArgs e) { exitTimer.Stop(); exitTimer.Dispose(); tray.Dispose(); }

    private void TrayDoubleClicked(object? sender, EventArgs e) => Restore();

    private void OpenFromTray(object? sender, EventArgs e) => Restore();

    /// <summary>
    /// Outside preview, or while busy, the exit is deferred: the window is restored and `exitTimer`
    /// retries. In preview, when idle, the exit runs at once.
    /// </summary>
    private async void ExitFromTray(object? sender, EventArgs e)
    {
        exitRequested = true;
        if (busy || !preview)
        {
            Restore();
            SetStatus("Cleanup will run when setup is safe.");
            exitTimer.Start();
        }
        else await RequestExit();
    }

    private async void ExitTimerTick(object? sender, EventArgs e)
    {
        // Each tick checks again, and the exit runs on the first tick after `busy` clears.
        if (!busy && exitRequested) await RequestExit();
    }

    private void GameChanged(object? sender, EventArgs e)
    {
        if (loading) return;
        // Saves the current preset's controls before `LoadGame` replaces them with the newly
        // chosen game's values.
        SaveControls(null);
        LoadGame();
    }

    private void GamesDropDown(object? sender, EventArgs e) => SizeGameDropDown();

    private void MethodChanged(object? sender, EventArgs e)
    {
        if (!loading) ChangeGenerationMethod();
    }

    private void ProviderChoiceChanged(RadioButton choice, bool startHidden)
    {
        // Unchecking the previous card raises this too; only the newly checked card counts.
        if (!loading && choice.Checked) ChangeProvider();
    }

    /// <summary>
    /// All four handlers are skipped while `loading` is set, so filling controls from code does not
    /// trigger recalculation.
    /// </summary>
    private void MultiplierChanged(object? sender, EventArgs e) { if (!loading) UpdateCapabilityControls(); }

    private void HybridChanged(object? sender, EventArgs e) { if (!loading) UpdateCapabilityControls(); }

    private void OverlayPositionChanged(object? sender, EventArgs e) { if (!loading) UpdateCapabilityControls(); }

    private void VersionChanged(object? sender, EventArgs e) { if (!loading) UpdateVersionControls(); }

    // Save the chosen settings as soon as they change.
    private void SettingSelected(object? sender, EventArgs e)
    {
        // Saves the controls, then refreshes the selection display.
        if (!loading) { SaveControls(null); UpdateSelection(); }
    }

    private void SettingToggled(object? sender, EventArgs e) => SettingSelected(sender, e);

    private void KeepVectorChanged(object? sender, EventArgs e)
    {
        if (loading) return;
        // Confirmation is asked once per preset. `ExperimentalAcknowledged` stays set afterwards,
        // so rechecking the box later does not prompt again.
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
                // Declining reverts the box and returns before saving, so the refusal is not
                // stored.
                keepVector.Checked = false;
                return;
            }
            loadedGame.ExperimentalAcknowledged = true;
        }
        SaveControls(null);
    }

    private async void ApplyClicked(object? sender, EventArgs e) => await Run(ApplySelected);

    private async void RemoveClicked(object? sender, EventArgs e) => await Run(RemoveSelected);

    private async void AdvancedClicked(object? sender, EventArgs e) => await Run(OpenAdvancedSelectedAsync);

    private void StatusTimerTick(object? sender, EventArgs e) => PollStatus();

    private void MainFormActivated(object? sender, EventArgs e)
    {
        RefreshPollingMode();
        // Refreshes the setup on return only once the first-shown sequence has run, the window is
        // visible, and no operation is in progress.
        if (sessionReady && Visible && !busy) RefreshOnReturn();
    }

    private void MainFormVisibleChanged(object? sender, EventArgs e)
    {
        // Hiding stops routine polling at once; showing refreshes the setup.
        RefreshPollingMode();
        if (sessionReady && Visible && !busy) RefreshOnReturn();
    }

    private void MainFormReleased(object? sender, FormClosedEventArgs e) => statusTimer.Dispose();

    // Finish loading after the form is first shown.
    private async void MainFormShown(bool startHidden)
    {
        // Hides before `sessionReady` is set, so the visibility change does not trigger a refresh.
        if (startHidden) Hide();
        sessionReady = true;
        // After a failed startup, show the saved state and the problem without starting the
        // normal status polling and loading.
        if (startupFailure != null) { ShowStartupProblem(startupFailure); return; }
        if (!preview)
        {
            // Reads the current setup before any automatic apply, so the apply works from fresh
            // state.
            await Run(RefreshState);
            // `startupHandled` makes apply-on-launch run at most once per session.
            if (state.Startup.ApplyOnLaunch && !startupHandled)
            {
                startupHandled = true;
                // A failing startup apply is shown as a startup problem rather than through the
                // default error path.
                await Run(ApplyStartupPreset, error => ShowStartupProblem(error.Message));
            }
        }
        else UpdateCurrentSetup();
        RefreshPollingMode();
        if (!preview) await CheckVisibleStartupUpdates();
    }

    /// <summary>
    /// Throws an exception whose message is the check's name. A check is recorded in `checks` only
    /// when it passes.
    /// </summary>
    private static void Require(List<string> checks, bool value, string name)
    {
        if (!value) throw new Exception(name);
        checks.Add(name);
    }

    /// <summary>
    /// Two checks: the status timer is disabled during an operation, and `periodicChecks` does not
    /// advance over a 130 ms wait, so no poll ran in between.
    /// </summary>
    private async Task CheckStatusPollingSuspendedAsync(List<string> checks)
    {
        Require(checks, !statusTimer.Enabled, "An active operation suspends status polling");
        int current = periodicChecks;
        await Task.Delay(130);
        Require(checks, periodicChecks == current, "Status timer cannot overlap a change");
    }

    /// <summary>
    /// Builds a startup action whose task is already faulted with an `IOException` carrying the
    /// given message.
    /// </summary>
    private static Func<GamePreset, Task> FailingStartup(string message) =>
        _ => Task.FromException(new IOException(message));

    private sealed class StartupFailureProbe
    {
        /// <summary>
        /// Shared record for a startup-failure self-check: passed check names, the storage fixture,
        /// the form under test, a count of verification calls, and whether the dialog was seen on a
        /// fully shown form.
        /// </summary>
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
            nint popup = GetLastActivePopup(Recovery.Handle);
            // If the last active popup is the form itself or none, no dialog is open yet, so it
            // returns and waits for a later call.
            if (popup == Recovery.Handle || popup == IntPtr.Zero) return;
            ObservedDialog = Recovery.Visible && Recovery.Opacity == 1d && Recovery.ShowInTaskbar &&
                Recovery.WindowState != FormWindowState.Minimized &&
                IsWindowVisible(Recovery.Handle);
            // WM_COMMAND with IDOK.
            PostMessage(popup, 0x0111u, new IntPtr(1), IntPtr.Zero);
        }

        /// <summary>
        /// Counts the call, then reads `startup-result.json` from the fixture root. It checks that
        /// the result records `success` false and `exitCode` 1, and that the shown text equals the
        /// expected message.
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
