using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Token verification verdict. <see cref="TokenResult.Ok"/> is true only for <see cref="Valid"/>.
/// Deterministic precedence: version → kid → signature → app → machine → expiry →
/// maintenance (first failure wins).
/// </summary>
public enum TokenStatus
{
    Valid, BadFormat, UnsupportedVersion, UnknownKey, BadSignature, WrongMachine, Expired,
    MaintenanceLapsed, WrongApp,
}

/// <summary>Verification verdict plus the decoded payload (when it could be read).</summary>
public sealed record TokenResult(TokenStatus Status, LicenseTokenPayload? Payload)
{
    public bool Ok => Status == TokenStatus.Valid;

    /// <summary>True when the token is valid or only its maintenance clock lapsed.
    /// NEVER used for access decisions — Ok stays the only access path.</summary>
    public bool CryptoValid => Status is TokenStatus.Valid or TokenStatus.MaintenanceLapsed;
}

public static class LicenseToken
{
    /// <summary>Token format/wire version this build understands.</summary>
    public const int Version = 1;

    /// <inheritdoc cref="Verify(string, IReadOnlyCollection{string}, IReadOnlyDictionary{string, ECDsa}, DateTimeOffset, DateTimeOffset?)"/>
    public static TokenResult Verify(
        string token,
        string fingerprint,
        IReadOnlyDictionary<string, ECDsa> publicKeysByKid,
        DateTimeOffset now,
        DateTimeOffset? buildDate = null)
        => Verify(token, [fingerprint], publicKeysByKid, now, buildDate);

    public static TokenResult Verify(
        string token,
        IReadOnlyCollection<string> fingerprints,
        IReadOnlyDictionary<string, ECDsa> publicKeysByKid,
        DateTimeOffset now,
        DateTimeOffset? buildDate = null)
    {
        if (string.IsNullOrWhiteSpace(token)) return new(TokenStatus.BadFormat, null);
        var dot = token.IndexOf('.');
        // Both halves must be non-empty, so "a.b" parses while ".b" and "a." do not. A second dot
        // lands in the signature half and fails base64 decoding there.
        if (dot <= 0 || dot >= token.Length - 1) return new(TokenStatus.BadFormat, null);
        var bodyB64 = token[..dot];

        LicenseTokenPayload? p;
        // The body is parsed before the signature is checked so that every later verdict can carry
        // the payload. The catch turns bad base64 and bad JSON alike into BadFormat.
        try { p = JsonSerializer.Deserialize<LicenseTokenPayload>(B64UrlDecode(bodyB64)); }
        catch { return new(TokenStatus.BadFormat, null); }
        if (p is null) return new(TokenStatus.BadFormat, null);

        // 1. format/wire version  2. signing key  3. signature over the exact wire bytes
        if (p.v != Version) return new(TokenStatus.UnsupportedVersion, p);
        if (string.IsNullOrEmpty(p.kid) || !publicKeysByKid.TryGetValue(p.kid, out var key))
            return new(TokenStatus.UnknownKey, p); // rotate by shipping a new public key, not a new verifier
        byte[] sig;
        // An undecodable signature is still BadFormat, but unlike the earlier cases it returns the
        // already-read payload.
        try { sig = B64UrlDecode(token[(dot + 1)..]); } catch { return new(TokenStatus.BadFormat, p); }
        bool sigOk;
        try
        {
            // The signature covers the ASCII text of the base64url body exactly as received, not
            // re-serialized JSON. Sign hashes the same bytes. P1363 means raw fixed-width r||s,
            // for example 64 bytes for a P-256 key, not DER.
            sigOk = key.VerifyData(Encoding.ASCII.GetBytes(bodyB64), sig,
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return new(TokenStatus.BadSignature, p); }
        if (!sigOk) return new(TokenStatus.BadSignature, p);

        // 4. product code — a signed token of a DIFFERENT product must not grant an ldpm
        // build; absent `app` = LedPlayMeter.
        if (!LicenseApps.Is(p.app, LicenseApps.LedPlayMeter)) return new(TokenStatus.WrongApp, p);
        // 5. machine bind — fp must match one of the given fingerprints.
        if (!fingerprints.Any(f => string.Equals(p.fp, f, StringComparison.OrdinalIgnoreCase)))
            return new(TokenStatus.WrongMachine, p);
        // 6. expiry  7. maintenance clock (strict less-than)
        if (p.exp is { } exp && DateTimeOffset.FromUnixTimeSeconds(exp) < now)
            return new(TokenStatus.Expired, p);
        // Maintenance is measured against the build date, not now, so a build dated on or before
        // mexp stays Valid. A null buildDate or absent mexp skips the check.
        if (buildDate is { } built && p.mexp is { } mexp
            && DateTimeOffset.FromUnixTimeSeconds(mexp) < built)
            return new(TokenStatus.MaintenanceLapsed, p);

        return new(TokenStatus.Valid, p);
    }

    /// <summary>
    /// Sign a payload → wire token (`base64url(compact json) + "." + base64url(r||s)`) —
    /// the format <see cref="Verify(string, string, IReadOnlyDictionary{string, ECDsa}, DateTimeOffset, DateTimeOffset?)"/>
    /// parses.
    /// </summary>
    public static string Sign(LicenseTokenPayload payload, ECDsa privateKey)
    {
        var bodyB64 = B64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload));
        var sig = privateKey.SignData(Encoding.ASCII.GetBytes(bodyB64),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return bodyB64 + "." + B64UrlEncode(sig);
    }

    /// <summary>
    /// Base64url with padding stripped: '+' becomes '-', '/' becomes '_', and trailing '=' is
    /// dropped.
    /// </summary>
    private static string B64UrlEncode(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] B64UrlDecode(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores stripped padding. Length 6 gives (4 - 2) % 4 = 2 '=' characters, and length 8
        // gives none. Length 5 pads to 8 but still fails decoding.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
