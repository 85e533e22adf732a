using System.Diagnostics;
using System.Text;
using Mirinor.OpenXR;

/// <summary>
/// App updates, compiled into the Switcher and the updater (each with its own ReleaseTrust): the
/// Switcher finds a newer signed release, verifies and stages it, and hands over to the updater,
/// which replaces the app's files once the app has let go of the update gate.
/// </summary>
internal static class AppUpdate
{
    internal const string Feed = "https://switcher-downloads.example/otherdata/tools/MIRINOR-OpenXR-FG-Switcher.release.json";
    internal const string AppExe = "MIRINOR OpenXR FG Switcher.exe";
    internal const string UpdaterExe = "MIRINOR OpenXR FG Switcher.Updater.exe";
    private const long DescriptionLimit = 1 << 20, PackageLimit = 256L << 20;

    /// <summary>
    /// The published release description. Signature covers ReleaseMessage (product, version,
    /// sha256, size), InventorySignature covers InventoryMessage (every file and its hash).
    /// </summary>
    internal sealed class Release
    {
        public string Product { get; set; } = "";
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public Dictionary<string, string> Files { get; set; } = [];
        public string KeyId { get; set; } = "";
        public string Signature { get; set; } = "";
        public string InventorySignature { get; set; } = "";
    }

    internal static bool Enabled => File.Exists(Path.Combine(AppContext.BaseDirectory, UpdaterExe));

    private static string Folder(string path) => Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// A lock file in the data folder, one per app folder. FileShare.None excludes other processes
    /// on Windows and other opens in this process on Mono; Lock (fcntl on Mono) excludes other
    /// processes on Unix. The system lets go of both when the process ends.
    /// </summary>
    internal static IDisposable? Enter(string appFolder)
    {
        string name = "update-" + SafeFiles.Hash(Encoding.UTF8.GetBytes(Folder(appFolder).ToLowerInvariant()))[..16] + ".lock";
        FileStream? gate = null;
        try
        {
            gate = new FileStream(Path.Combine(new Storage().Root, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            gate.Lock(0, 1);
            return gate;
        }
        catch (IOException) { gate?.Dispose(); return null; }
    }

    internal static bool Startup(string appFolder)
    {
        // Task.Run keeps the awaits off the UI thread this blocks.
        string? staging = Task.Run(async () => await Find() is { } release ? await Download(release) : null).GetAwaiter().GetResult();
        if (staging == null) return false;
        HandOver(appFolder, staging);
        return true;
    }

    internal static async Task<bool> CheckAsync(string appFolder, Action<string> status, Func<bool> canInstall,
        CancellationToken? cancellationForConfirmation, Func<bool> shouldExitWithoutConfirmation)
    {
        try
        {
            status("Checking for MIRINOR app updates…");
            var release = await Find();
            if (release == null) { status($"MIRINOR {ProductVersion.Value} is up to date."); return false; }
            if (!canInstall()) { status($"MIRINOR {release.Version} is available. It installs when games are closed and no operation is running."); return false; }
            string staging = await Task.Run(() => Download(release));
            bool Cancelled() => cancellationForConfirmation?.IsCancellationRequested == true;
            bool confirmed = shouldExitWithoutConfirmation() || (!Cancelled() && System.Windows.Forms.MessageBox.Show(
                $"MIRINOR {release.Version} is verified and ready. MIRINOR closes, updates and opens again. Install now?", "MIRINOR OpenXR FG Switcher",
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes);
            if (!confirmed || Cancelled() || !canInstall()) { status($"MIRINOR {release.Version} was not installed now. Current app kept."); return false; }
            HandOver(appFolder, staging);
            status($"Installing MIRINOR {release.Version}…");
            return true;
        }
        catch (Exception error)
        {
            new Storage().Log("App update check: " + error.Message);
            status(error is InvalidDataException ? error.Message : $"MIRINOR app update check unavailable ({error.Message}). Current app kept.");
            return false;
        }
    }

    /// <summary>Usage: --install STAGING-FOLDER APP-FOLDER, as HandOver starts it.</summary>
    internal static int Helper(string[] args)
    {
        if (args.Length != 3 || args[0] != "--install" || !Path.IsPathRooted(args[1]) || !Path.IsPathRooted(args[2]))
            throw new ArgumentException($"Usage: \"{UpdaterExe}\" --install STAGING-FOLDER APP-FOLDER (MIRINOR starts it).");
        // The staging folder is the user's to change, so its release is checked again here.
        var release = Review(File.ReadAllText(Path.Combine(args[1], "release.json")))
            ?? throw new InvalidDataException("The staged app release is not newer than this one. Current app kept.");
        string files = Path.Combine(args[1], "files");
        Check(files, release.Files);
        Install(args[2], files, release.Files, TimeSpan.FromMinutes(2));
        try { Directory.Delete(args[1], true); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        return 0;
    }

    /// <summary>Null when the published version is not newer; otherwise the release once both signatures verify.</summary>
    internal static Release? Review(string json)
    {
        var release = Json.Read<Release>(json);
        if (release.Product != Catalog.Product || !Version.TryParse(release.Version, out var version) || version.Build < 0 || version.Revision >= 0)
            throw new InvalidDataException("Invalid app release description. Current app kept.");
        if (version <= Version.Parse(ProductVersion.Value)) return null;
        ReleaseTrust.Verify(ReleaseTrust.ReleaseMessage(release.Product, release.Version, release.Sha256, release.Size), release.Signature, release.KeyId);
        ReleaseTrust.Verify(ReleaseTrust.InventoryMessage(release.Product, release.Version, release.Files), release.InventorySignature, release.KeyId);
        return release;
    }

    private static async Task<Release?> Find() => Review(Encoding.UTF8.GetString(await Downloads.Get(new Uri(Feed), DescriptionLimit)));

    private static async Task<string> Download(Release release) =>
        Stage(release, await Downloads.Get(new Uri(release.Url), PackageLimit), Path.Combine(new Storage().Root, "app-update"));

    /// <summary>Stages a reviewed release: its package must match the signed hash and size, and its files the signed inventory.</summary>
    internal static string Stage(Release release, byte[] package, string staging)
    {
        if (package.LongLength != release.Size || SafeFiles.Hash(package) != release.Sha256)
            throw new InvalidDataException("The downloaded app release does not match its signed hash and size. Current app kept.");
        Remove(staging);
        try
        {
            Downloads.Extract(package, Path.Combine(staging, "files"));
            Check(Path.Combine(staging, "files"), release.Files);
            SafeFiles.AtomicWrite(Path.Combine(staging, "release.json"), Json.Write(release));
            return staging;
        }
        catch { Remove(staging); throw; }
    }

    private static void Remove(string folder)
    {
        if (!Directory.Exists(folder)) return;
        SafeFiles.NoLinks(folder);
        Directory.Delete(folder, true);
    }

    /// <summary>The folder must hold exactly the signed files, each with its signed hash.</summary>
    private static void Check(string folder, IDictionary<string, string> files)
    {
        folder = Folder(folder);
        var present = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Select(path => path[(folder.Length + 1)..].Replace('\\', '/')).ToList();
        if (present.Count != files.Count || present.Any(name => !files.TryGetValue(name, out var hash) || SafeFiles.HashFile(SafeFiles.Child(folder, name)) != hash))
            throw new InvalidDataException("The app release does not match its signed file list. Current app kept.");
    }

    private static void HandOver(string appFolder, string staging) =>
        // Windows reads a backslash before a closing quote as an escape, so the folders end without one.
        Process.Start(new ProcessStartInfo(Path.Combine(appFolder, UpdaterExe), $"--install \"{Folder(staging)}\" \"{Folder(appFolder)}\"") { UseShellExecute = false })?.Dispose();

    /// <summary>
    /// Once the app has let go of the gate, copies every checked file beside its old one, then
    /// swaps them; a failure before the new set is complete puts the old set back. Then starts the
    /// app again.
    /// </summary>
    internal static void Install(string appFolder, string files, IDictionary<string, string> inventory, TimeSpan wait)
    {
        const string New = ".update-new", Old = ".update-old";
        var targets = inventory.Keys.Select(name => (From: SafeFiles.Child(files, name), To: SafeFiles.Child(appFolder, name))).ToList();
        var clock = Stopwatch.StartNew();
        IDisposable? gate;
        while ((gate = Enter(appFolder)) == null)
        {
            if (clock.Elapsed >= wait) throw new TimeoutException("MIRINOR is still running, so its update was not installed. Current app kept.");
            Thread.Sleep(250);
        }
        using (gate)
        {
            var swapped = new List<(string To, bool HadOld)>();
            try
            {
                foreach (var (from, to) in targets)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                    File.Copy(from, to + New, true);
                }
                foreach (var (_, to) in targets)
                {
                    bool hadOld = File.Exists(to);
                    if (hadOld) File.Move(to, to + Old, true);
                    swapped.Add((to, hadOld));
                    File.Move(to + New, to);
                }
            }
            catch
            {
                foreach (var (to, hadOld) in swapped)
                    if (hadOld) File.Move(to + Old, to, true);
                    else if (File.Exists(to)) File.Delete(to);
                foreach (var (_, to) in targets) if (File.Exists(to + New)) File.Delete(to + New);
                throw;
            }
            // A running file (the updater itself on Windows) can be renamed but not deleted; the next update replaces it.
            foreach (var (_, to) in targets)
                try { if (File.Exists(to + Old)) File.Delete(to + Old); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        Process.Start(new ProcessStartInfo(Path.Combine(appFolder, AppExe)) { UseShellExecute = false, WorkingDirectory = appFolder })?.Dispose();
    }
}
