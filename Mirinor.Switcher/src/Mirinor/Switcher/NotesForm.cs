/*
 * Lets the user record a local test note for one game's current provider setup, then review the
 * game's saved notes. The form shows a summary of that setup, takes optional game and headset FPS
 * values plus free-text observations, and saves them as a note through Storage. Each Add call
 * stacks one control in a single-column table, and the detail box alone takes the leftover height.
 * LoadHistory fills entries and the history list in the same order, so a list index also indexes
 * entries when Show builds the detail text. Saving needs either an applied setup or the
 * confirmation checkbox, and RefreshSave enforces this.
 */
using Mirinor.OpenXR;

namespace Mirinor.Switcher;

/// <summary>Local-only A/B record for one game and active setup.</summary>
public sealed class NotesForm : Form
{
    private readonly TableLayoutPanel layout = new() { Dock = DockStyle.Fill, Padding = new(22) };
    private readonly ThemeButton save;
    private readonly CheckBox confirm;
    /// <summary>
    /// Replaced on every LoadHistory call, never edited in place, so it always matches the history
    /// list item for item.
    /// </summary>
    private List<ComparisonNote> entries = [];
    private readonly ListBox history;
    private readonly Label historyHeading;
    private readonly TextBox detail;
    private readonly TextBox render;
    private readonly TextBox display;
    private readonly Label result;
    private readonly TextBox notes;
    /// <summary>
    /// Fixed once from applied and copied onto every note this form saves, so each note says
    /// whether its settings came from an applied snapshot or an unverified selection.
    /// </summary>
    private readonly string setupSource;

    /// <summary>
    /// applied picks the wording of the warning text, whether the confirmation checkbox is shown
    /// and whether Save starts enabled; light picks the theme for WindowTheme and RefreshSave.
    /// </summary>
    public NotesForm(Storage storage, GamePreset game, string version, string runtime, bool light, bool applied)
    {
        this.storage = storage;
        this.game = game;
        this.version = version;
        this.runtime = runtime;
        this.light = light;
        this.applied = applied;
        Text = "Test notes • " + game.Name;
        ClientSize = new(830, 790);
        MinimumSize = new(780, 760);
        StartPosition = FormStartPosition.CenterParent;
        Font = new("Segoe UI", 10F);
        ShowInTaskbar = false;
        layout.ColumnCount = 1;
        layout.RowCount = 0;
        layout.ColumnStyles.Add(new(SizeType.Percent, 100F));
        Controls.Add(layout);
        Add(Label("Record a test run", 20F, true), 42);
        Add(Label("1. Apply a setup and play the same scene.   2. Write what you noticed.   3. Save and compare below.\nFPS values are optional and entered by you. MIRINOR does not measure performance.", 10F), 54);

        setupSource = applied ? "Applied setup snapshot" : "Selected preset — not verified as applied";
        // Falls back to the provider defaults when the game has no stored settings for its
        // provider. The VectorXR note is never shown for VectorXR itself.
        var setup = Label($"{game.Name}  •  {ProviderInfo.NameOf(game.Provider)}" + (game.Provider == ProviderId.Off ? "" : "  •  " + version) + "\n" + (game.Provider == ProviderId.Off ? "Frame generation off" : SettingsSummary(game.Provider, game.Settings.GetValueOrDefault(game.Provider) ?? EngineSettings.Defaults(game.Provider))) + (game.KeepVectorFeatures && game.Provider != ProviderId.VectorXR ? " • VectorXR enhancements retained" : ""), 10F, true);
        Add(setup, 62);
        Add(Label(applied ? "Uses the last verified applied settings, even if you have since edited your selection." : "Unapplied selection: confirm you actually tested these settings before saving.", 10F), 32);
        var measurements = new FlowLayoutPanel { WrapContents = false };
        render = new TextBox { Width = 100, PlaceholderText = "Optional", AccessibleName = "Game FPS" };
        display = new TextBox { Width = 100, PlaceholderText = "Optional", AccessibleName = "Headset FPS" };
        measurements.Controls.Add(new Label { Text = "Game FPS", AutoSize = true, Margin = new(0, 6, 12, 0) });
        measurements.Controls.Add(render);
        measurements.Controls.Add(new Label { Text = "Headset / display FPS", AutoSize = true, Margin = new(24, 6, 12, 0) });
        measurements.Controls.Add(display);
        Add(measurements, 42);
        Add(Label("What did you notice?", 10F, true), 26);
        notes = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Scene / route, headset refresh rate, resolution, smoothness, artifacts, latency…\r\nIf entering FPS, include the counter or overlay you used.", AccessibleName = "Test observations" };
        Add(notes, 105);
        confirm = new() { Text = "I tested the selected preset shown above", AutoSize = true, Visible = !applied };
        // When applied, the checkbox is hidden and its row is only 1 pixel high, so it takes
        // almost no space.
        Add(confirm, applied ? 1 : 30);
        var actions = new FlowLayoutPanel { WrapContents = false, Padding = new(0, 5, 0, 0) };
        save = new() { Text = "Save test note", AutoSize = true, Height = 34, Enabled = applied };
        var export = new ThemeButton { Text = "Export all notes to CSV…", AutoSize = true, Height = 34 };
        result = new Label { AutoSize = true, Margin = new(12, 8, 0, 0) };
        actions.Controls.Add(save);
        actions.Controls.Add(export);
        actions.Controls.Add(result);
        Add(actions, 48);
        confirm.CheckedChanged += (_, _) => RefreshSave();
        historyHeading = Label("Saved runs for this game", 12F, true);
        Add(historyHeading, 30);
        history = new() { IntegralHeight = false, AccessibleName = "Saved test runs" };
        Add(history, 92);
        detail = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, AccessibleName = "Saved run details" };
        // Height 0 makes Add give this row a 100% percent style, so the detail box takes whatever
        // height the fixed rows leave.
        Add(detail, 0);
        // Calls this class's private Show, which reads the selected entry, not Form.Show.
        history.SelectedIndexChanged += (_, _) => Show();
        save.Click += (_, _) => Save();
        export.Click += (_, _) => ExportAll();
        // LoadHistory runs before the theme is bound and selects the newest note, so the detail
        // box is already filled when the form first appears.
        LoadHistory();
        WindowTheme.Bind(this, light);
        // Runs after WindowTheme.Bind, so the save button's enabled or disabled colors are the
        // last ones set in the constructor.
        RefreshSave();

        void Save()
        {
            try
            {
                // An empty FPS box is accepted; a non-empty one must parse as a non-negative
                // decimal in the current culture. For example "72.5" passes, while "-1" or "abc"
                // stops the save, shows a message and focuses that box.
                foreach (var box in new[] { render, display })
                    if (box.Text.Trim().Length > 0 && (!decimal.TryParse(box.Text, out var fps) || fps < 0)) { result.Text = "Enter a valid FPS value."; box.Focus(); return; }
                // At least one of the three inputs must hold text, so a note with no observation
                // and no FPS is refused.
                if (string.IsNullOrWhiteSpace(notes.Text) && string.IsNullOrWhiteSpace(render.Text) && string.IsNullOrWhiteSpace(display.Text)) { result.Text = "Add an observation or FPS."; notes.Focus(); return; }
                // FPS values are stored as trimmed text, so an unfilled box is saved as an empty
                // string, which LoadHistory shows as a dash.
                storage.AddNote(new(DateTimeOffset.Now, game.Name, game.Executable, game.Provider, version, Json.Read<EngineSettings>(Json.Write(game.For(game.Provider))), game.KeepVectorFeatures, runtime, render.Text.Trim(), display.Text.Trim(), notes.Text.Trim()) { SetupSource = setupSource });
                // The inputs are cleared only after AddNote and the reload succeed; if either
                // throws, the catch shows the error and the typed text stays in place.
                LoadHistory();
                result.Text = "Saved locally.";
                notes.Clear();
                render.Clear();
                display.Clear();
            }
            catch (Exception error) { CenteredMessageBox.Show(this, error.Message, "Could not save note"); }
        }
        void ExportAll()
        {
            // This local reuses the name save and hides the button field inside ExportAll.
            using var save = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "MIRINOR-OpenXR-comparisons.csv" };
            if (save.ShowDialog(this) != DialogResult.OK) return;
            // Exports every stored note, not only this game's, which the result text reflects.
            try { storage.ExportNotes(save.FileName); result.Text = "All games exported."; }
            catch (Exception error) { CenteredMessageBox.Show(this, error.Message, "Could not export notes"); }
        }
    }

    /// <summary>
    /// Appends one row per call, so controls appear in call order. A positive height is a fixed row
    /// in pixels, and 0 becomes a 100% percent row that fills the remaining space.
    /// </summary>
    private void Add(Control control, float height)
    {
        int row = layout.RowCount++;
        layout.RowStyles.Add(new(height == 0 ? SizeType.Percent : SizeType.Absolute, height == 0 ? 100F : height));
        control.Dock = DockStyle.Fill;
        layout.Controls.Add(control, 0, row);
    }

    /// <summary>
    /// Save is enabled when the setup was applied or the user ticked the confirmation. Enabled uses
    /// the accent back color, with white text in light mode and the dark background color as text
    /// in dark mode; disabled uses the surface and foreground colors.
    /// </summary>
    private void RefreshSave()
    {
        save.Enabled = applied || confirm.Checked;
        save.BackColor = save.Enabled ? WindowTheme.Accent(light) : WindowTheme.Surface(light);
        save.ForeColor = save.Enabled ? (light ? Color.White : WindowTheme.Background(false)) : WindowTheme.Foreground(light);
    }

    /// <summary>
    /// The new modifier hides the parameterless Form.Show inside this class. It returns when
    /// nothing is selected (index -1, for example right after the list is cleared), and otherwise
    /// reads entries at the same index as the selected list item.
    /// </summary>
    private new void Show()
    {
        if (history.SelectedIndex < 0) return;
        var note = entries[history.SelectedIndex];
        // Same setup line as the constructor builds, but taken from the stored note's provider and
        // settings, followed by the runtime and the free-text notes.
        detail.Text = note.SetupSource + "\r\n" + (note.Provider == ProviderId.Off ? "Frame generation off" : SettingsSummary(note.Provider, note.Settings)) + (note.KeepVectorFeatures && note.Provider != ProviderId.VectorXR ? " • VectorXR enhancements retained" : "") + "\r\nRuntime: " + note.Runtime + "\r\n\r\n" + note.Notes;
    }

    private readonly Storage storage; private readonly GamePreset game; private readonly bool applied; private readonly bool light; private readonly string version, runtime;

    private void LoadHistory()
    {
        // Matches notes by executable path, ignoring case, so notes saved under another game name
        // for the same executable still appear; the newest note comes first.
        entries = storage.ReadNotes().Where(n => n.Executable.Equals(game.Executable, StringComparison.OrdinalIgnoreCase)).OrderByDescending(n => n.Time).ToList();
        history.Items.Clear();
        // The "g" format shows the note time as a short date and time in local time.
        foreach (var note in entries) history.Items.Add($"{note.Time.LocalDateTime:g}  •  {ProviderInfo.NameOf(note.Provider)} {note.Version}  •  Game FPS: {(note.RenderFps.Length == 0 ? "—" : note.RenderFps)}  •  Display: {(note.DisplayFps.Length == 0 ? "—" : note.DisplayFps)}");
        historyHeading.Text = $"Saved runs for this game ({entries.Count}) — select one to review";
        // Selecting index 0 raises SelectedIndexChanged, which fills the detail box with the
        // newest note. An empty list shows the placeholder text instead.
        if (entries.Count > 0) history.SelectedIndex = 0; else detail.Text = "No notes yet. Save your first test above, then try another mod or Off using the same scene.";
    }

    /// <summary>
    /// Maps known method ids to display names and passes unknown ids through, then adds
    /// provider-specific parts. For example, Djules with method "hybrid" and overlay off gives
    /// "DLSS + FidelityFX • {Multiplier} • overlay off • flow {FlowResolution}% • prefer FPS … •
    /// reduced VRAM … • Hybrid … • depth search …", with no quality, because the method is not
    /// "nvidia" and the provider is not VectorXR.
    /// </summary>
    internal static string SettingsSummary(ProviderId provider, EngineSettings s)
    {
        var method = s.Method switch { "nvidia" => "NVIDIA optical flow", "fidelityfx" => "FidelityFX optical flow", "vectors" => "DLSS motion vectors", "dlss" => "Native DLSS FG", "hybrid" => "DLSS + FidelityFX", "extrapolate" => "Extrapolate", "interpolate" => "Interpolate", _ => s.Method };
        var summary = $"{method} • {s.Multiplier}";
        // Quality only appears for VectorXR or the NVIDIA optical-flow method.
        if (provider == ProviderId.VectorXR || s.Method == "nvidia") summary += $" • {s.Quality}";
        summary += $" • overlay {(s.Overlay ? "on" : "off")}";
        if (provider is ProviderId.Djules or ProviderId.Elliott)
        {
            // Flow resolution is left out for the native "dlss" method on Djules and Elliott.
            if (s.Method != "dlss") summary += $" • flow {s.FlowResolution}%";
            summary += $" • prefer FPS {(s.PreferFps ? "on" : "off")} • reduced VRAM {(s.LowerVram ? "on" : "off")}";
            if (provider == ProviderId.Djules)
            {
                // Depth search shows "on" only when Hybrid is also on, whatever HybridDepthSearch
                // holds.
                summary += $" • Hybrid {(s.Hybrid ? "on" : "off")} • depth search {(s.Hybrid && s.HybridDepthSearch ? "on" : "off")}";
                // Overlay placement and the overlay options are listed only for Djules, and only
                // when the overlay is on.
                if (s.Overlay) summary += $" • {s.OverlayPosition} / {s.OverlaySize} • latency {(s.OverlayLatency ? "on" : "off")} • multiplier {(s.OverlayMultiplier ? "on" : "off")} • Hybrid status {(s.OverlayHybridStatus ? "on" : "off")}";
            }
        }
        return summary;
    }

    /// <summary>
    /// AutoSize is off, so the label takes the size of its table row once Add docks it to fill that
    /// row.
    /// </summary>
    internal static Label Label(string text, float size = 10F, bool bold = false) => new() { Text = text, Font = new("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular), AutoSize = false };
}
