/*
 * Builds the canonical byte messages that releases and file inventories are signed over, and
 * checks RSA signatures on them against the embedded public key; rejections throw
 * InvalidDataException, while malformed base64 throws FormatException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

internal static class ReleaseTrust
{
    internal static string Digest(byte[] data)
    {
        using var sha256 = SHA256.Create();
        // Lowercase hex without dashes is always 64 characters, which matches InventoryMessage's
        // length check.
        return BitConverter.ToString(sha256.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Size is formatted invariantly so the signed text never depends on the machine's culture.
    /// </summary>
    internal static byte[] ReleaseMessage(string product, string version, string hash, long size) =>
        Encoding.UTF8.GetBytes($"MIRINOROpenXrFgSwitcher release v1\n{product}\n{version}\n{hash}\n{size.ToString(System.Globalization.CultureInfo.InvariantCulture)}\n");

    internal static byte[] InventoryMessage(string product, string version, IDictionary<string, string> files)
    {
        if (files is null || files.Count < 1 || files.Count > 1000) throw new InvalidDataException("Invalid signed inventory.");
        var builder = new StringBuilder($"MIRINOROpenXrFgSwitcher inventory v1\n{product}\n{version}\n");
        // Ordinal sorting fixes the entry order regardless of dictionary order.
        foreach (var item in files.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            // NUL and newline separate the fields, so keys containing them are refused.
            if (item.Key.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0 || item.Value is null || item.Value.Length != 64) throw new InvalidDataException("Invalid signed file entry.");
            builder.Append(item.Key).Append('\0').Append(item.Value).Append('\n');
        }
        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    internal static void Verify(byte[] message, string signature, string keyId)
    {
        // Rejects before any RSA work unless the key id equals the embedded key's digest.
        if (keyId != Digest(Encoding.UTF8.GetBytes(ReleasePublicKey.Xml)) || string.IsNullOrEmpty(signature) || signature.Length > 2048)
            throw new InvalidDataException("Release signature is missing or uses an untrusted key. Current app kept.");
        using var rsa = new RSACryptoServiceProvider();
        rsa.PersistKeyInCsp = false;
        rsa.FromXmlString(ReleasePublicKey.Xml);
        // Checks a PKCS#1 v1.5 SHA-256 signature over the whole message.
        if (!rsa.VerifyData(message, "SHA256", Convert.FromBase64String(signature)))
            throw new InvalidDataException("Release signature verification failed. Current app kept.");
    }
}
