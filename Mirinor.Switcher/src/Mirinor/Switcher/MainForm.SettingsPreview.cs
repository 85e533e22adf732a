/*
 * Runs the main form through a scripted preview scenario as a UI self-test. It changes state,
 * provider cards, mod versions, disclosure sections, window size and theme, then checks layout,
 * visibility and what is saved in the game preset. Screenshots and JSON metrics are written to the
 * output folder. Each check either records its message or writes a failure report and throws, so
 * the first failed check ends the run. Steps depend on the selections and saved presets left by
 * earlier steps. Injected installations and the journal file are removed before later checks that
 * assume they are absent.
 */
using System.Drawing;
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// The output folder receives every screenshot and JSON file. File.WriteAllText throws if the
    /// folder does not exist, so callers must create it first.
    /// </summary>
    internal void VerifySettingsPreview(string output)
    {
        // The scenario overwrites live state such as the provider root, installations, presets and
        // the journal file, so it only runs in preview mode.
        if (!preview) throw new InvalidOperationException("Settings UI tests require preview mode.");
        List<string> checks = new();
        // On failure, writes settings-ui.json with passed = false, the messages that passed so
        // far, and the failing message, then throws. On success it appends the message, so checks
        // lists passed steps in call order.
        void Check(bool success, string message)
        {
            if (!success)
            {
                File.WriteAllText(Path.Combine(output, "settings-ui.json"), Json.Write(new { passed = false, checks, failure = message }));
                throw new InvalidOperationException(message);
            }
            checks.Add(message);
        }
        // Visible rows must not overlap and must stay inside the body's client height. Controls
        // are visited top-down. Each one must start at or below the previous visible control's
        // bottom plus that control's bottom margin. Example: with body padding top 8, a row at
        // 8..30 with bottom margin 3 requires the next visible row to start at 33 or lower. Hidden
        // controls are skipped and do not advance the expected top.
        void CheckSectionRows(DisclosureSection section)
        {
            // Single throws unless the section holds exactly one DisclosureBody.
            DisclosureBody body = section.Controls.OfType<DisclosureBody>().Single();
            int expectedTop = body.Padding.Top;
            Control[] visibleChildren = body.Controls.Cast<Control>()
                .OrderBy(control => control.Top).ToArray();
            foreach (Control control in visibleChildren)
            {
                if (!control.Visible) continue;
                Check(control.Top >= expectedTop && control.Bottom <= body.ClientSize.Height,
                    "Expanded " + section.Controls[0].Text + " rows do not overlap or clip: " + control.GetType().Name);
                expectedTop = control.Bottom + control.Margin.Bottom;
            }
        }
        // Assigned just before the first Measure call. The local function captures this variable,
        // so it must be set before Measure runs.
        List<object> metrics;
        // Records each control, then all of its descendants depth-first. The preferred size is
        // asked for at the control's current width, with height 0 leaving the height
        // unconstrained.
        void Measure(Control control)
        {
            metrics.Add(new
            {
                type = control.GetType().Name,
                text = control.Text,
                Visible = control.Visible,
                Bounds = control.Bounds,
                MaximumSize = control.MaximumSize,
                preferred = control.GetPreferredSize(new Size(control.Width, 0)),
            });
            foreach (Control child in control.Controls) Measure(child);
        }
        // A fixed client size makes the width and gap checks below repeatable.
        ClientSize = new(1040, 900);
        // Starts from a known baseline: a provider root, no active provider, and the loaded game
        // marked active.
        state.ProviderRoot = @"C:\OpenXR FG"; SetStatus("");
        state.ActiveProvider = ProviderId.Off; state.ActiveGameId = loadedGame.Id;
        // Records the coordinator's current fingerprint as last applied, then refreshes the
        // current-setup display from this state.
        state.LastAppliedFingerprint = coordinator.Fingerprint(); UpdateCurrentSetup();
        Check(!moreOptions.Expanded && !installationDetails.Expanded, "Secondary sections start collapsed");
        Check(choices.Count == 5 && choices.ContainsKey(ProviderId.Tig3r), "Five provider cards include the new standalone fork");
        // The checks that follow read controls as they stand after this card selection.
        choices[ProviderId.Tig3r].Checked = true;
        Check(method.Items.Count == 7 && method.SelectedItem as string == "ofxr_new" && lowerVram.Text == "Fast mode" && !lowerVram.Checked, "Tig3r exposes seven modes with native factory defaults");
        Check(overlayPosition.Items.Count == 7 && overlayPosition.SelectedItem as string == "elliott_bottom" && setupHint.Text.Contains("Beta"), "Beta status and all native FPS-counter positions are visible");
        moreOptions.SetExpanded(true);
        Check(!preferFps.Visible && lowerVram.Visible && !djulesOptions.Visible && advanced.Text == "Provider settings…",
            "Tig3r uses its own performance controls and a real settings action");
        // For each Tig3r route, the multiplier list must hold two entries when the route supports
        // 3x and one otherwise. The flow-scale row must be visible only for optical-flow routes.
        foreach (string route in Tig3rConfiguration.Routes)
        {
            method.SelectedItem = route;
            Check(multiplier.Items.Count == (Tig3rConfiguration.SupportsThreeX(route) ? 2 : 1),
                route + " offers only supported multipliers");
            Check(scale.Parent.Visible == Tig3rConfiguration.UsesOpticalFlow(route),
                route + " shows flow controls only when applicable");
        }
        // Gives one mode non-default choices, then switches to another mode. Each mode must keep
        // its own multiplier and quality.
        method.SelectedItem = "ofxr_djules"; multiplier.SelectedItem = "3x"; quality.SelectedItem = "slow";
        method.SelectedItem = "ofxr_new";
        Check(multiplier.SelectedItem as string == "2x" && quality.SelectedItem as string == "medium",
            "The next mode restores its independent defaults");
        method.SelectedItem = "ofxr_djules";
        Check(multiplier.SelectedItem as string == "3x" && quality.SelectedItem as string == "slow",
            "Returning to a mode restores unsaved native preferences");
        // Both sections are expanded here, so their rows are checked together.
        installationDetails.SetExpanded(true); CheckSectionRows(installationDetails); CheckSectionRows(moreOptions);
        Check(vectorProfile.Text.Contains("FlightSimulator2024.exe") && !advanced.Enabled,
            "Native profile identity is shown and launching requires installation");
        // Runs in dark then light appearance. SetLight is followed by PerformLayout so widths are
        // measured after the theme change.
        foreach (bool light in new[] { false, true })
        {
            SetLight(light); PerformLayout();
            Check(choices.Values.OrderBy(c => c.Left).ToArray().All(c => c.Width > 100),
                "All five cards retain usable widths, light=" + light);
            string label = choices[ProviderId.Tig3r].Text;
            Font labelFont = choices[ProviderId.Tig3r].Font;
            // The label is wrapped at the card's client width minus 10. It must fit that width and
            // the client height minus 6. Example: a 150-pixel-wide card allows at most 140 pixels
            // of text width.
            Size measured = TextRenderer.MeasureText(label, labelFont, new(choices[ProviderId.Tig3r].ClientSize.Width - 10, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            Check(measured.Width <= choices[ProviderId.Tig3r].ClientSize.Width - 10 &&
                measured.Height <= choices[ProviderId.Tig3r].ClientSize.Height - 6,
                "Full tig3rmast3r card label fits at compact width, light=" + light);
            SavePreview(Path.Combine(output, light ? "tig3r-options-light.png" : "tig3r-options-dark.png"));
        }
        // The fixture points at a display-only folder under output. It is added so the Tig3r card
        // can show an installed, applied state, and it is removed again after the check.
        var tigFixture = new Installation(ProviderId.Tig3r,
            providers.Catalog.Latest(ProviderId.Tig3r).Version,
            Path.Combine(output, "display-only"),
            Path.Combine(output, "display-only", "OFXRBridgeTray.exe"),
            "fixture");
        state.Installations.Add(tigFixture); PopulateVersions(); SaveControls(null);
        state.ActiveProvider = ProviderId.Tig3r;
        // A JSON round trip gives AppliedSetup a separate copy of the loaded preset, matching it
        // at this moment.
        state.AppliedSetup = Json.Read<GamePreset>(Json.Write(loadedGame));
        UpdateCurrentSetup();
        Check(providerStatus[ProviderId.Tig3r].Text.Contains("APPLIED") && apply.Text == "Already applied",
            "The new provider has distinct Applied status and no redundant Apply action");
        // Undoes the fixture, active provider and applied setup so later steps see an uninstalled,
        // unapplied state.
        state.Installations.Remove(tigFixture); state.ActiveProvider = ProviderId.Off; state.AppliedSetup = null;
        moreOptions.SetExpanded(false); installationDetails.SetExpanded(false);
        SetLight(false);
        choices[ProviderId.Djules].Checked = true; UpdateSelection();
        runtime.Text = @"OpenXR runtime: PiOpenXR_64";
        // Fixed release lines keep the gap measurement below comparable between runs.
        updateStatus.Text = string.Join(Environment.NewLine,
            "djules OFXR: 0.2.13.4 is the reviewed release.",
            "elliott OFXR: 0.2.13.38-dlssg-V439 is the reviewed release.",
            "VectorXR: v0.19.2 is the reviewed release.");
        installationDetails.SetExpanded(true); PerformLayout();
        CheckSectionRows(installationDetails);
        // Measured in screen coordinates because apply and updateStatus sit under different
        // parents.
        int applyBottomGap = apply.RectangleToScreen(apply.ClientRectangle).Top
            - updateStatus.RectangleToScreen(updateStatus.ClientRectangle).Bottom;
        // The allowance scales with DPI, and the multiplication happens before integer division.
        // At 144 DPI, 28 * 144 / 96 = 42 pixels.
        Check(applyBottomGap <= 28 * DeviceDpi / 96,
              "Short mod path and full release names do not reserve empty button rows");
        SavePreview(Path.Combine(output, "initial-installation-gap.png"));
        metrics = new List<object>();
        // Dumps the bounds and preferred sizes of the whole installation section for inspection.
        // These values are not checked.
        Measure(installationDetails);
        File.WriteAllText(Path.Combine(output, "initial-installation-metrics.json"), Json.Write(metrics));
        installationDetails.SetExpanded(false);
        Check(!advanced.Visible && !advanced.Parent.Visible,
              "OFXR has no instruction-only settings button or empty action row");
        // Saving goes through SaveControls, so the checks read the preset rather than the combo
        // box.
        overlayPosition.SelectedItem = "lower_left"; SaveControls(null);
        Check(loadedGame.For(ProviderId.Djules).OverlayPosition == "lower_left",
              "OFXR corner selection is saved in the game preset");
        // Choosing Off must clear the Overlay flag while keeping the previously saved corner.
        overlayPosition.SelectedItem = "off"; SaveControls(null);
        Check(!loadedGame.For(ProviderId.Djules).Overlay && loadedGame.For(ProviderId.Djules).OverlayPosition == "lower_left",
              "Overlay Off preserves the remembered corner");
        SetLight(false);
        SavePreview(Path.Combine(output, "djules-settings-dark.png"));
        // The bottom of the apply button must stay within the workspace's visible client area in
        // screen coordinates.
        int applyBottomAfterDetails = apply.RectangleToScreen(apply.ClientRectangle).Bottom;
        Check(applyBottomAfterDetails <= workspace.RectangleToScreen(workspace.ClientRectangle).Bottom,
            "Apply fits in the compact OFXR view");
        choices[ProviderId.VectorXR].Checked = true;
        Check(!vectorProfile.Visible, "VectorXR profile details stay collapsed until requested");
        installationDetails.SetExpanded(true);
        Check(vectorProfile.Visible && vectorProfile.Text.Contains("FlightSimulator2024.exe") && !overlayPosition.Parent.Visible,
              "VectorXR tab shows executable/profile details and its own overlay control");
        CheckSectionRows(installationDetails);
        Check(advanced.Text == "Start VectorXR app", "VectorXR has an explicit app launch label");
        SavePreview(Path.Combine(output, "vector-details-dark.png"));
        installationDetails.SetExpanded(false);
        // The same informational issue is presented once per theme, and a screenshot is taken
        // after each.
        PresentCompatibility([new CompatibilityIssue(false, "VectorXR compatibility checks will be available after installation and setup.", false)], true);
        SavePreview(Path.Combine(output, "vector-settings-dark.png"));
        SetLight(true);
        PresentCompatibility([new CompatibilityIssue(false, "VectorXR compatibility checks will be available after installation and setup.", false)], true);
        SavePreview(Path.Combine(output, "vector-settings-light.png"));
        // This warning is built with false as its first argument and true as its third, unlike the
        // earlier informational issue.
        CompatibilityIssue warning = new(false, "Toolkit Turbo is enabled. Review its pacing override before testing VectorXR FG.", true);
        PresentCompatibility([warning], true);
        Check(compatibilityDetails.Expanded && compatibility.Visible, "A new compatibility warning opens its explanation");
        SavePreview(Path.Combine(output, "compatibility-warning-light.png"));
        // Collapsing by hand and presenting the same warning again must leave the details closed.
        compatibilityDetails.SetExpanded(false); PresentCompatibility([warning], true);
        Check(!compatibilityDetails.Expanded, "Repeated checks respect a manually collapsed warning");
        // Built with true as its first argument. Presenting it must reopen details that the
        // previous step left collapsed.
        CompatibilityIssue blocker = new(true, "Toolkit Turbo and retained VectorXR Turbo are both enabled. Turn one off, save, then Rescan setup.", false);
        PresentCompatibility([blocker], true);
        Check(compatibilityDetails.Expanded, "A new blocking conflict reopens compatibility details");
        SetLight(false);
        PresentCompatibility([blocker], true);
        SavePreview(Path.Combine(output, "compatibility-conflict-dark.png"));
        foreach (bool light in new[] { false, true })
        {
            using HelpForm help = new(light);
            // The help window is shown with this form as owner and refreshed before it is drawn,
            // so the capture includes its painted content.
            help.Show(this);
            help.Refresh();
            using Bitmap bitmap = new(help.Width, help.Height);
            help.DrawScreenToBitmap(bitmap, new(Point.Empty, help.Size));
            bitmap.Save(Path.Combine(output, light ? "help-light.png" : "help-dark.png"));
            help.Close();
        }
        // Switches to Elliott with more options open so its rows can be checked for overlap.
        choices[ProviderId.Elliott].Checked = true; moreOptions.SetExpanded(true);
        CheckSectionRows(moreOptions);
        // Auto multiplier must save to the Elliott preset and force the pipeline option on and
        // locked.
        multiplier.SelectedItem = "auto"; SaveControls(null);
        Check(loadedGame.For(ProviderId.Elliott).Multiplier == "auto" && preferFps.Checked && !preferFps.Enabled,
              "Elliott Auto exposes its required pipeline setting");
        Check(!vectorProfile.Visible && overlayPosition.Parent.Visible,
              "OFXR tabs hide VectorXR-only profile details");
        // Djules still shows off, the value saved at the earlier Off step, even though Elliott was
        // edited meanwhile.
        choices[ProviderId.Djules].Checked = true;
        Check(overlayPosition.SelectedItem as string == "off",
              "OFXR overlay selection remains isolated across provider tabs");
        // Selecting this version must add the djules-only options and the 25% flow entry.
        versions[ProviderId.Djules].SelectedItem = "0.2.14.1";
        Check(djulesOptions.Visible && scale.Items.Contains("25"), "Reviewed djules 0.2.14.1 exposes Hybrid and 25% flow");
        hybrid.Checked = true; hybridDepth.Checked = true; scale.SelectedItem = "25";
        overlayPosition.SelectedItem = "upper_right"; overlaySize.SelectedItem = "small";
        overlayLatency.Checked = false;
        SaveControls(null);
        // Each new option must be written to the djules part of the loaded game's preset.
        Check(loadedGame.For(ProviderId.Djules).Hybrid && loadedGame.For(ProviderId.Djules).HybridDepthSearch &&
              loadedGame.For(ProviderId.Djules).FlowResolution == 25 &&
              loadedGame.For(ProviderId.Djules).OverlaySize == "small" &&
              !loadedGame.For(ProviderId.Djules).OverlayLatency,
              "New djules options save in this game's preset");
        CheckSectionRows(moreOptions); PerformLayout();
        SavePreview(Path.Combine(output, "djules-0.2.14.1-options-dark.png"));
        // Hybrid is turned off before the loop so the check that its depth option is disabled is
        // meaningful.
        hybrid.Checked = false;
        foreach (bool light in new[] { false, true })
        {
            SetLight(light); PerformLayout();
            Check(overlayOptionsHeading.Visible && overlayOptionsHeading.Text == "FPS overlay options" &&
                overlayOptionsHeading.Bottom <= overlayDetails.Top &&
                overlayDetails.Bottom <= djulesOptions.Top,
                "FPS overlay options are labelled and separated from Hybrid in "
                + (light ? "light" : "dark") + " appearance");
            // Keep FPS controls directly available and leave Hybrid's exclusive
            // controls governed only by Hybrid mode.
            Check(overlayPosition.Visible && !moreOptions.Contains(overlayPosition) &&
                overlaySize.Enabled && overlayLatency.Enabled && overlayMultiplier.Enabled &&
                overlayHybrid.Enabled && !hybridDepth.Enabled,
                "Main overlay selector stays accessible and overlay options work independently of Hybrid");
            Check(overlayOptionsHeading.ForeColor == WindowTheme.Foreground(light),
                "Overlay heading uses the active theme foreground");
            Label scaleLabel = scale.Parent.Controls.OfType<Label>().Single();
            // The label must end left of the dropdown, and their vertical centres must differ by
            // at most 3 pixels at 96 DPI. Example: label top 10 height 20 gives centre 20.
            // Dropdown top 8 height 23 gives centre 8 + 11 = 19, a difference of 1.
            Check(scaleLabel.Right <= scale.Left && Math.Abs((scaleLabel.Top + scaleLabel.Height / 2) - (scale.Top + scale.Height / 2)) <= 3 * DeviceDpi / 96,
                "Flow resolution label and dropdown share a row and align vertically");
            // Off must disable the extra controls but keep the container and its labels enabled.
            overlayPosition.SelectedItem = "off"; PerformLayout();
            Check(!overlaySize.Enabled && !overlayLatency.Enabled && !overlayMultiplier.Enabled &&
                !overlayHybrid.Enabled && overlayDetails.Enabled &&
                overlayDetails.Controls.OfType<Label>().All(label => label.Enabled),
                "Overlay Off disables its extra controls without dimming their labels");
            SavePreview(Path.Combine(output, "overlay-options-off-" + (light ? "light" : "dark") + ".png"));
            // Restoring a corner must bring back the size and latency choices set before Off.
            overlayPosition.SelectedItem = "upper_right"; PerformLayout();
            Check(overlaySize.SelectedItem as string == "small" && !overlayLatency.Checked,
                "Toggling overlay Off preserves its appearance and information choices");
            CheckSectionRows(moreOptions);
            foreach (Control control in overlayDetails.Controls)
                Check(control.Right <= overlayDetails.ClientSize.Width &&
                    control.Bottom <= overlayDetails.ClientSize.Height,
                    "FPS overlay controls fit the available width: " + control.Text);
            SavePreview(Path.Combine(output, "overlay-options-on-" + (light ? "light" : "dark") + ".png"));
        }
        SetLight(false);
        // Hybrid is turned on before the tab round trip, so the next checks see whether it
        // survives.
        hybrid.Checked = true;
        choices[ProviderId.Elliott].Checked = true;
        Check(!djulesOptions.Visible && !overlayOptionsHeading.Visible && !overlayDetails.Visible && !scale.Items.Contains("25"), "Elliott hides new djules-only controls");
        choices[ProviderId.Djules].Checked = true;
        Check(hybrid.Checked && hybridDepth.Checked && scale.SelectedItem as string == "25", "New djules controls survive changing tabs");
        // Downgrading must drop the 25% entry, fall back to 50, and clear Hybrid in the saved
        // preset.
        versions[ProviderId.Djules].SelectedItem = "0.2.13.4";
        Check(!djulesOptions.Visible && !scale.Items.Contains("25") && scale.SelectedItem as string == "50" &&
              !loadedGame.For(ProviderId.Djules).Hybrid,
              "Legacy version selection removes unsupported choices");
        versions[ProviderId.Djules].SelectedItem = "0.2.14.1";
        Check(!hybrid.Checked && !hybridDepth.Enabled, "Hybrid remains opt-in when returning to the newer version");
        // This version must add 4x and an unchecked HUD fix.
        versions[ProviderId.Djules].SelectedItem = "0.2.14.3";
        Check(multiplier.Items.Contains("4x") && hudFix.Visible && !hudFix.Checked,
              "V577 exposes 4X and opt-in HUD fix");
        // The save happens once before the loop, so both theme passes check the same saved preset.
        multiplier.SelectedItem = "4x"; hudFix.Checked = true; hybrid.Checked = false; SaveControls(null);
        foreach (bool light in new[] { false, true })
        {
            SetLight(light); PerformLayout();
            Check(loadedGame.For(ProviderId.Djules).Multiplier == "4x" && loadedGame.For(ProviderId.Djules).HudFix &&
                  preferFps.Checked && !preferFps.Enabled,
                  "4X saves its multiplier and required pipeline, light=" + light);
            Check(hudFix.Enabled && !hybrid.Checked && !hybridDepth.Enabled,
                  "HUD fix stays independent of Hybrid, light=" + light);
            CheckSectionRows(moreOptions);
            SavePreview(Path.Combine(output, light ? "djules-4x-light.png" : "djules-4x-dark.png"));
        }
        choices[ProviderId.Elliott].Checked = true;
        Check(!multiplier.Items.Contains("4x") && !hudFix.Visible, "Elliott does not inherit djules 4X/HUD controls");
        choices[ProviderId.Djules].Checked = true;
        Check(multiplier.SelectedItem as string == "4x" && hudFix.Checked,
              "4X/HUD settings survive changing tabs");
        // An older version without 4x must reset the multiplier to 2x and clear the hidden HUD
        // fix.
        versions[ProviderId.Djules].SelectedItem = "0.2.14.2";
        Check(!multiplier.Items.Contains("4x") && multiplier.SelectedItem as string == "2x" &&
              !hudFix.Visible && !hudFix.Checked,
              "Selecting older djules restores supported controls and a usable multiplier");
        versions[ProviderId.Djules].SelectedItem = "0.2.14.1";
        SetLight(false);
        // Installs an older djules version so the catalog's latest version is announced. The
        // installation list is cleared right after.
        state.Installations.Add(new Installation(ProviderId.Djules, "0.2.13.4", output, Path.Combine(output, "OFXRBridgeTray.exe"), "Djules:0.2.13.4")); UpdateSelection();
        Check(providerUpdateHint.Visible && providerUpdateHint.Text.Contains(providers.Catalog.Latest(ProviderId.Djules).Version), "A newer compatible mod is announced next to the version selector");
        state.Installations.Clear(); UpdateSelection();
        overlayPosition.SelectedItem = "off"; SaveControls(null);
        SavePreview(Path.Combine(output, "more-options-dark.png"));
        moreOptions.SetExpanded(false); installationDetails.SetExpanded(false);
        // Off and Djules appear twice so alignment is checked after returning to each. VectorXR is
        // visited but its alignment is not checked.
        foreach (ProviderId provider in new[] { ProviderId.Off, ProviderId.VectorXR, ProviderId.Djules, ProviderId.Off, ProviderId.Djules })
        {
            choices[provider].Checked = true;
            installationDetails.SetExpanded(true); installationDetails.SetExpanded(false);
            if (provider != ProviderId.VectorXR)
                Check(moreOptions.HeaderBounds.Left == installationDetails.HeaderBounds.Left
                    && moreOptions.HeaderBounds.Width == installationDetails.HeaderBounds.Width,
                    "Disclosure headers stay aligned after switching to " + provider);
        }
        ClientSize = new(1040, 800);
        // A long message at reduced height must wrap so its full text stays visible.
        SetStatus("Right-click the active OFXR icon in the Windows notification area for advanced settings. Refresh MIRINOR after making changes. This long diagnostic fixture checks that a complete status message wraps when the window is narrow. The final sentence must remain visible, with no clipped lines or missing words.");
        PerformLayout();
        // The status label must grow past 54 pixels and stay within its parent's width minus
        // horizontal padding.
        Check(status.Height > 54 && status.Width <= status.Parent.ClientSize.Width - status.Parent.Padding.Horizontal,
            "Long status grows beyond the old fixed height and stays inside the content width");
        foreach (Label providerStatusLabel in providerStatus.Values)
        {
            providerStatusLabel.Text = "Installed • Not applied";
            // The label's height must be at least the preferred height for its text at its current
            // width.
            Check(providerStatusLabel.Height >= providerStatusLabel.GetPreferredSize(new Size(providerStatusLabel.Width, 0)).Height,
                "Provider status fits its complete text");
        }
        workspace.ScrollControlIntoView(status);
        SavePreview(Path.Combine(output, "status-wrapping-dark.png"));
        SetStatus("");
        // Resets scrolling left by ScrollControlIntoView so the next screenshots start at the top.
        workspace.AutoScrollPosition = Point.Empty;
        choices[ProviderId.Off].Checked = true; SetLight(true);
        SavePreview(Path.Combine(output, "off-alignment-light.png"));
        choices[ProviderId.Djules].Checked = true; SetLight(false);
        SavePreview(Path.Combine(output, "ofxr-alignment-dark.png"));
        int applyWidthBefore = apply.Width;
        ClientSize = new(1380, 900); PerformLayout();
        // After widening the window, apply must grow and match the installation header's width and
        // left edge. Apply's edge is compared in screen coordinates.
        Check(apply.Width > applyWidthBefore && apply.Width == installationDetails.HeaderBounds.Width
            && apply.RectangleToScreen(apply.ClientRectangle).Left == installationDetails.HeaderBounds.Left,
            "Apply stretches to the section-header width when the window is resized");
        SavePreview(Path.Combine(output, "apply-wide-dark.png"));
        ClientSize = new(1040, 800);
        updateStatus.Text = "djules OFXR: reviewed release.\nelliott OFXR: reviewed release.\nVectorXR: reviewed release.";
        installationDetails.SetExpanded(true); PerformLayout();
        string layoutPath = Path.Combine(output, "section-layout.json");
        // Recorded for inspection only; these values are not checked.
        var expandedLayout = new
        {
            sectionHeight = installationDetails.Height,
            gapBelowDetails = apply.RectangleToScreen(apply.ClientRectangle).Top - updateStatus.RectangleToScreen(updateStatus.ClientRectangle).Bottom,
            scroll = workspace.VerticalScroll.Visible,
        };
        File.WriteAllText(layoutPath, Json.Write(expandedLayout));
        Check(recoveryButton is not null && !recoveryButton.Enabled,
            "Recovery is disabled when no operation is pending");
        // An empty journal written at the journal path stands for an interrupted operation. The
        // finally block deletes it and refreshes, even if the check throws, so later steps see no
        // pending operation.
        SafeFiles.AtomicWrite(storage.JournalPath,
            Json.Write(new SwitchJournal()));
        try
        {
            UpdateSelection();
            Check(recoveryButton.Enabled, "Recovery becomes available for an interrupted operation");
        }
        finally
        {
            File.Delete(storage.JournalPath);
            UpdateSelection();
        }
        // Twelve lines enlarge the expanded section. After the text is shortened, the section must
        // shrink and leave no extra gap above apply.
        updateStatus.Text = string.Join("\n", Enumerable.Repeat("Long release-status fixture", 12));
        PerformLayout();
        int longHeight = installationDetails.Height;
        updateStatus.Text = "djules OFXR: reviewed release.\nelliott OFXR: reviewed release.\nVectorXR: reviewed release.";
        PerformLayout();
        Check(installationDetails.Height < longHeight,
            "Expanded installation section shrinks when its text becomes shorter");
        Check(apply.RectangleToScreen(apply.ClientRectangle).Top - updateStatus.RectangleToScreen(updateStatus.ClientRectangle).Bottom <= 28 * DeviceDpi / 96,
            "No unused block remains below installation details");
        // Each of the four cycles alternates between a compact, expanded layout and a large,
        // collapsed one. The scrollbar must appear, then disappear with the scroll offset back at
        // 0, on every pass and not only the first.
        for (int cycle = 0; cycle < 4; cycle++)
        {
            ClientSize = new(1040, 800); moreOptions.SetExpanded(true); installationDetails.SetExpanded(true); PerformLayout();
            workspace.ScrollControlIntoView(updateStatus);
            Check(workspace.VerticalScroll.Visible, "Expanded content scrolls at compact height, cycle " + cycle.ToString());
            ClientSize = new(1380, 1050); moreOptions.SetExpanded(false); installationDetails.SetExpanded(false); PerformLayout();
            // Lays out and repaints the workspace before its scroll state is read.
            workspace.PerformLayout(); workspace.Update();
            Check(!workspace.VerticalScroll.Visible && workspace.AutoScrollPosition.Y == 0,
                "Resize and collapse remove the scrollbar and stale scroll offset, cycle " + cycle.ToString());
        }
        SavePreview(Path.Combine(output, "collapsed-after-resize-dark.png"));
        SetLight(true);
        installationDetails.SetExpanded(true); PerformLayout();
        SavePreview(Path.Combine(output, "expanded-compact-light.png"));
        // Reaching this line means every check passed, so the report uses the same file name a
        // failure would have written.
        File.WriteAllText(Path.Combine(output, "settings-ui.json"), Json.Write(new { passed = true, checks }));
    }
}
