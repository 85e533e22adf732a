using System.Formats.Asn1;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Mirinor.OpenXR;

/// <summary>
/// The .NET 5+ members the core calls that net48 and Polyfill lack, added without touching their
/// call sites.
/// </summary>
internal static class NetFrameworkShims
{
    extension(Path)
    {
        /// <summary>A rooted Unix path, or a drive-letter or UNC path on Windows.</summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/';
    }

    extension(File)
    {
        public static SafeFileHandle OpenHandle(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options)
        {
            var stream = new FileStream(path, mode, access, share, 1, options);
            // The returned handle outlives the stream, so the stream must never close it.
            GC.SuppressFinalize(stream);
            // Mono's stream handle does not own its descriptor; an owning copy closes it on Dispose.
            return Type.GetType("Mono.Runtime") is null ? stream.SafeFileHandle
                : new SafeFileHandle(stream.SafeFileHandle.DangerousGetHandle(), true);
        }
    }

    extension(RSA rsa)
    {
        /// <summary>Reads a "PUBLIC KEY" PEM block (SubjectPublicKeyInfo holding an RSA key).</summary>
        public void ImportFromPem(string input)
        {
            const string Begin = "-----BEGIN PUBLIC KEY-----", End = "-----END PUBLIC KEY-----";
            int start = input.IndexOf(Begin, StringComparison.Ordinal), end = input.IndexOf(End, StringComparison.Ordinal);
            if (start < 0 || end < start) throw new ArgumentException("No supported PEM-encoded key was found.", nameof(input));
            byte[] der = Convert.FromBase64String(input.Substring(start + Begin.Length, end - start - Begin.Length));
            AsnReader info = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            if (info.ReadSequence().ReadObjectIdentifier() != "1.2.840.113549.1.1.1")
                throw new CryptographicException("The PEM key is not an RSA key.");
            AsnReader key = new AsnReader(info.ReadBitString(out _), AsnEncodingRules.DER).ReadSequence();
            static byte[] Unsigned(ReadOnlyMemory<byte> value) => value.Span[0] == 0 ? value.Span[1..].ToArray() : value.ToArray();
            rsa.ImportParameters(new RSAParameters { Modulus = Unsigned(key.ReadIntegerBytes()), Exponent = Unsigned(key.ReadIntegerBytes()) });
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }
}
