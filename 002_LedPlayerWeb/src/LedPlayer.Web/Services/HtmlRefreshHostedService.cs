/*
 * Re-renders active HTML sources whose refresh interval has passed, in a background loop that
 * starts after a 10-second delay and then wakes every 5 seconds. Each round opens its own DI
 * scope, reads the app config and entitlements, and stops early when this node is a Slave or the
 * "html" module is missing. Due sources go one at a time to HtmlAssetService. A failed round is
 * logged and the loop carries on; only shutdown ends it.
 */
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// Aktif HTML kaynaklarını, tazeleme süresi dolduğunda periyodik olarak yeniden üretir.
/// Lisans (modules ⊇ html) yoksa tazeleme durur.
/// </summary>
public sealed class HtmlRefreshHostedService : BackgroundService
{
    /// <summary>
    /// Due checks run only on ticks, so a render can be up to about 5 s late. For example, a source
    /// due at 12:00:01 is picked up at the next tick.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopes;
    private readonly HtmlRenderService _render;
    private readonly ILogger<HtmlRefreshHostedService> _log;
    private bool _moduleWarned;

    public HtmlRefreshHostedService(IServiceScopeFactory scopes, HtmlRenderService render,
        ILogger<HtmlRefreshHostedService> log)
    {
        _scopes = scopes;
        _render = render;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(10), ct); }
        catch (OperationCanceledException) { return; }

        // Checked only once at start. If it fails, the loop never runs and no source is refreshed
        // until the service restarts.
        if (!_render.IsAvailable)
        {
            _log.LogWarning("HTML tazeleme çalışmıyor: başsız render için tarayıcı bulunamadı.");
            return;
        }

        using var timer = new PeriodicTimer(Tick);
        // SafeTickAsync turns shutdown into false, so the loop ends without throwing.
        while (await SafeTickAsync(timer, ct))
        {
            // A cancellation only counts as shutdown when this service's token fired. Any other
            // cancellation is logged like a normal failure and the next tick runs.
            try { await RunDueAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _log.LogError(ex, "HTML tazeleme turu başarısız"); }
        }
    }

    private static async Task<bool> SafeTickAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try { return await timer.WaitForNextTickAsync(ct); }
        catch (OperationCanceledException) { return false; }
    }

    private async Task RunDueAsync(CancellationToken ct)
    {
        // A hosted service cannot hold scoped services like the DbContext, so each round creates
        // and disposes its own scope.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();

        var config = await db.AppConfigs.AsNoTracking().FirstOrDefaultAsync(ct);
        // Yedek yayinci goruntuyu bastan cekmesin — aktifken tazelemeyi atla.
        if (config is { RedundancyRole: Domain.RedundancyRole.Slave }) return;

        var ent = await scope.ServiceProvider.GetRequiredService<IEntitlementsService>().GetAsync(ct);
        if (!ent.HasModule("html"))
        {
            if (!_moduleWarned)
            {
                _log.LogWarning("HTML modülü lisans kapsamında değil — tazeleme durduruldu.");
                _moduleWarned = true;
            }
            return;
        }
        _moduleWarned = false;

        var now = DateTimeOffset.UtcNow;
        // Active sources are filtered in the database, and due checks run in memory. Ordering by
        // Id keeps a stable refresh order.
        var all = await db.HtmlSources.Where(s => s.IsActive).OrderBy(s => s.Id).ToListAsync(ct);
        var due = all.Where(s => IsDue(s, now)).ToList();

        _log.LogDebug("HTML tazeleme turu: {Active} aktif kaynak, {Due} tanesinin zamanı geldi",
            all.Count, due.Count);

        if (due.Count == 0) return;

        var assets = scope.ServiceProvider.GetRequiredService<HtmlAssetService>();
        foreach (var s in due)
        {
            // Cancellation is checked between sources, so at most the current render sees the
            // token mid-way.
            if (ct.IsCancellationRequested) break;
            await assets.RefreshAsync(s, ct);
        }
    }

    private static bool IsDue(Domain.HtmlSource s, DateTimeOffset now)
    {
        // A source that has never been rendered is always due.
        if (s.LastRenderedAt is not { } last) return true; // hiç üretilmemiş
        // Intervals have a 10 s floor, so RefreshSeconds 0 or 3 becomes 10. With 60, last 12:00:00
        // and now 12:00:58 it is not due; a tick at 12:01:03 renders it.
        var interval = Math.Max(10, s.RefreshSeconds);
        return now - last >= TimeSpan.FromSeconds(interval);
    }
}
