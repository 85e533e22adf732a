/*
 * Shared helpers for the tests: unique temporary folders, paths into the checkout's built packages
 * and catalogs, and a catalog-signing key generated fresh for each run. Sign, Release and Document
 * build catalogs that verify only against PublicPem, while StandInCatalog reads envelopes the
 * build signed and checks them against TrustKey from the checkout. Static initializers run in
 * textual order and PublicPem reads Key, so Key must stay declared first.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Text;
using Mirinor.OpenXR;

// Tests share one Mono registry and window table (build.sh isolates them per run), so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Mirinor.Tests;

/// <summary>Temporary folders and the tests' own catalog-signing key.</summary>
internal static class TestSupport
{
    /// <summary>
    /// A new 2048-bit key pair for each test run, so nothing signed here verifies against the
    /// checkout's trust key.
    /// </summary>
    private static readonly RSA Key = RSA.Create(2048);

    internal static string PublicPem { get; } = CreatePem();

    /// <summary>The checkout's root; the build writes the stand-ins' packages and catalogs below it.</summary>
    internal static string Repository { get; } = FindRoot(AppContext.BaseDirectory);
    internal static string StandIns { get; } = Path.Combine(Repository, "stubs", "catalog", "out");
    /// <summary>
    /// The public key that the build-signed envelopes are checked against.
    /// </summary>
    internal static string TrustKey { get; } = File.ReadAllText(Path.Combine(Repository, "Mirinor.Switcher", "catalog", "trust-public.pem"));

    /// <summary>
    /// Walks up one folder at a time until it finds Mirinor.slnx; at the filesystem root
    /// GetDirectoryName returns null, and Path.Combine then throws.
    /// </summary>
    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Mirinor.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);

    /// <summary>A stand-in catalog the build signed, by default the one the Switcher embeds.</summary>
    internal static Catalog StandInCatalog(string envelope = "catalog.signed.json") =>
        new(File.ReadAllText(Path.Combine(StandIns, envelope)), TrustKey);

    /// <summary>The built package that a release's URL names.</summary>
    internal static string Package(CatalogRelease release) =>
        Path.Combine(StandIns, "packages", new Uri(release.Url).AbsolutePath.TrimStart('/'));

    internal static string Folder()
    {
        // The "N" format gives 32 hex digits, so folders never collide; nothing here deletes them
        // afterwards.
        string path = Path.Combine(Path.GetTempPath(), "mirinor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>The envelope exactly as Catalog checks it.</summary>
    internal static string Sign(CompatibilityCatalog catalog)
    {
        string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(catalog)));
        // The signature covers the fixed first line plus the base64 payload, not the raw JSON,
        // using SHA-256 with PKCS#1 v1.5 padding.
        byte[] signature = Key.SignData(Encoding.UTF8.GetBytes("MIRINOR-CATALOG-v1\n" + payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return Json.Write(new SignedDocument(payload, Convert.ToBase64String(signature)));
    }

    /// <summary>
    /// The hashes come from the version and content strings rather than a real package, so the
    /// release serves only catalog logic; only ProviderId.Tig3r gets a settings contract.
    /// </summary>
    internal static CatalogRelease Release(ProviderId provider, string version, string content = "tray")
    {
        // Single throws unless exactly one known provider has this id.
        var repository = ProviderInfo.All.Single(p => p.Id == provider).Repository;
        return new CatalogRelease
        {
            Provider = provider, Version = version, Repository = repository,
            Url = $"https://github.com/{repository}/releases/download/{version}/package.zip",
            Sha256 = SafeFiles.Hash(Encoding.UTF8.GetBytes(version)), Size = 100,
            Files = new() { ["OFXRBridgeTray.exe"] = SafeFiles.Hash(Encoding.UTF8.GetBytes(content)) },
            SettingsContract = provider == ProviderId.Tig3r ? Tig3rConfiguration.Contract : ""
        };
    }

    internal static CompatibilityCatalog Document(long revision, params CatalogRelease[] releases) =>
        new(1, Catalog.Product, [.. releases], null, revision);

    private static string CreatePem()
    {
        // Exports only the public half of the key.
        RSAParameters key = Key.ExportParameters(false);
        var inner = new AsnWriter(AsnEncodingRules.DER);
        // The RSAPublicKey structure is a sequence of modulus and exponent written as unsigned
        // integers.
        using (inner.PushSequence()) { inner.WriteIntegerUnsigned(key.Modulus); inner.WriteIntegerUnsigned(key.Exponent); }
        var outer = new AsnWriter(AsnEncodingRules.DER);
        using (outer.PushSequence())
        {
            // SubjectPublicKeyInfo for RSA takes the rsaEncryption OID with NULL parameters,
            // followed by the inner key as a bit string.
            using (outer.PushSequence()) { outer.WriteObjectIdentifier("1.2.840.113549.1.1.1"); outer.WriteNull(); }
            outer.WriteBitString(inner.Encode());
        }
        // InsertLineBreaks wraps the base64 at 76 characters, as PEM bodies are laid out.
        return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(outer.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
    }
}
