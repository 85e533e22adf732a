// Stand-in for VectorXR's official installer: puts the files it carries (the desktop app,
// uninstall.exe, the OpenXR layer and its manifest) in /D=DIR, else in its own default folder,
// and registers the layer enabled (0) for the current user.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

static class Installer
{
    static int Main(string[] args)
    {
        // For tests and tries only: the user cancels the installer, which then installs nothing.
        if (Environment.GetEnvironmentVariable("VECTORXR_STUB_CANCEL") == "1") return 1;
        // As in NSIS, /D= comes last and everything after it is the folder, spaces included.
        int at = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.Ordinal));
        string folder = at >= 0 ? string.Join(" ", args, at, args.Length - at).Substring(3)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "VectorXR");
        Directory.CreateDirectory(folder);
        Assembly self = Assembly.GetExecutingAssembly();
        foreach (string name in self.GetManifestResourceNames())
            using (Stream source = self.GetManifestResourceStream(name), target = File.Create(Path.Combine(folder, name)))
                source.CopyTo(target);
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Release.LayerKey))
        {
            key.SetValue(Path.Combine(folder, Release.Manifest), 0, RegistryValueKind.DWord);
            key.Flush();
        }
        return 0;
    }
}
