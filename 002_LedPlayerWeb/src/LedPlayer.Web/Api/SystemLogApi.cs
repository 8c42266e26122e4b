/*
 * Exports the system log as CSV, or as an HTML table served as .xls. BuildQuery applies the
 * category, level, text and UTC time filters, and the page uses the same method. ExportAsync
 * orders the result newest first, caps the row count and maps each row to five localized text
 * cells in header order. It then picks the output format from the format value. The lang value can
 * switch the localization culture before any label is read, so headers and cells follow it.
 */
using System.Globalization;
using System.Net;
using System.Text;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// System log export with the filters of the System log page:
///   GET /api/systemlog/export?format=csv|xls&amp;lang=&amp;limit=&amp;cat=&amp;level=&amp;q=&amp;from=&amp;to=
/// The page builds its list with the same <see cref="BuildQuery"/> and labels.
/// </summary>
public static class SystemLogApi
{
    public static void MapSystemLogApi(this WebApplication app)
    {
        app.MapGet("/api/systemlog/export", ExportAsync);
    }

    /// <summary>Label key of a category: log.cat_system, log.cat_redundancy, …</summary>
    public static string CategoryKey(SystemLogCategory c) => "log.cat_" + c.ToString().ToLowerInvariant();

    /// <summary>Label key of a level: log.level_info, log.level_warning, log.level_error, …</summary>
    public static string LevelKey(SystemLogLevel l) => "log.level_" + l.ToString().ToLowerInvariant();

    /// <summary>
    /// Filtered log rows (unordered). <paramref name="level"/> 1 (Warning) means "warning and
    /// above" (warnings + errors), any other value that level only. The search matches the
    /// event code, the detail and the machine name; the dates are ISO-8601 UTC bounds (inclusive).
    /// </summary>
    public static IQueryable<SystemLog> BuildQuery(LedPlayerDbContext db, int? cat, int? level,
        string? search, string? fromUtcIso, string? toUtcIso)
    {
        var q = db.SystemLogs.AsNoTracking();
        if (cat is int c)
        {
            var category = (SystemLogCategory)c;
            q = q.Where(l => l.Category == category);
        }
        if (level is int lv)
        {
            var lvl = (SystemLogLevel)lv;
            // Example: level 1 keeps both warnings and errors. Any other number keeps only rows
            // stored with exactly that level.
            q = lvl == SystemLogLevel.Warning
                ? q.Where(l => l.Level == SystemLogLevel.Warning || l.Level == SystemLogLevel.Error)
                : q.Where(l => l.Level == lvl);
        }
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed text is wrapped in % so LIKE matches it anywhere in the value, not just
            // as a whole value.
            var p = "%" + search.Trim() + "%";
            // The event code is always compared. Detail and machine are compared only when they
            // are not null.
            q = q.Where(l => EF.Functions.Like(l.Code, p)
                          || (l.Detail != null && EF.Functions.Like(l.Detail, p))
                          || (l.Machine != null && EF.Functions.Like(l.Machine, p)));
        }
        // A bound that is missing or does not parse adds no filter. Both bounds keep rows equal to
        // them.
        if (ParseUtc(fromUtcIso) is { } from) q = q.Where(l => l.At >= from);
        if (ParseUtc(toUtcIso) is { } to) q = q.Where(l => l.At <= to);
        return q;
    }

    private static async Task ExportAsync(string? format, string? lang, int? limit, int? cat, int? level,
        string? q, string? from, string? to,
        LedPlayerDbContext db, ILocalization L, HttpContext ctx, CancellationToken ct)
    {
        // An empty or missing lang leaves the current culture unchanged.
        if (!string.IsNullOrEmpty(lang)) L.SetCulture(lang);
        // The limit defaults to 1000 and is clamped to 1..100000: 0 becomes 1, and 500000 becomes
        // 100000.
        var take = Math.Clamp(limit ?? 1000, 1, 100_000);
        // Id breaks ties between rows with the same time, so Take always cuts the list at the same
        // row.
        var rows = await BuildQuery(db, cat, level, q, from, to)
            .OrderByDescending(l => l.At).ThenByDescending(l => l.Id)
            .Take(take).ToListAsync(ct);

        // Same columns as the page: time, level, category, event (+ detail), machine · role.
        var header = new[] { L.T("log.col_time"), L.T("log.col_level"), L.T("log.col_category"), L.T("log.col_event"), L.T("log.col_machine") };
        // Times are shown in the server's local time. The event cell is the translated code, with
        // " — detail" appended only when a detail exists.
        var lines = rows.Select(r => new[]
        {
            r.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
            L.T(LevelKey(r.Level)),
            L.T(CategoryKey(r.Category)),
            string.IsNullOrWhiteSpace(r.Detail) ? L.T(r.Code) : L.T(r.Code) + " — " + r.Detail,
            $"{r.Machine} · {RoleLabel(L, r.Role)}",
        }).ToList();

        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // "xls" or "excel", in any letter case, selects the HTML table. Any other value, including
        // none, gives CSV.
        bool xls = string.Equals(format, "xls", StringComparison.OrdinalIgnoreCase)
                || string.Equals(format, "excel", StringComparison.OrdinalIgnoreCase);
        ctx.Response.ContentType = xls ? "application/vnd.ms-excel" : "text/csv; charset=utf-8";
        ctx.Response.Headers.ContentDisposition = $"attachment; filename=systemlog-{stamp}.{(xls ? "xls" : "csv")}";
        await ctx.Response.WriteAsync(xls ? BuildHtml(L.T("page.systemlog"), header, lines) : BuildCsv(header, lines), ct);
    }

    /// <summary>
    /// Any role other than Master or Slave is labelled as standalone.
    /// </summary>
    private static string RoleLabel(ILocalization L, RedundancyRole r) => r switch
    {
        RedundancyRole.Master => L.T("red.role_master"),
        RedundancyRole.Slave => L.T("red.role_slave"),
        _ => L.T("red.role_standalone"),
    };

    private static string BuildCsv(string[] header, List<string[]> lines)
    {
        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM so Excel recognises UTF-8
        // Every header and cell is quoted or escaped by ReportApi.Csv before the comma join.
        sb.AppendLine(string.Join(",", header.Select(ReportApi.Csv)));
        foreach (var l in lines) sb.AppendLine(string.Join(",", l.Select(ReportApi.Csv)));
        return sb.ToString();
    }

    // HTML table served as .xls (opens as a sheet in Excel).
    private static string BuildHtml(string title, string[] header, List<string[]> lines)
    {
        var sb = new StringBuilder();
        sb.Append("<html><head><meta charset=\"utf-8\"><style>");
        sb.Append("body{font-family:Arial,Helvetica,sans-serif;font-size:12px}table{border-collapse:collapse}");
        sb.Append("th,td{border:1px solid #999;padding:4px 7px;text-align:left;vertical-align:top}th{background:#e8e8e8}");
        // The title, each header and each cell go through Html, so their text cannot break the
        // table markup.
        sb.Append("</style></head><body><h1 style=\"font-size:16px\">").Append(Html(title)).Append("</h1><table><tr>");
        foreach (var h in header) sb.Append("<th>").Append(Html(h)).Append("</th>");
        sb.Append("</tr>");
        foreach (var l in lines)
        {
            sb.Append("<tr>");
            foreach (var v in l) sb.Append("<td>").Append(Html(v)).Append("</td>");
            sb.Append("</tr>");
        }
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// A time without an offset is read as UTC, and one with an offset is converted to UTC. Null or
    /// unparseable input gives null.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;

    /// <summary>
    /// Null becomes an empty cell instead of failing the encode.
    /// </summary>
    private static string Html(string? v) => WebUtility.HtmlEncode(v ?? "");
}
