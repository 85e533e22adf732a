/*
 * Binds the selected game preset to the settings controls and writes the control values back into
 * it. LoadGame fills the provider cards, version boxes and option lists from the preset.
 * PopulateSettings rebuilds each list for the current provider, and UpdateCapabilityControls then
 * shows, enables or retitles controls from the chosen method, multiplier and release. The shared
 * loading flag marks programmatic updates so that SaveControls skips them. SaveControls copies
 * values into the preset's settings for its active provider and saves state unless in preview.
 * ApplySelected runs a fixed chain of checks before handing the preset and its installation to the
 * coordinator.
 */
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

public sealed partial class MainForm : Form
{
    private static void AlignInlineButton(Button button, ComboBox combo)
    {
        // AutoSize is off so the width used to compute the left edge in update stays fixed;
        // MinimumSize keeps it at least 110 pixels wide.
        button.AutoSize = false;
        button.MinimumSize = new Size(110, 0);
        button.Padding = new Padding(8, 0, 8, 0);
        void update()
        {
            // Places the button over the combo's right end and matches its height. The handlers
            // above re-place it whenever size, text, font or parent change.
            button.Location = new Point(combo.Left + combo.Width - button.Width, combo.Top);
            button.Height = combo.Height;
        }
        combo.SizeChanged += (_, _) => update();
        combo.MarginChanged += (_, _) => update();
        button.FontChanged += (_, _) => update();
        button.TextChanged += (_, _) => update();
        button.ParentChanged += (_, _) => update();
        // Mono recreates child windows (for example when the form's taskbar entry changes) and may
        // leave the combo over the button; restacking it puts the button back on top.
        button.HandleCreated += (_, _) => button.BeginInvoke(new Action(() => { button.SendToBack(); button.BringToFront(); }));
        // Initial placement, so the button is aligned before any of the events fire.
        update();
    }

    /// <summary>
    /// Builds a WrappingLabel in Segoe UI with an 8 pixel bottom margin; by default it is 10 point
    /// and regular weight.
    /// </summary>
    private static Label TextLabel(string text, float size = 10, bool bold = false) => new WrappingLabel { Text = text, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), Margin = new Padding(0, 0, 0, 8) };

    /// <summary>
    /// Creates a fixed 168 by 42 navigation button, records it in navigation and adds it to the
    /// panel. The "theme" tag marks buttons passed with theme set. Exit actions are awaited
    /// directly; every other action goes through Run.
    /// </summary>
    private Button AddNav(FlowLayoutPanel panel, string text, Func<Task> action, bool theme = false, bool exitAction = false)
    {
        var b = Button(text);
        b.Width = 168;
        b.AutoSize = false;
        b.Height = 42;
        b.Font = new Font("Segoe UI", 9);
        b.Padding = new Padding(4, 2, 4, 2);
        b.Margin = new Padding(0, 3, 0, 3);
        b.Tag = theme ? "theme" : null;
        b.Click += async (_, _) => { if (exitAction) await action(); else await Run(action); };
        navigation.Add(b);
        panel.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// The label dictionary is kept in games.Tag so that SizeGameDropDown can measure it later.
    /// Selection falls back to the first game when the saved id matches none, and to null when
    /// there are no games.
    /// </summary>
    private void ReloadGames()
    {
        var labels = GameDiscovery.Labels(state.Games);
        games.Tag = labels;
        games.Items.Clear();
        foreach (var game in state.Games) games.Items.Add(game);
        games.SelectedItem = state.Games.FirstOrDefault(g => g.Id == state.SelectedGameId) ?? state.Games.FirstOrDefault();
    }

    private void SizeGameDropDown()
    {
        const int iconAndPadding = 16;
        // Longest label width in pixels; it is 0 when Tag holds no string dictionary or the
        // dictionary is empty (DefaultIfEmpty yields 0).
        int longest = games.Tag is not Dictionary<string, string> labels ? 0 : labels.Values.Select(label => TextRenderer.MeasureText(label, games.Font).Width).DefaultIfEmpty().Max();
        var screenLeft = games.PointToScreen(Point.Empty).X;
        var formRight = RectangleToScreen(ClientRectangle).Right;
        var screenRight = Math.Min(formRight, Screen.FromControl(games).WorkingArea.Right);
        // Example: combo width 200, 250 pixels to the right limit, longest label 300, scrollbar
        // 17. maxWidth = max(200, 238) = 238, and the drop-down becomes max(200, min(238, 333)) =
        // 238. It is never narrower than the combo.
        var maxWidth = Math.Max(games.Width, screenRight - screenLeft - 12);
        games.DropDownWidth = Math.Max(games.Width, Math.Min(maxWidth, longest + SystemInformation.VerticalScrollBarWidth + iconAndPadding));
    }

    /// <summary>
    /// Versions are filled before settings because PopulateSettings asks the selected version boxes
    /// whether a modern or 4X-capable Djules release is chosen. The loading flag stops SaveControls
    /// from writing back the values being loaded.
    /// </summary>
    private void LoadGame()
    {
        loadedGame = games.SelectedItem as GamePreset;
        state.SelectedGameId = loadedGame?.Id;
        loading = true;
        // With no game loaded, the "Off" card is checked.
        foreach (var pair in choices) pair.Value.Checked = pair.Key == (loadedGame?.Provider ?? ProviderId.Off);
        keepVector.Checked = loadedGame?.KeepVectorFeatures == true;
        PopulateVersions();
        PopulateSettings();
        loading = false;
        UpdateSelection();
        if (!preview) storage.Save(state);
    }

    /// <summary>
    /// The newly checked card is the one that is checked and differs from the preset's current
    /// provider.
    /// </summary>
    private void ChangeProvider()
    {
        if (loadedGame is null) return;
        var selected = choices.First(p => p.Value.Checked && p.Key != loadedGame.Provider).Key;
        // Must run before Provider changes, so the current control values are stored under the old
        // provider's settings.
        SaveControls();
        loadedGame.Provider = selected;
        loading = true;
        foreach (var radio in choices) radio.Value.Checked = radio.Key == selected;
        PopulateSettings();
        loading = false;
        if (!preview) storage.Save(state);
        UpdateSelection();
    }

    /// <summary>
    /// Uses the stored settings of the active provider, or default EngineSettings when no game is
    /// loaded. Each list is cleared and refilled for that provider before the stored values are
    /// selected.
    /// </summary>
    private void PopulateSettings()
    {
        var provider = loadedGame?.Provider ?? ProviderId.Off;
        var settings = loadedGame?.For(provider) ?? new EngineSettings();
        method.Items.Clear(); multiplier.Items.Clear(); quality.Items.Clear(); scale.Items.Clear();
        // Records which provider the method list was built for.
        method.Tag = provider;
        if (provider == ProviderId.VectorXR)
        {
            method.Items.AddRange(["interpolate", "extrapolate"]);
            multiplier.Items.AddRange(["dynamic", "auto", "2x", "3x", "4x"]);
            quality.Items.AddRange(["performance", "balanced", "quality"]);
        }
        else if (provider == ProviderId.Tig3r)
        {
            method.Items.AddRange([.. Tig3rConfiguration.Routes.Cast<object>()]);
            // Tig3r offers 3x only for routes that SupportsThreeX accepts, judged from the stored
            // method.
            multiplier.Items.AddRange(Tig3rConfiguration.SupportsThreeX(settings.Method) ? ["2x", "3x"] : ["2x"]);
            quality.Items.AddRange(["fast", "medium", "slow"]);
        }
        else
        {
            method.Items.AddRange(provider == ProviderId.Elliott ? ["nvidia", "fidelityfx", "vectors", "dlss", "hybrid", "extrapolate"] : ["nvidia", "fidelityfx"]);
            multiplier.Items.AddRange(provider == ProviderId.Elliott ? ["2x", "3x", "auto"] : (DjulesFourXSelected() ? ["2x", "3x", "4x"] : ["2x", "3x"]));
            quality.Items.AddRange(["fast", "medium", "slow"]);
        }
        method.Width = provider == ProviderId.Tig3r ? 240 : 185;
        // The 25% flow scale is offered only for Tig3r or for a Djules release flagged
        // DjulesHybrid.
        scale.Items.AddRange(ModernDjulesSelected() || provider == ProviderId.Tig3r ? ["25", "50", "75", "100"] : ["50", "75", "100"]);
        method.SelectedItem = settings.Method;
        multiplier.SelectedItem = settings.Multiplier;
        quality.SelectedItem = settings.Quality;
        scale.SelectedItem = settings.FlowResolution.ToString();
        overlay.Checked = settings.Overlay;
        preferFps.Checked = settings.PreferFps;
        lowerVram.Checked = settings.LowerVram;
        overlayPosition.Items.Clear();
        overlayPosition.Items.AddRange(provider == ProviderId.Tig3r ? [.. Tig3rConfiguration.OverlayPositions.Cast<object>()] : ["upper_left", "upper_right", "lower_left", "lower_right", "off"]);
        // A disabled overlay is shown as the "off" position, which SaveControls later maps back to
        // Overlay = false.
        overlayPosition.SelectedItem = settings.Overlay ? settings.OverlayPosition : "off";
        hybrid.Checked = settings.Hybrid;
        hybridDepth.Checked = settings.HybridDepthSearch;
        hudFix.Checked = settings.HudFix;
        overlaySize.Items.Clear();
        overlaySize.Items.AddRange(["big", "medium", "small"]);
        overlaySize.SelectedItem = settings.OverlaySize;
        overlayLatency.Checked = settings.OverlayLatency;
        overlayMultiplier.Checked = settings.OverlayMultiplier;
        overlayHybrid.Checked = settings.OverlayHybridStatus;
        // With provider Off, the rows holding method, multiplier and quality are hidden.
        foreach (var c in new Control[] { method, multiplier, quality })
            c.Parent.Visible = provider != ProviderId.Off;
        overlay.Visible = provider == ProviderId.VectorXR;
        overlayPosition.Parent.Visible = ProviderInfo.IsOfxr(provider);
        scale.Parent.Visible = ProviderInfo.IsOfxr(provider);
        preferFps.Visible = provider is ProviderId.Djules or ProviderId.Elliott;
        lowerVram.Visible = ProviderInfo.IsOfxr(provider);
        lowerVram.Text = provider == ProviderId.Tig3r ? "Fast mode" : "Reduce VRAM use";
        hints.SetToolTip(lowerVram, provider == ProviderId.Tig3r ? "Uses private synthesis textures and fewer swapchains. Can reduce VRAM or latency; performance varies by mode and game. Has no effect on Luke Ross AFW." : "Use the provider's reduced-VRAM mode.");
        keepVector.Visible = provider != ProviderId.VectorXR;
        advanced.Visible = provider is ProviderId.VectorXR or ProviderId.Tig3r;
        apply.Enabled = loadedGame is not null;
        // Visibility set here is refined afterwards by method, multiplier and release.
        UpdateCapabilityControls();
    }

    /// <summary>
    /// For Tig3r, a new route first saves the controls under the previous route, then selects the
    /// new route and rebuilds the lists, since its multiplier options depend on the route. loading
    /// is saved and restored so an outer loading state survives the nested rebuild.
    /// </summary>
    private void ChangeGenerationMethod()
    {
        if (loadedGame?.Provider == ProviderId.Tig3r && method.SelectedItem is string route)
        {
            var previous = loadedGame.For(ProviderId.Tig3r).Method;
            if (route != previous)
            {
                SaveControls(previous);
                loadedGame.SelectTig3rRoute(route);
                bool wasLoading = loading; loading = true; PopulateSettings(); loading = wasLoading;
            }
        }
        UpdateCapabilityControls();
    }

    /// <summary>
    /// True only for Djules when some catalog release has the version selected in the Djules box
    /// and is flagged DjulesHybrid.
    /// </summary>
    private bool ModernDjulesSelected() => loadedGame?.Provider == ProviderId.Djules
        && providers.Catalog.Document.Releases.Any(r => r.Provider == ProviderId.Djules
            && r.Version == versions[ProviderId.Djules].SelectedItem as string
            && r.DjulesHybrid);

    private bool DjulesFourXSelected() => loadedGame?.Provider == ProviderId.Djules
        && SelectedRelease()?.DjulesFourX == true;

    private bool DjulesHudFixSelected() => loadedGame?.Provider == ProviderId.Djules
        && SelectedRelease()?.DjulesHudFix == true;

    /// <summary>
    /// Runs when the version choice changes. Tig3r only needs capability refresh; other providers
    /// except Djules need nothing. For Djules, the multiplier and scale lists depend on the
    /// release, so they are rebuilt, keeping the previous pick if still offered. Example: 4x
    /// selected, then a release without DjulesFourX is chosen; the list becomes 2x and 3x and the
    /// selection falls back to 2x.
    /// </summary>
    private void UpdateVersionControls()
    {
        if (loadedGame?.Provider == ProviderId.Tig3r)
        {
            UpdateCapabilityControls();
            return;
        }
        if (loadedGame?.Provider != ProviderId.Djules) return;
        bool wasLoading = loading; loading = true;
        string selectedScale = scale.SelectedItem as string ?? "50";
        string selected = multiplier.SelectedItem as string ?? "2x";
        multiplier.Items.Clear();
        multiplier.Items.AddRange(DjulesFourXSelected() ? ["2x", "3x", "4x"] : ["2x", "3x"]);
        multiplier.SelectedItem = multiplier.Items.Contains(selected) ? selected : "2x";
        scale.Items.Clear();
        scale.Items.AddRange(ModernDjulesSelected() ? ["25", "50", "75", "100"] : ["50", "75", "100"]);
        scale.SelectedItem = scale.Items.Contains(selectedScale) ? selectedScale : "50";
        // Options the chosen release cannot use are unchecked so SaveControls does not keep them.
        if (!ModernDjulesSelected()) { hybrid.Checked = false; hybridDepth.Checked = false; }
        if (!DjulesHudFixSelected()) hudFix.Checked = false;
        loading = wasLoading;
        UpdateCapabilityControls();
    }

    private void UpdateCapabilityControls()
    {
        var provider = loadedGame?.Provider ?? ProviderId.Off;
        // Only Elliott and Tig3r have a "dlss" method.
        bool dlss = (provider is ProviderId.Elliott or ProviderId.Tig3r) && method.SelectedItem as string == "dlss";
        bool ofxr = provider is ProviderId.Djules or ProviderId.Elliott;
        // Any 3x, 4x or auto multiplier on Djules or Elliott forces Prefer FPS on and locks it.
        bool multiFrame = ofxr && multiplier.SelectedItem as string is "3x" or "4x" or "auto";
        if (multiFrame) preferFps.Checked = true;
        preferFps.Enabled = !busy && !multiFrame;
        preferFps.Text = multiFrame ? "Prefer FPS over latency (required)" : "Prefer FPS over latency";
        // Quality shows for VectorXR, for Tig3r routes that use optical flow, and for Djules or
        // Elliott with the nvidia method.
        quality.Parent.Visible = provider == ProviderId.VectorXR
            || provider == ProviderId.Tig3r && Tig3rConfiguration.UsesOpticalFlow(method.SelectedItem as string ?? "")
            || ofxr && method.SelectedItem as string == "nvidia";
        scale.Parent.Visible = provider == ProviderId.Tig3r
            ? Tig3rConfiguration.UsesOpticalFlow(method.SelectedItem as string ?? "")
            : ofxr && !dlss;
        // For Tig3r the multiplier is locked unless the route supports 3x; the busy flag locks it
        // for every provider.
        multiplier.Enabled = !busy && (provider != ProviderId.Tig3r || Tig3rConfiguration.SupportsThreeX(method.SelectedItem as string ?? ""));
        hints.SetToolTip(multiplier, provider switch
        {
            ProviderId.Tig3r => "3X is available in the OFXR 0.2.13 and DLSS-G modes; DLSS-G needs compatible hardware.",
            ProviderId.Djules => "4X requires djules 0.2.14.3+. Three generated frames per rendered frame; additional GPU/VRAM cost. R.E.A.L. VR games remain at 2X. MIRINOR applies before launch; the provider tray offers live controls.",
            _ => "Choose a multiplier supported by this provider. Apply before launching your game."
        });
        djulesOptions.Visible = ModernDjulesSelected();
        overlayDetails.Visible = overlayOptionsHeading.Visible = ModernDjulesSelected();
        hybridDepth.Enabled = !busy && hybrid.Checked;
        hudFix.Visible = DjulesHudFixSelected();
        hudFix.Enabled = !busy;
        // Overlay detail options are usable only when not busy and a position other than "off" is
        // selected.
        bool shown = !busy && overlayPosition.SelectedItem as string != "off";
        overlayHybrid.Enabled = overlayMultiplier.Enabled = overlayLatency.Enabled = overlaySize.Enabled = shown;
        var release = SelectedRelease();
        string channel = release?.Prerelease == true ? "Beta • " : "";
        // Checked in order: Tig3r hints (with a Beta prefix for prerelease releases), native DLSS,
        // Djules at 4x, then the generic text.
        setupHint.Text = provider == ProviderId.Tig3r
            ? channel + (dlss ? "DLSS-G needs compatible hardware and DLSS inputs; 3X needs supported multi-frame hardware."
                : (method.SelectedItem as string is "hybrid" or "fsr3") ? "This mode needs compatible DLSS game inputs. F10 opens advanced settings." : "F10 opens advanced settings while in game.")
            : dlss ? "Native DLSS requires compatible NVIDIA hardware and game support."
            : provider == ProviderId.Djules && multiplier.SelectedItem as string == "4x" ? "4X generates three frames per rendered frame. R.E.A.L. VR games stay at 2X."
            : "Choose a mod to edit its settings.";
    }

    /// <summary>
    /// For each provider box, Tag holds the installed versions as an ordinal set, and the items are
    /// the catalog releases the catalog supports. The game's stored version is selected; when it is
    /// not listed, the last item is chosen, or nothing when the list is empty.
    /// </summary>
    private void PopulateVersions()
    {
        bool wasLoading = loading;
        loading = true;
        foreach (ProviderInfo provider in ProviderInfo.All)
        {
            var installed = state.Installations.Where(i => i.Provider == provider.Id).ToArray();
            var box = versions[provider.Id];
            box.Items.Clear();
            box.Tag = installed.Select(i => i.Version).ToHashSet(StringComparer.Ordinal);
            box.DropDownWidth = 340;
            foreach (var release in providers.Catalog.Document.Releases
                .Where(r => r.Provider == provider.Id && providers.Catalog.Supports(r)))
                box.Items.Add(release.Version);
            string? selected = loadedGame?.Versions.GetValueOrDefault(provider.Id);
            box.SelectedItem = selected;
            if (box.SelectedIndex < 0) box.SelectedIndex = box.Items.Count - 1;
            providerStatus[provider.Id].Text = installed.Length == 0 ? "Download available" : "Installed";
        }
        loading = wasLoading;
        UpdateSelection();
    }

    /// <summary>
    /// Skipped while controls are being filled or no game is loaded. methodOverride lets a caller
    /// store values under a method other than the one now selected, as ChangeGenerationMethod does
    /// with the previous route.
    /// </summary>
    private void SaveControls(string? methodOverride = null)
    {
        if (loading || loadedGame is null) return;
        var settings = loadedGame.For(loadedGame.Provider);
        if (methodOverride is not null) settings.Method = methodOverride;
        else if (method.SelectedItem is string selectedMethod) settings.Method = selectedMethod;
        if (multiplier.SelectedItem is string selectedMultiplier) settings.Multiplier = selectedMultiplier;
        if (quality.SelectedItem is string selectedQuality) settings.Quality = selectedQuality;
        // Non-numeric or missing scale text leaves FlowResolution unchanged.
        if (int.TryParse(scale.SelectedItem as string, out var resolution)) settings.FlowResolution = resolution;
        // For Djules, Elliott and Tig3r, the overlay on/off is derived from the position. An "off"
        // selection keeps the last real position stored.
        if (ProviderInfo.IsOfxr(loadedGame.Provider) && overlayPosition.SelectedItem is string position) { settings.Overlay = position != "off"; if (settings.Overlay) settings.OverlayPosition = position; }
        else if (loadedGame.Provider == ProviderId.VectorXR) settings.Overlay = overlay.Checked;
        settings.PreferFps = preferFps.Checked; settings.LowerVram = lowerVram.Checked;
        if (loadedGame.Provider == ProviderId.Djules)
        {
            // Hybrid and HUD-fix flags are stored as true only when the chosen release supports
            // them.
            settings.Hybrid = ModernDjulesSelected() && hybrid.Checked;
            settings.HybridDepthSearch = ModernDjulesSelected() && hybridDepth.Checked;
            settings.HudFix = DjulesHudFixSelected() && hudFix.Checked;
            if (overlaySize.SelectedItem is string size) settings.OverlaySize = size;
            settings.OverlayLatency = overlayLatency.Checked;
            settings.OverlayMultiplier = overlayMultiplier.Checked;
            settings.OverlayHybridStatus = overlayHybrid.Checked;
        }
        loadedGame.KeepVectorFeatures = keepVector.Checked;
        // Stores the selected version of every provider, not just the active one, skipping the
        // "Not installed" entry.
        foreach (var pair in versions)
            if (pair.Value.SelectedItem is string version && version != "Not installed")
                loadedGame.Versions[pair.Key] = version;
        if (!preview) storage.Save(state);
    }

    /// <summary>
    /// The installation matching the active provider and its selected version; null with no game or
    /// provider Off.
    /// </summary>
    private Installation? SelectedInstallation() => loadedGame is null || loadedGame.Provider == ProviderId.Off ? null : state.Installations.FirstOrDefault(i => i.Provider == loadedGame.Provider && i.Version == versions[loadedGame.Provider].SelectedItem as string);

    private CatalogRelease? SelectedRelease()
    {
        var provider = loadedGame?.Provider ?? ProviderId.Off;
        return provider == ProviderId.Off ? null : providers.Catalog.Document.Releases.FirstOrDefault(r => r.Provider == provider && r.Version == versions[provider].SelectedItem as string);
    }

    /// <summary>
    /// Checks run in a set order, each throwing with a user-facing message. SaveControls comes
    /// first, so the checks and the apply see the current control values.
    /// </summary>
    private async Task ApplySelected()
    {
        if (preview) throw new InvalidOperationException("UI preview: switching is disabled.");
        SaveControls();
        if (loadedGame is null) throw new InvalidOperationException("Add a game first.");
        RequireObservedSetup();
        var issue = ReadCompatibility().FirstOrDefault(i => i.BlocksApply);
        if (issue is not null) throw new InvalidOperationException(issue.Message);
        if (providers.InstallationRecoveryPending || providers.RemovalRecoveryPending)
            throw new InvalidOperationException("Use Recover operation to complete the interrupted operation before applying a setup.");
        if (observed.Length == 0) throw new InvalidOperationException("Rescan setup the current setup before applying.");
        if (loadedGame.Provider != ProviderId.Off && !File.Exists(loadedGame.Executable))
            throw new IOException("The selected game executable is missing. Add its current executable.");
        var installation = SelectedInstallation();
        // Capability validation runs only when an installation matches; provider Off has none.
        if (installation is not null)
            ProviderAdapters.For(installation.Provider).ValidateCapabilities(
                providers.Catalog.Get(installation.CatalogKey),
                loadedGame.For(installation.Provider));
        SetStatus("Preparing " + ProviderInfo.NameOf(loadedGame.Provider) + "…");
        await coordinator.Apply(state, loadedGame, SelectedInstallation(), observed);
        // observed is replaced with a fresh fingerprint after applying, so later checks compare
        // against the new setup.
        observed = coordinator.Fingerprint();
        SetStatus("Ready for next launch: " + ProviderInfo.NameOf(loadedGame.Provider) + (loadedGame.KeepVectorFeatures && loadedGame.Provider != ProviderId.VectorXR ? " + VectorXR enhancements" : "") + ". Start " + loadedGame.Name + " normally. Use the provider overlay to verify generation.");
    }

    /// <summary>
    /// Returns nothing in preview or with no game. A failing check is returned as a single issue
    /// carrying the exception message instead of being thrown.
    /// </summary>
    private List<CompatibilityIssue> ReadCompatibility()
    {
        if (preview || loadedGame is null) return [];
        try { return CompatibilityChecks.Read(loadedGame, host.VectorSettingsPath, host.Layers()); }
        catch (Exception ex) { return [new CompatibilityIssue(false, "Compatibility check unavailable: " + ex.Message, true)]; }
    }
}
