/*
 * Turns stored playback events into a sponsor exposure report. BuildAsync loads the filtered
 * events, then loads every scene, scene item, media asset and playlist into memory as lookup
 * tables. Each event is expanded into one display row per distinct media in its scene, or a single
 * row named after the scene with MediaId 0 when the scene has no items. Those rows are then
 * grouped twice: into per-media totals and into per-media, per-scene detail. RangeFrom supplies
 * the lower time bound when no explicit start is given.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// Costruisce il report "sponsor" per display (esposizione reale) ed esposizione media,
/// aggregando gli eventi di play (<see cref="PlaybackEvent"/>) del player.
/// <para>
/// La sorgente unica è <c>PlaybackEvent</c>: ogni evento con scena viene attribuito
/// ai media della scena, con playlist, orario, durata e ripetizioni.
/// </para>
/// </summary>
public static class SponsorReportBuilder
{
    /// <summary>Inizio della finestra per un range predefinito ("today", "week"); altrimenti nessun limite.</summary>
    public static DateTimeOffset? RangeFrom(string? range) => range switch
    {
        "today" => new DateTimeOffset(DateTime.Today).ToUniversalTime(),
        "week"  => DateTimeOffset.UtcNow.AddDays(-7),
        _       => null
    };

    public static async Task<SponsorReport> BuildAsync(
        LedPlayerDbContext db, string? range, DateTimeOffset? fromOverride = null,
        DateTimeOffset? toOverride = null, CancellationToken ct = default)
    {
        // An explicit start overrides the named range, and a range never sets an upper bound. Only
        // toOverride limits the end.
        var from = fromOverride ?? RangeFrom(range);
        DateTimeOffset? to = toOverride;

        var eventsQuery = db.PlaybackEvents.AsNoTracking()
            .Where(e => e.SceneId != null);
        if (from.HasValue) eventsQuery = eventsQuery.Where(e => e.Timestamp >= from.Value);
        // Both bounds are inclusive.
        if (to.HasValue)   eventsQuery = eventsQuery.Where(e => e.Timestamp <= to.Value);
        // Events are sorted by timestamp, so displayRows stays chronological.
        var events = await eventsQuery.OrderBy(e => e.Timestamp).ToListAsync(ct);

        var sceneNames = await db.Scenes.AsNoTracking().ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        // Items are sorted by Order before grouping, so each scene's media list follows the
        // configured item order.
        var items = await db.SceneItems.AsNoTracking().OrderBy(si => si.Order).ToListAsync(ct);
        var mediaById = await db.MediaAssets.AsNoTracking().ToDictionaryAsync(m => m.Id, m => m, ct);
        var playlistNames = await db.Playlists.AsNoTracking()
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Media di una scena, ripetizioni per (scena, media).
        var mediaBySceneOrdered = items
            .GroupBy(si => si.SceneId)
            .ToDictionary(g => g.Key, g => g.Select(si => si.MediaAssetId).Distinct().ToList());
        // Repetitions below 1 count as 1 and are summed per pair. For example, media 5 appearing
        // twice in a scene with Repetitions 0 and 3 yields 1 + 3 = 4.
        var repsBySceneMedia = items
            .GroupBy(si => (si.SceneId, si.MediaAssetId))
            .ToDictionary(g => g.Key, g => g.Sum(si => Math.Max(1, si.Repetitions)));

        // Eventi → righe media (esposizione reale)
        var displayRows = new List<MediaDisplayRow>();
        foreach (var ev in events)
        {
            // Guards the SceneId.Value accesses below.
            if (ev.SceneId == null) continue;
            // A scene id with no matching scene is labelled "#id".
            var sceneName = sceneNames.TryGetValue(ev.SceneId.Value, out var sn) ? sn : $"#{ev.SceneId.Value}";
            // Events with no playlist, or an unknown one, get an empty playlist name.
            var playlistName = ev.PlaylistId.HasValue && playlistNames.TryGetValue(ev.PlaylistId.Value, out var pn)
                ? pn : "";
            // A missing duration still counts as a play but adds no seconds.
            var dur = ev.DurationSec ?? 0;

            // L'evento viene attribuito a ogni media della scena, con le ripetizioni
            // configurate per quel media nella scena.
            if (mediaBySceneOrdered.TryGetValue(ev.SceneId.Value, out var pool) && pool.Count > 0)
            {
                foreach (var mediaId in pool)
                {
                    var m = mediaById.GetValueOrDefault(mediaId);
                    // Falls back to 1 when the pair has no configured repetitions.
                    var mediaRep = repsBySceneMedia.GetValueOrDefault((ev.SceneId.Value, mediaId), 1);
                    displayRows.Add(new MediaDisplayRow(
                        MediaId: mediaId,
                        Media: m?.OriginalFileName ?? $"#{mediaId}",
                        SceneId: ev.SceneId.Value,
                        Scene: sceneName,
                        Playlist: playlistName,
                        Kind: m?.Kind.ToString() ?? "",
                        Repetitions: mediaRep,
                        TimestampUtc: ev.Timestamp,
                        DurationSec: dur));
                }
                continue;
            }

            // Scena senza media: l'esposizione resta registrata sotto il nome della scena.
            displayRows.Add(new MediaDisplayRow(
                MediaId: 0,
                Media: sceneName,
                SceneId: ev.SceneId.Value,
                Scene: sceneName,
                Playlist: playlistName,
                Kind: "",
                Repetitions: 1,
                TimestampUtc: ev.Timestamp,
                DurationSec: dur));
        }

        // The key includes name and kind, so MediaId 0 rows from different empty scenes stay
        // separate by scene name.
        var media = displayRows
            .GroupBy(r => new { r.MediaId, r.Media, r.Kind })
            .Select(g =>
            {
                var plays = g.Count();
                var totalSec = g.Sum(r => r.DurationSec);
                // Exposure weights each play by its repetitions. Rows of 10 s × 2 and 20 s × 1
                // give totalSec 30 and exposureSec 40.
                var exposureSec = g.Sum(r => r.DurationSec * r.Repetitions);
                var reps = g.Sum(r => r.Repetitions);
                // The average repetition count is rounded. With those rows, 3 reps over 2 plays is
                // 1.5, which rounds to 2.
                return new MediaSummaryRow(g.Key.MediaId, g.Key.Media, g.Key.Kind,
                    plays,
                    plays > 0 ? (int)Math.Round((double)reps / plays) : 0,
                    totalSec,
                    exposureSec,
                    plays > 0 ? totalSec / plays : 0);
            })
            .OrderByDescending(r => r.ExposureSec)
            .ThenBy(r => r.Media)
            .ToList();

        // Righe per scena (dettaglio sotto il riepilogo media).
        var perScene = displayRows
            .Where(r => r.MediaId != 0)
            .GroupBy(r => new { r.MediaId, r.SceneId, r.Scene })
            .Select(g => new MediaSceneRow(
                MediaId: g.Key.MediaId,
                SceneId: g.Key.SceneId,
                Scene: g.Key.Scene,
                Reps: g.Max(r => r.Repetitions),
                Plays: g.Count(),
                TotalSec: g.Sum(r => r.DurationSec),
                ExposureSec: g.Sum(r => r.DurationSec * r.Repetitions)))
            .OrderByDescending(r => r.ExposureSec)
            .ToList();

        // The label is "all" whenever range is null, even if fromOverride narrowed the window.
        return new SponsorReport(
            DateTimeOffset.UtcNow,
            range ?? "all",
            from, to,
            displayRows,
            media,
            perScene);
    }
}
