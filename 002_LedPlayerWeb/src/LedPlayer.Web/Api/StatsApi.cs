/*
 * Builds the statistics CSV download. Stats.ComputeAsync computes the totals, top playlists, top
 * Quick Actions and hourly counts for the range. The handler then writes them as
 * blank-line-separated sections: each has a localized heading, a header row and data rows, and
 * every text cell passes through ReportApi.Csv. The file is built in memory and sent in one write,
 * with a local-time stamp in its name.
 */
using System.Globalization;
using System.Text;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using LedPlayer.Web.Components.Pages;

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
        var s = await Stats.ComputeAsync(db, range, L, ct);

        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM so Excel recognises UTF-8
        // Any range other than "today" or "week", including none, is labelled as all. The file
        // name applies the same rule.
        sb.AppendLine(ReportApi.Csv(L.T("page.stats")) + "," + ReportApi.Csv(L.T(range switch
        {
            "today" => "stats.range_today",
            "week" => "stats.range_week",
            _ => "stats.range_all",
        })));
        sb.AppendLine($"{ReportApi.Csv(L.T("stats.total"))},{s.TotalEvents}");
        sb.AppendLine($"{ReportApi.Csv(L.T("stats.playlist_starts"))},{s.PlaylistStarts}");
        sb.AppendLine($"{ReportApi.Csv(L.T("stats.qa_starts"))},{s.QaStarts}");
        sb.AppendLine($"{ReportApi.Csv(L.T("stats.scene_starts"))},{s.SceneStarts}");

        // Playlists by starts; total time = duration of that playlist's scene starts.
        sb.AppendLine();
        sb.AppendLine(ReportApi.Csv(L.T("stats.top_playlists")));
        sb.AppendLine($"#,{ReportApi.Csv(L.T("stats.col_playlist"))},{ReportApi.Csv(L.T("stats.col_starts"))},{ReportApi.Csv(L.T("stats.col_total_time") + " (s)")}");
        // Ranks count from 1 in the order the list already has. No sorting is done here.
        int rank = 1;
        foreach (var r in s.TopPlaylists)
            sb.AppendLine($"{rank++},{ReportApi.Csv(r.Name)},{r.Count},{r.TotalSec.ToString("0.##", inv)}");

        sb.AppendLine();
        sb.AppendLine(ReportApi.Csv(L.T("stats.top_qas")));
        sb.AppendLine($"#,{ReportApi.Csv(L.T("stats.col_qa"))},{ReportApi.Csv(L.T("stats.col_count"))}");
        // The rank is reset so the Quick Actions list starts again at 1.
        rank = 1;
        foreach (var r in s.TopQAs)
            sb.AppendLine($"{rank++},{ReportApi.Csv(r.Name)},{r.Count}");

        // Events per local hour of day.
        sb.AppendLine();
        sb.AppendLine(ReportApi.Csv(L.T("stats.hourly")));
        // Hourly must hold at least 24 entries. Each row is an hour label such as 07:00 followed
        // by that hour's count.
        for (int h = 0; h < 24; h++) sb.AppendLine($"{h:00}:00,{s.Hourly[h]}");

        // The content type and file name must be set before the write, because the headers go out
        // with the first body bytes.
        ctx.Response.ContentType = "text/csv; charset=utf-8";
        ctx.Response.Headers.ContentDisposition =
            $"attachment; filename=stats-{(range is "today" or "week" ? range : "all")}-{DateTime.Now:yyyyMMdd-HHmmss}.csv";
        await ctx.Response.WriteAsync(sb.ToString(), ct);
    }
}
