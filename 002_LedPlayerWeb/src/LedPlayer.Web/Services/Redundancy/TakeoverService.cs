using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Operator control over the mirror setting: "Make me master" freezes this machine at its current
/// content so the other stops mirroring, and "Resume mirroring" hands it back. The override is
/// persisted so it survives a restart, and resuming triggers a fresh content sync before playback
/// is handed back to the primary.
/// </summary>
public sealed class TakeoverService(
    RedundancyRuntime rt,
    LedPlayerDbContext db,
    IHubContext<PlayerHub> hub,
    PlayerStateService players,
    SystemLogService syslog,
    RedundancySyncService sync,
    ILogger<TakeoverService> log)
{
    public async Task TakeOverAsync(CancellationToken ct = default)
    {
        // Only a slave can take over. Elsewhere this does nothing and persists nothing.
        if (!rt.IsSlave) return;
        // The runtime flag is set and announced before persisting. A failed database write still
        // leaves the override active until restart.
        rt.MirrorOverride = true;
        rt.MirrorOverrideSince = DateTimeOffset.UtcNow;
        rt.NotifyChanged();
        await PersistAsync(true, ct);
        log.LogWarning("Operator took control on the backup machine — mirrored commands are now ignored.");
        syslog.Warn(SystemLogCategory.System, "log.takeover");
    }

    public async Task<int> ResumeMirroringAsync(CancellationToken ct = default)
    {
        // Returns 0 on a non-slave without touching state, syncing or reconciling.
        if (!rt.IsSlave) return 0;
        rt.MirrorOverride = false;
        rt.MirrorOverrideSince = null;
        rt.NotifyChanged();
        await PersistAsync(false, ct);
        log.LogWarning("Operator resumed mirroring — control handed back to the primary.");
        syslog.Info(SystemLogCategory.System, "log.resume_mirroring");

        try
        {
            // Content is pulled before playback is reconciled. A failed pull is only logged and
            // reconcile still runs, while cancellation propagates.
            await sync.PullContentAsync("aynalamaya dönüş", waitForGate: true, checkFilesEvenIfUnchanged: false, outerCt: ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { log.LogDebug(ex, "hot sync on resume failed"); }

        // What happens on screen now is the master's call again: hand playback to the primary.
        return await MirrorPlayback.ReconcileAsync(rt, hub, players, log, ct);
    }

    /// <summary>
    /// Best-effort: errors, including cancellation, are logged and not thrown, so the runtime flag
    /// and the stored value can differ. With no config row, nothing is stored.
    /// </summary>
    private async Task PersistAsync(bool value, CancellationToken ct)
    {
        try
        {
            var cfg = await db.AppConfigs.FirstOrDefaultAsync(ct);
            if (cfg is null || cfg.MirrorOverride == value) return;
            cfg.MirrorOverride = value;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "persist mirror override failed");
        }
    }
}
