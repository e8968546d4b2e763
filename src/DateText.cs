using System.Globalization;
using System.Security.Cryptography;

namespace ScamCheckPro;

/// <summary>Dates as the person reads them: month/day/year, in local time.</summary>
internal static class DateText
{
    public static string Mdy(DateTime t) =>
        (t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t).ToString("M/d/yyyy", CultureInfo.InvariantCulture);
}

internal static class Bytes
{
    /// <summary>The bytes without a leading UTF-8 byte order mark.</summary>
    public static byte[] StripBom(byte[] data) =>
        data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF ? data[3..] : data;
}

internal static class Crypto
{
    /// <summary>
    /// RSA PKCS#1 v1.5 over SHA-256 with a PEM public key. The signature may be raw bytes or base64
    /// text. Every failure reads as "not verified".
    /// </summary>
    public static bool VerifyRsaSha256(byte[] data, byte[] signature, string publicKeyPem)
    {
        try
        {
            byte[] sig;
            try { sig = Convert.FromBase64String(System.Text.Encoding.UTF8.GetString(signature).Trim()); }
            catch (Exception) { sig = signature; }
            using var rsa = RSA.Create();
            rsa.ImportFromPem(publicKeyPem.AsSpan());
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception ex) { Log.Error("VerifyRsaSha256: " + ex.Message); return false; }
    }
}

/// <summary>A signed licence file as the update server publishes it.</summary>
internal sealed class LicenseInfo
{
    public string Key { get; set; } = "";
    public string Status { get; set; } = "";
    public string Expires { get; set; } = "";
}
