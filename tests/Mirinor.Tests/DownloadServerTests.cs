/*
 * Runs Downloads.Get and ProviderCatalogUpdates.Refresh against the running stub server. The tests
 * check which hosts, schemes, ports and sizes a download may use, and how a served feed updates a
 * catalog. Feed is the signed feed the server serves; the catalogs start from catalog.signed.json
 * or from feed-ahead.signed.json, whose revision is above the feed's. CheckReleases compares the
 * catalog with upstream tags.
 */
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

/// <summary>Downloads, the catalog feed and the release checks against the running stub server (stubs/server/setup).</summary>
public class DownloadServerTests
{
    private static readonly Catalog Feed = StandInCatalog("feed.signed.json");

    /// <summary>
    /// The default limit is 1 &lt;&lt; 20, 1 MiB; the helper returns the message of the
    /// InvalidDataException that Get must throw.
    /// </summary>
    private static async Task<string> Refused(string url, long limit = 1 << 20) =>
        (await Assert.ThrowsAsync<InvalidDataException>(() => Downloads.Get(new Uri(url), limit))).Message;

    [Fact]
    public async Task GetFollowsTheRedirectToTheAssetHostAndRefusesOneToAnotherHost()
    {
        var release = Feed.Latest(ProviderId.Djules);
        // release.Size as the limit allows exactly the package's length, and the bytes must hash
        // to the catalog value.
        Assert.Equal(release.Sha256, SafeFiles.Hash(await Downloads.Get(new Uri(release.Url), release.Size)));
        // GitHub sends a tag's source archive to codeload.github.com, which is not a download host.
        Assert.Equal("Unexpected download destination.",
            await Refused($"https://github.com/{release.Repository}/archive/refs/tags/{release.Version}.zip"));
    }

    [Fact]
    public async Task GetRefusesHttpAndANonDefaultPortAndEnforcesItsSizeLimit()
    {
        var release = Feed.Latest(ProviderId.Elliott);
        Assert.Equal("Unexpected download destination.", await Refused(release.Url.Replace("https:", "http:")));
        Assert.Equal("Unexpected download destination.", await Refused(release.Url.Replace("github.com/", "github.com:8443/")));
        // A limit one byte below the declared size fails on the declared length before reading,
        // giving a different message from the read-loop limit below.
        Assert.Equal("Invalid download size.", await Refused(release.Url, release.Size - 1));
        // The API sends no length, so only the read loop can stop it.
        Assert.Equal("Download exceeds its limit.", await Refused("https://api.github.com/repos/tig3rmast3r/OFXR-Bridge/releases?per_page=10", 64));
    }

    [Fact]
    public async Task RefreshSavesTheExactFeedItReviewedAndSwitchesTheCatalog()
    {
        var storage = new Storage(Folder());
        var catalog = StandInCatalog("catalog.signed.json");

        // The callback returns true, so Refresh goes ahead with the switch.
        Assert.True(await ProviderCatalogUpdates.Refresh(storage, catalog, () => true));

        // The cache file must be byte-identical to the served feed.
        Assert.Equal(File.ReadAllBytes(Path.Combine(StandIns, "feed.signed.json")),
            File.ReadAllBytes(Path.Combine(storage.Root, ProviderCatalogUpdates.CacheFileName)));
        Assert.Equal(Feed.Document.Revision, catalog.Document.Revision);
        Assert.Equal(Feed.Latest(ProviderId.Tig3r).Key, catalog.Latest(ProviderId.Tig3r).Key);
    }

    [Fact]
    public async Task RefreshRefusesAFeedOlderThanTheCurrentCatalog()
    {
        var storage = new Storage(Folder());
        var catalog = StandInCatalog("feed-ahead.signed.json");

        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => ProviderCatalogUpdates.Refresh(storage, catalog, () => true));

        Assert.Equal("Provider catalog rollback refused.", refused.Message);
        // The rollback leaves no cache file, and the catalog keeps its higher revision.
        Assert.False(File.Exists(Path.Combine(storage.Root, ProviderCatalogUpdates.CacheFileName)));
        Assert.True(catalog.Document.Revision > Feed.Document.Revision);
    }

    [Fact]
    public async Task CheckReleasesReportsCurrentAvailableAndAwaitingReviewFromTheServedTags()
    {
        var embedded = StandInCatalog("catalog.signed.json");
        var manager = new ProviderManager(new Storage(Folder()), embedded, new WindowsHost());
        string vector = embedded.Latest(ProviderId.VectorXR).Version;

        // Passing an empty AppState reports VectorXR as available to download; the call without
        // state at the end reports the same version as current.
        var lines = await manager.CheckReleases(state: new AppState());

        // Each fork's line names the feed's newer upstream version and the version the embedded
        // catalog still offers.
        foreach (var fork in new[] { ProviderId.Djules, ProviderId.Elliott, ProviderId.Tig3r })
            Assert.Contains($"{ProviderInfo.NameOf(fork)}: New upstream {Feed.Latest(fork).Version} awaiting compatibility review. " +
                $"Downloadable here: {embedded.Latest(fork).Version}.", lines);
        Assert.Contains($"VectorXR: {vector} available — choose it in Version to download.", lines);
        Assert.Contains($"VectorXR: {vector} is current.", await manager.CheckReleases());
    }
}
