/*
 * Rebuilds the provider panel from the current game, stored state, provider and coordinator
 * recovery flags, the busy flag and the compatibility issues. The selected provider comes from the
 * loaded game, or Off when none is loaded, and it decides which rows, labels, tooltips and buttons
 * show and which are enabled. PresentCompatibility renders the issue list and keeps the last set
 * of attention messages in compatibilityAttention, so the details panel expands only when that set
 * changes. UpdateSelection can be called again after any state change because it sets every
 * control it touches.
 */
using System.IO.Compression;
using System.Text.Json;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

/// <summary>The one place people choose and apply a game's OpenXR setup.</summary>
public sealed partial class MainForm : Form
{
    /// <summary>
    /// Recomputes every selection-dependent control; later steps rely on selected, matches, blocker
    /// and needsInstall computed near the top.
    /// </summary>
    private void UpdateSelection()
    {
        // Any one of the three pending recoveries enables the recover button, but only while no
        // other operation is busy.
        bool procedureRecovery = coordinator.RecoveryPending || providers.InstallationRecoveryPending || providers.RemovalRecoveryPending;
        if (recoveryButton is not null)
        {
            recoveryButton.Enabled = !busy && procedureRecovery;
            string disabled = "No interrupted operation to recover. This restores an unfinished installation, removal or switch; it is not a general refresh.";
            string enabled = "Restore the previous setup after the interrupted installation, removal or switch. Close games and provider editors first.";
            string recoveryHint = procedureRecovery ? enabled : disabled;
            hints.SetToolTip(recoveryButton, recoveryHint);
            recoveryButton.AccessibleDescription = recoveryHint;
        }
        // With no game loaded the panel falls back to Off, and Off has no catalog entry, so newest
        // stays null.
        var selected = loadedGame?.Provider ?? ProviderId.Off;
        var newest = selected == ProviderId.Off ? null : providers.Catalog.Latest(selected);
        // Shown only when some version of the provider is installed but not the newest one; for
        // example, installed 1.2 with newest 1.3 shows it, and installing 1.3 as well hides it.
        providerUpdateHint.Visible = newest is not null && state.Installations.Any(i => i.Provider == selected)
            && !state.Installations.Any(i => i.Provider == selected && i.Version == newest.Version);
        // The text is set even while hidden, so it is already current when the hint becomes
        // visible.
        providerUpdateHint.Text = newest is null ? "" : $"New version: {newest.Version} — choose it in Version to download and install.";
        var issues = ReadCompatibility();
        // The first blocking issue disables Apply and chooses the pending hint further down.
        var blocker = issues.FirstOrDefault(i => i.BlocksApply);
        // Compatibility details count only outside preview, with a game loaded, and when VectorXR
        // is selected or the game keeps VectorXR features.
        PresentCompatibility(issues, !preview && loadedGame is not null
            && (selected == ProviderId.VectorXR || loadedGame.KeepVectorFeatures));

        bool vectorPendingRemoval = providers.VectorRemovalPending;
        bool matches = SetupSelection.MatchesApplied(state, loadedGame, appliedVerified);
        // Only the selected provider's version row is visible.
        foreach (var pair in versionRows)
            pair.Value.Visible = pair.Key == selected;

        settingsHeading.Text = selected == ProviderId.Off
            ? "Off • baseline setup"
            : ProviderInfo.NameOf(selected) + " settings";
        // A prerelease chosen in the version list adds a Beta marker after the heading set above.
        if (SelectedRelease()?.Prerelease == true) settingsHeading.Text += " • Beta";
        vectorProfile.Visible = selected is ProviderId.VectorXR or ProviderId.Tig3r;
        vectorProfile.Text = loadedGame is null
            ? "Add a game preset to create its VectorXR profile."
            : $"Game profile: {loadedGame.Name}\nExecutable: {Path.GetFileName(loadedGame.Executable)}\nLocation: {Path.GetDirectoryName(loadedGame.Executable)}";
        hints.SetToolTip(vectorProfile, "Apply creates or updates this game's FG profile. VectorXR matches the executable name, not the folder.");
        // This overrides the VectorXR text and tooltip set just above, so it must stay after them.
        if (selected == ProviderId.Tig3r)
        {
            vectorProfile.Text = loadedGame is null
                ? "Add a game preset to create its tig3rmast3r profile."
                : $"Game profile: {Path.GetFileName(loadedGame.Executable)} • Saved separately for this game";
            hints.SetToolTip(vectorProfile, "Apply updates the native executable-based profile. Advanced settings are preserved. Desktop provider settings edit defaults; F10 edits the running game's profile.");
        }
        installationDetails.SetTitle(selected == ProviderId.Off ? "Setup details" : "Manage installation");
        moreOptions.Visible = selected != ProviderId.VectorXR;
        moreOptions.SetTitle("More options" + (loadedGame?.KeepVectorFeatures == true ? " • VectorXR features on" : ""));
        advanced.Text = selected == ProviderId.Tig3r ? "Provider settings…" : "Start VectorXR app";
        // The whole container holding the advanced button is hidden, not only the button.
        advanced.Parent!.Visible = selected is ProviderId.VectorXR or ProviderId.Tig3r;
        hints.SetToolTip(advanced, selected == ProviderId.Tig3r
            ? "Open the provider's actual desktop settings without arming it. Desktop edits change defaults when no game is active; F10 edits the running game's profile. Close the editor and Rescan before applying in MIRINOR."
            : "Open full settings without applying FG. Close the editor and Rescan setup before applying here.");
        offHint.Visible = selected == ProviderId.Off;
        coexistHint.Visible = selected != ProviderId.VectorXR;

        // Styles each provider button: the accent fill marks the verified applied provider, and a
        // thicker, brighter border marks the tab being edited.
        foreach (var pair in choices)
        {
            var surface = WindowTheme.Surface(state.LightTheme);
            var text = WindowTheme.Foreground(state.LightTheme);
            bool editingTab = pair.Key == selected;
            // Without a verified apply, no provider is shown as applied, even if state names an
            // active one.
            bool isApplied = appliedVerified && state.ActiveProvider == pair.Key;
            pair.Value.Text = ProviderInfo.NameOf(pair.Key);
            pair.Value.AccessibleName = ProviderInfo.NameOf(pair.Key)
                + (isApplied ? ", applied" : ", not applied") + (editingTab ? ", editing this tab" : "");
            pair.Value.BackColor = isApplied ? WindowTheme.Accent(state.LightTheme) : surface;
            pair.Value.ForeColor = isApplied
                ? (state.LightTheme ? Color.White : WindowTheme.Background(false))
                : text;
            pair.Value.FlatAppearance.BorderSize = editingTab ? 3 : 1;
            // Checked and hover colors copy the fill so the button keeps its state color when
            // checked or hovered.
            pair.Value.FlatAppearance.CheckedBackColor = pair.Value.BackColor;
            pair.Value.FlatAppearance.MouseOverBackColor = pair.Value.BackColor;
            pair.Value.FlatAppearance.BorderColor = editingTab
                ? (state.LightTheme ? Color.FromArgb(40, 95, 190) : Color.FromArgb(125, 182, 255))
                : (isApplied ? WindowTheme.Accent(state.LightTheme) : Color.FromArgb(90, 115, 125));
            // Status precedence: VectorXR removal pending, then applied, then Off as not applied,
            // then installed or not installed.
            providerStatus[pair.Key].Text = pair.Key == ProviderId.VectorXR && vectorPendingRemoval
                ? "Removal pending"
                : isApplied ? "✓ APPLIED" : pair.Key == ProviderId.Off ? "Not applied"
                : state.Installations.Any(i => i.Provider == pair.Key) ? "Installed • Not applied" : "Not installed";
            providerStatus[pair.Key].ForeColor = isApplied ? WindowTheme.Accent(state.LightTheme) : text;
        }
        foreach (var pair in installButtons)
        {
            bool pendingRemoval = pair.Key == ProviderId.VectorXR && vectorPendingRemoval;
            // on means the version chosen in that provider's list is installed; a pending VectorXR
            // removal counts as not installed.
            bool on = !pendingRemoval && state.Installations.Any(i => i.Provider == pair.Key && i.Version == versions[pair.Key].SelectedItem as string);
            // The Tag holds the installed versions for that list, left empty while VectorXR
            // removal is pending, and Invalidate asks for a repaint after it changes.
            versions[pair.Key].Tag = state.Installations.Where(i => i.Provider == pair.Key && !pendingRemoval)
                .Select(i => i.Version).ToHashSet(StringComparer.Ordinal);
            versions[pair.Key].Invalidate();
            // Label precedence: pending removal, then unfinished VectorXR setup, then repair when
            // the chosen version is installed, else download.
            pair.Value.Text = pendingRemoval ? "Removal pending"
                : pair.Key == ProviderId.VectorXR && providers.InstallationRecoveryPending ? "Finish setup"
                : on ? "Repair / reinstall" : "Download & install";
            // Any pending removal or recovery disables install for every provider, not only the
            // affected one.
            pair.Value.Enabled = !busy && !vectorPendingRemoval && !providers.RemovalRecoveryPending && !coordinator.RecoveryPending;
        }
        var selectedInstallation = SelectedInstallation();
        // A game with a non-Off provider whose chosen version has no installation must be
        // installed before Apply, advanced or remove are allowed.
        bool needsInstall = loadedGame is not null && selected != ProviderId.Off && selectedInstallation is null;
        apply.Text = matches ? "Already applied" : selected == ProviderId.Off ? "Apply Off setup" : $"Apply {ProviderInfo.NameOf(selected)}";
        bool providerRemoving = providers.RemovalRecoveryPending || providers.VectorRemovalPending;
        // Apply stays disabled while anything is pending, busy, blocked, already matching, or
        // missing a game or installation.
        apply.Enabled = !busy && !matches && blocker is null
            && loadedGame is not null && !needsInstall && !providers.InstallationRecoveryPending && !providerRemoving
            && !coordinator.RecoveryPending;
        apply.BackColor = apply.Enabled ? WindowTheme.Accent(state.LightTheme) : WindowTheme.Surface(state.LightTheme);
        apply.ForeColor = apply.Enabled
            ? (state.LightTheme ? Color.White : WindowTheme.Background(false))
            : WindowTheme.Foreground(state.LightTheme);
        advanced.Enabled = !busy && !needsInstall && selected is ProviderId.VectorXR or ProviderId.Tig3r
            && !providers.InstallationRecoveryPending && !providers.RemovalRecoveryPending;
        remove.Visible = selected != ProviderId.Off && !vectorPendingRemoval;
        remove.Text = selected == ProviderId.VectorXR ? "Uninstall VectorXR…" : "Remove this version…";
        remove.Enabled = !busy && !needsInstall && selected != ProviderId.Off && !providerRemoving
            && !providers.InstallationRecoveryPending && !coordinator.RecoveryPending;
        installLocation.Visible = selected != ProviderId.Off;
        if (selected != ProviderId.Off)
        {
            var existing = SelectedInstallation();
            // Uses the catalog release for the version chosen in the list, or the provider's
            // latest release when none matches.
            var target = providers.Catalog.Document.Releases.FirstOrDefault(r => r.Provider == selected
                && r.Version == versions[selected].SelectedItem as string) ?? providers.Catalog.Latest(selected)!;
            // A saved mod folder that is no longer valid here is reported instead of failing the view.
            try
            {
                // Before installing, the destination is computed from storage, state, the target
                // release and any VectorXR installation.
                installLocation.Text = existing is null
                    ? "Next install: " + ProviderPaths.Destination(storage, state, target, state.Installations.FirstOrDefault(i => i.Provider == ProviderId.VectorXR))
                    : "Installed at: " + existing.Directory;
            }
            catch (InvalidDataException error) { installLocation.Text = "Next install: " + error.Message; }
        }
        // Hint precedence runs from removal and recovery states, through missing game, conflicts
        // and install, to the applied or changed-settings cases.
        pendingHint.Text = providerRemoving
            ? (providers.VectorRemovalPending ? "Checking removal automatically. You can exit safely."
                : "Use Recover operation to restore the interrupted removal.")
            : providers.InstallationRecoveryPending ? "Close VectorXR, then choose Finish setup."
            : loadedGame is null ? "Add a game to get started."
            : blocker is not null ? "Resolve the compatibility conflict above to apply."
            : needsInstall ? "Install this version to continue."
            : matches ? "Start the game normally."
            : (appliedVerified && state.ActiveProvider == selected ? "Settings changed. Close the game, then apply."
               : "Close all OpenXR games before applying.");
        // The current setup name uses the accent color only after a verified apply.
        currentName.ForeColor = appliedVerified ? WindowTheme.Accent(state.LightTheme) : WindowTheme.Foreground(state.LightTheme);
    }

    /// <summary>
    /// Shows every issue and colors the section by its worst case, with a conflict above a warning
    /// above plain details.
    /// </summary>
    private void PresentCompatibility(IReadOnlyList<CompatibilityIssue> issues, bool relevant)
    {
        compatibilityDetails.Visible = relevant;
        int blockers = issues.Count(i => i.BlocksApply);
        // A blocking issue that is also a warning is counted as a blocker only, so it is not
        // counted twice.
        int warnings = issues.Count(i => i.Warning && !i.BlocksApply);
        // For example, one warning gives "Compatibility • 1 warning" and two give "Compatibility •
        // 2 warnings".
        compatibilityDetails.SetTitle(blockers > 0 ? "Compatibility • Conflict blocks Apply"
            : warnings > 0 ? $"Compatibility • {warnings} warning{(warnings == 1 ? "" : "s")}"
            : "Compatibility • Details");
        // Every issue is listed, separated by blank lines, whether relevant or not.
        compatibility.Text = string.Join("\n\n", issues.Select(i =>
            (i.BlocksApply ? "Conflict: " : i.Warning ? "Warning: " : "") + i.Message));
        // When the section is not relevant, the attention text is empty, so it never causes an
        // expansion.
        string attention = relevant ? string.Join("\n", issues.Where(i => i.BlocksApply || i.Warning).Select(i => i.Message)) : "";
        // Expands only when the attention messages differ from the last refresh, so a panel the
        // user collapsed stays collapsed while the same warnings remain; it never collapses on its
        // own.
        if (attention.Length > 0 && attention != compatibilityAttention) compatibilityDetails.SetExpanded(true);
        compatibilityAttention = attention;

        // The same color is used for the header and the issue text.
        Color headerColor = blockers > 0 ? (state.LightTheme ? Color.DarkRed : Color.Salmon)
            : warnings > 0 ? (state.LightTheme ? Color.FromArgb(135, 77, 0) : Color.FromArgb(255, 205, 115))
            : WindowTheme.Foreground(state.LightTheme);
        compatibilityDetails.SetHeaderColor(headerColor);
        compatibility.ForeColor = headerColor;
    }
}
