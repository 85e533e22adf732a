/*
 * Provides a collapsible section made of a clickable header and a body of stacked rows, plus the
 * help window. DisclosureSection owns the expanded state. Clicking its DisclosureToggle flips that
 * state, shows or hides the DisclosureBody, and rewrites the header text, arrow and accessibility
 * strings together in UpdateHeader. Rows added through AddRow get increasing TabIndex values, and
 * DisclosureBody uses that order to lay the rows out top to bottom at full width. It measures each
 * row's height for that width, both when reporting its preferred size and when positioning.
 * HelpForm pairs a topic list with a read-only text box and a Close button.
 */
#pragma warning disable CA1416 // This project targets Windows explicitly.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Mirinor.Switcher;

/// <summary>
/// Two-row layout: the toggle in row 0 and the body in row 1; both rows auto-size, so the section
/// shrinks to just the header when the body is hidden.
/// </summary>
internal sealed class DisclosureSection : TableLayoutPanel
{
    /// <summary>
    /// The single source of the open state; toggle.Expanded only mirrors it for painting and is
    /// updated in UpdateHeader.
    /// </summary>
    private bool expanded;
    private string title = "Details";
    /// <summary>
    /// UseMnemonic is off so an ampersand in a title is shown literally instead of becoming an
    /// access key.
    /// </summary>
    private readonly DisclosureToggle toggle = new()
    {
        AutoSize = false,
        Height = 36,
        Dock = DockStyle.Top,
        TextAlign = ContentAlignment.MiddleLeft,
        FlatStyle = FlatStyle.Flat,
        UseMnemonic = false,
        Padding = new Padding(6, 2, 6, 2),
        Cursor = Cursors.Hand,
        Margin = Padding.Empty
    };
    /// <summary>
    /// Starts hidden to match expanded being false.
    /// </summary>
    private readonly DisclosureBody body = new()
    {
        AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink,
        Margin = new Padding(10, 8, 0, 0),
        Dock = DockStyle.Top,
        Visible = false
    };

    internal bool Expanded => expanded;
    /// <summary>
    /// In screen coordinates, not relative to this panel.
    /// </summary>
    internal Rectangle HeaderBounds => toggle.RectangleToScreen(toggle.ClientRectangle);
    /// <summary>
    /// The title is kept separately because UpdateHeader rebuilds the accessible name from it on
    /// every state change.
    /// </summary>
    internal void SetTitle(string value) { title = value; UpdateHeader(); }

    /// <summary>
    /// Does not compare against the current value, so calling it with the same value simply
    /// reapplies visibility and header text.
    /// </summary>
    internal void SetExpanded(bool value)
    {
        expanded = value;
        body.Visible = value;
        UpdateHeader();
    }

    internal void SetHeaderColor(Color value) => toggle.ForeColor = value;

    /// <summary>
    /// Invalidate is required because Expanded is a plain field on the toggle and changing it does
    /// not trigger a repaint.
    /// </summary>
    private void UpdateHeader()
    {
        toggle.Text = title;
        toggle.Expanded = expanded;
        toggle.Invalidate();
        // For example, a collapsed section titled "Details" is announced as "Details, collapsed".
        toggle.AccessibleName = title + (expanded ? ", expanded" : ", collapsed");
        toggle.AccessibleDescription = "Press Space or Enter to " + (expanded ? "collapse" : "expand") + ".";
    }

    public DisclosureSection()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 1;
        RowCount = 2;
        Margin = new Padding(0, 0, 0, 6);
        // One full-width column with two auto-size rows, so the section height follows the toggle
        // plus the body's preferred height.
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(toggle, 0, 0);
        Controls.Add(body, 0, 1);
        // A Button also raises Click on Space or Enter when focused, which is what the accessible
        // description promises.
        toggle.Click += (_, _) => SetExpanded(!expanded);
        UpdateHeader();
    }

    /// <summary>
    /// Docking and anchoring are reset because DisclosureBody places rows itself with SetBounds.
    /// TabIndex is set to the current count, so the third row added gets 2 and lays out third.
    /// Changing a row's TabIndex later reorders it.
    /// </summary>
    internal void AddRow(Control control)
    {
        control.Dock = DockStyle.None;
        control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        control.TabIndex = body.Controls.Count;
        body.Controls.Add(control);
    }
}

/// <summary>
/// Panel that stacks its visible children vertically, each stretched to the available width and
/// given its own preferred height for that width.
/// </summary>
internal sealed class DisclosureBody : Panel
{
    /// <summary>
    /// Sorted by TabIndex rather than collection order; OrderBy is stable, so rows with equal
    /// TabIndex keep their insertion order.
    /// </summary>
    private IEnumerable<Control> Rows => base.Controls.Cast<Control>().OrderBy(control => control.TabIndex);

    /// <summary>
    /// proposedSize is ignored. Width comes from the parent's client width minus this body's
    /// horizontal margin, with at least 1 pixel. Example: a 500-pixel parent and a left margin of
    /// 10 give 490.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
        int width = Math.Max(1, (Parent?.ClientSize.Width ?? Width) - Margin.Horizontal);
        // Height is vertical padding plus, for each visible row, its preferred height at the row's
        // usable width plus its vertical margin; hidden rows add nothing.
        int height = Padding.Vertical;
        foreach (Control row in Rows)
            if (row.Visible) height += row.GetPreferredSize(new Size(Math.Max(1, width - Padding.Horizontal - row.Margin.Horizontal), 0)).Height + row.Margin.Vertical;
        return new Size(width, height);
    }

    /// <summary>
    /// Walks the rows in Rows order, advancing y past each row's height and margins. Example: with
    /// no padding, a row 30 high with 3-pixel top and bottom margins sits at y = 3, and the next
    /// row's top margin starts at 36.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
        int y = Padding.Top;
        foreach (Control row in Rows)
        {
            if (!row.Visible) continue;
            // Width is never below 1, so very narrow bodies still produce a valid size to measure.
            int width = Math.Max(1, ClientSize.Width - Padding.Horizontal - row.Margin.Horizontal);
            int height = row.GetPreferredSize(new Size(width, 0)).Height;
            row.SetBounds(Padding.Left + row.Margin.Left, y + row.Margin.Top, width, height);
            y += height + row.Margin.Vertical;
        }
        base.OnLayout(e);
    }
}

/// <summary>
/// Button that paints itself completely: background, one-pixel border, a disclosure arrow, the
/// title and a focus rectangle.
/// </summary>
internal sealed class DisclosureToggle : Button
{
    /// <summary>
    /// Written by DisclosureSection.UpdateHeader; only read during painting.
    /// </summary>
    internal bool Expanded;

    protected override void OnPaint(PaintEventArgs e)
    {
        using var background = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(background, ClientRectangle);
        using var border = new Pen(FlatAppearance.BorderColor);
        e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // Disabled text uses a fixed gray chosen by background brightness: the lighter gray on
        // dark backgrounds (brightness below 0.5) and the darker one on light backgrounds.
        Color foreground = Enabled ? ForeColor : BackColor.GetBrightness() < .5f ? Color.FromArgb(163, 182, 191) : Color.FromArgb(95, 112, 120);
        // 30 pixels at 96 DPI, scaled with the device DPI; at 144 DPI it becomes 45.
        int indicatorWidth = (int)Math.Round(30 * e.Graphics.DpiX / 96F);
        // Down-pointing arrow when expanded and right-pointing when collapsed, centered in the
        // indicator column.
        TextRenderer.DrawText(e.Graphics, Expanded ? "▾" : "▸", Font, new Rectangle(0, 0, indicatorWidth, Height), foreground, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        // The title starts after the indicator column and leaves 8 pixels at the right. Its width
        // is clamped to 0 on tiny buttons, and long titles end with an ellipsis.
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(indicatorWidth, 0, Math.Max(0, Width - indicatorWidth - 8), Height), foreground, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        // Inset 4 pixels inside the border and drawn only when keyboard focus cues are enabled.
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -4), foreground, BackColor);
    }
}

/// <summary>
/// Modal help window: selecting a topic title on the left shows its text on the right.
/// </summary>
internal sealed class HelpForm : Form
{
    internal HelpForm(bool light)
    {
        Text = "Help • MIRINOR OpenXR FG Switcher";
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(780, 455);
        MinimumSize = new Size(700, 430);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        // The list box is filled in this order, so a selected index maps directly to an entry
        // here.
        var topics = new (string Title, string Text)[]
        {
            ("quillfox OFXR • Beta", "MIRINOR saves the main generation mode, multiplier, flow quality/resolution, FPS counter and Fast mode per game. Each mode remembers its own choices. The bundled OFXR 0.2.13 mode is quillfox's implementation, separate from the installed pmarlow provider.\r\n\r\nPress F10 in game for pacing, AFW, neural rendering, benchmarks and other advanced controls. Provider settings opens the actual desktop editor without enabling a layer. Desktop edits change defaults when no game is active; F10 edits the running game's profile. Close the editor and Rescan setup before applying in MIRINOR.\r\n\r\n3X is offered for the OFXR 0.2.13 and DLSS-G modes. Native DLSS-G needs compatible NVIDIA hardware and game inputs; 3X needs supported multi-frame hardware and may fall back to 2X. Hybrid and FSR 3.1 also need compatible DLSS game inputs.\r\n\r\nFast mode can reduce VRAM use or latency, with a performance tradeoff. It does not affect Dana Vale AFW. This release remains Beta; MIRINOR has not established headset compatibility. Optional neural-rendering model files and the separate Assetto Corsa add-on are not installed by MIRINOR."),
            ("pmarlow OFXR", "pmarlow 0.2.14.3 adds 4X: three generated frames per rendered frame. 3X and 4X require Prefer FPS over latency. These modes add GPU/VRAM cost; R.E.A.L. VR games stay at 2X. Existing presets keep their multiplier.\r\n\r\nHUD fix in More options can reduce doubled translucent HUDs during stick turns. It works with Hybrid on or off, costs GPU time and starts off. The provider tray offers live controls; Ctrl+Alt+F12 cycles 2X/3X/4X by default. MIRINOR applies before launch.\r\n\r\nMore options includes Hybrid, optional Hybrid depth search, 25% flow resolution and overlay detail controls. Hybrid uses game motion vectors from DLSS and adds GPU work. Depth search can improve thin nearby objects, with extra cost at high VR resolutions. Both are off by default.\r\n\r\nThe overlay can show Hybrid status, latency and the multiplier in three sizes. HYBRID OK in the headset is evidence from the provider; selecting Hybrid alone does not confirm support.\r\n\r\nFresh pmarlow presets use FidelityFX; existing presets keep their saved choice. MIRINOR applies a setup before launch. OFXR's own tray also offers live controls while playing."),
            ("Startup & launch scripts", "Startup in the sidebar saves a default game and mod. It uses that game's saved version and settings. Apply on launch and Start in tray are independent, optional choices. Errors bring the window forward.\r\n\r\nLaunch with --tray (or the existing --minimized / --start-minimized aliases) to open in the tray for this session. Restore MIRINOR from its tray icon.\r\n\r\nFor a launch script, use --apply-default and wait for the process to exit with code 0 before launching the game. This applies once and exits without stopping the selected provider. No MIRINOR background process remains. The README has a PowerShell example and explicit game/provider arguments.\r\n\r\nExit codes: 0 = applied, 1 = failed, 2 = invalid arguments, 3 = MIRINOR already running. Exit an existing MIRINOR instance first. An apply result is written to startup-result.json in the Data folder.\r\n\r\nWhile hidden, routine checks stop. Opening MIRINOR refreshes the setup, and changes are checked again before applying. Only pending removal or an explicitly queued Exit continues checking while hidden."),
            ("Rescan, updates & recovery", "Rescan setup\r\nRereads installed mods, saved settings and OpenXR registrations. Use it after changing settings in a provider's own app. It does not switch the active provider.\r\n\r\nCheck for updates\r\nRefreshes the signed mod list and checks official releases. New compatible mod versions can be downloaded without updating MIRINOR. Choose a version, then Download & install. Updates never switch your selected setup automatically. MIRINOR app updates are checked separately.\r\n\r\nRecover operation\r\nRestores the previous setup after an interrupted installation, removal or switch. It is disabled when there is nothing to recover. Close games and provider editors before recovery; this can restore files and registrations. It does not reset your PC or all your preferences."),
            ("Switching mods", "1. Choose a Game preset and a mod.\r\n2. Install it if needed, then choose your settings.\r\n3. Close all OpenXR games and click Apply.\r\n4. Start the game normally.\r\n\r\nGreen and Applied identify the verified setup. The blue outline marks the tab you are editing. Selecting a tab does not change the active setup.\r\n\r\nReady for next launch confirms saved settings and registrations. Use the provider's in-game overlay to confirm FG is running. Restart the game after switching; toggling VR mode is not enough.\r\n\r\nOnly one setup is active at a time. Off disables the managed frame-generation providers."),
            ("Settings & provider apps", "MIRINOR saves the controls shown here in each game preset. Apply writes those settings; other supported tuning is preserved.\r\n\r\nMore options contains flow resolution, performance preferences and experimental VectorXR coexistence.\r\n\r\nOFXR: Apply starts its tray. Right-click the notification-area icon for the full settings menu.\r\n\r\nVectorXR: Start VectorXR app opens its editor; this does not apply a MIRINOR setup. Its desktop app need not stay open for its layer to work.\r\n\r\nAfter editing settings in the provider's app, close its editor and use Rescan setup before applying here. Native DLSS requires compatible NVIDIA hardware and game support."),
            ("Installation & game profiles", "Expand Manage installation to see the destination, find an existing installation, or remove a version. Mod folder in the sidebar changes the root for future installs.\r\n\r\nVectorXR's section also shows the game executable and location. Apply prepares its FG profile by executable name. pmarlow and Hartwell settings are global while that preset is applied. quillfox keeps native executable-based game profiles.\r\n\r\nVectorXR uses its official installer and uninstaller; Windows may ask for administrator permission. Leave the provider app closed afterwards.\r\n\r\nRemoval deletes verified provider files and empty installation folders. Presets, notes and unrelated files are retained. Temporary recovery files are deleted after completion. Off only disables FG."),
            ("Compatibility", "Compatibility checks use saved configuration for the selected game. Expand the summary to see the findings. New warnings and conflicts open automatically.\r\n\r\nConfirmed conflicts block Apply. Fix the setting in the provider's own interface, save, then Rescan setup. MIRINOR does not change OpenXR Toolkit settings.\r\n\r\nToolkit Turbo and retained VectorXR Turbo should not run together. VectorXR suppresses its own Turbo while its FG runs; Toolkit Turbo alongside VectorXR FG is shown as a warning.\r\n\r\nUnknown settings are reported as unchecked. These checks do not measure in-game toggles, runtime motion smoothing or every possible layer interaction. Retained VectorXR enhancements remain experimental."),
            ("Test notes & exiting", "Test notes record what you observed with a setup. Repeat the same scene with another mod or Off, then save another note. FPS figures are optional and entered manually; there is no automatic benchmark. Export all runs to CSV from Test notes.\r\n\r\nClosing or minimizing keeps MIRINOR in the notification area. Explicit Exit cleans up providers after games and editors close. If an operation is busy, Exit queues until it finishes.\r\n\r\nAn interrupted installation or removal keeps recovery records for the next launch. Use Recover operation to resume recovery. Diagnostics shows technical details.")
        };
        // The left column is a fixed 205 pixels for topics, the right column takes the rest, and
        // the bottom row is 45 pixels for the Close button.
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 2, RowCount = 2 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205F));
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
        Controls.Add(panel);
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, AccessibleName = "Help topics" };
        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, Margin = new Padding(16, 0, 0, 8), AccessibleName = "Help topic" };
        foreach (var topic in topics) list.Items.Add(topic.Title);
        // Guards against index -1 when the selection is cleared, and puts the caret at the start
        // of each newly shown topic.
        list.SelectedIndexChanged += (_, _) => { if (list.SelectedIndex >= 0) { text.Text = topics[list.SelectedIndex].Text; text.SelectionStart = 0; } };
        panel.Controls.Add(list, 0, 0);
        panel.Controls.Add(text, 1, 0);
        // A button with a DialogResult closes a modal form when clicked, and CancelButton makes
        // Escape do the same.
        var close = new ThemeButton { Text = "Close", DialogResult = DialogResult.Cancel, Size = new Size(100, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        panel.Controls.Add(close, 1, 1);
        CancelButton = close;
        WindowTheme.Bind(this, light);
        // Set last so the SelectedIndexChanged handler is already attached and fills the text with
        // the first topic.
        list.SelectedIndex = 0;
    }
}
