/*
 * Keeps the provider catalog current from a downloaded feed and a local cache file. LoadSaved
 * applies the cached copy, and on any of the expected failures it logs the problem and ignores the
 * copy. Refresh downloads the feed and reviews it through the catalog. Only when the caller still
 * allows it and the revision has changed does it write the cache and switch to the new document.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Mirinor.OpenXR;

public static class ProviderCatalogUpdates
{
    public const string FileName = "MIRINOR-OpenXR-FG-Switcher.providers-v2.json";
    public const string LegacyFileName = "MIRINOR-OpenXR-FG-Switcher.providers.json";
    public const string CacheFileName = "provider-catalog-v2.signed.json";
    public const string Feed = "https://switcher-downloads.example/otherdata/tools/MIRINOR-OpenXR-FG-Switcher.providers-v2.json";
    private const int Limit = 6291456;

    private static string CachePath(Storage storage) => Path.Combine(storage.Root, CacheFileName);

    public static void LoadSaved(Storage storage, Catalog catalog)
    {
        string path = CachePath(storage);
        if (!File.Exists(path)) return;
        try
        {
            SafeFiles.NoLinks(path);
            // The size is checked before reading, so an oversized file is never read into memory.
            if (new FileInfo(path).Length > Limit) throw new InvalidDataException("Saved provider catalog is too large.");
            catalog.UseReviewedUpdate(catalog.ReviewUpdate(File.ReadAllText(path)));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or
            CryptographicException or FormatException or JsonException or InvalidOperationException)
        {
            storage.Log("Saved provider catalog ignored: " + exception.Message);
        }
    }

    public static async Task<bool> Refresh(Storage storage, Catalog catalog, Func<bool> canCommit,
        CancellationToken cancellation = default, Func<Uri, long, CancellationToken, Task<byte[]>>? download = null)
    {
        download ??= Downloads.Get;
        byte[] document = await download(new Uri(Feed), Limit, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // The limit is checked again in case the downloader returns more bytes than it was asked
        // for.
        if (document.Length > Limit) throw new InvalidDataException("Provider catalog download is too large.");
        Catalog reviewed = catalog.ReviewUpdate(Encoding.UTF8.GetString(document));
        // Review runs before canCommit, so an invalid feed still throws; an unchanged revision
        // returns false without touching the cache.
        if (!canCommit() || reviewed.Document.Revision == catalog.Document.Revision) return false;
        // The cache is written before the catalog switches, so a failed write leaves the current
        // catalog in use.
        SafeFiles.AtomicWrite(CachePath(storage), document);
        catalog.UseReviewedUpdate(reviewed);
        return true;
    }
}
