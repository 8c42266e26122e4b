using Microsoft.EntityFrameworkCore;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;

namespace LedPlayer.Web.Services;

/// <summary>
/// Match-rotation generator. Given a match (kickoff time + the stadium's
/// perimeter layout), it builds the match playlist slot-by-slot, distributing
/// the available exposure across the eligible campaigns according to how they
/// are performing.
///
/// Each kickoff the algorithm weights every active campaign by
///   * its quota fulfilment (an under-served campaign gets more slots), and
///   * its time-pacing (a campaign behind its ideal schedule gets extras),
/// then fills the match with the available slots, giving each slot to whichever
/// campaign currently has the greatest accumulated need.
///
/// Within a campaign the slots rotate through its creatives *deterministically*:
/// re-running the same match with the same inputs yields the same playlist.
/// </summary>
public static class RotationBuilder
{
    /// <summary>Max slot boost for a campaign that has fallen well behind.</summary>
    private const double Boost = 4.0; // weights range 1..5

    public static async Task<RotationResult?> BuildAsync(
        LedPlayerDbContext db, int matchId, CancellationToken ct = default)
    {
        var match = await db.MatchEvents.FirstOrDefaultAsync(m => m.Id == matchId, ct);
        if (match is null) return null;

        // Floored at 1 so that a zero or negative slot length never produces zero-length scenes.
        var slotSec = Math.Max(1, match.SlotSeconds);
        var kickoff = match.KickoffAt;

        // Perimeter width = Σ(segment.cabinetCount) × cabinetWidthPx.
        var cfg = await db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments)
            .FirstOrDefaultAsync(c => c.Id == match.PerimeterConfigId, ct);
        // With no perimeter config the width is 0, so every scene gets one repetition.
        var perimeter = cfg is null ? 0 : cfg.Segments.Sum(s => s.CabinetCount) * cfg.CabinetWidthPx;

        // Eligible campaigns at kickoff = active, started by kickoff and not yet
        // ended at kickoff.
        var campaigns = await db.Campaigns.AsNoTracking().Include(c => c.Advertiser)
            .Where(c => c.IsActive
                && (c.StartsAt == null || c.StartsAt <= kickoff)
                && (c.EndsAt == null || c.EndsAt >= kickoff))
            .ToListAsync(ct);

        // Every media asset → its campaign. A campaign with no creatives has
        // nothing to play, so it contributes no slots.
        var clipsByCampaign = (await db.MediaAssets.AsNoTracking()
                .Where(m => m.CampaignId != null).OrderBy(m => m.Id)
                .Select(m => new { m.Id, m.OriginalFileName, m.CampaignId }).ToListAsync(ct))
            .GroupBy(m => m.CampaignId!.Value)
            .ToDictionary(g => g.Key, g => g.Select(m => (Id: m.Id, Name: m.OriginalFileName)).ToList());

        var pools = new List<(Campaign C, List<(int Id, string Name)> Clips, CampaignDelivery D, int Weight)>();
        foreach (var c in campaigns)
        {
            // Skipping empty clip lists also keeps the modulo in the slot loop from dividing by
            // zero.
            if (!clipsByCampaign.TryGetValue(c.Id, out var clips) || clips.Count == 0) continue;
            var d = await CampaignDashboardBuilder.BuildForCampaignAsync(db, c, ct);
            pools.Add((c, clips, d, Weight(c, d, kickoff)));
        }
        // This order only affects the reported participant list, since slot picks break ties by
        // Id.
        pools = pools.OrderBy(p => p.C.Advertiser?.Name).ThenBy(p => p.C.Name).ToList();

        // The match length follows the weights, so it grows as campaigns fall behind. With no
        // pools it is zero and the playlist is left empty.
        var available = pools.Sum(p => p.Weight);                 // total slots for this match
        var current = pools.ToDictionary(p => p.C.Id, _ => 0);

        var slots = new List<(int CampaignId, int ClipId, string ClipName)>();
        var next = pools.ToDictionary(p => p.C.Id, _ => 0);
        for (var s = 0; s < available; s++)
        {
            // Smooth weighted round-robin: every campaign gains its weight, the
            // leader takes the slot and pays back the total.
            foreach (var p in pools) current[p.C.Id] += p.Weight;
            // Ties on accumulated need go to the lower campaign Id, which keeps the playlist
            // deterministic.
            var pick = pools.OrderByDescending(p => current[p.C.Id]).ThenBy(p => p.C.Id).First();
            // Paying back the total means that over the `available` slots each campaign is picked
            // exactly Weight times, spread out rather than in runs. For example, weights 3 and 1
            // give four slots, three for the first and one for the second.
            current[pick.C.Id] -= available;
            // The per-campaign counter cycles through the creatives in asset-Id order, because the
            // clips were queried ordered by Id.
            var clip = pick.Clips[next[pick.C.Id] % pick.Clips.Count];
            slots.Add((pick.C.Id, clip.Id, clip.Name));
            next[pick.C.Id]++;
        }

        var slotCount = pools.ToDictionary(p => p.C.Id, p => slots.Count(s => s.CampaignId == p.C.Id));

        // Ensure a scene (design) + scene item per available creative, each sized
        // so that `ceil(perimeterWidth/clipWidth)` clips fill the LED matrix.
        var uniqueClips = slots.Select(s => s.ClipId).Distinct().ToList();
        var autoScenes = await EnsureAutoScenesAsync(db, uniqueClips, slotSec, perimeter, ct);

        // Build/refresh the match playlist: one item per slot.
        var playlist = await GetOrCreatePlaylistAsync(db, match, ct);
        // Items are removed from the set as well as the collection, so the old rows are deleted in
        // the same save.
        db.PlaylistItems.RemoveRange(playlist.Items);
        playlist.Items.Clear();
        var order = 0;
        foreach (var (CampaignId, ClipId, _) in slots)
        {
            if (!autoScenes.TryGetValue(ClipId, out var sc)) continue;
            playlist.Items.Add(new PlaylistItem { PlaylistId = playlist.Id, SceneId = sc.Id, Order = order++ });
        }
        playlist.UpdatedAt = DateTimeOffset.UtcNow;
        match.PlaylistId = playlist.Id;
        await db.SaveChangesAsync(ct);

        var participants = pools.Select(p => new RotationParticipant(
            p.C.Id, p.C.Advertiser?.Name ?? "", p.C.Name, p.Clips.Count,
            p.D.DeliveredFor(p.C.QuotaKind), p.C.QuotaTarget, p.C.QuotaKind,
            ProgressPct(p.C, p.D), p.Weight, slotCount[p.C.Id])).ToList();

        // This flags eligible campaigns that were dropped because they had no creatives.
        var note = participants.Count == 0 ? "no_participants"
            : campaigns.Count > pools.Count ? "some_empty_pools" : null;
        return new RotationResult(match.Id, playlist.Id, playlist.Name, available,
            slotSec, (double)available * slotSec, participants,
            slots.Select(s => s.ClipName).ToList(), note);
    }

    /// <summary>Allocation weight for a campaign at this kickoff, 1..5.</summary>
    private static int Weight(Campaign c, CampaignDelivery d, DateTimeOffset kickoff)
    {
        if (c.QuotaKind == QuotaKind.None || c.QuotaTarget <= 0) return 1;   // unquotaed share evenly
        // The ratio is clamped so that over-delivery counts as fully served.
        var ratio = Math.Clamp(d.DeliveredFor(c.QuotaKind) / c.QuotaTarget, 0, 1);
        // Time progress to kickoff: 0 at start, 1 at end (unbounded dates count as 1).
        var timeRatio = c.StartsAt is { } s && c.EndsAt is { } e && e > s
            ? Math.Clamp((kickoff - s).TotalSeconds / (e - s).TotalSeconds, 0, 1) : 1;
        // A campaign ahead of schedule gets deficit 0 and keeps weight 1, so it still plays.
        var deficit = Math.Clamp(timeRatio - ratio, 0, 1);
        // For example, if timeRatio is 0.5 and ratio is 0.1, the deficit is 0.4, and 1 +
        // round(1.6) gives weight 3. Math.Round rounds midpoints to even, so 0.5 becomes 0.
        return 1 + (int)Math.Round(deficit * Boost);
    }

    private static double ProgressPct(Campaign c, CampaignDelivery d) =>
        c.QuotaTarget <= 0 ? 0 : Math.Clamp(d.DeliveredFor(c.QuotaKind) / c.QuotaTarget * 100.0, 0, 100);

    private static async Task<Dictionary<int, Scene>> EnsureAutoScenesAsync(
        LedPlayerDbContext db, List<int> clipIds, int slotSeconds, int perimeterWidth, CancellationToken ct)
    {
        // If several auto scenes share a source asset, only one is kept and refreshed.
        var autoScenes = (await db.Scenes.Include(s => s.Items)
            .Where(s => s.IsAutoGenerated && s.SourceMediaAssetId != null && clipIds.Contains(s.SourceMediaAssetId!.Value))
            .ToListAsync(ct))
            .GroupBy(s => s.SourceMediaAssetId!.Value)
            .ToDictionary(g => g.Key, g => g.First());
        var clipInfos = await db.MediaAssets.AsNoTracking().Where(m => clipIds.Contains(m.Id))
            .Select(m => new { m.Id, m.OriginalFileName, m.WidthPx }).ToListAsync(ct);
        var clipNames = clipInfos.ToDictionary(m => m.Id, m => m.OriginalFileName);
        var clipWidths = clipInfos.ToDictionary(m => m.Id, m => m.WidthPx);

        foreach (var clipId in clipIds)
        {
            // Falls back to the asset Id when the asset row is not found.
            var clipName = clipNames.TryGetValue(clipId, out var cn) ? cn : $"#{clipId}";
            var reps = FillReps(perimeterWidth, clipWidths.GetValueOrDefault(clipId));
            if (autoScenes.TryGetValue(clipId, out var sc))
            {
                sc.DurationSeconds = slotSeconds;
                sc.Name = $"⚙ {clipName}";
                sc.UpdatedAt = DateTimeOffset.UtcNow;
                var si = sc.Items.FirstOrDefault();
                // The scene's first item is reused and reset, so an existing scene shows just this
                // clip at offset 0.
                if (si is null) sc.Items.Add(new SceneItem { MediaAssetId = clipId, Order = 0, OffsetX = 0, Repetitions = reps });
                else { si.MediaAssetId = clipId; si.OffsetX = 0; si.Repetitions = reps; }
            }
            else
            {
                var scene = new Scene
                {
                    Name = $"⚙ {clipName}", DurationSeconds = slotSeconds, IsAutoGenerated = true,
                    SourceMediaAssetId = clipId,
                    Items = { new SceneItem { MediaAssetId = clipId, Order = 0, OffsetX = 0, Repetitions = reps } },
                };
                db.Scenes.Add(scene);
                autoScenes[clipId] = scene;
            }
        }
        // This save assigns Ids to new scenes, which the playlist items need.
        await db.SaveChangesAsync(ct);
        return autoScenes;
    }

    /// <summary>
    /// For example, a perimeter of 1920 px and a clip of 768 px give ceil(2.5) = 3 repetitions. An
    /// unknown width or perimeter falls back to 1.
    /// </summary>
    private static int FillReps(int perimeterWidth, int clipWidth) =>
        perimeterWidth <= 0 || clipWidth <= 0 ? 1 : Math.Max(1, (int)Math.Ceiling((double)perimeterWidth / clipWidth));

    private static async Task<Playlist> GetOrCreatePlaylistAsync(LedPlayerDbContext db, MatchEvent match, CancellationToken ct)
    {
        if (match.PlaylistId is { } pid)
        {
            var existing = await db.Playlists.Include(p => p.Items).FirstOrDefaultAsync(p => p.Id == pid, ct);
            if (existing is not null)
            {
                // A reused playlist is renamed and relinked so it follows the match.
                existing.Name = "🏆 " + match.Title;
                existing.PerimeterConfigId = match.PerimeterConfigId;
                return existing;
            }
        }
        var created = new Playlist { Name = "🏆 " + match.Title, PerimeterConfigId = match.PerimeterConfigId };
        db.Playlists.Add(created);
        await db.SaveChangesAsync(ct);  // need Id before linking
        return created;
    }
}
