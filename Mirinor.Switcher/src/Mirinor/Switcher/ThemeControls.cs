using System.Runtime.InteropServices;

namespace Mirinor.Switcher;

/// <summary>The window palette, shared by SetLight, dialogs and owner-drawn parts.</summary>
internal static class WindowTheme
{
    internal static Color Background(bool light) => ColorTranslator.FromHtml(light ? "#edf3f7" : "#0d1418");
    internal static Color Surface(bool light) => ColorTranslator.FromHtml(light ? "#ffffff" : "#17242a");
    internal static Color Foreground(bool light) => ColorTranslator.FromHtml(light ? "#183142" : "#edf7f6");
    internal static Color Accent(bool light) => ColorTranslator.FromHtml(light ? "#168060" : "#78d8b7");
    internal static Color Control(bool light) => ColorTranslator.FromHtml(light ? "#e5eef3" : "#20323a");

    /// <summary>Themes a dialog and everything in it, and its title bar.</summary>
    internal static void Bind(Form form, bool light)
    {
        void Paint(Control control)
        {
            control.BackColor = control is ButtonBase and not CheckBox || control is ComboBox || control is TextBoxBase || control is ListBox ? Control(light) : Background(light);
            control.ForeColor = Foreground(light);
            if (control is ButtonBase { FlatStyle: FlatStyle.Flat } button) button.FlatAppearance.BorderColor = ColorTranslator.FromHtml(light ? "#a9bdc8" : "#304a53");
            foreach (Control child in control.Controls) Paint(child);
        }
        Paint(form);
        Caption(form, light);
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>Asks for a dark or light title bar (DWMWA_USE_IMMERSIVE_DARK_MODE); older systems ignore it.</summary>
    internal static void Caption(Form form, bool light)
    {
        if (!form.IsHandleCreated) return;
        int dark = light ? 0 : 1;
        DwmSetWindowAttribute(form.Handle, 20, ref dark, sizeof(int));
    }
}

internal static class FormExtensions
{
    /// <summary>
    /// Draws the control as it shows on screen, children included: Mono's DrawToBitmap paints
    /// only the control itself.
    /// </summary>
    internal static void DrawScreenToBitmap(this Control control, Bitmap bitmap, Rectangle targetBounds)
    {
        control.Refresh();
        Application.DoEvents();
        // X11 refuses to read beyond the screen, so what lies off screen stays blank.
        Rectangle screen = Rectangle.Intersect(control.RectangleToScreen(control.ClientRectangle), Screen.FromControl(control).Bounds);
        targetBounds.Offset(screen.Location - (Size)control.RectangleToScreen(control.ClientRectangle).Location);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.CopyFromScreen(screen.Location, targetBounds.Location,
            new Size(Math.Min(screen.Width, targetBounds.Width), Math.Min(screen.Height, targetBounds.Height)));
    }
}

/// <summary>A check box of the themed window; SetLight and WindowTheme.Bind give it the palette's colours.</summary>
internal sealed class ThemeCheckBox : CheckBox
{
    public ThemeCheckBox() => UseMnemonic = false;
}

/// <summary>A flat button; SetLight and WindowTheme.Bind give it the palette's colours.</summary>
internal sealed class ThemeButton : Button
{
    public ThemeButton() { FlatStyle = FlatStyle.Flat; UseMnemonic = false; }
}

/// <summary>A label that wraps its text to its width and grows in height to show all of it.</summary>
internal class WrappingLabel : Label
{
    /// <summary>Anchored to both sides, so a table cell gives it the column's width.</summary>
    public WrappingLabel() { AutoSize = false; UseMnemonic = false; Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; }

    public override Size GetPreferredSize(Size proposedSize)
    {
        int width = proposedSize.Width > 1 ? proposedSize.Width : Width;
        Size text = TextRenderer.MeasureText(Text.Length == 0 ? " " : Text, Font,
            new Size(Math.Max(1, width - Padding.Horizontal), 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        return new Size(width, text.Height + Padding.Vertical);
    }

    private void Fit()
    {
        int height = GetPreferredSize(new Size(Width, 0)).Height;
        if (Height != height) Height = height;
    }

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Fit(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Fit(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Fit(); }
}

/// <summary>The main window's scrolling workspace.</summary>
internal sealed class WorkspacePanel : Panel
{
    public WorkspacePanel() { AutoScroll = true; DoubleBuffered = true; }
}

/// <summary>A one-shot launch that MIRINOR refused before changing anything.</summary>
internal sealed class GuardedLaunchException(string message) : InvalidOperationException(message);
