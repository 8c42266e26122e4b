using System.Globalization;
using System.Text;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// Statistics page export:
///   GET /api/stats/export.csv?range=today|week|all → CSV of what the page shows (totals,
///   most played playlists, most used Quick Actions, activity by hour), with the page's rules.
/// </summary>
public static class StatsApi
{
    public static void MapStatsApi(this WebApplication app)
    {
        app.MapGet("/api/stats/export.csv", ExportCsvAsync);
    }

    private static async Task ExportCsvAsync(string? range, LedPlayerDbContext db, ILocalization L,
        HttpContext ctx, CancellationToken ct)
    {
        // Same window as the page: today = since local midnight, week = last 7 days, else all.
        DateTimeOffset? from = range switch
        {
            "today" => new DateTimeOffset(DateTime.Today).ToUniversalTime(),
            "week" => DateTimeOffset.UtcNow.AddDays(-7),
            _ => null
        };
        var q = db.PlaybackEvents.AsNoTracking().AsQueryable();
        if (from.HasValue) q = q.Where(e => e.Timestamp >= from.Value);
        var events = await q.ToListAsync(ct);
        var playlists = await db.Playlists.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        string Name(int id) => playlists.TryGetValue(id, out var n) ? n : $"#{id} {L.T("stats.deleted")}";

        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM so Excel recognises UTF-8
        sb.AppendLine(Csv(L.T("page.stats")) + "," + Csv(L.T(range switch
        {
            "today" => "stats.range_today",
            "week" => "stats.range_week",
            _ => "stats.range_all",
        })));
        sb.AppendLine($"{Csv(L.T("stats.total"))},{events.Count}");
        sb.AppendLine($"{Csv(L.T("stats.playlist_starts"))},{events.Count(e => e.Type == PlaybackEventType.PlaylistStart)}");
        sb.AppendLine($"{Csv(L.T("stats.qa_starts"))},{events.Count(e => e.Type == PlaybackEventType.QuickActionStart)}");
        sb.AppendLine($"{Csv(L.T("stats.scene_starts"))},{events.Count(e => e.Type == PlaybackEventType.SceneStart)}");

        // Playlists by starts; total time = duration of that playlist's scene starts.
        sb.AppendLine();
        sb.AppendLine(Csv(L.T("stats.top_playlists")));
        sb.AppendLine($"#,{Csv(L.T("stats.col_playlist"))},{Csv(L.T("stats.col_starts"))},{Csv(L.T("stats.col_total_time") + " (s)")}");
        var top = events
            .Where(e => e.Type == PlaybackEventType.PlaylistStart && e.PlaylistId.HasValue)
            .GroupBy(e => e.PlaylistId!.Value)
            .Select(g => (Id: g.Key, Count: g.Count(),
                TotalSec: events.Where(e => e.Type == PlaybackEventType.SceneStart && e.PlaylistId == g.Key).Sum(e => e.DurationSec ?? 0)))
            .OrderByDescending(r => r.Count).Take(10);
        int rank = 1;
        foreach (var r in top)
            sb.AppendLine($"{rank++},{Csv(Name(r.Id))},{r.Count},{r.TotalSec.ToString("0.##", inv)}");

        sb.AppendLine();
        sb.AppendLine(Csv(L.T("stats.top_qas")));
        sb.AppendLine($"#,{Csv(L.T("stats.col_qa"))},{Csv(L.T("stats.col_count"))}");
        var qas = events
            .Where(e => e.Type == PlaybackEventType.QuickActionStart && e.PlaylistId.HasValue)
            .GroupBy(e => e.PlaylistId!.Value)
            .Select(g => (Id: g.Key, Count: g.Count()))
            .OrderByDescending(r => r.Count).Take(10);
        rank = 1;
        foreach (var r in qas)
            sb.AppendLine($"{rank++},{Csv(Name(r.Id))},{r.Count}");

        // Events per local hour of day.
        sb.AppendLine();
        sb.AppendLine(Csv(L.T("stats.hourly")));
        var hourly = new int[24];
        foreach (var e in events) hourly[e.Timestamp.ToLocalTime().Hour]++;
        for (int h = 0; h < 24; h++) sb.AppendLine($"{h:00}:00,{hourly[h]}");

        ctx.Response.ContentType = "text/csv; charset=utf-8";
        ctx.Response.Headers.ContentDisposition =
            $"attachment; filename=stats-{(range is "today" or "week" ? range : "all")}-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
        await ctx.Response.WriteAsync(sb.ToString(), ct);
    }

    private static string Csv(string? v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }
}
