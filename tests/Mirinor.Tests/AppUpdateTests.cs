/*
 * Tests the app self-update path from a published package through to the files on disk. Publish
 * zips a set of files and builds a Release whose KeyId names the trusted key, but both of its
 * signatures come from a fresh RSA key, so Review must refuse it; Stage is therefore tested only
 * on its hash, size and inventory checks. Folders lays out an app folder and a staging folder,
 * Install moves the staged files over the app, and AssertUnchanged then compares the whole tree
 * and every file's text. The Install tests cover success with a restart, putting the old set back
 * when a path is blocked, and refusal while Enter's gate is held; one test runs the updater
 * executable and reads its log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

/// <summary>
/// AppUpdate as the Switcher compiles it (the updater compiles the same file), behind the release
/// signature check: no key here can sign a release that verifies.
/// </summary>
public class AppUpdateTests
{
    /// <summary>
    /// Reads the private static PublicKey field of ReleaseTrust by reflection and digests its UTF-8
    /// bytes, so test releases carry exactly the KeyId the verifier trusts and only the signature
    /// check can reject them. If that field is renamed or retyped, every test in this class fails
    /// when the type initialises.
    /// </summary>
    private static readonly string TrustedKeyId = ReleaseTrust.Digest(Encoding.UTF8.GetBytes(
        (string)typeof(ReleaseTrust).GetField("PublicKey", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!));

    /// <summary>
    /// Maps each relative path to SafeFiles.Hash of its UTF-8 text, the same shape as
    /// Release.Files, so the staged contents and the inventory agree by construction.
    /// </summary>
    private static Dictionary<string, string> Hashes(Dictionary<string, string> files) =>
        files.ToDictionary(f => f.Key, f => SafeFiles.Hash(Encoding.UTF8.GetBytes(f.Value)));

    /// <summary>A package of the files and its release, signed with the test's own key.</summary>
    private static (AppUpdate.Release Release, byte[] Package) Publish(Dictionary<string, string> files)
    {
        using var buffer = new MemoryStream();
        // leaveOpen true keeps buffer usable after the archive is disposed. The archive must be
        // disposed at the end of this using, because it writes its central directory then; reading
        // buffer earlier would give an incomplete zip.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var file in files)
                using (var writer = new StreamWriter(zip.CreateEntry(file.Key).Open())) writer.Write(file.Value);
        byte[] package = buffer.ToArray();
        // Sha256 and Size describe exactly these package bytes, so any later change to one byte or
        // to the length makes Stage fail.
        var release = new AppUpdate.Release
        {
            Product = Catalog.Product, Version = "9.0.0", Url = "https://switcher-downloads.example/app.zip",
            Sha256 = SafeFiles.Hash(package), Size = package.Length, Files = Hashes(files), KeyId = TrustedKeyId
        };
        using var key = RSA.Create(2048);
        // Signs with RSA PKCS#1 v1.5 over SHA-256 and returns base64; both signatures below use
        // this throwaway key, not the key that KeyId names.
        string Sign(byte[] message) => Convert.ToBase64String(key.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // One signature binds the product, version, package hash and size; the other binds the
        // per-file hash inventory.
        release.Signature = Sign(ReleaseTrust.ReleaseMessage(release.Product, release.Version, release.Sha256, release.Size));
        release.InventorySignature = Sign(ReleaseTrust.InventoryMessage(release.Product, release.Version, release.Files));
        return (release, package);
    }

    /// <summary>An app folder holding the files, and a staging folder with the new ones.</summary>
    private static (string App, string Files) Folders(Dictionary<string, string> app, Dictionary<string, string> staged)
    {
        // Both folders sit under one fresh root; nested keys such as "lib/added.dll" need their
        // directory created before the write.
        string root = Folder(), appFolder = Path.Combine(root, "app"), files = Path.Combine(root, "files");
        foreach (var (folder, set) in new[] { (appFolder, app), (files, staged) })
            foreach (var file in set)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file.Key))!);
                File.WriteAllText(Path.Combine(folder, file.Key), file.Value);
            }
        return (appFolder, files);
    }

    private static void AssertUnchanged(string app, Dictionary<string, string> files)
    {
        // Comparing sorted relative paths catches both extra and missing files; p[(app.Length +
        // 1)..] strips the folder and its separator, so "/t/app/lib/x.dll" becomes "lib/x.dll".
        Assert.Equal(files.Keys.OrderBy(k => k), Directory.EnumerateFiles(app, "*", SearchOption.AllDirectories).Select(p => p[(app.Length + 1)..]).OrderBy(k => k));
        Assert.All(files, file => Assert.Equal(file.Value, File.ReadAllText(Path.Combine(app, file.Key))));
    }

    [Fact]
    public void UpdaterReplacesTheAppFilesAndStartsTheAppAgain()
    {
        // The new AppExe is a shell script that creates "started" beside itself, so that file
        // appearing proves Install launched the replaced executable from the app folder.
        var staged = new Dictionary<string, string> { [AppUpdate.AppExe] = "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n", ["lib/added.dll"] = "new" };
        var (app, files) = Folders(new() { [AppUpdate.AppExe] = "old", ["kept.txt"] = "user" }, staged);
        // The script needs its execute bit to start, and WaitForExit makes sure the bit is set
        // before Install copies it.
        Process.Start("chmod", $"+x \"{Path.Combine(files, AppUpdate.AppExe)}\"")!.WaitForExit();

        AppUpdate.Install(app, files, Hashes(staged), TimeSpan.Zero);

        string started = Path.Combine(app, "started");
        // Polls up to 100 times at 100 ms, about ten seconds, because the restarted app runs on
        // its own schedule.
        for (int i = 0; i < 100 && !File.Exists(started); i++) Thread.Sleep(100);
        Assert.True(File.Exists(started));
        File.Delete(started);
        // "started" is deleted first so it doesn't count as an extra file; the expected tree is
        // the staged set plus kept.txt, which Install leaves in place because it is not in the
        // inventory.
        AssertUnchanged(app, new(staged) { ["kept.txt"] = "user" });
    }

    [Fact]
    public void UpdaterPutsTheOldSetBackWhenTheNewOneCannotBeCompleted()
    {
        var old = new Dictionary<string, string> { ["a.dll"] = "old a", ["z/b.dll"] = "old b" };
        var staged = new Dictionary<string, string> { ["a.dll"] = "new a", ["z/b.dll"] = "new b", ["z/c"] = "file" };
        var (app, files) = Folders(old, staged);
        // A non-empty directory at z/c blocks writing the file z/c, while a.dll and z/b.dll can
        // already have been replaced, so Install must put the old set back part-way through.
        Directory.CreateDirectory(Path.Combine(app, "z", "c", "in-the-way"));

        Assert.ThrowsAny<IOException>(() => AppUpdate.Install(app, files, Hashes(staged), TimeSpan.Zero));

        // The blocking directory is removed first, so the comparison checks only that the old
        // files returned with their old text and that nothing new remains.
        Directory.Delete(Path.Combine(app, "z", "c"), true);
        AssertUnchanged(app, old);
    }

    [Fact]
    public void UpdaterRefusesWhileTheAppHoldsTheGate()
    {
        var old = new Dictionary<string, string> { [AppUpdate.AppExe] = "old" };
        var staged = new Dictionary<string, string> { [AppUpdate.AppExe] = "new" };
        var (app, files) = Folders(old, staged);
        // While this gate is held, a second Enter returns null, and Install waits its 300 ms
        // before throwing a TimeoutException whose message says the current app was kept.
        using (var gate = AppUpdate.Enter(app))
        {
            Assert.NotNull(gate);
            Assert.Null(AppUpdate.Enter(app));
            Assert.Contains("Current app kept.", Assert.Throws<TimeoutException>(() => AppUpdate.Install(app, files, Hashes(staged), TimeSpan.FromMilliseconds(300))).Message);
        }
        AssertUnchanged(app, old);
    }

    [Fact]
    public void UpdaterLogsItsFailureAndExitsOne()
    {
        // The log is shared between runs, so its length before this run lets the assertion read
        // only the text this run appended.
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MIRINOR OpenXR FG Switcher", "updater.log");
        long before = File.Exists(log) ? new FileInfo(log).Length : 0;
        // "--install relative" gives a relative path, which the updater answers with usage text in
        // the log and exit code 1.
        using var updater = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, AppUpdate.UpdaterExe), "--install relative") { UseShellExecute = false })!;
        updater.WaitForExit();

        Assert.Equal(1, updater.ExitCode);
        Assert.Contains("Usage:", File.ReadAllText(log)[(int)before..]);
    }

    [Fact]
    public void ReleaseSignedWithAnotherKeyIsRefused()
    {
        var (release, _) = Publish(new() { [AppUpdate.AppExe] = "new" });
        // KeyId is trusted here but the signature comes from another key, so verification itself
        // fails.
        Assert.Equal("Release signature verification failed. Current app kept.", Assert.Throws<InvalidDataException>(() => AppUpdate.Review(Json.Write(release))).Message);
        // With a KeyId digested from other text, the release is refused with a different message,
        // for a missing or untrusted key.
        release.KeyId = ReleaseTrust.Digest(Encoding.UTF8.GetBytes("another key"));
        Assert.Equal("Release signature is missing or uses an untrusted key. Current app kept.", Assert.Throws<InvalidDataException>(() => AppUpdate.Review(Json.Write(release))).Message);
    }

    [Fact]
    public void PackageWithAChangedHashOrSizeIsNotStaged()
    {
        var (release, package) = Publish(new() { [AppUpdate.AppExe] = "new" });
        string staging = Path.Combine(Folder(), "staging");
        byte[] altered = (byte[])package.Clone();
        // Flipping the lowest bit of the last byte changes the hash but keeps the size; the second
        // download drops the last byte and so changes the size. Both must throw and leave no
        // staging folder.
        altered[^1] ^= 1;
        foreach (var download in new[] { altered, package.Take(package.Length - 1).ToArray() })
            Assert.EndsWith("Current app kept.", Assert.Throws<InvalidDataException>(() => AppUpdate.Stage(release, download, staging)).Message);
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public void PackageWhoseFilesDoNotMatchTheInventoryIsNotStaged()
    {
        var (release, package) = Publish(new() { [AppUpdate.AppExe] = "new", ["lib.dll"] = "lib" });
        // The package bytes are unchanged and still match Sha256 and Size, so only comparing the
        // extracted files against Files can reject it.
        release.Files["lib.dll"] = SafeFiles.Hash(Encoding.UTF8.GetBytes("other"));
        string staging = Path.Combine(Folder(), "staging");

        Assert.Equal("The app release does not match its signed file list. Current app kept.", Assert.Throws<InvalidDataException>(() => AppUpdate.Stage(release, package, staging)).Message);
        Assert.False(Directory.Exists(staging));
    }
}
