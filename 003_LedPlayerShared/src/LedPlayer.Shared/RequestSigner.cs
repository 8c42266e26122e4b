/*
 * Builds the canonical strings a controller signs and turns them into HMAC-SHA256 signatures. HTTP
 * requests sign the timestamp, the upper-cased method, the path with query and a SHA-256 hex of
 * the body; the hub handshake signs the timestamp and device id. The header names carry device id,
 * timestamp and signature with each HTTP request.
 */
using System.Security.Cryptography;
using System.Text;

namespace LedPlayer.Shared;

/// <summary>
/// Canonical-request signing shared by the HTTP transport and the hub handshake.
/// </summary>
public static class RequestSigner
{
    public const string DeviceHeader    = "X-LP-Device";
    public const string TimestampHeader = "X-LP-Timestamp";
    public const string SignatureHeader = "X-LP-Signature";

    /// <summary>{ts}\n{UPPER METHOD}\n{path?query}\n{SHA256(body) hex}</summary>
    public static string CanonicalHttp(long tsMs, string method, string pathAndQuery, byte[] body)
        => $"{tsMs}\n{method.ToUpperInvariant()}\n{pathAndQuery}\n{Sha256Hex(body)}";

    /// <summary>{ts}\nCONTROLLER\n{deviceId} — hub RegisterAsController proof.</summary>
    public static string CanonicalController(long tsMs, int deviceId)
        => $"{tsMs}\nCONTROLLER\n{deviceId}";

    /// <summary>Base64 HMAC-SHA256 secret + canonical → lowercase 64-hex.</summary>
    public static string Sign(string secretBase64, string canonical)
    {
        // Throws FormatException when the secret is not valid Base64.
        var key = Convert.FromBase64String(secretBase64);
        using var hmac = new HMACSHA256(key);
        var mac = hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical));
        return Convert.ToHexString(mac).ToLowerInvariant();
    }

    /// <summary>
    /// Milliseconds since the Unix epoch; used as the ts in both canonical forms.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private static string Sha256Hex(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
