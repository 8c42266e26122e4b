/*
 * Answers a backup node's HTTP requests to the master under /api/redundancy. Each handler shown
 * first refuses with 403 unless this instance is master and has a non-empty secret. It then checks
 * the request signature with VerifyAsync and refuses with 401 if it fails. Ping, heartbeat and
 * hotstate reply through SignedJson, which signs the exact JSON bytes it writes. Backup and file
 * stream raw bytes without a response signature. The heartbeat is the only call that changes
 * shared state: it updates the RedundancyRuntime slave table, which it also prunes.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services.Redundancy;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

namespace LedPlayer.Web.Api;

/// <summary>
/// Yedek↔master trafiği. Tüm uçlar HMAC-imzalı ve YALNIZ IsMaster iken
/// yayına açık (rol kapalıyken 403).
///
///   GET  /api/redundancy/ping                  → bağlantı testi
///   POST /api/redundancy/heartbeat             → yedek kaydı + parite
///   GET  /api/redundancy/backup                → tam yedek (zip) akıtımı
///   GET  /api/redundancy/hotstate              → canlı kilit + ayar durumu
///   GET  /api/redundancy/content               → içerik parmakizi
///   GET  /api/redundancy/file?dir=&name=       → tek wwwroot dosyası
/// </summary>
public static partial class RedundancyApi
{
    /// <summary>Heartbeat gövdesi.</summary>
    private sealed record HeartbeatBody(
        string machineName,
        string address,
        string version,
        bool anyPlaying,
        int onlineCount,
        string? fingerprint,
        string? syncFingerprint,
        long? lastSyncMs,
        string? url = null);

    public static void MapRedundancyApi(this WebApplication app)
    {
        // Anti-forgery is disabled for the group because these calls come from another machine,
        // not a browser form; they are authenticated by the signature headers instead.
        var g = app.MapGroup("/api/redundancy").DisableAntiforgery();
        g.MapGet("/ping", HandlePingAsync);
        g.MapPost("/heartbeat", HandleHeartbeatAsync);
        g.MapGet("/backup", HandleBackupAsync);
        g.MapGet("/hotstate", HandleHotStateAsync);
        g.MapGet("/content", HandleContentAsync);
        g.MapGet("/file", HandleFileAsync);
    }

    /// <summary>
    /// Yedek paneller yarım geçiş yapmasın diye önce Ping'le hedef erişilebilir
    /// mi görülür. İmza doğrulanır; yanıt da imzalıdır.
    /// </summary>
    private static async Task HandlePingAsync(HttpContext ctx, RedundancyRuntime rt, CancellationToken ct)
    {
        if (!rt.IsMaster || string.IsNullOrEmpty(rt.Secret))
        {
            await Deny(ctx, StatusCodes.Status403Forbidden, "not a master");
            return;
        }

        // The body is read even for a GET because the signature covers it, so an empty body still
        // has to match the signed input.
        var (ok, _) = await VerifyAsync(ctx, rt.Secret, ct);
        if (!ok)
        {
            await Deny(ctx, StatusCodes.Status401Unauthorized, "bad signature");
            return;
        }

        await SignedJson(ctx, rt.Secret, new
        {
            ok = true,
            version = AppVersion(),
            machineName = Environment.MachineName
        }, ct);
    }

    /// <summary>
    /// Registers or refreshes the calling backup in the runtime and reports whether its synced
    /// content matches the master. It also answers with the master's plan, display ids, live
    /// playback state and, when a backup seat exists, a key minted for the backup's fingerprint.
    /// </summary>
    private static async Task HandleHeartbeatAsync(
        HttpContext ctx, RedundancyRuntime rt, ILicenseService license, ContentFingerprintService fp,
        LedPlayerDbContext db, PlayerStateService players, SystemLogService syslog,
        IEntitlementsService entitlements, CancellationToken ct)
    {
        if (!rt.IsMaster || string.IsNullOrEmpty(rt.Secret))
        {
            await Deny(ctx, StatusCodes.Status403Forbidden, "not a master");
            return;
        }

        var (ok, body) = await VerifyAsync(ctx, rt.Secret, ct);
        if (!ok)
        {
            await Deny(ctx, StatusCodes.Status401Unauthorized, "bad signature");
            return;
        }

        try
        {
            HeartbeatBody? hb = null;
            // An empty or malformed body throws here and leaves hb null. The request then still
            // gets a full reply, but no slave is recorded and no key is minted.
            try { hb = JsonSerializer.Deserialize<HeartbeatBody>(body); } catch { /* imzalı ama boş/gövdesiz — sorun değil */ }

            var (content, hot) = await fp.GetAsync(DateTimeOffset.UtcNow, ct);

            // A heartbeat without a machine name is answered but not stored, since the name is the
            // slave table's key.
            if (hb?.machineName is { Length: > 0 } mn)
            {
                // Parity is true only when the backup sent a non-empty sync fingerprint equal to
                // the master's current content fingerprint; an absent one counts as out of sync.
                bool parity = !string.IsNullOrEmpty(hb.syncFingerprint)
                              && hb.syncFingerprint == content;
                DateTimeOffset? lastSync = hb.lastSyncMs is { } ms
                    ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null;
                // The previous entry must be read before UpsertSlave overwrites its LastSeen, or
                // the reconnect gap could not be measured.
                var prev = rt.GetSlave(hb.machineName);
                // The silence threshold is three heartbeat periods, with a floor of 5 seconds per
                // period. For example, a period of 10 s gives 30 s, while 2 s is raised to 5 and
                // gives 15 s.
                var stale = TimeSpan.FromSeconds(Math.Max(5, rt.HeartbeatSeconds) * 3);
                // İlk görülme / sessizlikten dönüş olayı.
                if (prev is null)
                    syslog.Info(SystemLogCategory.Redundancy, "log.slave_connected", hb.machineName);
                else if (DateTimeOffset.UtcNow - prev.LastSeen > stale)
                    syslog.Warn(SystemLogCategory.Redundancy, "log.slave_reconnected",
                        $"{hb.machineName} — {(int)(DateTimeOffset.UtcNow - prev.LastSeen).TotalSeconds} sn sessizlik");
                rt.UpsertSlave(new RedundancyRuntime.SlaveInfo(
                    hb.machineName,
                    hb.address ?? "",
                    hb.version ?? "",
                    DateTimeOffset.UtcNow,
                    hb.anyPlaying,
                    hb.onlineCount,
                    parity,
                    lastSync,
                    hb.url));
            }

            // 24 saattir görülmeyen yedekleri ele.
            rt.PruneSlaves(DateTimeOffset.UtcNow.AddHours(-24));

            // Only the display ids are sent, so the backup can compare which displays exist on the
            // master.
            var displays = await db.PerimeterConfigs.AsNoTracking().Select(p => p.Id).ToListAsync(ct);

            // Yedek lisans koltuğu varsa yedeğin parmakizine imzalı bir backup anahtarı üretilir.
            bool masterLicensed = await license.IsLicensedAsync(ct);
            // A key is minted only when both a backup seat is available and the backup sent a
            // fingerprint. If minting throws, provisionedKey stays null and the heartbeat still
            // succeeds.
            bool backupSeat = await license.HasBackupSeatAsync(ct);
            string? provisionedKey = null;
            if (backupSeat && !string.IsNullOrWhiteSpace(hb?.fingerprint))
            {
                try { provisionedKey = license.MintBackupKey(hb!.fingerprint!); } catch { /* hatalı/boş istek */ }
            }

            // Master'ın canlı oynatma durumu (ekran başına).
            var playing = players.States.Select(kv =>
                new { displayId = kv.Key, playlistId = kv.Value.PlaylistId, epochMs = kv.Value.EpochMs, isPaused = kv.Value.IsPaused }).ToList();

            // Yetki alanları master'ın canlı snapshot'ından.
            var ent = await entitlements.GetAsync(ct);
            // serverTimeMs gives the backup the master's clock in Unix milliseconds alongside both
            // fingerprints.
            await SignedJson(ctx, rt.Secret, new
            {
                masterLicensed,
                masterVersion = AppVersion(),
                masterPlan = new
                {
                    vids = ent.MaxVideos,
                    mp = ent.MaxMegapixels,
                    m2 = ent.MaxSquareMeters,
                    mods = ent.Modules,
                    trial = ent.Trial
                },
                serverTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                contentFingerprint = content,
                hotStateFingerprint = hot,
                displays,
                backupSeatAvailable = backupSeat,
                provisionedKey,
                playing,
                playersOnline = players.OnlineCount
            }, ct);
        }
        catch (Exception ex) when (!ctx.Response.HasStarted)
        {
            // The filter lets this run only while nothing has been sent. Once the body has started
            // the status can no longer change, so the exception propagates instead.
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync("heartbeat failed: " + ex.Message, ct);
        }
    }

    /// <summary>
    /// Falls back to "0" when the assembly carries no version.
    /// </summary>
    private static string AppVersion()
        => typeof(RedundancyApi).Assembly.GetName().Version?.ToString() ?? "0";

    /// <summary>
    /// Tek wwwroot dosyası. Yalnız izinli alt-dizinlerdeki düz dosya adları;
    /// path traversal reddedilir.
    /// </summary>
    private static async Task HandleFileAsync(
        HttpContext ctx, RedundancyRuntime rt, MediaStorageService storage, CancellationToken ct)
    {
        if (!rt.IsMaster || string.IsNullOrEmpty(rt.Secret))
        {
            await Deny(ctx, StatusCodes.Status403Forbidden, "not a master");
            return;
        }

        // withQuery is set because dir and name arrive in the query string, so they must be part
        // of the signed input. The other endpoints sign only the path.
        var (ok, _) = await VerifyAsync(ctx, rt.Secret, ct, withQuery: true);
        if (!ok)
        {
            await Deny(ctx, StatusCodes.Status401Unauthorized, "bad signature");
            return;
        }

        string dirParam = ctx.Request.Query["dir"].ToString();
        string nameParam = ctx.Request.Query["name"].ToString();
        // DirPath returning null means the dir parameter did not name an allowed folder; an empty
        // or unsafe name is rejected the same way, with 400.
        string? dir = ContentSync.DirPath(storage, dirParam);
        if (dir is null || !ContentSync.IsSafeFileName(nameParam))
        {
            await Deny(ctx, StatusCodes.Status400BadRequest, "bad file");
            return;
        }

        // The trailing separator stops a sibling folder from passing the prefix test. For example,
        // a root of C:\media would otherwise accept C:\media2\a.mp4; with C:\media\ it does not.
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, nameParam));
        // This is a second containment check after IsSafeFileName. The full path is resolved and
        // compared to the root case-insensitively, and anything outside the root or not on disk
        // gets 404.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
        {
            await Deny(ctx, StatusCodes.Status404NotFound, "not found");
            return;
        }

        var fi = new FileInfo(full);
        ctx.Response.ContentType = "application/octet-stream";
        ctx.Response.ContentLength = fi.Length;
        // The file's last write time, in Unix milliseconds, is sent as a header because the body
        // carries only raw bytes.
        ctx.Response.Headers["X-LP-Mtime"] =
            new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds().ToString();
        await ctx.Response.SendFileAsync(full, ct);
    }

    /// <summary>
    /// Yedek panelin canlı master'ı yansıtması için üst durum: aktif kilitler
    /// (locks), UI ayarları (ui) ve sıcak durum parmakizi. İmzalı.
    /// </summary>
    private static async Task HandleHotStateAsync(
        HttpContext ctx, RedundancyRuntime rt, ContentFingerprintService fp, LedPlayerDbContext db, CancellationToken ct)
    {
        if (!rt.IsMaster || string.IsNullOrEmpty(rt.Secret))
        {
            await Deny(ctx, StatusCodes.Status403Forbidden, "not a master");
            return;
        }

        var (ok, _) = await VerifyAsync(ctx, rt.Secret, ct);
        if (!ok)
        {
            await Deny(ctx, StatusCodes.Status401Unauthorized, "bad signature");
            return;
        }

        try
        {
            // Locks and UI settings are ordered by key so that the same data always serializes in
            // the same order.
            var locks = await db.PanelLocks.AsNoTracking().OrderBy(l => l.Id).Select(l => new HotLockDto(
                l.Id, l.PerimeterConfigId, l.Name, (int)l.Kind, l.StartCabinet, l.CabinetCount,
                l.MediaAssetId, l.Text, l.TextColor, l.BgColor, l.FontSizePct, l.ClockFormat,
                (int)l.MatchDirection, l.MatchStartSeconds, l.MatchAccumulatedSeconds, l.MatchRunningSince,
                l.IsActive, l.CreatedAt)).ToListAsync(ct);
            var ui = await db.UiSettings.AsNoTracking().OrderBy(u => u.Key)
                .Select(u => new UiSettingDto(u.Key, u.Value)).ToListAsync(ct);
            // Only the hot-state fingerprint is used; the content fingerprint from the same call
            // is discarded.
            var (_, hot) = await fp.GetAsync(DateTimeOffset.UtcNow, ct);

            await SignedJson(ctx, rt.Secret, new HotStateDto(hot, locks, ui), ct);
        }
        catch (Exception ex) when (!ctx.Response.HasStarted)
        {
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync("hotstate failed: " + ex.Message, ct);
        }
    }

    /// <summary>
    /// Tam yedek: BackupService ile geçici bir zip dosyası üretilir ve
    /// yedek panele akıtılır; dosya sonunda silinir.
    /// </summary>
    private static async Task HandleBackupAsync(
        HttpContext ctx, RedundancyRuntime rt, BackupService backup, SystemLogService syslog, CancellationToken ct)
    {
        if (!rt.IsMaster || string.IsNullOrEmpty(rt.Secret))
        {
            await Deny(ctx, StatusCodes.Status403Forbidden, "not a master");
            return;
        }

        var (ok, _) = await VerifyAsync(ctx, rt.Secret, ct);
        if (!ok)
        {
            await Deny(ctx, StatusCodes.Status401Unauthorized, "bad signature");
            return;
        }

        // Olay, isteği yapanın adresiyle kaydedilir.
        syslog.Info(SystemLogCategory.Backup, "log.backup_served",
            ctx.Connection.RemoteIpAddress?.ToString());

        // A GUID in the name keeps concurrent backup requests from writing to the same temp file.
        string tempZip = Path.Combine(Path.GetTempPath(), $"ledplayer-rsync-{Guid.NewGuid():N}.zip");
        try
        {
            await backup.CreateBackupZipAsync(tempZip, ct);
            ctx.Response.ContentType = "application/zip";
            // The zip is fully built before the length is set, so ContentLength matches the file
            // that is sent.
            ctx.Response.ContentLength = new FileInfo(tempZip).Length;
            await ctx.Response.SendFileAsync(tempZip, ct);
        }
        catch (Exception ex) when (!ctx.Response.HasStarted)  // yanıt başlamadıysa 500
        {
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync("backup build failed: " + ex.Message, ct);
        }
        finally
        {
            // The finally block deletes the temp zip even when the build or send fails, or when
            // the exception propagates after the response started; a failed delete is ignored.
            try { File.Delete(tempZip); } catch { }
        }
    }

    // --- imza zarfı (RedundancyCrypto.CanonicalHttp/CanonicalResponse çerçevesi) ---
    private static async Task<(bool ok, byte[] body)> VerifyAsync(
        HttpContext ctx, string secret, CancellationToken ct, bool withQuery = false)
    {
        // The whole body is buffered because it is hashed for the signature and then handed back
        // to the handler, which could not read the request stream a second time.
        using var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms, ct);
        byte[] body = ms.ToArray();

        string ts = ctx.Request.Headers["X-LP-Timestamp"].ToString();
        string presentedSig = ctx.Request.Headers["X-LP-Signature"].ToString();
        // A missing or non-numeric timestamp fails verification at once but still returns the
        // buffered body.
        if (!long.TryParse(ts, out long tsMs)) return (false, body);

        string path = ctx.Request.Path.Value ?? "";
        string query = withQuery ? (ctx.Request.QueryString.Value ?? "") : "";
        string pathQuery = path + query;

        // The signed input combines the timestamp, the method, the path (plus the query only when
        // withQuery is set) and the raw body bytes.
        string signingInput = RedundancyCrypto.CanonicalHttp(tsMs, ctx.Request.Method, pathQuery, body);
        // Verify receives both the presented timestamp and the current time along with the
        // signature.
        bool good = RedundancyCrypto.Verify(secret, signingInput, presentedSig, tsMs, DateTimeOffset.UtcNow);
        return (good, body);
    }

    private static async Task SignedJson(HttpContext ctx, string secret, object payload, CancellationToken ct)
    {
        // The payload is serialized once, and those same bytes are both signed and written, so the
        // signature matches the body exactly.
        byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        long tsMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string sig = RedundancyCrypto.Sign(secret, RedundancyCrypto.CanonicalResponse(tsMs, jsonBytes));

        // Headers are set before the body is written because they cannot be changed once the
        // response body has started.
        ctx.Response.Headers["X-LP-Timestamp"] = tsMs.ToString();
        ctx.Response.Headers["X-LP-Signature"] = sig;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.Body.WriteAsync(jsonBytes, ct);
    }

    private static async Task Deny(HttpContext ctx, int code, string msg)
    {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = "text/plain; charset=utf-8";
        // The plain-text reason is written with a default token, so a cancelled request does not
        // stop the refusal being written.
        await ctx.Response.WriteAsync(msg, default);
    }
}
