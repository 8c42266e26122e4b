using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Api;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Hubs;

/// <summary>
/// Each connection records its role as a key in Context.Items. The Report* methods, LogEvent and
/// OnDisconnectedAsync read those keys back. A connection that calls more than one Register method
/// holds several keys and is cleaned up for each.
/// </summary>
public class PlayerHub : Hub
{
    /// <summary>Legacy group name. "Raise everything" still means this — a per-display hub client
    /// is a <i>member</i> of it in addition to its own display's group.</summary>
    public const string PlayersGroup = "players";
    public const string ControllersGroup = "controllers";

    /// <summary>
    /// One group per display. Nearly every UI action acts on one display; sending it through the
    /// everything-group woke every player. Grouped sends are one frame per group however many
    /// machines it holds.
    /// </summary>
    public static string DisplayGroup(int displayId) => $"players:disp-{displayId}";

    private readonly PlayerStateService _state;
    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<PlayerHub> _log;
    private readonly RedundancyRuntime _redundancy;
    private readonly SystemLogService _syslog;

    public PlayerHub(
        PlayerStateService state,
        IServiceScopeFactory scopes,
        ILogger<PlayerHub> log,
        RedundancyRuntime redundancy,
        SystemLogService syslog)
    {
        _state = state;
        _scopes = scopes;
        _log = log;
        _redundancy = redundancy;
        _syslog = syslog;
    }

    public async Task RegisterAsPlayer(int displayId)
    {
        // This key gates ReportState, ReportPreload and LogEvent, so a connection that never
        // registered cannot report. Display id 0 is the default display and joins only the
        // everything-group.
        Context.Items["displayId"] = displayId;
        await Groups.AddToGroupAsync(Context.ConnectionId, PlayersGroup);
        if (displayId > 0) await Groups.AddToGroupAsync(Context.ConnectionId, DisplayGroup(displayId));
        // The connection stays tracked until OnDisconnectedAsync removes it.
        _state.AddConnection(Context.ConnectionId, displayId);
        _syslog.Log(SystemLogCategory.Player, SystemLogLevel.Success, "log.player_connected",
            displayId > 0 ? $"kat #{displayId}" : "varsayılan kat", TimeSpan.FromSeconds(15));
    }

    public async Task RegisterAsPreview(int displayId)
    {
        // Members of the display group still hear every broadcast that display needs.
        Context.Items["previewDisplayId"] = displayId;
        await Groups.AddToGroupAsync(Context.ConnectionId, PlayersGroup);
        if (displayId > 0) await Groups.AddToGroupAsync(Context.ConnectionId, DisplayGroup(displayId));
    }

    /// <summary>
    /// A slave's hot-sync escort — a receive-only watcher. It joins the group of the display it
    /// mirrors, or <see cref="PlayersGroup"/> when its scope is 0.
    /// </summary>
    public async Task RegisterAsMirror(long timestampMs, string? signature, int displayScope)
    {
        // Mirrors are accepted only on the master, with a non-empty shared secret and a signature
        // over the timestamp and scope. Verify also gets the current time. On rejection the
        // connection is aborted before it joins a group or touches the counter.
        if (!_redundancy.IsMaster || string.IsNullOrEmpty(_redundancy.Secret)
            || !RedundancyCrypto.Verify(_redundancy.Secret,
                RedundancyCrypto.CanonicalMirror(timestampMs, displayScope), signature,
                timestampMs, DateTimeOffset.UtcNow))
        {
            Context.Abort();
            return;
        }
        Context.Items["mirrorScope"] = displayScope;
        // The increment is Interlocked because hub calls from different connections run
        // concurrently. OnDisconnectedAsync decrements only when the mirrorScope key exists, which
        // is why the key is set only after verification.
        Interlocked.Increment(ref _redundancy.MirrorChannels);
        _syslog.Info(SystemLogCategory.System, "log.mirror_up",
            $"kanal {displayScope} ({_redundancy.MirrorChannels})", TimeSpan.FromSeconds(30));
        await Groups.AddToGroupAsync(Context.ConnectionId,
            displayScope == 0 ? PlayersGroup : DisplayGroup(displayScope));
    }

    /// <summary>
    /// A paired mobile remote companion, authenticated by its device signature.
    /// </summary>
    public async Task RegisterAsController(int deviceId, long timestampMs, string? signature)
    {
        // The DbContext is scoped, so this call gets its own scope and context, disposed when the
        // method returns.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var pairings = scope.ServiceProvider.GetRequiredService<DevicePairingService>();
        var device = await pairings.AuthenticateHubAsync(db, deviceId, timestampMs, signature);
        if (device is null)
        {
            _log.LogWarning("Mobil kumanda kaydı reddedildi (cihaz #{Id}) — imza doğrulanamadı.", deviceId);
            Context.Abort();
            return;
        }
        Context.Items["controllerDeviceId"] = deviceId;
        await Groups.AddToGroupAsync(Context.ConnectionId, ControllersGroup);
        // The snapshot goes to the caller only, so a new remote shows state without waiting for
        // the next broadcast.
        await Clients.Caller.SendAsync("Status", ControlApi.Snapshot(_state, _redundancy));
    }

    /// <summary>
    /// Current server clock in Unix milliseconds, for the client's clock-offset estimate.
    /// </summary>
    public long GetServerTime() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// True only if the caller registered under this key with exactly this display id. A player
    /// registered for display 2 cannot report for display 3. A missing key or a non-int value gives
    /// false.
    /// </summary>
    private bool IsRegisteredFor(string key, int displayId) =>
        Context.Items.TryGetValue(key, out var v) && v is int id && id == displayId;

    public Task ReportState(int displayId, PlayerState? state)
    {
        // Reports from unregistered or mismatched connections are dropped silently; the client
        // gets no error.
        if (!IsRegisteredFor("displayId", displayId)) return Task.CompletedTask;
        _state.UpdateState(displayId, state);
        return Task.CompletedTask;
    }

    public Task ReportPreload(int displayId, PreloadInfo? info)
    {
        if (!IsRegisteredFor("displayId", displayId)) return Task.CompletedTask;
        _state.UpdatePreload(displayId, info);
        return Task.CompletedTask;
    }

    public Task ReportPreviewState(int displayId, PlayerState? state)
    {
        if (!IsRegisteredFor("previewDisplayId", displayId)) return Task.CompletedTask;
        _state.UpdatePreviewState(displayId, state);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("displayId", out var v) && v is int id)
        {
            // Null state and preload mark the display as having no live player.
            _state.UpdateState(id, null);
            _state.UpdatePreload(id, null);
            _syslog.Log(SystemLogCategory.Player, SystemLogLevel.Warning, "log.player_disconnected",
                id > 0 ? $"kat #{id}" : "varsayılan kat", TimeSpan.FromSeconds(15));
        }
        if (Context.Items.TryGetValue("previewDisplayId", out var p) && p is int prev)
        {
            _state.UpdatePreviewState(prev, null);
        }
        if (Context.Items.ContainsKey("mirrorScope"))
        {
            // Decrement returns the new count, which is logged as the channels remaining.
            var left = Interlocked.Decrement(ref _redundancy.MirrorChannels);
            _syslog.Warn(SystemLogCategory.System, "log.mirror_down",
                $"kanal {Context.Items["mirrorScope"]} (kalan {left})", TimeSpan.FromSeconds(30));
        }
        // This runs for every connection, whether it registered or not.
        _state.RemoveConnection(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    /// <summary>
    /// Report a playback event from a player (e.g. campaign playback started/done).
    /// For Campaign events the scene + nested media are snapshotted into
    /// MediaPlayback rows so the per-media report survives the underlying
    /// campaign being retargeted later.
    /// </summary>
    public async Task LogEvent(int type, int? playlistId, int? sceneId, double? durationSec)
    {
        // Only registered players may write events. Undefined type values are dropped before the
        // database is touched.
        if (!Context.Items.ContainsKey("displayId")) return;
        if (!Enum.IsDefined(typeof(PlaybackEventType), type)) return;
        // Any failure, including one in the snapshot, is logged and swallowed, so the player's
        // call never faults. The event row may already be saved when the snapshot fails.
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var ev = new PlaybackEvent
            {
                Type = (PlaybackEventType)type,
                PlaylistId = playlistId,
                SceneId = sceneId,
                DurationSec = durationSec,
                Timestamp = DateTimeOffset.UtcNow
            };
            db.PlaybackEvents.Add(ev);
            // Required: the MediaPlayback snapshot below reads ev.Id (the identity the
            // database assigns on insert).
            await db.SaveChangesAsync();

            if (sceneId is { } sid)
            {
                // Falls back to 0, the default display id.
                var displayId = Context.Items.TryGetValue("displayId", out var d) && d is int di ? di : 0;
                // A null duration is stored as 0.
                await SnapshotCampaignPlaybackAsync(db, ev, playlistId, sid, durationSec ?? 0, displayId);
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Failed to log playback event type={Type}", type);
        }
    }

    /// <summary>
    /// Copy the scene's clips that are in a campaign's content pool (MediaAsset.CampaignId, set on
    /// the Sponsors page) to MediaPlayback rows. Skipped silently when none is.
    /// </summary>
    private static async Task SnapshotCampaignPlaybackAsync(LedPlayerDbContext db, PlaybackEvent ev, int? playlistId, int sceneId, double durationSec, int displayId)
    {
        // Only clips whose media has a CampaignId are read. Campaign and advertiser names are
        // flattened into the projection so the snapshot keeps them as text.
        var rows = await db.SceneItems
            .AsNoTracking()
            .Where(i => i.SceneId == sceneId && i.MediaAsset!.CampaignId != null)
            .Select(i => new
            {
                MediaId = i.MediaAssetId,
                MediaName = i.MediaAsset!.OriginalFileName,
                CampaignId = i.MediaAsset.CampaignId!.Value,
                CampaignName = i.MediaAsset.Campaign!.Name,
                AdvertiserId = i.MediaAsset.Campaign.AdvertiserId,
                AdvertiserName = i.MediaAsset.Campaign.Advertiser!.Name,
                i.Repetitions
            })
            .ToListAsync();

        // A clip listed several times in one scene becomes one row with summed repetitions, and a
        // count below 1 counts as 1. Example: entries with 0 and 3 repetitions give 1 + 3 = 4.
        var rowsToInsert = rows
            .GroupBy(r => new { r.MediaId, r.MediaName, r.CampaignId, r.CampaignName, r.AdvertiserId, r.AdvertiserName })
            .Select(g => new MediaPlayback
            {
                PlaybackEventId = ev.Id,
                Timestamp = ev.Timestamp,
                PlaylistId = playlistId,
                SceneId = sceneId,
                DisplayId = displayId,
                MediaAssetId = g.Key.MediaId,
                MediaName = g.Key.MediaName,
                Repetitions = g.Sum(r => Math.Max(1, r.Repetitions)),
                DurationSec = durationSec,
                CampaignId = g.Key.CampaignId,
                CampaignName = g.Key.CampaignName,
                AdvertiserId = g.Key.AdvertiserId,
                AdvertiserName = g.Key.AdvertiserName
            })
            .ToList();

        // When no rows result, the second save is skipped.
        if (rowsToInsert.Count > 0)
        {
            db.MediaPlaybacks.AddRange(rowsToInsert);
            await db.SaveChangesAsync();
        }
    }
}
