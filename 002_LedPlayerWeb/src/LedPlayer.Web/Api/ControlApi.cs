/*
 * Maps the operator remote-control REST endpoints under /api/control. They read the player's
 * displays, playlists, tickers and match clocks, and send playout commands. Each command handler
 * resolves a target display with ResolveDisplayAsync, checks the player is online where needed,
 * then calls PlayoutCommands; play, quick and take then resend the display's regional tickers.
 * Brightness, ticker and match handlers save to LedPlayerDbContext before notifying the player.
 * Bootstrap and status both build their live part with Snapshot from PlayerStateService and
 * RedundancyRuntime.
 */
using System.Net;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Shared;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// Operator remote-control endpoints (REST, JSON).
///
/// Play, quick action and take re-send the regional tickers for the addressed display
/// (ResendActiveTickers — full list).
/// </summary>
public static partial class ControlApi
{
    /// <summary>
    /// Extension on WebApplication that registers every route below; it has to run during startup
    /// before the app starts serving requests.
    /// </summary>
    public static void MapControlApi(this WebApplication app)
    {
        // Antiforgery validation is turned off for the whole group, so JSON posts from the remote
        // are not checked for an antiforgery token.
        var api = app.MapGroup("/api/control").DisableAntiforgery();

        api.MapGet("/bootstrap", BootstrapAsync);
        api.MapGet("/status", GetStatus);

        api.MapPost("/play", PlayAsync);
        api.MapPost("/cue", CueAsync);
        api.MapPost("/take", TakeAsync);
        api.MapPost("/quick", QuickAsync);
        api.MapPost("/quick/end", QuickEndAsync);
        api.MapPost("/pause", PauseAsync);
        api.MapPost("/resume", ResumeAsync);
        api.MapPost("/stop", StopAsync);
        api.MapPost("/brightness", BrightnessAsync);

        api.MapPost("/ticker/toggle", TickerToggleAsync);
        api.MapPost("/ticker/text", TickerTextAsync);

        api.MapPost("/match", MatchAsync);
    }

    // ── Bootstrap / status ───────────────────────────────────────────────────

    private static async Task<IResult> BootstrapAsync(LedPlayerDbContext db, PlayerStateService state,
        RedundancyRuntime redundancy, CancellationToken ct)
    {
        // Segments are included because each display's cabinet count in the response is the sum of
        // its segments' CabinetCount. The Kind-then-Id order also decides which display
        // PrimaryDisplayId picks.
        var displays = await db.PerimeterConfigs.AsNoTracking()
            .Include(c => c.Segments).OrderBy(c => c.Kind).ThenBy(c => c.Id).ToListAsync(ct);

        // Playlists are projected to DTOs with only their item count, sorted by PanelOrder and
        // then Name for the remote's panel.
        var playlists = await db.Playlists.AsNoTracking().Include(p => p.Items)
            .OrderBy(p => p.PanelOrder).ThenBy(p => p.Name)
            .Select(p => new ControlPlaylistDto(p.Id, p.Name, p.Items.Count,
                p.IsQuickAction, p.IsShortcut, p.PanelOrder))
            .ToListAsync(ct);

        var tickers = await db.TickerPresets.AsNoTracking()
            .OrderBy(t => t.Order).ThenBy(t => t.Id)
            .Select(t => new ControlTickerDto(t.Id, t.PerimeterConfigId, t.Text, t.Speed,
                t.SegmentIndex, t.PauseUnder, t.IsActive))
            .ToListAsync(ct);

        // Only locks of kind MatchTimer are match clocks; other lock kinds are left out of the
        // bootstrap.
        var matches = await db.PanelLocks.AsNoTracking()
            .Where(l => l.Kind == PanelLockKind.MatchTimer)
            .OrderBy(l => l.PerimeterConfigId).ThenBy(l => l.StartCabinet)
            .ToListAsync(ct);

        // Brightness is stored as a fraction and sent as a whole percent, e.g. 0.746 becomes 75.
        return Results.Ok(new ControlBootstrapDto(
            Environment.MachineName,
            AppVersion.Current,
            FeatureFlags.MultiRegion,
            PrimaryDisplayId(displays),
            displays.Select(c => new ControlDisplayDto(c.Id, c.Name, c.Kind.ToString(),
                c.Segments.Sum(s => s.CabinetCount), (int)Math.Round(c.Brightness * 100))).ToList(),
            playlists,
            tickers,
            matches.Select(ToMatchDto).ToList(),
            Snapshot(state, redundancy)));
    }

    /// <summary>
    /// Returns the same live snapshot that bootstrap embeds, so the remote can poll it without
    /// reloading the static lists.
    /// </summary>
    private static IResult GetStatus(PlayerStateService state, RedundancyRuntime redundancy)
        => Results.Ok(Snapshot(state, redundancy));

    // ── Play / stage / quick ─────────────────────────────────────────────────

    private static async Task<IResult> PlayAsync(PlaylistRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, CancellationToken ct)
    {
        // An explicit but unknown DisplayId resolves to null. In multi-region mode PlayerOnline
        // then answers 409; in single-region mode it only checks whether any player is online.
        var display = await ResolveDisplayAsync(db, req.DisplayId, ct);
        if (!PlayerOnline(state, display)) return PlayerOffline();
        // Answers 404 before any command is sent, so the name lookup below always finds a row and
        // the null-forgiving operator holds.
        if (!await db.Playlists.AnyAsync(p => p.Id == req.PlaylistId, ct)) return Results.NotFound(new { error = "not_found" });
        var name = await db.Playlists.AsNoTracking().Where(p => p.Id == req.PlaylistId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct);
        await cmd.LoadPlaylist(display, req.PlaylistId, name!, "mobil kumanda");
        // Runs after the load command and sends the tickers bound to this display plus the unbound
        // ones.
        await cmd.ResendActiveTickers(display, await RegionTickersAsync(db, display, ct));
        return Ok();
    }

    private static async Task<IResult> CueAsync(PlaylistRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, CancellationToken ct)
    {
        // Only preloads the playlist into the cue slot; TakeAsync later switches playout to it.
        var display = await ResolveDisplayAsync(db, req.DisplayId, ct);
        if (!PlayerOnline(state, display)) return PlayerOffline();
        var name = await db.Playlists.AsNoTracking().Where(p => p.Id == req.PlaylistId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct);
        await cmd.PreloadPlaylist(display, req.PlaylistId, name!, "mobil kumanda");
        return Ok();
    }

    private static async Task<IResult> TakeAsync(DisplayRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, CancellationToken ct)
    {
        // Take does not check whether the player is online. It answers 404 only when a DisplayId
        // was given and does not exist; with no DisplayId the default display is used.
        var display = await ResolveDisplayAsync(db, req?.DisplayId, ct);
        if (req?.DisplayId is not null && display is null) return Results.NotFound(new { error = "not_found" });
        await cmd.TakePlaylist(display, "mobil kumanda");
        await cmd.ResendActiveTickers(display, await RegionTickersAsync(db, display, ct));
        return Ok();
    }

    private static async Task<IResult> QuickAsync(PlaylistRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, CancellationToken ct)
    {
        var display = await ResolveDisplayAsync(db, req.DisplayId, ct);
        if (!PlayerOnline(state, display)) return PlayerOffline();
        if (!await db.Playlists.AnyAsync(p => p.Id == req.PlaylistId, ct)) return Results.NotFound(new { error = "not_found" });
        var name = await db.Playlists.AsNoTracking().Where(p => p.Id == req.PlaylistId)
            .Select(p => p.Name).FirstOrDefaultAsync(ct);
        await cmd.TriggerQuickAction(display, req.PlaylistId, name!, "mobil kumanda");
        await cmd.ResendActiveTickers(display, await RegionTickersAsync(db, display, ct));
        return Ok();
    }

    private static async Task<IResult> QuickEndAsync(DisplayRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, CancellationToken ct)
    {
        // req can be null here, so a missing body falls back to the default display.
        var display = await ResolveDisplayAsync(db, req?.DisplayId, ct);
        if (!PlayerOnline(state, display)) return PlayerOffline();
        await cmd.EndQuickAction(display, "mobil kumanda");
        return Ok();
    }

    private static async Task<IResult> PauseAsync(DisplayRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, CancellationToken ct)
    {
        var display = await ResolveDisplayAsync(db, req?.DisplayId, ct);
        if (!PlayerOnline(state, display)) return PlayerOffline();
        await cmd.Pause(display, "mobil kumanda");
        return Ok();
    }

    private static async Task<IResult> ResumeAsync(DisplayRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, CancellationToken ct)
    {
        var display = await ResolveDisplayAsync(db, req?.DisplayId, ct);
        if (!PlayerOnline(state, display)) return PlayerOffline();
        await cmd.Resume(display, "mobil kumanda");
        return Ok();
    }

    private static async Task<IResult> StopAsync(DisplayRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, CancellationToken ct)
    {
        var display = await ResolveDisplayAsync(db, req?.DisplayId, ct);
        // Like take, stop skips the online check and rejects only an unknown explicit display.
        if (req?.DisplayId is not null && display is null) return Results.NotFound(new { error = "not_found" });
        await cmd.Stop(display, "mobil kumanda");
        return Ok();
    }

    private static async Task<IResult> BrightnessAsync(BrightnessRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, CancellationToken ct)
    {
        // Brightness needs an explicit display; there is no fallback to the default one.
        var pc = await db.PerimeterConfigs.FindAsync([req.DisplayId], ct);
        if (pc is null) return Results.NotFound(new { error = "not_found" });
        // The percent is clamped to 5–100, e.g. 3 gives 0.05 and 150 gives 1.0. The response
        // reports the value actually applied.
        var v = Math.Clamp(req.Percent / 100.0, 0.05, 1.0);
        pc.Brightness = v;
        // The value is stored before the command is sent, so the display's saved brightness
        // matches what was sent.
        await db.SaveChangesAsync(ct);
        await cmd.SetBrightness(req.DisplayId, v, "mobil kumanda");
        return Results.Ok(new { ok = true, percent = (int)Math.Round(v * 100) });
    }

    // ── Tickers ──────────────────────────────────────────────────────────────

    private static async Task<IResult> TickerToggleAsync(TickerToggleRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, PlayerStateService state, SystemLogService syslog, CancellationToken ct)
    {
        // Looks up the ticker preset first, so an unknown ticker gives 404 before any display or
        // online check.
        var t = await db.TickerPresets.FindAsync([req.TickerId], ct);
        if (t is null) return Results.NotFound(new { error = "not_found" });
        var display = await ResolveDisplayAsync(db, req.DisplayId, ct);
        // Only switching on needs an online player; switching off is allowed while offline.
        if (req.Active && !PlayerOnline(state, display)) return PlayerOffline();

        // The stored flag changes even when nothing is sent to the player below.
        t.IsActive = req.Active;
        await db.SaveChangesAsync(ct);
        syslog.Log(SystemLogCategory.Ticker, req.Active ? SystemLogLevel.Success : SystemLogLevel.Warning,
            req.Active ? "log.ticker_on" : "log.ticker_off",
            $"#{t.Id} \"{PlayoutCommands.Trim(t.Text, 60)}\" · kaynak: mobil kumanda");
        // Shows the ticker only if the target display has a play state, or, with no display, if
        // any state exists. An activation without state is saved but not sent.
        if (req.Active && ((display.HasValue && state.StateFor(display.Value) is not null)
            || (!display.HasValue && state.States.Count > 0)))
            await cmd.ShowTicker(display, t, "mobil kumanda");
        else if (!req.Active)
            await cmd.HideTicker(display, t.Id, "mobil kumanda");
        return Ok();
    }

    private static async Task<IResult> TickerTextAsync(TickerTextRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, SystemLogService syslog, CancellationToken ct)
    {
        var t = await db.TickerPresets.FindAsync([req.TickerId], ct);
        if (t is null) return Results.NotFound(new { error = "not_found" });
        // A null text is stored as an empty string, and surrounding whitespace is removed.
        t.Text = (req.Text ?? "").Trim();
        await db.SaveChangesAsync(ct);
        syslog.Info(SystemLogCategory.Ticker, "log.ticker_text",
            $"#{t.Id} → \"{PlayoutCommands.Trim(t.Text, 60)}\" · kaynak: mobil kumanda");
        // Re-send so the LED shows the new text immediately when the ticker is on air.
        if (t.IsActive && t.Text.Length > 0)
            await cmd.ShowTicker(await ResolveDisplayAsync(db, req.DisplayId, ct), t, "mobil kumanda");
        return Ok();
    }

    // ── Match (countdown / stopwatch) ────────────────────────────────────────

    private static async Task<IResult> MatchAsync(MatchRequest req, LedPlayerDbContext db,
        PlayoutCommands cmd, SystemLogService syslog, CancellationToken ct)
    {
        // The lock must exist and be a match timer; any other lock kind gets the same 404.
        var l = await db.PanelLocks.FindAsync([req.LockId], ct);
        if (l is null || l.Kind != PanelLockKind.MatchTimer) return Results.NotFound(new { error = "not_found" });
        // The action is matched case-insensitively; a null action becomes empty and falls to the
        // 400 branch.
        switch ((req.Action ?? "").ToLowerInvariant())
        {
            case "start":
                if (l.MatchRunningSince is not null) return Ok();        // already running
                l.MatchRunningSince = DateTimeOffset.UtcNow;
                break;
            case "pause":
                if (l.MatchRunningSince is null) return Ok();            // already stopped
                // Adds whole elapsed seconds to the total, e.g. 90.6 s running adds 90. Math.Max
                // keeps the total from going down if the clock moved backwards.
                l.MatchAccumulatedSeconds += (int)Math.Max(0,
                    (DateTimeOffset.UtcNow - l.MatchRunningSince.Value).TotalSeconds);
                l.MatchRunningSince = null;
                break;
            case "reset":
                // Reset clears both the total and the running start, so the clock stops at zero.
                l.MatchAccumulatedSeconds = 0;
                l.MatchRunningSince = null;
                break;
            default:
                return Results.BadRequest(new { error = "unknown_action" });
        }
        // The log key uses the lowercased action, e.g. "log.match_clock_pause". Unknown actions
        // have already returned, so only the three valid keys occur.
        syslog.Info(SystemLogCategory.Ticker, "log.match_clock_" + (req.Action ?? "").ToLowerInvariant(),
            $"#{l.Id} \"{l.Name}\" · kaynak: mobil kumanda");
        await db.SaveChangesAsync(ct);
        // Notifies the player only after the save, once the new clock state is stored.
        await cmd.LocksChanged();
        // Returns the updated clock so the remote can redraw it without a new bootstrap.
        return Results.Ok(ToMatchDto(l));
    }

    // ── Shared helpers ───────────────────────────────────────────────────────

    private static IResult Ok() => Results.Ok(new { ok = true });

    /// <summary>
    /// 409 Conflict with a fixed error code, returned when the targeted player is not online.
    /// </summary>
    private static IResult PlayerOffline() => Results.Json(new { error = "player_offline" },
        statusCode: (int)HttpStatusCode.Conflict);

    /// <summary>
    /// In single-region mode any online player is enough and the display is ignored. In
    /// multi-region mode the display must be online, so a null display always fails.
    /// </summary>
    private static bool PlayerOnline(PlayerStateService state, int? displayId)
        => !FeatureFlags.MultiRegion ? state.AnyOnline
           : displayId.HasValue && state.IsOnline(displayId.Value);

    /// <summary>The targeted display when one was given (null when it does not exist);
    /// otherwise the machine's main-loop display, or its first one.</summary>
    private static async Task<int?> ResolveDisplayAsync(LedPlayerDbContext db, int? requested, CancellationToken ct)
    {
        // An explicit id is only checked for existence; when unknown it resolves to null with no
        // fallback.
        if (requested is { } id)
            return await db.PerimeterConfigs.AnyAsync(c => c.Id == id, ct) ? id : null;
        // Without an id, the first Field display by Id is used, then the lowest Id. With no
        // displays at all the result is null.
        var displays = await db.PerimeterConfigs.AsNoTracking()
            .Select(c => new { c.Id, c.Kind }).OrderBy(c => c.Id).ToListAsync(ct);
        return displays.FirstOrDefault(c => c.Kind == PerimeterKind.Field)?.Id
               ?? displays.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// Works on the bootstrap list ordered by Kind and then Id. Without a Field display it takes
    /// the first display in that order.
    /// </summary>
    private static int? PrimaryDisplayId(List<PerimeterConfig> displays)
        => (displays.FirstOrDefault(c => c.Kind == PerimeterKind.Field)
            ?? displays.FirstOrDefault())?.Id;

    /// <summary>The regional tickers relevant on a display: those bound to it plus
    /// unbound (machine-wide) ones.</summary>
    private static async Task<List<TickerPreset>> RegionTickersAsync(LedPlayerDbContext db, int? displayId, CancellationToken ct)
        => await db.TickerPresets.AsNoTracking()
            .Where(t => t.PerimeterConfigId == null || t.PerimeterConfigId == displayId)
            .OrderBy(t => t.Order).ThenBy(t => t.Id)
            .ToListAsync(ct);

    /// <summary>
    /// Also used by the bootstrap, so both endpoints report display state in the same shape.
    /// </summary>
    internal static ControlStatusDto Snapshot(PlayerStateService state, RedundancyRuntime redundancy)
    {
        // Merges displays that have play state with displays that are online, without duplicates
        // and in id order, e.g. states {3} and online {1,3} give [1,3].
        var ids = state.States.Keys.Concat(state.OnlineDisplays).Distinct().OrderBy(i => i).ToList();
        var displays = ids.Select(id =>
        {
            // A display that is online but has no state or preload gets nulls, zeros and false in
            // its DTO.
            var s = state.StateFor(id);
            var pre = state.PreloadFor(id);
            return new ControlPlayStateDto(id, state.IsOnline(id), s?.PlaylistId, s?.PlaylistName,
                s?.SceneName, s?.PlaylistIndex ?? 0, s?.PlaylistSize ?? 0,
                s?.IsPaused ?? false, pre?.Ready ?? false, pre?.PlaylistName, s?.IsQuickAction ?? false);
        }).ToList();

        // On a master the "server URL" is the freshest slave's, on a slave the master's.
        var serverUrl = redundancy.IsMaster ? redundancy.FreshestSlaveUrl()
                        : redundancy.IsSlave ? redundancy.MasterAddress : null;
        // The server time is sent in Unix milliseconds. The mirror flag can be true only on a
        // slave.
        return new ControlStatusDto(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            state.AnyOnline, displays, serverUrl, redundancy.IsSlave && redundancy.MirrorOverride);
    }
}
