namespace LedPlayer.Web.Services;

using LedPlayer.Domain;

/// <summary>One row of the proof-of-play log: a single spot airing.</summary>
public record ProofLogRow(
    DateTimeOffset TimestampUtc,
    string Media,
    string Display,
    int Repetitions,
    double DurationSec);

/// <summary>
/// A single snapshot of one campaign's proof of play: what has played,
/// where, and against which contracted quota.
/// </summary>
public record CampaignProof(
    int CampaignId,
    string CampaignName,
    string AdvertiserName,
    DateTimeOffset? StartsAt,
    DateTimeOffset? EndsAt,
    QuotaKind QuotaKind,
    long QuotaTarget,
    CampaignDelivery Delivery,
    IReadOnlyList<ProofClipRow> Clips,
    IReadOnlyList<ProofDisplayRow> Displays,
    IReadOnlyList<ProofLogRow> Log,
    DateTimeOffset GeneratedAtUtc)
{
    /// <summary>
    /// Counts log rows, not airings: each row carries its own Repetitions, so a row with
    /// Repetitions of 3 adds one here. Sum Repetitions when a play count is needed, not this.
    /// </summary>
    public int TotalRows => Log.Count;

    /// <summary>Delivery so far against the campaign's contracted kind.</summary>
    public double DeliveredForQuota => Delivery.DeliveredFor(QuotaKind);

    /// <summary>0–100; 0 when there is no quota target (nothing to show).</summary>
    public double ProgressPct => QuotaTarget <= 0
        ? 0
        : Math.Clamp((DeliveredForQuota / QuotaTarget) * 100d, 0, 100);
}
