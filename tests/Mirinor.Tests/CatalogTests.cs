/*
 * Checks Catalog's signature, update and refresh rules using documents signed by the test support
 * key and read with PublicPem. A catalog may only move forward in revision and may add releases,
 * but it may never change the files of a published one. Refresh stores the exact feed bytes it
 * checked before switching the catalog.
 */
using System.Text;
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

public class CatalogTests
{
    /// <summary>
    /// Every document in these tests includes this release, so an update that drops or changes it
    /// can be detected.
    /// </summary>
    private static readonly CatalogRelease Djules = Release(ProviderId.Djules, "0.2.13.4");

    [Fact]
    public void SignedCatalogIsAcceptedAndAChangedByteRefused()
    {
        string envelope = Sign(Document(1, Djules));
        Assert.Equal("Djules:0.2.13.4", new Catalog(envelope, PublicPem).Get("Djules:0.2.13.4").Key);
        var signed = Json.Read<SignedDocument>(envelope);
        var payload = Convert.FromBase64String(signed.Payload);
        // Flips one bit in the middle of the decoded payload and re-encodes it, so the envelope
        // stays valid JSON and base64 and only the signature fails.
        payload[payload.Length / 2] ^= 1;
        string tampered = Json.Write(signed with { Payload = Convert.ToBase64String(payload) });
        Assert.Equal("Catalog signature is invalid.", Assert.Throws<InvalidDataException>(() => new Catalog(tampered, PublicPem)).Message);
    }

    [Fact]
    public void UpdatesMayAddReleasesButNeitherRollBackNorChangeAPublishedOne()
    {
        var current = new Catalog(Sign(Document(2, Djules)), PublicPem);
        var added = current.ReviewUpdate(Sign(Document(3, Djules, Release(ProviderId.Elliott, "0.2.13.38"))));
        // The update takes effect only through UseReviewedUpdate, applied to the value
        // ReviewUpdate returned.
        current.UseReviewedUpdate(added);
        Assert.Equal("0.2.13.38", current.Latest(ProviderId.Elliott).Version);
        Assert.Equal("Provider catalog rollback refused.",
            Assert.Throws<InvalidDataException>(() => current.ReviewUpdate(Sign(Document(1, Djules)))).Message);
        // Revision 4 is above the current 3 and the signature is valid, but the published Djules
        // release now lists a different file hash, so the update is refused.
        var changed = Djules with { Files = new() { ["OFXRBridgeTray.exe"] = SafeFiles.Hash(Encoding.UTF8.GetBytes("other")) } };
        Assert.Equal("A provider catalog must preserve published package identities.",
            Assert.Throws<InvalidDataException>(() => current.ReviewUpdate(Sign(Document(4, changed, Release(ProviderId.Elliott, "0.2.13.38"))))).Message);
    }

    [Fact]
    public async Task RefreshSavesTheReviewedBytesThenSwitches()
    {
        var storage = new Storage(Folder());
        var catalog = new Catalog(Sign(Document(1, Djules)), PublicPem);
        byte[] feed = Encoding.UTF8.GetBytes(Sign(Document(2, Djules, Release(ProviderId.Djules, "0.2.14.1"))));
        Uri? asked = null;
        // Records the requested URI and returns feed whatever the limit or token.
        Task<byte[]> Download(Uri uri, long limit, CancellationToken _) { asked = uri; return Task.FromResult(feed); }

        // With a callback returning false, Refresh returns false and the catalog stays at revision
        // 1; with true, it fetches Feed, writes the same bytes to the cache file and switches to
        // revision 2.
        Assert.False(await ProviderCatalogUpdates.Refresh(storage, catalog, () => false, default, Download));
        Assert.Equal(1, catalog.Document.Revision);
        Assert.True(await ProviderCatalogUpdates.Refresh(storage, catalog, () => true, default, Download));
        Assert.Equal(new Uri(ProviderCatalogUpdates.Feed), asked);
        Assert.Equal(feed, File.ReadAllBytes(Path.Combine(storage.Root, ProviderCatalogUpdates.CacheFileName)));
        Assert.Equal("0.2.14.1", catalog.Latest(ProviderId.Djules).Version);
    }
}
