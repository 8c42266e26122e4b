/*
 * Builds a proof-of-play report for one campaign. It loads the campaign with its advertiser and
 * takes delivery figures from CampaignDashboardBuilder. It then reads the campaign's playbacks
 * inside its start/end window in time order. The same rows feed three views: totals per clip,
 * totals per display, and a line-by-line log, with display ids turned into configured names.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

public static class CampaignProofBuilder
{
    public static async Task<CampaignProof?> BuildAsync(LedPlayerDbContext db, int campaignId,
        CancellationToken ct = default)
    {
        var camp = await db.Campaigns.AsNoTracking()
            .Include(c => c.Advertiser)
            .FirstOrDefaultAsync(c => c.Id == campaignId, ct);
        // An unknown campaign id returns null rather than an empty proof.
        if (camp is null) return null;

        var delivery = await CampaignDashboardBuilder.BuildForCampaignAsync(db, camp, ct);

        var q = db.MediaPlaybacks.AsNoTracking().Where(p => p.CampaignId == campaignId);
        // A missing start or end leaves that side open; both bounds are inclusive.
        if (camp.StartsAt is { } s) q = q.Where(p => p.Timestamp >= s);
        if (camp.EndsAt is { } e) q = q.Where(p => p.Timestamp <= e);
        var rows = await q.OrderBy(p => p.Timestamp).ToListAsync(ct);

        // Every perimeter config name is loaded up front, so each id lookup below runs in memory
        // without another query.
        var dispNames = await db.PerimeterConfigs.AsNoTracking()
            .ToDictionaryAsync(d => d.Id, d => d.Name, ct);

        // Exposure sums duration times repetitions, e.g. rows of 10 s × 3 and 5 s × 2 give 40 s;
        // clips with equal exposure sort by name.
        var clips = rows.GroupBy(p => p.MediaName)
            .Select(g => new ProofClipRow(g.Key, g.Count(),
                g.Sum(r => r.Repetitions), g.Sum(r => r.DurationSec),
                g.Sum(r => r.DurationSec * r.Repetitions)))
            .OrderByDescending(c => c.ExposureSec).ThenBy(c => c.Media).ToList();

        // Ids of zero or below show as a dash; positive ids with no config show as "#id".
        string Disp(int id) => id > 0
            ? dispNames.GetValueOrDefault(id, $"#{id}") : "—";

        var displays = rows.GroupBy(p => p.DisplayId)
            .Select(g => new ProofDisplayRow(g.Key, Disp(g.Key), g.Count(),
                g.Sum(r => r.DurationSec)))
            .OrderByDescending(d => d.Plays).ToList();

        var log = rows.Select(r => new ProofLogRow(r.Timestamp, r.MediaName,
            Disp(r.DisplayId), r.Repetitions, r.DurationSec)).ToList();

        // A missing advertiser becomes an empty name; the report is stamped with the UTC time it
        // was built.
        return new CampaignProof(camp.Id, camp.Name,
            camp.Advertiser?.Name ?? "",
            camp.StartsAt, camp.EndsAt, camp.QuotaKind, camp.QuotaTarget,
            delivery, clips, displays, log, DateTimeOffset.UtcNow);
    }
}
