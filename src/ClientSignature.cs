/*
 * Signs and checks HTTP requests with HMAC-SHA256. Canonical joins the timestamp, the upper-cased
 * method, the path and query, and the lowercase hex SHA-256 of the body with newlines. Make puts
 * the nonce in front of that text and returns "ts.nonce.mac". Verify splits such a header, rejects
 * bad parts or timestamps outside the skew window, recomputes the MAC and compares it in fixed
 * time.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AmeisenBotX.Licensing;

public static class ClientSignature
{
    public const string Header = "X-Sig";

    public static string Canonical(long ts, string method, string pathAndQuery, byte[] body)
    {
        // A null body hashes like an empty one, so both sign the same.
        string bodyHash = Convert.ToHexString(SHA256.HashData(body ?? Array.Empty<byte>())).ToLowerInvariant();
        return $"{ts.ToString(CultureInfo.InvariantCulture)}\n{method.ToUpperInvariant()}\n{pathAndQuery}\n{bodyHash}";
    }

    public static string Make(byte[] secret, long ts, string nonce, string method, string pathAndQuery, byte[] body)
    {
        byte[] mac = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(nonce + "\n" + Canonical(ts, method, pathAndQuery, body)));
        return $"{ts.ToString(CultureInfo.InvariantCulture)}.{nonce}.{Convert.ToHexString(mac).ToLowerInvariant()}";
    }

    public static bool Verify(byte[] secret, string? header, string method, string pathAndQuery, byte[] body,
        long nowUnix, int skewSeconds, out string nonce, out long ts)
    {
        nonce = string.Empty;
        ts = 0;
        if (string.IsNullOrEmpty(header)) return false;
        var parts = header.Split('.');
        // The nonce must be 1 to 64 characters, and a nonce holding '.' yields more than three
        // parts and fails.
        if (parts.Length != 3 || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out ts) || parts[1].Length > 64 || parts[1].Length == 0)
            return false;
        // Int128 keeps the subtraction from overflowing at extreme values; with now 1000 and skew
        // 30, ts 970 passes and ts 969 fails.
        if (Int128.Abs((Int128)nowUnix - ts) > skewSeconds) return false;
        nonce = parts[1];
        byte[] expected = HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(nonce + "\n" + Canonical(ts, method, pathAndQuery, body)));
        try
        {
            // Bad hex throws FormatException, which is caught as a failure, and a length mismatch
            // makes FixedTimeEquals return false.
            byte[] given = Convert.FromHexString(parts[2]);
            return CryptographicOperations.FixedTimeEquals(expected, given);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>The raw key bytes of a Base64 key, or its UTF-8 bytes when it is not valid Base64.</summary>
    public static byte[] SecretBytes(string secret)
    {
        if (string.IsNullOrEmpty(secret)) return Array.Empty<byte>();
        try { return Convert.FromBase64String(secret); }
        catch (FormatException) { return Encoding.UTF8.GetBytes(secret); }
    }

    /// <summary>
    /// 8 random bytes give a 16-character nonce, well under Verify's 64 limit.
    /// </summary>
    public static string NewNonce() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
}
