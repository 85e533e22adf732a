// Stand-in for VectorXR's official uninstaller (uninstall.exe in its install folder): removes
// the layer's registration and the files the installer put there.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

static class Uninstaller
{
    static int Main()
    {
        // For tests and tries only: the user cancels the uninstaller, which then removes nothing.
        if (Environment.GetEnvironmentVariable("VECTORXR_STUB_CANCEL") == "1") return 1;
        string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Release.LayerKey, true))
            if (key != null)
            {
                key.DeleteValue(Path.Combine(folder, Release.Manifest), false);
                key.Flush();
            }
        foreach (string name in new[] { Release.App, Release.Library, Release.Manifest, "uninstall.exe" })
            File.Delete(Path.Combine(folder, name));
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        return 0;
    }
}
