/*
 * Produces the app's version string and checks RSA signatures on release data against a key
 * compiled into the app. ReleaseMessage and InventoryMessage turn release fields into exact byte
 * sequences. Verify then checks a Base64 signature over those bytes using SHA-256. Any rejection
 * is raised as InvalidDataException, with a message saying the current app is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class ProductVersion
{
    internal static string Value => typeof(ProductVersion).Assembly.GetName().Version!.ToString(3);
}

internal static class ReleaseTrust
{
    internal static string Digest(byte[] data)
    {
        // 64 lowercase hex characters with the dashes from BitConverter removed.
        using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Fields are newline-separated after a fixed header line. Size is formatted with the invariant
    /// culture so the bytes never depend on the user's locale.
    /// </summary>
    internal static byte[] ReleaseMessage(string product, string version, string hash, long size)
        => Encoding.UTF8.GetBytes("MIRINOROpenXrFgSwitcher release v1\n" + product + "\n" + version + "\n" + hash + "\n" + size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n");
    internal static byte[] InventoryMessage(string product, string version, IDictionary<string,string> files)
    {
        // Accepts between 1 and 1000 entries.
        if (files == null || files.Count == 0 || files.Count > 1000) throw new InvalidDataException("Invalid signed inventory.");
        var builder=new StringBuilder("MIRINOROpenXrFgSwitcher inventory v1\n" + product + "\n" + version + "\n");
        // Ordinal sort by path makes the message independent of the dictionary's enumeration order
        // and of culture.
        foreach(var entry in files.OrderBy(p=>p.Key,StringComparer.Ordinal))
        {
            // NUL, CR and LF are the separators in this format, so keys containing them are
            // refused. Values must be 64 characters, the length Digest produces.
            if(entry.Key.IndexOfAny(new[]{'\0','\r','\n'})>=0||entry.Value==null||entry.Value.Length!=64)throw new InvalidDataException("Invalid signed file entry.");
            builder.Append(entry.Key).Append('\0').Append(entry.Value).Append('\n');
        }
        return Encoding.UTF8.GetBytes(builder.ToString());
    }
    internal static void Verify(byte[] message, string signature, string keyId)
    {
        // The key id must equal the SHA-256 hex digest of the embedded key's XML text; signatures
        // longer than 2048 characters are refused before decoding.
        if (keyId != Digest(Encoding.UTF8.GetBytes(PublicKey)) || string.IsNullOrEmpty(signature) || signature.Length > 2048)
            throw new InvalidDataException("Release signature is missing or uses an untrusted key. Current app kept.");
        // PersistKeyInCsp is off so the imported public key is not stored in a machine key
        // container.
        using var rsa = new RSACryptoServiceProvider {PersistKeyInCsp=false};
        rsa.FromXmlString(PublicKey);
        // A signature that is not valid Base64 throws FormatException from Convert rather than
        // InvalidDataException.
        if (!rsa.VerifyData(message, "SHA256", Convert.FromBase64String(signature)))
            throw new InvalidDataException("Release signature verification failed. Current app kept.");
    }
    const string PublicKey="<RSAKeyValue><Modulus>zp4Le4JMarvdID8x4dpZToRRcLbJ3Rdl6k/ozamYtk23cZ6lSLxLMpdZdMAzzracyJaxTfsJgYCIvTjNCf2r4VZEuQjj2YFaQOeDJhJegJx4wedt3VQZTcs7Yf1KTKFeUyMfAnlXA78Ua0BXZJJ5un6sroaU4WjLXQdLolLsD+0x0cgGQhmrSyLC9Ew7nQGcg/X2G9PKjNavL7bZNHbdLLbFCpb5cszoXuVlCLiXe3ECTMT2Jf6O6pFEkqJTH9YchPNsMV56SkNWE3Xv2vneb9Ng5ZHtjrjCTVJ5Idke1kgRGM+Dm0Jxj/KgLKyjlqR6aksMPjEUgvPZtJ38/Hq1aPF62i79N09OAkiF1p9HlEnnBtWd7dF3/t5IgbR6H8lmrCR6YhEhXzTvYgi01hJyHSXcJwzqXZ0wE7EddWQeHoMGzxh12IwE/sZ/FkvpX65kKloJDSBrGDQBd163a6/3StzGSokAM5aOOIoCt0xn0qbw5HfKLkbECET7KEzS+uSV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
}
