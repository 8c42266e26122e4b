using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// Tek bir kampanyanın teslim (yayın) özeti — tek yerde inşa edilir.
/// Tüm değerler, kampanya dönemiyle sınırlı oynatmalardan hesaplanır.
/// </summary>
public record CampaignDelivery(
    int CampaignId,
    long Plays,
    double AirtimeSec,
    double ExposureSec,
    long PanelReps,
    DateTimeOffset? FirstShownUtc,
    DateTimeOffset? LastShownUtc,
    int DistinctClips)
{
    public static CampaignDelivery Empty(int campaignId) =>
        new(campaignId, 0, 0, 0, 0, null, null, 0);

    /// <summary>Kotanın birimine göre birikmiş teslim.</summary>
    public double DeliveredFor(QuotaKind kind) => kind switch
    {
        QuotaKind.AirtimeSeconds => AirtimeSec,
        QuotaKind.Plays => Plays,
        _ => 0,
    };
}

public static class CampaignDashboardBuilder
{
    /// <summary>
    /// Tek bir kampanyanın teslimini hesaplar (MediaPlayback'i okur): kampanya
    /// dönemindeki oynatma sayısı, yayın/maruziyet süresi, tekrarlar, ilk/son
    /// zaman ve farklı klip sayısı.
    /// </summary>
    public static async Task<CampaignDelivery> BuildForCampaignAsync(
        LedPlayerDbContext db, Campaign c, CancellationToken ct = default)
    {
        var q = db.MediaPlaybacks.AsNoTracking().Where(p => p.CampaignId == c.Id);
        // Both bounds are inclusive, and a missing start or end leaves that side open.
        if (c.StartsAt is { } s) q = q.Where(p => p.Timestamp >= s);
        if (c.EndsAt is { } e) q = q.Where(p => p.Timestamp <= e);

        var plays = await q.LongCountAsync(ct);
        // Skips six further queries when nothing matched.
        if (plays == 0) return CampaignDelivery.Empty(c.Id);

        var airtime = await q.SumAsync(p => p.DurationSec, ct);
        // A 10 s play with 3 repetitions adds 10 to airtime, 30 to exposure and 3 to panel reps.
        var exposure = await q.SumAsync(p => p.DurationSec * p.Repetitions, ct);
        // The cast to long comes before summing so large totals don't overflow int.
        var panelReps = await q.SumAsync(p => (long)p.Repetitions, ct);
        var first = await q.MinAsync(p => (DateTimeOffset?)p.Timestamp, ct);
        var last = await q.MaxAsync(p => (DateTimeOffset?)p.Timestamp, ct);
        // Plays without a media asset don't count as a clip.
        var distinctClips = await q.Where(p => p.MediaAssetId != null)
            .Select(p => p.MediaAssetId).Distinct().CountAsync(ct);

        return new CampaignDelivery(c.Id, plays, airtime, exposure, panelReps,
            first, last, distinctClips);
    }

    /// <summary>Verilen kampanyaların hepsi için teslim haritası (id → teslim).</summary>
    public static async Task<Dictionary<int, CampaignDelivery>> BuildAllAsync(
        LedPlayerDbContext db, IEnumerable<Campaign> campaigns, CancellationToken ct = default)
    {
        var result = new Dictionary<int, CampaignDelivery>();
        // Each build is awaited in turn because one DbContext must not run queries concurrently. A
        // repeated id keeps the last result.
        foreach (var c in campaigns)
            result[c.Id] = await BuildForCampaignAsync(db, c, ct);
        return result;
    }
}
