/*
 * Validates provider folders and derives install destinations from them. ValidateRoot normalises a
 * chosen folder to a full path under a drive letter or "/" root and rebuilds it through
 * SafeFiles.Child; Root, CheckWritable and NsisDirectoryArgument pass through it, and Destination
 * nests non-VectorXR providers beneath Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mirinor.OpenXR;

public static class ProviderPaths
{
    public static string ValidateRoot(string path)
    {
        // Relative, blank, quoted or control-character paths are refused before normalisation.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)
            || path.Any(c => char.IsControl(c) || c == '"'))
            throw new InvalidDataException(
                "Choose an absolute local folder, such as D:\\OpenXR Mods.");

        string full = Path.GetFullPath(path)
            .TrimEnd(Path.DirectorySeparatorChar);
        string? root = full.Length == 0 ? null : Path.GetPathRoot(full);
        // Only drive-letter roots such as "D:\" and the Unix root "/" pass; UNC shares fail the
        // length or colon test. "D:\OpenXR Mods\" trims to "D:\OpenXR Mods" (14 chars > 3), while
        // "D:\" alone trims to "D:" and is refused, as "/" alone trims to "" and is.
        if (root is null || (root.Length != 3 || root[1] != ':') && root != "/"
            || full.Length <= root.Length)
            throw new InvalidDataException(
                "Choose a folder on a local drive, not a drive root or network share.");
        // The part after the root is rebuilt under it with forward slashes as separators.
        return SafeFiles.Child(root,
            full[root.Length..].Replace('\\', '/'));
    }

    /// <summary>
    /// Without a configured ProviderRoot the folder "providers" under the storage root is used.
    /// </summary>
    public static string Root(Storage storage, AppState state)
        => ValidateRoot(state.ProviderRoot
            ?? Path.Combine(storage.Root, "providers"));

    public static string Destination(Storage storage, AppState state,
        CatalogRelease release, Installation? installedVector = null)
    {
        // VectorXR reuses an existing install folder, then a configured root, then a "VectorXR"
        // folder under Program Files.
        if (release.Provider == ProviderId.VectorXR)
        {
            if (installedVector is not null) return installedVector.Directory;
            if (state.ProviderRoot is not null)
                return SafeFiles.Child(Root(storage, state), "VectorXR");
            string programFiles = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles);
            // Mono has no Program Files folder; per-user programs go under local app data.
            if (programFiles.Length == 0) programFiles = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "Programs");
            return Path.Combine(programFiles, "VectorXR");
        }
        // Other releases nest as root, then the provider's enum name, then release.Version.
        return SafeFiles.Child(
            SafeFiles.Child(Root(storage, state), release.Provider.ToString()),
            release.Version);
    }

    /// <summary>
    /// The probe file is unique, opened CreateNew and deleted on close, so a successful check
    /// leaves only the created folder; failures surface as exceptions.
    /// </summary>
    public static void CheckWritable(string root)
    {
        root = ValidateRoot(root);
        Directory.CreateDirectory(root);
        using FileStream stream = new(
            SafeFiles.Child(root, ".mirinor-write-test-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
            FileOptions.DeleteOnClose);
        stream.WriteByte(0);
    }

    /// <summary>
    /// The destination is validated before it is placed in the NSIS "/D=" argument.
    /// </summary>
    public static string NsisDirectoryArgument(string destination)
        => "/D=" + ValidateRoot(destination);
}

public sealed record RemovalJournal(Installation Installation, string BackupId,
    Dictionary<string, string> Files);
