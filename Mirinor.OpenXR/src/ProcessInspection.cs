/*
 * Decides whether a running process must be closed before a setup change, reading its name and
 * loaded modules through callbacks that can fail once the process has exited or is inaccessible.
 */
using System.ComponentModel;
using Mirinor.OpenXR;

namespace Mirinor.OpenXR;

public static class ProcessInspection
{
    /// <summary>
    /// Exceptions typical of querying another process become null, so an unreadable process counts
    /// as absent.
    /// </summary>
    public static T? Read<T>(Func<T> read) where T : class
    {
        try { return read(); }
        catch (InvalidOperationException) { return null; }
        catch (Win32Exception) { return null; }
        catch (NotSupportedException) { return null; }
    }

    public static string? IdleBlockReason(int id, Func<string?> name, Func<string[]?> modules,
        ISet<string> games)
    {
        string? process = Read(name);
        if (process is null) return null;
        // Checks run in order: known game, settings editor, exemption for this process or the
        // tray, then module scan.
        if (games.Contains(process)) return $"Close {process} before changing the setup.";
        if (WindowsHost.IsVectorEditor(process))
            return "Close the VectorXR settings app before applying a setup. Its layer remains available.";
        if (id == Environment.ProcessId ||
            process.Equals("OFXRBridgeTray", StringComparison.OrdinalIgnoreCase)) return null;
        string[]? loaded = Read(modules);
        // An unreadable module list counts as not busy.
        bool busy = loaded?.Any(module =>
            module.Contains("XRFrameBridge", StringComparison.OrdinalIgnoreCase) ||
            module.Equals("XR_APILAYER_DIENERTECH_VECTORXR.dll",
                StringComparison.OrdinalIgnoreCase)) == true;
        return busy ? $"Close {process}: an OpenXR provider is loaded in it." : null;
    }
}
