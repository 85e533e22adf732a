/*
 * Checks the signed catalog read from catalog.signed.json in StandIns against the package files
 * kept beside it. Embedded is parsed once with TrustKey and shared by every test here. The tests
 * verify the envelope signature, identify extracted packages by their file hashes, install from a
 * pre-filled download cache, and verify an installed VectorXR against a CA file named by an
 * environment variable.
 */
using Mirinor.OpenXR;
using Xunit;
using static Mirinor.Tests.TestSupport;

namespace Mirinor.Tests;

/// <summary>The signed catalog the Switcher embeds and the stand-in packages stubs/catalog built for it.</summary>
public class CatalogStandInTests
{
    private static readonly string Envelope = File.ReadAllText(Path.Combine(StandIns, "catalog.signed.json"));
    private static readonly Catalog Embedded = new(Envelope, TrustKey);

    [Fact]
    public void EmbeddedEnvelopeVerifiesWithItsKeyAndNotAfterOneChangedByte()
    {
        Assert.Equal(1, new Catalog(Envelope, TrustKey).Document.Revision);
        // The quoted prefix is 12 characters, so at lands 28 characters into the base64 Payload
        // value. Swapping A and B there changes exactly one character and keeps the text valid
        // base64, leaving only the signature check to reject it.
        int at = Envelope.IndexOf("\"Payload\": \"", StringComparison.Ordinal) + 40;
        string changed = Envelope[..at] + (Envelope[at] == 'A' ? 'B' : 'A') + Envelope[(at + 1)..];
        Assert.Equal("Catalog signature is invalid.", Assert.Throws<InvalidDataException>(() => new Catalog(changed, TrustKey)).Message);
    }

    [Fact]
    public void IdentifyVerifiesEachExtractedPackageAndRefusesOneWithAChangedFile()
    {
        var manager = new ProviderManager(new Storage(Folder()), Embedded, new WindowsHost());
        // Keeps the folder of the last extracted package so that the tamper check after the loop
        // has content to change.
        string content = "";
        foreach (var release in Embedded.Document.Releases)
        {
            // Each package file must match its catalog hash before it is extracted.
            Assert.Equal(release.Sha256, SafeFiles.HashFile(Package(release)));
            // VectorXR is installed by running its installer in another test, not by extraction.
            if (release.Provider == ProviderId.VectorXR) continue;
            string folder = Folder();
            Downloads.Extract(File.ReadAllBytes(Package(release)), folder);
            content = Path.Combine(folder, release.ArchiveRoot);
            Assert.Equal(release.Key, manager.Identify(content).CatalogKey);
        }
        // Appending to one DLL of the last identified package must make Identify throw rather than
        // return a match.
        File.AppendAllText(Path.Combine(content, "XR_APILAYER_XRFrameBridge_diagnostic.dll"), "changed");
        Assert.Throws<InvalidDataException>(() => manager.Identify(content));
    }

    [Fact]
    public async Task InstallFromTheDownloadCacheRecordsTheInstallationUnderTheModFolder()
    {
        var release = Embedded.Get("Djules:0.2.14.3");
        var storage = new Storage(Folder());
        string mods = Folder();
        var state = new AppState { ProviderRoot = mods };
        // Placing the package at downloads/{Provider}-{Sha256}.zip under the storage root lets
        // Install take it from the cache instead of downloading it.
        string cached = Path.Combine(storage.Root, "downloads", $"{release.Provider}-{release.Sha256}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.Copy(Package(release), cached);

        var installed = await new ProviderManager(storage, Embedded, new WindowsHost()).Install(release, state, _ => { });

        // Installs land at ProviderRoot/provider name/version, and the same Installation is the
        // single record saved in storage.
        Assert.Equal(Path.Combine(mods, "Djules", "0.2.14.3"), installed.Directory);
        Assert.Equal(installed, Assert.Single(storage.Load().Installations));
        Embedded.Verify(installed);
    }

    [Fact]
    public void VerifyAcceptsAnInstalledVectorXRWhileItsCaIsTrustedAndRefusesItOtherwise()
    {
        var release = Embedded.Latest(ProviderId.VectorXR);
        // Saves the CA variable's current value so that finally can put it back.
        string folder = Path.Combine(Folder(), "VectorXR"), trusted = Environment.GetEnvironmentVariable("MIRINOR_WIN32_CA")!;
        using (var installer = ProcessLaunch.StartInstaller(Package(release), () => { }, installDirectory: folder))
        {
            installer.WaitForExit();
            Assert.Equal(0, installer.ExitCode);
        }
        var installation = new Installation(ProviderId.VectorXR, release.Version, folder, Path.Combine(folder, release.Executable), release.Key);
        try
        {
            // With the variable pointing at ca.pem, Verify accepts the installation; with it
            // cleared, Verify throws.
            Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", Path.Combine(StandIns, "ca.pem"));
            Embedded.Verify(installation);
            Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", null);
            Assert.StartsWith("VectorXR's Windows signature could not be verified",
                Assert.Throws<InvalidDataException>(() => Embedded.Verify(installation)).Message);
        }
        finally
        {
            // Restored before uninstalling so that later tests see the original value.
            Environment.SetEnvironmentVariable("MIRINOR_WIN32_CA", trusted);
            // Its own uninstaller takes the layer registration out of the shared test registry again.
            using var uninstaller = System.Diagnostics.Process.Start(Path.Combine(folder, "uninstall.exe"))!;
            uninstaller.WaitForExit();
        }
    }
}
