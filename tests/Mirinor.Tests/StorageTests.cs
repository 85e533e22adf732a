/*
 * Covers Storage persistence and CSV export, the cleanup guard around the operation journal,
 * mod-folder validation and archive extraction limits. Each test gets its own temporary folder
 * from Folder, so storage roots never overlap. The extraction test builds archives in memory with
 * Zip and Entry, then either reads the extracted file back or matches the exact
 * InvalidDataException message that Downloads.Extract throws.
 */
using System.IO.Compression;
using System.Text;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

public class StorageTests
{
    [Fact]
    public void SettingsRoundTripAndNotesExportGuardFormulas()
    {
        var storage = new Storage(Folder());
        var game = new GamePreset { Name = "Sim", Provider = ProviderId.Tig3r };
        game.For(ProviderId.Tig3r).Quality = "slow";
        storage.Save(new AppState { Games = [game], LightTheme = true });
        var loaded = storage.Load();
        Assert.True(loaded.LightTheme);
        // Only the Tig3r entry was edited, so comparing it after Load shows the changed Quality
        // survived Save.
        Assert.Equal(game.For(ProviderId.Tig3r), loaded.Games.Single().For(ProviderId.Tig3r));

        // The game field starts with "=", and the comment holds quotes and a comma: the two cases
        // the export must neutralise and escape.
        storage.AddNote(new(DateTimeOffset.Now, "=cmd", "x.exe", ProviderId.Djules, "1", new(), false, "rt", "45", "90", "said \"hi\", ok"));
        string csv = Path.Combine(storage.Root, "notes.csv");
        storage.ExportNotes(csv);
        byte[] bytes = File.ReadAllBytes(csv);
        // The export begins with a UTF-8 byte order mark, so the text is decoded from offset 3.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
        string text = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        Assert.StartsWith("Time,Game,", text);
        // A field starting with "=" is written with a leading apostrophe so spreadsheets do not
        // evaluate it as a formula, and every field is quoted.
        Assert.Contains(",\"'=cmd\",\"x.exe\",\"djules OFXR\",", text);
        // Embedded quotes are doubled inside the quoted field, as CSV requires.
        Assert.Contains("\"said \"\"hi\"\", ok\"", text);
    }

    [Fact]
    public void CleanupIsRefusedWhileAJournalExists()
    {
        var storage = new Storage(Folder());
        // The name follows the download cache pattern of provider, 64-character hash and
        // extension, so cleanup treats it as a cached download.
        string download = Path.Combine(storage.Root, "downloads", "Djules-" + new string('a', 64) + ".zip");
        SafeFiles.AtomicWrite(download, [1, 2, 3]);
        File.WriteAllText(storage.JournalPath, "{}");
        // While the journal file exists, cleanup removes nothing and reports the refusal; once the
        // journal is deleted, one file is removed and the 3 written bytes are counted.
        Assert.Equal(new CleanupResult(0, 0, true, 0), storage.CleanupCompletedOperations());
        Assert.True(File.Exists(download));
        File.Delete(storage.JournalPath);
        Assert.Equal(new CleanupResult(1, 3, false, 0), storage.CleanupCompletedOperations());
        Assert.False(File.Exists(download));
    }

    [Fact]
    public void ModFolderMustBeAnAbsoluteFolderBelowTheRoot()
    {
        // A trailing separator is trimmed, and spaces inside the path are kept.
        Assert.Equal("/tmp/mods here", ProviderPaths.ValidateRoot("/tmp/mods here/"));
        Assert.Equal("Choose a folder on a local drive, not a drive root or network share.",
            Assert.Throws<InvalidDataException>(() => ProviderPaths.ValidateRoot("/")).Message);
        Assert.Equal("Choose an absolute local folder, such as D:\\OpenXR Mods.",
            Assert.Throws<InvalidDataException>(() => ProviderPaths.ValidateRoot("mods")).Message);
    }

    private static byte[] Zip(Action<ZipArchive> fill)
    {
        using var memory = new MemoryStream();
        // leaveOpen is true so the memory stream stays readable after the archive is disposed, and
        // disposal must come first because it writes the central directory.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true)) fill(zip);
        return memory.ToArray();
    }

    private static void Entry(ZipArchive zip, string name, string content = "x", int attributes = 0)
    {
        // NoCompression keeps the stored and declared sizes equal; attributes lets a test set the
        // entry's external attributes.
        var entry = zip.CreateEntry(name, CompressionLevel.NoCompression);
        entry.ExternalAttributes = attributes;
        using var writer = new StreamWriter(entry.Open());
        writer.Write(content);
    }

    [Fact]
    public void ExtractRefusesEscapesDuplicatesLinksAndOversizedPackages()
    {
        string target = Folder();
        // A directory entry followed by a file inside it extracts normally.
        Downloads.Extract(Zip(z => { Entry(z, "root/"); Entry(z, "root/a.txt", "abc"); }), target);
        Assert.Equal("abc", File.ReadAllText(Path.Combine(target, "root", "a.txt")));

        Assert.Equal("Unsafe filename: a/../../x.txt", Assert.Throws<InvalidDataException>(() =>
            Downloads.Extract(Zip(z => Entry(z, "a/../../x.txt")), Folder())).Message);
        Assert.Equal("Invalid relative filename.", Assert.Throws<InvalidDataException>(() =>
            Downloads.Extract(Zip(z => Entry(z, "/etc/x.txt")), Folder())).Message);
        Assert.Equal("Duplicate or linked archive entry.", Assert.Throws<InvalidDataException>(() =>
            Downloads.Extract(Zip(z => { Entry(z, "a.txt"); Entry(z, "A.txt"); }), Folder())).Message);
        Assert.Equal("Duplicate or linked archive entry.", Assert.Throws<InvalidDataException>(() =>
            Downloads.Extract(Zip(z => Entry(z, "link", "/etc/passwd", unchecked((int)0xA1FF0000))), Folder())).Message);

        // A central directory that declares 2 GiB for one entry.
        byte[] large = Zip(z => Entry(z, "big.bin"));
        // The single entry's central directory header is the last match of the signature; its
        // uncompressed size field sits 24 bytes further on and is overwritten, so only the
        // declared size grows while the data stays one byte.
        int central = Enumerable.Range(0, large.Length - 4).Last(i => BitConverter.ToUInt32(large, i) == 0x02014b50);
        BitConverter.GetBytes(0x7FFFFFFF).CopyTo(large, central + 24);
        Assert.Equal("Package expands beyond its limit.", Assert.Throws<InvalidDataException>(() => Downloads.Extract(large, Folder())).Message);
    }
}
