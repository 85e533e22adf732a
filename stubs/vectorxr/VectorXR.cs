// Stand-in for VectorXR's desktop app (its settings editor): a window that runs until closed.
// Windows names its process VectorXR. Under Mono a managed program's process carries the runtime's
// file name, so the app hands over to a copy of the runtime named VectorXR (File.Copy keeps its
// mode) and exits; the copy runs the window.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

static class App
{
    [STAThread]
    static void Main(string[] args)
    {
        string self = Assembly.GetExecutingAssembly().Location, name = Path.GetFileNameWithoutExtension(self);
        string runtime = Process.GetCurrentProcess().MainModule.FileName;
        if (Type.GetType("Mono.Runtime") != null && Path.GetFileName(runtime) != name)
        {
            string named = Path.Combine(Path.GetTempPath(), "vectorxr-runtime-" + Environment.UserName, name);
            Directory.CreateDirectory(Path.GetDirectoryName(named));
            if (!File.Exists(named) || new FileInfo(named).Length != new FileInfo(runtime).Length)
            {
                string temp = named + "." + Process.GetCurrentProcess().Id;
                File.Copy(runtime, temp, true);
                File.Delete(named);
                File.Move(temp, named);
            }
            string arguments = string.Join(" ", new[] { self }.Concat(args).Select(a => "\"" + a + "\""));
            Process.Start(new ProcessStartInfo(named, arguments) { UseShellExecute = false }).Dispose();
            return;
        }
        string version = FileVersionInfo.GetVersionInfo(self).ProductVersion;
        var form = new Form { Text = "VectorXR " + version, Width = 420, Height = 160 };
        form.Controls.Add(new Label { Text = "VectorXR " + version + " (stand-in). Close this window to exit.", Dock = DockStyle.Fill });
        Application.Run(form);
    }
}
