using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;

namespace LedPlayer.Web.Services;

/// <summary>
/// Mobil cihaz eşleştirme + istek imza doğrulama.
///
/// AKIŞ:
///   1. Panel "eşleştirme kodu üret" der → <see cref="Issue"/> 6 haneli,
///      <see cref="CodeTtl"/> geçerli tek kullanımlık kodu döner ve yalnız bellekte tutar
///      (kalıcılaşmaz; tekrar üretilirse eski kod geçersiz).
///   2. Mobil bu kodu + cihaz adını <see cref="ClaimAsync"/>'e yollar;
///      sunucu kodu tüketir, cihaz için paylaşılan sır üretip döner.
///   3. Bundan sonra her istek şöyle imzalanır:
///        RedundancyCrypto.CanonicalHttp(ts, METHOD, path+query, body)
///        → X-LP-Signature
///        X-LP-Device (id) · X-LP-Timestamp (unix ms)
///      <see cref="AuthenticateAsync"/> bunu doğrular ve başarılı istekte LastSeenAt'i günceller.
/// </summary>
public class DevicePairingService
{
    public const string DeviceHeader = "X-LP-Device";
    public static readonly TimeSpan CodeTtl = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    private string? _code;
    private DateTimeOffset _expires;
    private int _attempts;
    private const int MaxAttempts = 5;

    /// <summary>Eşleştirme panelinde gösterilecek aktif kod (yoksa/süresi dolduysa null).</summary>
    public (string Code, DateTimeOffset ExpiresAt)? Current
    {
        get
        {
            lock (_gate)
            {
                if (_code is null || _expires <= DateTimeOffset.UtcNow) return null;
                return (_code, _expires);
            }
        }
    }

    /// <summary>Yeni kod üretir (eski olan varsa geçersizlenir).</summary>
    public (string Code, DateTimeOffset ExpiresAt) Issue()
    {
        // The upper bound is exclusive and "D6" pads with zeros, so 42 becomes "000042". Every
        // code is exactly six digits.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
        {
            _code = code;
            _expires = DateTimeOffset.UtcNow.Add(CodeTtl);
            // A new code gets its own full budget of MaxAttempts tries.
            _attempts = 0;
            return (code, _expires);
        }
    }

    public void Clear()
    {
        // _expires is left as is. Current still returns null because _code is null.
        lock (_gate) { _code = null; _attempts = 0; }
    }

    private bool ConsumeCode(string? given)
    {
        lock (_gate)
        {
            if (_code is null || _expires <= DateTimeOffset.UtcNow) return false;
            // Her denemede sayaç artar; eşiği aşan kod geçersiz sayılır (kaba kuvvete karşı).
            if (++_attempts > MaxAttempts) { _code = null; return false; }
            // Only the given value is trimmed. FixedTimeEquals returns false when the byte lengths
            // differ.
            var ok = given is not null
                     && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(_code),
                                                                Encoding.UTF8.GetBytes(given.Trim()));
            if (ok) _code = null; // tek kullanımlık
            return ok;
        }
    }

    /// <summary>
    /// Doğru kodu verene bir aygıt oluşturur ve paylaşılan sırrı geri verir.
    /// Başarı: (ok, deviceId, secret). Hata: (false, 0, null).
    /// </summary>
    public async Task<(bool ok, int deviceId, string? secret)> ClaimAsync(
        LedPlayerDbContext db, string? code, string? name, string? platform, CancellationToken ct = default)
    {
        // The code is used up before the device row is saved. If SaveChangesAsync throws, the code
        // is gone and a new one must be issued.
        if (!ConsumeCode(code))
            return (false, 0, null);

        var device = new PairedDevice
        {
            Name = Trim(name, 120, "Mobil cihaz"),
            Platform = Trim(platform, 40, "unknown"),
            Secret = RedundancyCrypto.NewSecret(),
            CreatedAt = DateTimeOffset.UtcNow,
        };
        db.PairedDevices.Add(device);
        await db.SaveChangesAsync(ct);
        // device.Id is read after the save, once the database has assigned it.
        return (true, device.Id, device.Secret);
    }

    /// <summary>
    /// İstek imzasını doğrular. Geçerliyse aygıtı, değilse null döner.
    /// <paramref name="body"/> önceden okunmuş istek gövdesidir.
    /// </summary>
    public async Task<PairedDevice?> AuthenticateAsync(
        HttpContext ctx, LedPlayerDbContext db, byte[] body, CancellationToken ct = default)
    {
        var idStr = ctx.Request.Headers[DeviceHeader].ToString();
        var tsStr = ctx.Request.Headers["X-LP-Timestamp"].ToString();
        var sig = ctx.Request.Headers["X-LP-Signature"].ToString();
        // A missing header reads as an empty string, fails parsing and ends here.
        if (!int.TryParse(idStr, out var deviceId) || !long.TryParse(tsStr, out var tsMs)) return null;
        if (string.IsNullOrEmpty(sig)) return null;

        var device = await db.PairedDevices.FirstOrDefaultAsync(d => d.Id == deviceId, ct);
        if (device is null || device.IsRevoked) return null;

        // QueryString.Value includes the leading "?" when present. Path and query must match what
        // the client signed.
        var pathAndQuery = ctx.Request.Path.Value + ctx.Request.QueryString.Value;
        var canon = RedundancyCrypto.CanonicalHttp(tsMs, ctx.Request.Method, pathAndQuery, body);
        if (!RedundancyCrypto.Verify(device.Secret, canon, sig, tsMs, DateTimeOffset.UtcNow)) return null;

        // The last-seen time is updated only after the signature has been verified.
        await TouchAsync(db, device, ctx.Connection.RemoteIpAddress?.ToString(), ct);
        return device;
    }

    // ───────────── SignalR Hub (kontrolcü kanalı) için ─────────────
    // HTTP'nin aksine Hub mesajlarının gövdesi yok; imza yalnız zaman+cihaz üzerine atılır.
    // İptal edilmiş ya da silinmiş cihazın bir sonraki doğrulaması başarısız olur.

    public static string CanonicalController(long tsMs, int deviceId) =>
        $"{tsMs}\nCONTROLLER\n{deviceId}";

    public async Task<PairedDevice?> AuthenticateHubAsync(
        LedPlayerDbContext db, int deviceId, long tsMs, string? signature, CancellationToken ct = default)
    {
        var device = await db.PairedDevices.FirstOrDefaultAsync(d => d.Id == deviceId, ct);
        if (device is null || device.IsRevoked) return null;
        // For example, tsMs 1000 and device 7 give "1000\nCONTROLLER\n7".
        var canon = CanonicalController(tsMs, deviceId);
        return RedundancyCrypto.Verify(device.Secret, canon, signature, tsMs, DateTimeOffset.UtcNow) ? device : null;
    }

    /// <summary>Son görülme — bir dakikada bir DB'ye yazılır (her istekte değil).</summary>
    private static async Task TouchAsync(LedPlayerDbContext db, PairedDevice device, string? ip, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // A change of IP forces a write even within the minute.
        if (device.LastSeenAt is { } last && now - last < TimeSpan.FromMinutes(1) && device.LastIp == ip) return;
        device.LastSeenAt = now;
        device.LastIp = ip;
        // Any save error is swallowed, so an authenticated request still succeeds.
        try { await db.SaveChangesAsync(ct); } catch { /* dokunuş başarısızsa isteği düşürme */ }
    }

    private static string Trim(string? value, int max, string fallback)
    {
        // Null or whitespace gives the fallback. A 150-character name is cut to its first 120.
        var s = (value ?? "").Trim();
        if (s.Length == 0) return fallback;
        return s.Length > max ? s[..max] : s;
    }
}
