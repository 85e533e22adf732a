/*
 * Resolves an executable to its final on-disk path and starts it, mainly to run installers and
 * uninstallers. PhysicalFile opens the file, asks Windows for the path behind the handle, and
 * strips the extended-length prefix. It rejects links both before and after resolution. ForFile
 * and StartInstaller build on it. Start failures call the caller's notStarted callback and are
 * rethrown as IOException with retry guidance.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32.SafeHandles;
using Mirinor.OpenXR;

namespace Mirinor.OpenXR;

public static class ProcessLaunch
{
    public static string PhysicalFile(string path)
    {
        // Relative paths are refused so the result cannot depend on the current directory.
        if (!Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute file path is required.", nameof(path));
        SafeFiles.NoLinks(path);
        using SafeFileHandle file = File.OpenHandle(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, FileOptions.None);
        var buffer = new System.Text.StringBuilder(32768);
        // Flags 0 asks for the normalized path with a drive-letter volume name.
        uint length = GetFinalPathNameByHandle(file, buffer, (uint)buffer.Capacity, 0);
        if (length == 0) throw new Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
        // When the buffer is too small, the API returns the size it needs, which is at least the
        // capacity; this case throws instead of retrying.
        if (length >= buffer.Capacity) throw new PathTooLongException("The resolved file path is too long.");
        string resolved = buffer.ToString();
        // For example, \\?\UNC\server\share\a.exe becomes \\server\share\a.exe, and \\?\C:\a.exe
        // becomes C:\a.exe.
        if (resolved.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            resolved = @"\\" + resolved[8..];
        else if (resolved.StartsWith(@"\\?\", StringComparison.Ordinal)) resolved = resolved[4..];
        // The resolved path is checked again because it can differ from the path that was passed
        // in.
        SafeFiles.NoLinks(resolved);
        return resolved;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandle(SafeFileHandle file,
        System.Text.StringBuilder path, uint length, uint flags);

    public static ProcessStartInfo ForFile(string executable, bool shellExecute)
    {
        executable = PhysicalFile(executable);
        return new ProcessStartInfo(executable)
        {
            UseShellExecute = shellExecute,
            WorkingDirectory = Path.GetDirectoryName(executable)
        };
    }

    public static Process StartInstaller(string executable, Action notStarted,
        bool recovery = false, bool uninstall = false, string? installDirectory = null)
    {
        try
        {
            ProcessStartInfo info = ForFile(executable, true);
            if (installDirectory is not null)
            {
                // Only installs take a destination argument. The exception thrown for an uninstall
                // is not caught below, so notStarted does not run.
                if (uninstall) throw new InvalidOperationException("An uninstall cannot change its destination.");
                info.Arguments = ProviderPaths.NsisDirectoryArgument(installDirectory);
            }
            return Process.Start(info) ?? throw new IOException(
                "Windows did not return an installer process. Use Recover operation before retrying.");
        }
        catch (Exception exception) when (exception is Win32Exception or FileNotFoundException or DirectoryNotFoundException)
        {
            // notStarted runs only for the three start failures in the filter; a null Process
            // throws a plain IOException that also skips it.
            notStarted();
            string name = uninstall ? "uninstaller" : "installer";
            string next = recovery
                ? "Use Recover operation to try again. Your recovery snapshot is preserved."
                : "Choose Download & install to retry.";
            // Native error 1223 gets the cancelled wording, while any other error appends the
            // system message.
            throw new IOException(exception is Win32Exception { NativeErrorCode: 1223 }
                ? $"The {name} was cancelled before it started. {next}"
                : $"Windows could not start the VectorXR {name}. {next}\n\n{exception.Message}", exception);
        }
    }
}
