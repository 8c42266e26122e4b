/*
 * Serves HTTP endpoints under /api/player for a playout client: read endpoints for perimeters,
 * playlists, panel locks and live state, plus two POST endpoints that write the client's launch
 * and exit to the system log. Most read endpoints first resolve the calling display through
 * ResolveDisplayAsync. The playlist endpoint gathers scene media and the display's active panel
 * locks into one media dictionary. It then decides demo mode from the license, a panel-capacity
 * check and, only when unlicensed, a SHA-256 comparison of normalized files. MapPerimeter builds
 * the perimeter DTO that several endpoints share, giving each segment a running cabinet offset.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// LedPlayer.Player (self-playout PC uygulaması) için okuma API'si.
/// </summary>
public static class PlayerApi
{
    /// <summary>
    /// Both POST routes have antiforgery disabled, so they accept form or query posts that carry no
    /// antiforgery token.
    /// </summary>
    public static void MapPlayerApi(this WebApplication app)
    {
        var g = app.MapGroup("/api/player");

        g.MapGet("/perimeter", GetPerimeterAsync);
        g.MapGet("/displays", GetDisplaysAsync);
        g.MapGet("/playlists", GetPlaylistsAsync);
        // The int route constraint means a non-numeric id does not match this route.
        g.MapGet("/playlist/{id:int}", GetPlaylistAsync);
        g.MapGet("/locks", GetLocksAsync);
        g.MapGet("/state", GetStateAsync);
        g.MapPost("/launch", ReportLaunch).DisableAntiforgery();
        g.MapPost("/exit", ReportExit).DisableAntiforgery();
    }

    // Oynatıcı açılışı günlüğe yazılır; loopback'ten gelmezse yok sayılır.
    private static IResult ReportLaunch(HttpContext ctx, string? monitor, int? region, SystemLogService syslog)
    {
        var remote = ctx.Connection.RemoteIpAddress;
        // A missing or non-loopback remote address gets 404, the same status as an unmapped route,
        // and nothing is logged.
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote)) return Results.NotFound();
        // For example, monitor "  LG  " and region 2 log "monitör: LG · kat #2". A blank monitor
        // becomes "(bilinmiyor)", and a region of zero, a negative region or a missing region adds
        // nothing.
        syslog.Info(SystemLogCategory.Player, "log.player_launched",
            "monitör: " + (Clip(monitor) ?? "(bilinmiyor)") +
            (region is > 0 ? $" · kat #{region}" : ""));
        return Results.Ok(new { ok = true });
    }

    // Oynatıcı kapanışı — sebep günlüğe kayar (pencere x'i / Esc / komut).
    private static IResult ReportExit(HttpContext ctx, string? reason, int? display,
        SystemLogService syslog)
    {
        // Any reason other than "shortcut" or "command", including null or an unknown value, is
        // logged as a window close.
        var message = reason switch
        {
            "shortcut" => "log.player_quit_shortcut",
            "command" => "log.player_quit_command",
            _ => "log.player_quit_window",
        };
        // The display suffix is attached only for a positive display id; otherwise the detail is
        // null.
        syslog.Warn(SystemLogCategory.Player, message,
            display is > 0 ? $"kat #{display}" : null);
        return Results.Ok(new { ok = true });
    }

    /// <summary>Boşsa null; uzunsa kırpılıp "…" eklenir.</summary>
    private static string? Clip(string? s, int max = 120)
        => string.IsNullOrWhiteSpace(s) ? null
            : (s.Length <= max ? s.Trim() : s[..max].Trim() + "…");

    private static async Task<IResult> GetStateAsync(int? display, PlayerStateService state, LedPlayerDbContext db)
    {
        // Canlı oynatma durumu ekran bazlı; çağıran ekrana ait olanı, yoksa
        // genel durumu (0) döner.
        var perim = await ResolveDisplayAsync(db, display);
        // With no resolvable perimeter, s stays null, so the response has null playlistId and
        // epochMs and paused false. Otherwise the display's own state is used, and the state
        // stored under key 0 is the fallback.
        var s = perim is null ? null : (state.StateFor(perim.Id) ?? state.StateFor(0));
        return Results.Ok(new
        {
            playlistId = s?.PlaylistId,
            epochMs = s?.EpochMs,
            paused = s?.IsPaused ?? false,
        });
    }

    /// <summary>
    /// Çağıran ekran: kimlik verilmemişse ilk monitör şablonu, o da yoksa
    /// ilk şablon.
    /// </summary>
    private static async Task<PerimeterConfig?> ResolveDisplayAsync(
        LedPlayerDbContext db, int? display)
    {
        // Segments are loaded because MapPerimeter orders them and sums their cabinet counts.
        var q = db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments);
        // An explicit id that does not exist returns null and does not fall back to the defaults;
        // the Field-then-any fallback runs only when display is null.
        return display is { } id
            ? await q.FirstOrDefaultAsync(c => c.Id == id)
            : await q.Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id).FirstOrDefaultAsync()
              ?? await q.OrderBy(c => c.Id).FirstOrDefaultAsync();
    }

    private static async Task<IResult> GetPerimeterAsync(int? display, LedPlayerDbContext db)
    {
        var p = await ResolveDisplayAsync(db, display);
        // Returns 404 only when no perimeter resolves, for example when the table is empty or the
        // given id is unknown.
        return p is null ? Results.NotFound() : Results.Ok(MapPerimeter(p));
    }

    private static async Task<IResult> GetDisplaysAsync(LedPlayerDbContext db)
    {
        // Rows are ordered by the Kind enum's numeric value, then by Id. A display with no
        // segments reports a cabinet total of 0.
        var all = await db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments)
            .OrderBy(c => c.Kind).ThenBy(c => c.Id).ToListAsync();
        return Results.Ok(all.Select(c => new DisplayDto(
            c.Id, c.Name, c.Kind.ToString(), c.Segments.Sum(s => s.CabinetCount))).ToList());
    }

    private static async Task<IResult> GetPlaylistsAsync(LedPlayerDbContext db)
    {
        // Items.Count is translated inside the projection.
        var list = await db.Playlists.AsNoTracking().Include(p => p.Items)
            .OrderBy(p => p.Name)
            .Select(p => new PlaylistSummaryDto(p.Id, p.Name, p.IsShortcut, p.IsQuickAction, p.Items.Count))
            .ToListAsync();
        return Results.Ok(list);
    }

    private static async Task<IResult> GetPlaylistAsync(int id, int? display, LedPlayerDbContext db,
        ILicenseService license, IEntitlementsService entitlements, MediaStorageService storage,
        SystemLogService syslog)
    {
        // The three-level include (playlist items, their scene, the scene's items) supplies both
        // the media id collection and the nested DTOs below.
        var pl = await db.Playlists.AsNoTracking()
            .Include(p => p.Items).ThenInclude(i => i.Scene).ThenInclude(s => s.Items)
            .FirstOrDefaultAsync(p => p.Id == id);
        if (pl is null) return Results.NotFound();

        var perimeter = await ResolveDisplayAsync(db, display);
        // A missing perimeter gives 400 here, unlike the 404 for a missing playlist.
        if (perimeter is null) return Results.BadRequest("Saha şablonu tanımlanmamış");

        // Only active locks of the resolved display are taken, ordered by StartCabinet; the
        // projection matches the one in GetLocksAsync.
        var locks = await db.PanelLocks.AsNoTracking()
            .Where(l => l.PerimeterConfigId == perimeter.Id && l.IsActive)
            .OrderBy(l => l.StartCabinet)
            .Select(l => new PanelLockDto(
                l.Id, l.Name, (int)l.Kind, l.StartCabinet, l.CabinetCount,
                l.MediaAssetId, l.Text, l.TextColor, l.BgColor, l.FontSizePct,
                l.ClockFormat, (int)l.MatchDirection,
                l.MatchStartSeconds, l.MatchAccumulatedSeconds, l.MatchRunningSince))
            .ToListAsync();

        // Scene media and lock media are merged and deduplicated. For example, scene items
        // referencing 5 and 7 plus a lock on 7 yield [5, 7].
        var mediaIds = pl.Items.SelectMany(i => i.Scene.Items.Select(si => si.MediaAssetId))
            .Concat(locks.Where(l => l.MediaAssetId.HasValue).Select(l => l.MediaAssetId!.Value))
            .Distinct().ToList();
        // Assets that are neither normalized nor live streams are left out, so item or lock DTOs
        // can reference ids that the media dictionary lacks.
        var assetsList = await db.MediaAssets.AsNoTracking()
            .Where(m => mediaIds.Contains(m.Id) && (m.NormalizationCompleted || m.Kind == MediaKind.LiveStream))
            .ToListAsync();
        var media = assetsList.ToDictionary(m => m.Id,
            m => new MediaDto(m.Id, PlayerKind(m.Kind), m.WidthPx, m.HeightPx, m.DurationSeconds,
                m.NormalizedFileName, m.StreamUrl));

        // Yaptırım: lisans yoksa ya da bir normalize dosyası değiştirilmişse
        // oynatma demo modda.
        var licensed = await license.IsLicensedAsync();
        // Short-circuiting means hashing runs only when unlicensed, and Any stops at the first
        // mismatching file.
        var tampered = !licensed && assetsList.Any(a =>
            !VerifyNormalized(storage, a.NormalizedFileName, a.NormalizedSha256));
        // Panel kapasitesi lisansı aşıyorsa da demo.
        var cap = await entitlements.GetCapacityAsync();
        // Capacity is considered only for a licensed install, so overCapacity and tampered can
        // never both be true.
        var overCapacity = licensed && cap.OverPanelCapacity;
        // Example: licensed, within capacity, gives demo false. Unlicensed with all hashes
        // matching gives demo true for reason "unlicensed".
        var demo = !licensed || tampered || overCapacity;
        // Bilgisayar günlüğü: hangi liste, hangi sebeple demoya düştü.
        var demoReason = tampered ? "tampered"
            : overCapacity ? "capacity"
            : !licensed ? "unlicensed"
            : null;
        if (demoReason is not null)
            syslog.Log(SystemLogCategory.Playout,
                tampered ? SystemLogLevel.Warning : SystemLogLevel.Info,
                "log.playout_demo",
                "\"" + pl.Name + "\" · sebep: " + demoReason switch
                {
                    "tampered" => "normalize dosya değiştirilmiş",
                    "capacity" => $"panel kapasitesi lisansı aşıyor ({cap.UsedMp:0.##} MP / {cap.UsedM2:0.##} m²)",
                    _ => "lisans yok",
                },
                TimeSpan.FromMinutes(10));

        // Playlist items and scene items are each sorted by Order. The playlist item's own Id goes
        // last in PlaylistItemDto.
        return Results.Ok(new PlaylistDto(pl.Id, pl.Name, pl.IsQuickAction, pl.HoldUntilTaken,
            MapPerimeter(perimeter),
            pl.Items.OrderBy(i => i.Order).Select(i => new PlaylistItemDto(i.Order,
                new SceneDto(i.Scene.Id, i.Scene.Name, i.Scene.DurationSeconds,
                    i.Scene.Items.OrderBy(si => si.Order).Select(si => new SceneItemDto(
                        si.MediaAssetId, si.Order, si.OffsetX, si.Repetitions, si.Centerable,
                        si.StretchVertically, si.StretchToCabinetGrid, si.StretchWidthPx)).ToList()),
                i.Id)).ToList(),
            media,
            locks,
            demo,
            tampered,
            demoReason));
    }

    private static async Task<IResult> GetLocksAsync(int? display, LedPlayerDbContext db)
    {
        var perim = await ResolveDisplayAsync(db, display);
        // With no perimeter, the empty response keeps the same locks/media shape as a normal
        // response, not a 404.
        if (perim is null) return Results.Ok(new { locks = Array.Empty<PanelLockDto>(), media = new Dictionary<int, MediaDto>() });
        var locks = await db.PanelLocks.AsNoTracking()
            .Where(l => l.PerimeterConfigId == perim.Id && l.IsActive)
            .OrderBy(l => l.StartCabinet)
            .Select(l => new PanelLockDto(
                l.Id, l.Name, (int)l.Kind, l.StartCabinet, l.CabinetCount,
                l.MediaAssetId, l.Text, l.TextColor, l.BgColor, l.FontSizePct,
                l.ClockFormat, (int)l.MatchDirection,
                l.MatchStartSeconds, l.MatchAccumulatedSeconds, l.MatchRunningSince))
            .ToListAsync();
        // Only lock media are collected here, since this endpoint returns no playlist.
        var mediaIds = locks.Where(l => l.MediaAssetId.HasValue)
            .Select(l => l.MediaAssetId!.Value).Distinct().ToList();
        var media = await db.MediaAssets.AsNoTracking()
            .Where(m => mediaIds.Contains(m.Id) && (m.NormalizationCompleted || m.Kind == MediaKind.LiveStream))
            .ToDictionaryAsync(m => m.Id,
                m => new MediaDto(m.Id, PlayerKind(m.Kind), m.WidthPx, m.HeightPx, m.DurationSeconds,
                    m.NormalizedFileName, m.StreamUrl));
        return Results.Ok(new { locks, media });
    }

    /// <summary>Oynatıcıya giden medya türü numarası.</summary>
    private static int PlayerKind(MediaKind k) => k == MediaKind.Image ? 2 : (int)k;

    /// <summary>
    /// Normalize dosyası hâlâ kaydedilen SHA-256 ile uyuşuyor mu? Değilse
    /// kullanıcı dosyayı elle değiştirmiş — oynatma demo'ya düşürülür.
    /// (Lisanslı makinede bu hiç çağrılmaz.)
    /// </summary>
    private static bool VerifyNormalized(MediaStorageService storage, string normalizedFileName, string? expectedSha)
    {
        // Eski DB'de manifest kaydı yoksa zorlayıcı davranma — onaylanmış
        // dosyayı demo'ya düşürmek yanıltır.
        if (string.IsNullOrEmpty(expectedSha) || string.IsNullOrEmpty(normalizedFileName)) return true;
        // Any exception while resolving or reading the file counts as a match.
        try
        {
            var path = storage.NormalizedPath(normalizedFileName);
            // The media path is tried when no file exists at the normalized path; if neither path
            // has a file, the result is true.
            if (!File.Exists(path)) path = storage.MediaPath(normalizedFileName);
            if (!File.Exists(path)) return true;
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fs = File.OpenRead(path);
            // The hex digest is lowercased, and the comparison also ignores case, so stored hashes
            // in either case match.
            var actual = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            return string.Equals(actual, expectedSha, StringComparison.OrdinalIgnoreCase);
        }
        catch { return true; }
    }

    private static PerimeterDto MapPerimeter(PerimeterConfig c)
    {
        // Offsets accumulate in segment order. For example, counts 10, 6 and 10 give starts 0, 10
        // and 16, and the final start of 26 is passed as the cabinet total.
        var list = c.Segments.OrderBy(s => s.Order).ToList();
        var segs = new List<SegmentDto>(list.Count);
        int start = 0;
        foreach (var s in list)
        {
            segs.Add(new SegmentDto(s.Order, s.Label, (int)s.Position, start, s.CabinetCount));
            start += s.CabinetCount;
        }
        // Blind cabinets are parsed only when CabinetsPerRow is positive; otherwise the list is
        // null. The parse's out value is discarded.
        return new PerimeterDto(c.Id, c.Name, c.CabinetWidthPx, c.CabinetHeightPx,
            c.CabinetsPerRow, start, c.ProcessingWidthPx, c.ProcessingHeightPx,
            c.TargetFps, c.RenderMode.ToString(), c.Brightness, c.TransitionType.ToString(), c.TransitionDurationMs,
            segs,
            c.CabinetsPerRow > 0 ? CabinetGrid.ParseBlind(c.BlindCabinets, out _).ToList() : null);
    }
}
