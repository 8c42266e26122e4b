/*
 * Signs and checks messages with HMAC-SHA256 over canonical strings built from a millisecond
 * timestamp and a kind marker (HTTP method and path, RESPONSE, or MIRROR) plus a lowercase SHA-256
 * hex of any body. Sign and Verify both take a base64 secret. Both sides must build the same
 * canonical string from the same timestamp, which also travels in the timestamp header. Verify
 * rejects stale timestamps before comparing signatures.
 */
using System.Security.Cryptography;
using System.Text;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Canonical string: "{tsMs}\n{METHOD}\n{path}\n{sha256hex(body)}".
/// </summary>
public static class RedundancyCrypto
{
    public const string TimestampHeader = "X-LP-Timestamp";
    public const string SignatureHeader = "X-LP-Signature";
    public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(5);

    public static string CanonicalHttp(long tsMs, string method, string path, byte[] body)
        => $"{tsMs}\n{method.ToUpperInvariant()}\n{path}\n{Sha256Hex(body)}";

    public static string CanonicalResponse(long tsMs, byte[] body)
        => $"{tsMs}\nRESPONSE\n{Sha256Hex(body)}";

    public static string CanonicalMirror(long tsMs, int scope)
        => $"{tsMs}\nMIRROR\n{scope}";

    public static string Sign(string secretBase64, string canonical)
    {
        using var mac = new HMACSHA256(Convert.FromBase64String(secretBase64));
        return Convert.ToHexString(mac.ComputeHash(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    public static bool Verify(string secretBase64, string canonical, string signature, long tsMs,
        DateTimeOffset now)
    {
        if (string.IsNullOrEmpty(secretBase64) || string.IsNullOrEmpty(signature)) return false;
        // The absolute difference means timestamps more than five minutes in the future are also
        // rejected.
        var skewMs = Math.Abs(now.ToUnixTimeMilliseconds() - tsMs);
        if (skewMs > ReplayWindow.TotalMilliseconds) return false;
        string expected;
        // A secret that is not valid base64 makes Sign throw, and that failure is reported as a
        // failed check.
        try { expected = Sign(secretBase64, canonical); } catch { return false; }
        // The comparison takes the same time wherever the strings differ, and Sign emits lowercase
        // hex, so an uppercase signature fails.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature));
    }

    public static string NewSecret()
        => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private static string Sha256Hex(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
