using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Keeps a slave node's displays playing what the master reports as playing.
/// For every display the master says is playing a playlist, the local player
/// state is compared with the master's playlist and resume epoch; on drift the
/// display group is sent LoadPlaylist with the master's epoch (shifted by the
/// clock offset), followed by Pause when the master is paused.
///
/// Runs only on a slave that is not under a mirror override
/// (<see cref="RedundancyRuntime.IsSlave"/>); otherwise nothing is done.
/// </summary>
public static class MirrorPlayback
{
    /// <summary>
    /// Returns the number of displays that were resynced to the master this pass.
    /// </summary>
    public static async Task<int> ReconcileAsync(
        RedundancyRuntime rt, IHubContext<PlayerHub> hub, PlayerStateService players, Microsoft.Extensions.Logging.ILogger log, CancellationToken ct)
    {
        if (!rt.IsSlave || rt.MirrorOverride) return 0;

        int synced = 0;
        foreach (var mp in rt.MasterPlaying)
        {
            if (!mp.PlaylistId.HasValue || mp.DisplayId <= 0) continue;
            var local = players.StateFor(mp.DisplayId);
            if (!NeedsResync(local?.PlaylistId, local?.EpochMs, mp.PlaylistId.Value, mp.EpochMs, rt.ClockOffsetMs)) continue;

            // A missing master epoch becomes just the offset. Example: 1234.6 + 200 rounds to
            // 1435.
            long epoch = (long)Math.Round((mp.EpochMs ?? 0) + rt.ClockOffsetMs);
            log.LogInformation("playback drift on display {Display}: local={Local} master={Master} → resyncing",
                mp.DisplayId, local?.PlaylistId, mp.PlaylistId);
            // A failed send throws out of the loop, so displays after it are not reconciled this
            // pass.
            await hub.Clients.Group(PlayerHub.DisplayGroup(mp.DisplayId))
                .SendAsync("LoadPlaylist", mp.PlaylistId.Value, epoch, ct);
            // Pause goes out only after LoadPlaylist, so it applies to the playlist just loaded.
            if (mp.IsPaused)
                await hub.Clients.Group(PlayerHub.DisplayGroup(mp.DisplayId)).SendAsync("Pause", ct);
            synced++;
        }
        return synced;
    }

    /// <summary>
    /// Pure drift decision: a different playlist id ⇒ drift; the same playlist
    /// with resume epochs (master shifted by the clock offset) a full second or
    /// more apart ⇒ drift. A missing epoch on either side cannot be compared
    /// and is not treated as drift.
    /// </summary>
    public static bool NeedsResync(int? localPlaylistId, double? localEpoch, int masterPlaylistId, double? masterEpoch, long offsetMs)
    {
        // A display with no local state has a null playlist id, so it always counts as drifted and
        // is resynced.
        if (localPlaylistId != masterPlaylistId) return true;
        if (!localEpoch.HasValue || !masterEpoch.HasValue) return false;
        // Example: local 10500, master 9000, offset 500 gives |10500 − 9500| = 1000, which is
        // drift; a gap of 999 ms is not.
        return Math.Abs(localEpoch.Value - (masterEpoch.Value + offsetMs)) >= 1000;
    }
}
