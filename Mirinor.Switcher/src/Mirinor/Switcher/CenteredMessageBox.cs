/*
 * Shows a message box over a chosen form and moves the dialog so it is centered on that form and
 * kept inside the screen's working area. Show picks an owner, brings it back to a visible state,
 * then creates a Placement that posts a search onto the owner's message queue just before the
 * blocking MessageBox.Show call. The modal box pumps messages on the same thread, so the posted
 * search runs once the dialog exists. It finds the dialog among the thread's windows by owner and
 * window class, then repositions it with Center. Disposing the Placement when Show returns stops
 * any further retries.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Mirinor.Switcher;

internal static class CenteredMessageBox
{
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] private static extern bool EnumThreadWindows(uint thread, EnumThreadWndProc callback, IntPtr parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr window, StringBuilder name, int size);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out NativeRect rectangle);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
    private delegate bool EnumThreadWndProc(IntPtr window, IntPtr parameter);

    /// <summary>
    /// Holds the state for one positioning attempt; the owner handle and thread id are captured up
    /// front so the enumeration callback can compare against them.
    /// </summary>
    private sealed class Placement : IDisposable
    {
        private readonly Form owner;
        private readonly IntPtr ownerHandle;
        private readonly uint thread;
        private bool disposed;
        private int attempts;

        internal Placement(Form owner)
        {
            this.owner = owner;
            ownerHandle = owner.Handle;
            thread = GetCurrentThreadId();
            // Posted rather than called directly, because the dialog does not exist yet; the
            // message runs inside the message box's own modal loop.
            owner.BeginInvoke(new Action(FindDialog));
        }

        private void FindDialog()
        {
            if (disposed || owner.IsDisposed || !owner.IsHandleCreated) return;
            bool found = false;
            EnumThreadWindows(thread, (window, _) =>
            {
                // GetWindow command 4 is GW_OWNER; windows owned by anything other than this form
                // are skipped, so other dialogs on the thread are left alone.
                if (GetWindow(window, 4u) != ownerHandle) return true;
                var name = new StringBuilder(32);
                GetClassName(window, name, name.Capacity);
                // "#32770" is the standard Win32 dialog class that MessageBox creates.
                if (name.ToString() != "#32770" || !GetWindowRect(window, out NativeRect rect)) return true;
                var size = new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
                var location = Center(owner.Bounds, size, Screen.FromControl(owner).WorkingArea);
                // SWP_NOSIZE, SWP_NOZORDER and SWP_NOACTIVATE: only the position changes, so width
                // and height passed as 0 are ignored.
                const uint NoSizeOrZOrder = 1u | 4u | 0x0010u;
                SetWindowPos(window, IntPtr.Zero, location.X, location.Y, 0, 0, NoSizeOrZOrder);
                found = true;
                return false;
            }, IntPtr.Zero);
            // attempts is incremented before the comparison, so FindDialog runs at most 10 times
            // in total: the first call plus 9 reposts.
            if (!found && ++attempts < 10 && !disposed && !owner.IsDisposed)
                owner.BeginInvoke(new Action(FindDialog));
        }

        public void Dispose() => disposed = true;
    }

    internal static DialogResult Show(
        Form? owner,
        string message,
        string title = "MIRINOR OpenXR FG Switcher",
        MessageBoxButtons buttons = MessageBoxButtons.OK,
        MessageBoxIcon icon = MessageBoxIcon.None,
        MessageBoxDefaultButton defaultButton = MessageBoxDefaultButton.Button1)
    {
        // Falls back to the active form, then to the first visible, undisposed open form; if none
        // exists the box is shown unowned and centering is skipped.
        owner ??= Form.ActiveForm ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !f.IsDisposed);
        if (owner?.IsDisposed == true) owner = null;
        if (owner is not null) Restore(owner);
        // The using scope ends after MessageBox.Show returns, setting disposed so any retry still
        // queued does nothing.
        using var placement = owner is null ? null : new Placement(owner);
        return owner is null
            ? MessageBox.Show(message, title, buttons, icon, defaultButton)
            : MessageBox.Show(owner, message, title, buttons, icon, defaultButton);
    }

    /// <summary>
    /// Undoes every way a form can be hidden here (zero opacity, removed from the taskbar,
    /// minimized), so the message box is not parented to an invisible window.
    /// </summary>
    internal static void Restore(Form owner)
    {
        if (owner.Opacity != 1) owner.Opacity = 1;
        if (!owner.ShowInTaskbar) owner.ShowInTaskbar = true;
        if (owner.WindowState == FormWindowState.Minimized) owner.WindowState = FormWindowState.Normal;
        owner.Show();
        // ShowWindow command 3 maximizes and 9 restores, keeping a maximized form maximized.
        if (!IsWindowVisible(owner.Handle)) ShowWindow(owner.Handle, owner.WindowState == FormWindowState.Maximized ? 3 : 9);
        owner.BringToFront();
        owner.Activate();
    }

    /// <summary>
    /// Example: parent at (100,100) sized 800x600 and a 400x200 dialog give (300,300). A parent at
    /// x = -500 gives -300, which is clamped to the working area's left edge. Math.Max keeps the
    /// upper bound at least the lower one when the dialog is wider or taller than the working area,
    /// so Clamp never throws.
    /// </summary>
    internal static Point Center(Rectangle parent, Size dialog, Rectangle workingArea)
        => new(
            Math.Clamp(parent.Left + (parent.Width - dialog.Width) / 2, workingArea.Left, Math.Max(workingArea.Left, workingArea.Right - dialog.Width)),
            Math.Clamp(parent.Top + (parent.Height - dialog.Height) / 2, workingArea.Top, Math.Max(workingArea.Top, workingArea.Bottom - dialog.Height)));
}
