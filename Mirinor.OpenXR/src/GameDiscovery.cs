/*
 * Finds Flight Simulator 2024 executables and reduces different paths to the same file down to one
 * game preset. Identity gives each path a key built from its volume and file index, or falls back
 * to the path text. Discover and Normalize group paths by that key and use PreferredPath to pick
 * which spelling survives. Labels builds display names that stay unique when several presets share
 * a name.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Linq;
namespace Mirinor.OpenXR;

public static class GameDiscovery
{
    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle OpenMetadata(string path, uint access, uint share, nint security,
        uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

    /// <summary>
    /// Paths naming the same file, such as a hard link or a different spelling, share one "file:"
    /// key; unopenable paths get a "path:" key instead.
    /// </summary>
    public static string Identity(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); }
        catch (ArgumentException) { return "path:" + path; }
        try
        {
            // Access 0 reads only metadata, share 7 lets others read, write and delete, and
            // disposition 3 opens only an existing file.
            using var file = OpenMetadata(full, 0, 7, 0, 3, 0, 0);
            if (!file.IsInvalid && GetFileInformationByHandle(file, out var info))
                return $"file:{info.Volume:X8}:{info.IndexHigh:X8}{info.IndexLow:X8}";
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // An invalid handle or a failed query also lands here, so the key still has a stable form.
        return "path:" + full;
    }

    // Collapses game presets that share a file identity, keeping the one bearing
    // ActiveGameId (else SelectedGameId). The others join DuplicateGamePresets;
    // their settings/versions entries fill keys missing in the keeper.
    public static int Normalize(AppState state)
    {
        var removed = 0;
        foreach (var group in state.Games
            .GroupBy(g => Identity(g.Executable), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1).ToArray())
        {
            // Descending on a bool puts true first; when neither id matches, the first preset in
            // group order is kept.
            var keep = group.OrderByDescending(g => g.Id == state.ActiveGameId)
                .ThenByDescending(g => g.Id == state.SelectedGameId).First();
            // The keeper's path comes first so that, among equally ranked paths, the stable sort
            // keeps it.
            var preferred = PreferredPath([keep.Executable, .. group.Select(g => g.Executable)]);
            foreach (var duplicate in group.Where(g => g != keep))
            {
                // The id check stops a preset from being added twice when Normalize runs again.
                if (!state.DuplicateGamePresets.Any(g => g.Id == duplicate.Id)) state.DuplicateGamePresets.Add(duplicate);
                // TryAdd never overwrites, so the keeper's own entries win on shared keys.
                foreach (var s in duplicate.Settings) keep.Settings.TryAdd(s.Key, s.Value);
                foreach (var v in duplicate.Versions) keep.Versions.TryAdd(v.Key, v.Value);
                // Ids pointing at the removed preset are moved to the keeper so they do not
                // dangle.
                if (state.SelectedGameId == duplicate.Id) state.SelectedGameId = keep.Id;
                if (state.Startup.GameId == duplicate.Id) state.Startup.GameId = keep.Id;
                state.Games.Remove(duplicate); removed++;
            }
            if (!keep.Executable.Equals(preferred, StringComparison.OrdinalIgnoreCase))
            {
                // The JSON round trip stores a separate copy that still has the old path before
                // the keeper is changed.
                if (!state.DuplicateGamePresets.Any(g => g.Id == keep.Id))
                    state.DuplicateGamePresets.Add(Json.Read<GamePreset>(Json.Write(keep)));
                keep.Executable = preferred;
            }
        }
        // Counts only the removed presets, not any path rewrites.
        return removed;
    }

    /// <summary>
    /// Ranks "\XboxGames\" paths 0, other paths 1 and "\WindowsApps\" paths 2, so C:\XboxGames\...
    /// beats C:\Program Files\WindowsApps\...; First throws on an empty list.
    /// </summary>
    public static string PreferredPath(IEnumerable<string> aliases) => aliases
        .OrderBy(path => path.Contains(@"\XboxGames\", StringComparison.OrdinalIgnoreCase) ? 0 :
            path.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase) ? 2 : 1).First();

    /// <summary>
    /// Two presets named "Sim" become "Sim — C:\a.exe" and "Sim — C:\b.exe"; a unique name stays
    /// bare.
    /// </summary>
    public static Dictionary<string, string> Labels(IEnumerable<GamePreset> games) =>
        games
            .GroupBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .SelectMany(group => group.Select(g => (g.Id, Label: group.Count() == 1 ? g.Name : $"{g.Name} — {g.Executable}")))
            .ToDictionary(g => g.Id, g => g.Label);

    public static List<GamePreset> Discover()
    {
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);

        // Each fixed root is tried both with the exe directly inside it and with the exe under a
        // Content subfolder.
        foreach (string root in (string[]) [@"C:\MSFS2024", @"C:\XboxGames\Microsoft Flight Simulator 2024\Content", @"C:\Program Files (x86)\Steam\steamapps\common\Limitless"])
            foreach (string relative in (string[]) ["FlightSimulator2024.exe", @"Content/FlightSimulator2024.exe"])
            {
                string candidate = Path.Combine(root, relative);
                if (File.Exists(candidate)) paths.Add(candidate);
            }

        // Per-user package registrations whose key name contains "Limitless" give further install
        // roots.
        var packages = Registry.CurrentUser.OpenSubKey(
            @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
        try
        {
            if (packages is not null)
            {
                foreach (string name in packages.GetSubKeyNames().Where(n => n.Contains("Limitless", StringComparison.OrdinalIgnoreCase)))
                {
                    using var package = packages.OpenSubKey(name);
                    if (package?.GetValue("PackageRootFolder") is string root)
                    {
                        string exe = Path.Combine(root, "FlightSimulator2024.exe");
                        if (File.Exists(exe)) paths.Add(exe);
                    }
                }
            }

            // One preset is built per file identity, so the same exe found by several routes
            // appears only once.
            return paths.GroupBy(Identity, StringComparer.OrdinalIgnoreCase)
                .Select(group => PreferredPath(group))
                .Select(path => new GamePreset { Name = "Microsoft Flight Simulator 2024", Executable = path })
                .ToList();
        }
        finally { packages?.Dispose(); }
    }
}
