using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>net48's stand-in for the .NET 5+ DPI modes that ApplicationConfiguration names.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

/// <summary>
/// The .NET 5+ WinForms members the Switcher calls that net48 lacks, added without touching their
/// call sites.
/// </summary>
internal static class NetFrameworkShims
{
    extension(Application)
    {
        /// <summary>net48 takes its DPI mode from the app manifest, so nothing changes at run time.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

    extension(TextBox textBox)
    {
        /// <summary>The grey hint of an empty box: net48 sets it as the edit control's cue banner.</summary>
        public string PlaceholderText
        {
            set => textBox.HandleCreated += (_, _) => SendMessage(textBox.Handle, 0x1501, (IntPtr)1, value);
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>net48's dialog always shows its description inside the dialog.</summary>
        public bool UseDescriptionForTitle { set { } }
    }
}
