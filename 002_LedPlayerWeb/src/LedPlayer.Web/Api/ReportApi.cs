/*
 * Serves two GET downloads under /api/report that turn report models into files. Each handler asks
 * a builder for the data, either SponsorReportBuilder or CampaignProofBuilder, then picks a
 * serializer based on the format query value. CSV is the default; otherwise one HTML document is
 * sent with an Excel, Word or plain HTML content type. The sponsor export can narrow its summary,
 * scene and log sections to one media id, while the proof export covers one campaign and answers
 * 404 when none is found. Text fields pass through Csv or Html escaping, durations through Secs or
 * FormatDur, and Write sets the headers before sending the body.
 */
using System.Globalization;
using System.Net;
using System.Text;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// Read-only export endpoints that Excel can consume directly:
///   /api/report/sponsors  — sponsor content airing report (range / media / period)
///   /api/report/campaign  — advertiser proof-of-play certificate (range = campaign window)
/// CSV opens natively; the HTML variant is served as .xls, .doc or .html
/// and opens as a styled sheet or document with proper tables.
/// </summary>
public static class ReportApi
{
    public static void MapReportApi(this WebApplication app)
    {
        // Both routes share one group, so they share the /api/report prefix.
        var g = app.MapGroup("/api/report");

        g.MapGet("/sponsors", ExportSponsorsAsync);

        g.MapGet("/campaign", ExportCampaignProofAsync);
    }

    /// <summary>
    /// Minimal API binding fills range, format, media, from and to from the query string, and fills
    /// db, ctx and ct from the container and the request.
    /// </summary>
    private static async Task ExportSponsorsAsync(string? range, string? format, int? media,
        string? from, string? to,
        LedPlayerDbContext db, HttpContext ctx, CancellationToken ct)
    {
        // A missing or unparseable from/to value becomes null and is passed on as such, so a bad
        // date never fails the request.
        var fromUtc = ParseUtc(from);
        var toUtc = ParseUtc(to);
        // The report is always built for every media; the optional media filter is applied later
        // by BuildCsv or BuildHtml.
        var rep = await SponsorReportBuilder.BuildAsync(db, range, fromUtc, toUtc, ct);
        // The file-name stamp uses the server's local clock at one-second resolution, so two
        // downloads in the same second get the same name.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The format is matched case-insensitively. A null or unknown value falls through to CSV,
        // and "xls"/"excel" and "doc"/"word" are aliases.
        switch ((format ?? "csv").ToLowerInvariant())
        {
            case "xls":
            case "excel":
                // The xls, doc and html branches send the same HTML body; only the content type
                // and file extension differ.
                await Write(ctx, "application/vnd.ms-excel", $"sponsor-report-{stamp}.xls", BuildHtml(rep, media), ct);
                break;
            case "doc":
            case "word":
                await Write(ctx, "application/msword", $"sponsor-report-{stamp}.doc", BuildHtml(rep, media), ct);
                break;
            case "html":
                await Write(ctx, "text/html; charset=utf-8", $"sponsor-report-{stamp}.html", BuildHtml(rep, media), ct);
                break;
            default:
                await Write(ctx, "text/csv; charset=utf-8", $"sponsor-report-{stamp}.csv", BuildCsv(rep, media), ct);
                break;
        }
    }

    private static async Task ExportCampaignProofAsync(int campaign, string? format,
        LedPlayerDbContext db, HttpContext ctx, CancellationToken ct)
    {
        var p = await CampaignProofBuilder.BuildAsync(db, campaign, ct);
        // The 404 is returned before any header is written, so the response has no body and no
        // attachment name.
        if (p is null) { ctx.Response.StatusCode = 404; return; }
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // The campaign name is reduced to a slug so that the unquoted Content-Disposition file
        // name holds only ASCII letters, digits and hyphens.
        var slug = Slug(p.CampaignName);
        switch ((format ?? "csv").ToLowerInvariant())
        {
            case "xls":
            case "excel":
                await Write(ctx, "application/vnd.ms-excel", $"proof-{slug}-{stamp}.xls", BuildProofHtml(p), ct);
                break;
            case "doc":
            case "word":
                await Write(ctx, "application/msword", $"proof-{slug}-{stamp}.doc", BuildProofHtml(p), ct);
                break;
            case "html":
                await Write(ctx, "text/html; charset=utf-8", $"proof-{slug}-{stamp}.html", BuildProofHtml(p), ct);
                break;
            default:
                await Write(ctx, "text/csv; charset=utf-8", $"proof-{slug}-{stamp}.csv", BuildProofCsv(p), ct);
                break;
        }
    }

    /// <summary>
    /// Builds the human-readable quota line. A None kind or a target of zero or less short-circuits
    /// to "No quota". For plays, the numbers print as counts, e.g. delivered 120, target 200 gives
    /// "120 / 200 plays (60%)". For airtime, both numbers go through FormatDur, e.g. delivered 90
    /// and target 3600 give "1m 30s / 1h 0m airtime (…%)".
    /// </summary>
    private static string QuotaLine(CampaignProof p)
    {
        if (p.QuotaKind == QuotaKind.None || p.QuotaTarget <= 0) return "No quota";
        var unit = p.QuotaKind == QuotaKind.Plays ? "plays" : "airtime";
        var delivered = p.QuotaKind == QuotaKind.Plays ? p.DeliveredForQuota.ToString("0") : FormatDur(p.DeliveredForQuota);
        var target = p.QuotaKind == QuotaKind.Plays ? p.QuotaTarget.ToString() : FormatDur(p.QuotaTarget);
        return $"{delivered} / {target} {unit} ({p.ProgressPct:0}%)";
    }

    private static string PeriodLine(CampaignProof p)
    {
        // Null-conditional calls leave s or e null for an open end, which the return line shows as
        // an ellipsis; both null reads "All time".
        var s = p.StartsAt?.ToLocalTime().ToString("dd-MM-yyyy");
        var e = p.EndsAt?.ToLocalTime().ToString("dd-MM-yyyy");
        return s is null && e is null ? "All time" : $"{s ?? "…"} → {e ?? "…"}";
    }

    /// <summary>
    /// Writes four sections separated by blank lines: key/value header lines, a per-clip summary, a
    /// per-display summary and the full play log. Numbers use the invariant culture, so the decimal
    /// separator is always '.' and never a comma that would split a CSV field.
    /// </summary>
    private static string BuildProofCsv(CampaignProof p)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // A UTF-8 byte-order mark goes first so spreadsheet apps detect the encoding of non-ASCII
        // names.
        sb.Append('\uFEFF');
        sb.AppendLine("PROOF-OF-PLAY CERTIFICATE");
        sb.AppendLine($"Advertiser,{Csv(p.AdvertiserName)}");
        sb.AppendLine($"Campaign,{Csv(p.CampaignName)}");
        sb.AppendLine($"Period,{Csv(PeriodLine(p))}");
        sb.AppendLine($"Quota,{Csv(QuotaLine(p))}");
        sb.AppendLine($"Generated,{p.GeneratedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss", inv)}");
        // TotalRows comes straight from the proof model rather than from counting Log here.
        sb.AppendLine($"Total plays,{p.TotalRows}");
        sb.AppendLine();
        sb.AppendLine("SUMMARY per clip");
        sb.AppendLine("Content,Plays,Panels,Total screen (s),Total exposure (panel-sec)");
        // The Panels column is the clip's Reps value, and exposure is in panel-seconds; raw
        // seconds keep up to two decimals.
        foreach (var c in p.Clips)
            sb.AppendLine($"{Csv(c.Media)},{c.Plays},{c.Reps},{c.ScreenSec.ToString("0.##", inv)},{c.ExposureSec.ToString("0.##", inv)}");
        sb.AppendLine();
        sb.AppendLine("PER DISPLAY");
        sb.AppendLine("Display,Plays,Total screen (s)");
        foreach (var d2 in p.Displays)
            sb.AppendLine($"{Csv(d2.Display)},{d2.Plays},{d2.ScreenSec.ToString("0.##", inv)}");
        sb.AppendLine();
        sb.AppendLine("PLAY LOG - exact date and time each clip aired");
        sb.AppendLine("Date,Time,Content,Display,Panels,Duration (s)");
        foreach (var l in p.Log)
        {
            // Timestamps are stored in UTC and shown in server local time, split into separate
            // date and time columns.
            var t = l.TimestampUtc.ToLocalTime();
            sb.Append(t.ToString("dd-MM-yyyy", inv)).Append(',')
              .Append(t.ToString("HH:mm:ss", inv)).Append(',')
              .Append(Csv(l.Media)).Append(',')
              .Append(Csv(l.Display)).Append(',')
              .Append(l.Repetitions).Append(',')
              .Append(l.DurationSec.ToString("0.##", inv))
              .AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Carries the same content as BuildProofCsv, but durations are rendered by FormatDur as text
    /// such as "2m 5s", not raw seconds. The styles are embedded in the head so that Excel or Word
    /// keep the borders, the grey header row and the right-aligned .n numeric columns when they
    /// open the file.
    /// </summary>
    private static string BuildProofHtml(CampaignProof p)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append("<html><head><meta charset=\"utf-8\"><style>");
        sb.Append("body{font-family:Arial,Helvetica,sans-serif;color:#111;font-size:12px}");
        sb.Append("h1{font-size:18px;margin:0 0 4px}h2{font-size:14px;margin:18px 0 6px}");
        sb.Append("table{border-collapse:collapse;width:100%;margin-bottom:12px}");
        sb.Append("th,td{border:1px solid #999;padding:4px 7px;text-align:left}");
        sb.Append("th{background:#e8e8e8}.n{text-align:right}.meta{color:#444;margin-bottom:10px}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>Proof-of-Play Certificate</h1>");
        sb.Append("<div class=\"meta\">");
        // Every interpolated name passes through Html, so characters such as < or & in advertiser
        // or campaign names cannot break the markup.
        sb.Append($"Advertiser: <b>{Html(p.AdvertiserName)}</b> &nbsp;&middot;&nbsp; Campaign: <b>{Html(p.CampaignName)}</b><br>");
        sb.Append($"Period: <b>{Html(PeriodLine(p))}</b> &nbsp;&middot;&nbsp; Quota: <b>{Html(QuotaLine(p))}</b><br>");
        sb.Append($"Generated: {Html(p.GeneratedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss", inv))}");
        sb.Append($" &nbsp;&middot;&nbsp; Total plays: <b>{p.TotalRows}</b>");
        sb.Append("</div>");

        sb.Append("<h2>Summary per clip</h2>");
        sb.Append("<table><tr><th>Content</th><th class=\"n\">Plays</th><th class=\"n\">Panels</th><th class=\"n\">Total screen</th><th class=\"n\">Total exposure</th></tr>");
        foreach (var c in p.Clips)
            sb.Append($"<tr><td>{Html(c.Media)}</td><td class=\"n\">{c.Plays}</td><td class=\"n\">{c.Reps}</td><td class=\"n\">{Html(FormatDur(c.ScreenSec))}</td><td class=\"n\">{Html(FormatDur(c.ExposureSec))}</td></tr>");
        sb.Append("</table>");

        sb.Append("<h2>Per display</h2>");
        sb.Append("<table><tr><th>Display</th><th class=\"n\">Plays</th><th class=\"n\">Total screen</th></tr>");
        foreach (var d in p.Displays)
            sb.Append($"<tr><td>{Html(d.Display)}</td><td class=\"n\">{d.Plays}</td><td class=\"n\">{Html(FormatDur(d.ScreenSec))}</td></tr>");
        sb.Append("</table>");

        // The heading is written as raw HTML, so its ampersand is pre-encoded as &amp; rather than
        // sent through Html.
        sb.Append("<h2>Play log &mdash; exact date &amp; time each clip aired</h2>");
        sb.Append("<table><tr><th>Date</th><th>Time</th><th>Content</th><th>Display</th><th class=\"n\">Panels</th><th class=\"n\">Duration</th></tr>");
        foreach (var l in p.Log)
        {
            var t = l.TimestampUtc.ToLocalTime();
            sb.Append($"<tr><td>{t.ToString("dd-MM-yyyy", inv)}</td><td>{t.ToString("HH:mm:ss", inv)}</td>");
            sb.Append($"<td>{Html(l.Media)}</td><td>{Html(l.Display)}</td><td class=\"n\">{l.Repetitions}</td><td class=\"n\">{Html(FormatDur(l.DurationSec))}</td></tr>");
        }
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Builds a file-name slug: trim, lower-case, then replace every non-ASCII letter or digit,
    /// including accented letters, with '-'. For example, "Summer Sale 50%!" becomes
    /// "summer-sale-50--", then "summer-sale-50" once the edge hyphens are trimmed. Null, blank or
    /// all-symbol names fall back to "campaign".
    /// </summary>
    private static string Slug(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "campaign";
        var lower = s.Trim().ToLowerInvariant();
        var arr = lower.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray();
        var r = new string(arr).Trim('-');
        while (r.Contains("--")) r = r.Replace("--", "-");
        return string.IsNullOrEmpty(r) ? "campaign" : r;
    }

    /// <summary>
    /// The content type and disposition must be set before WriteAsync starts the response; headers
    /// cannot change once the body has begun.
    /// </summary>
    private static async Task Write(HttpContext ctx, string contentType, string filename, string body, CancellationToken ct)
    {
        ctx.Response.ContentType = contentType;
        // The file name is not quoted, which relies on callers passing names without spaces,
        // quotes or semicolons, as both handlers do.
        ctx.Response.Headers.ContentDisposition = "attachment; filename=" + filename;
        await ctx.Response.WriteAsync(body, ct);
    }

    /// <summary>
    /// Any range other than "today" or "week", including null, is labelled "All time"; WindowLabel
    /// handles "custom" before this is reached.
    /// </summary>
    private static string RangeLabel(string? range) => range switch
    {
        "today" => "Today",
        "week"  => "Last 7 days",
        _       => "All time",
    };

    private static string WindowLabel(SponsorReport r)
    {
        // A custom window shows its UTC bounds in server local time, with an ellipsis for an open
        // end.
        if (r.Range != "custom") return RangeLabel(r.Range);
        var f = r.FromUtc?.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
        var t = r.ToUtc?.ToLocalTime().ToString("dd-MM-yyyy HH:mm");
        return $"{f ?? "…"} → {t ?? "…"}";
    }

    /// <summary>
    /// AssumeUniversal treats a string without an offset as UTC, and AdjustToUniversal shifts one
    /// with an offset to UTC. For example, a "+02:00" time comes back two hours earlier at offset
    /// zero. Null or text that won't parse yields null.
    /// </summary>
    private static DateTimeOffset? ParseUtc(string? iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d)
            ? d : null;

    // ---------- CSV -----------------------------------------------------
    private static string BuildCsv(SponsorReport r, int? media)
    {
        var inv = CultureInfo.InvariantCulture;
        // With a media id, summary and rows are filtered to it. The per-scene list is kept only in
        // that case and is otherwise empty, so the PER SCENE section appears only in single-clip
        // exports.
        var summary = (media is { } m1 ? r.Summary.Where(s => s.MediaId == m1) : r.Summary).ToList();
        var rows    = (media is { } m2 ? r.Rows.Where(x => x.MediaId == m2) : r.Rows).ToList();
        var byScene = (media is { } m3 ? r.ByScene.Where(b => b.MediaId == m3) : Enumerable.Empty<MediaSceneRow>()).ToList();

        var sb = new StringBuilder();
        sb.Append('\uFEFF'); // BOM so Excel recognises UTF-8
        sb.AppendLine("SPONSOR CONTENT DISPLAY REPORT");
        sb.AppendLine($"Range,{Csv(WindowLabel(r))}");
        // The clip name is taken from the first filtered summary row; it is skipped when the media
        // id matches nothing.
        if (media is not null && summary.Count > 0)
            sb.AppendLine($"Clip,{Csv(summary[0].Media)}");
        sb.AppendLine($"Generated,{r.GeneratedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss", inv)}");
        // The count is taken after the media filter, so it matches the log rows below rather than
        // the whole report.
        sb.AppendLine($"Total displays,{rows.Count}");
        sb.AppendLine();
        sb.AppendLine("SUMMARY per clip - panels (repeats) x plays x duration");
        sb.AppendLine("Content,Type,Panels,Plays,Avg duration (s),Total screen (s),Total exposure (panel-sec)");
        // Columns follow the header line: name, kind, reps, plays, average, total and exposure,
        // with numbers in invariant culture and up to two decimals.
        foreach (var s in summary)
            sb.AppendLine($"{Csv(s.Media)},{Csv(s.Kind)},{s.Reps},{s.Plays},{s.AvgDurSec.ToString("0.##", inv)},{s.TotalSec.ToString("0.##", inv)},{s.ExposureSec.ToString("0.##", inv)}");
        sb.AppendLine();
        if (byScene.Count > 0)
        {
            sb.AppendLine("PER SCENE - panels / plays of the selected clip in each scene");
            sb.AppendLine("Scene,Panels,Plays,Total screen (s),Total exposure (panel-sec)");
            foreach (var s in byScene)
                sb.AppendLine($"{Csv(s.Scene)},{s.Reps},{s.Plays},{s.TotalSec.ToString("0.##", inv)},{s.ExposureSec.ToString("0.##", inv)}");
            sb.AppendLine();
        }
        sb.AppendLine("DISPLAY LOG - exact date and time of each display");
        sb.AppendLine("Date,Time,Content,Panels,Scene,Playlist,Type,Duration (s)");
        foreach (var x in rows)
        {
            var t = x.TimestampUtc.ToLocalTime();
            sb.Append(t.ToString("dd-MM-yyyy", inv)).Append(',')
              .Append(t.ToString("HH:mm:ss", inv)).Append(',')
              .Append(Csv(x.Media)).Append(',')
              .Append(x.Repetitions).Append(',')
              .Append(Csv(x.Scene)).Append(',')
              .Append(Csv(x.Playlist)).Append(',')
              .Append(Csv(x.Kind)).Append(',')
              .Append(x.DurationSec.ToString("0.##", inv))
              .AppendLine();
        }
        return sb.ToString();
    }

    // ---------- HTML table (Excel-native) -------------------------------
    private static string BuildHtml(SponsorReport r, int? media)
    {
        // Uses the same media filtering as BuildCsv, so both formats show identical rows and
        // sections for a given request.
        var inv = CultureInfo.InvariantCulture;
        var summary = (media is { } m1 ? r.Summary.Where(s => s.MediaId == m1) : r.Summary).ToList();
        var rows    = (media is { } m2 ? r.Rows.Where(x => x.MediaId == m2) : r.Rows).ToList();
        var byScene = (media is { } m3 ? r.ByScene.Where(b => b.MediaId == m3) : Enumerable.Empty<MediaSceneRow>()).ToList();

        var sb = new StringBuilder();
        sb.Append("<html><head><meta charset=\"utf-8\"><style>");
        sb.Append("body{font-family:Arial,Helvetica,sans-serif;color:#111;font-size:12px}");
        sb.Append("h1{font-size:18px;margin:0 0 4px}h2{font-size:14px;margin:18px 0 6px}");
        sb.Append("table{border-collapse:collapse;width:100%;margin-bottom:12px}");
        sb.Append("th,td{border:1px solid #999;padding:4px 7px;text-align:left}");
        sb.Append("th{background:#e8e8e8}.n{text-align:right}.meta{color:#444;margin-bottom:10px}.sub{color:#777;font-size:10px}");
        sb.Append("</style></head><body>");
        sb.Append("<h1>Sponsor Content Display Report</h1>");
        sb.Append($"<div class=\"meta\">Range: <b>{Html(WindowLabel(r))}</b> &nbsp;&middot;&nbsp; ");
        // Like the CSV header, the clip label needs both a media id and at least one matching
        // summary row.
        if (media is not null && summary.Count > 0)
            sb.Append($"Clip: <b>{Html(summary[0].Media)}</b> &nbsp;&middot;&nbsp; ");
        sb.Append($"Generated: {Html(r.GeneratedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss", inv))}");
        sb.Append($" &nbsp;&middot;&nbsp; Total displays: <b>{rows.Count}</b></div>");

        sb.Append("<h2>Summary per clip &mdash; panels (repeats) &times; plays &times; duration</h2>");
        sb.Append("<table><tr><th>Content</th><th>Type</th><th class=\"n\">Panels</th><th class=\"n\">Plays</th><th class=\"n\">Avg dur</th><th class=\"n\">Total screen</th><th class=\"n\">Total exposure (panel-sec)</th></tr>");
        foreach (var s in summary)
        {
            sb.Append($"<tr><td>{Html(s.Media)}</td><td>{Html(s.Kind)}</td>");
            sb.Append($"<td class=\"n\">{s.Reps}</td><td class=\"n\">{s.Plays}</td>");
            sb.Append($"<td class=\"n\">{Html(Secs(s.AvgDurSec))}</td>");
            sb.Append($"<td class=\"n\">{Html(FormatDur(s.TotalSec))}</td>");
            // Under the exposure total, a small grey line shows the factors named in the table
            // heading: average duration × panels × plays.
            sb.Append($"<td class=\"n\">{Html(FormatDur(s.ExposureSec))}<div class=\"sub\">{Html(Secs(s.AvgDurSec))} &times; {s.Reps} &times; {s.Plays}</div></td></tr>");
        }
        sb.Append("</table>");

        // The scene table is written only when a media filter produced scene rows.
        if (byScene.Count > 0)
        {
            sb.Append("<h2>Per scene &mdash; panels / plays of the selected clip in each scene</h2>");
            sb.Append("<table><tr><th>Scene</th><th class=\"n\">Panels</th><th class=\"n\">Plays</th><th class=\"n\">Total screen</th><th class=\"n\">Total exposure</th></tr>");
            foreach (var s in byScene)
                sb.Append($"<tr><td>{Html(s.Scene)}</td><td class=\"n\">{s.Reps}</td><td class=\"n\">{s.Plays}</td><td class=\"n\">{Html(FormatDur(s.TotalSec))}</td><td class=\"n\">{Html(FormatDur(s.ExposureSec))}</td></tr>");
            sb.Append("</table>");
        }

        sb.Append("<h2>Display log &mdash; exact date &amp; time of each display</h2>");
        sb.Append("<table><tr><th>Date</th><th>Time</th><th>Content</th><th class=\"n\">Panels</th><th>Scene</th><th>Playlist</th><th>Type</th><th class=\"n\">Duration</th></tr>");
        foreach (var x in rows)
        {
            var t = x.TimestampUtc.ToLocalTime();
            sb.Append($"<tr><td>{t.ToString("dd-MM-yyyy", inv)}</td><td>{t.ToString("HH:mm:ss", inv)}</td>");
            sb.Append($"<td>{Html(x.Media)}</td><td class=\"n\">{x.Repetitions}</td><td>{Html(x.Scene)}</td><td>{Html(x.Playlist)}</td>");
            sb.Append($"<td>{Html(x.Kind)}</td><td class=\"n\">{Html(FormatDur(x.DurationSec))}</td></tr>");
        }
        sb.Append("</table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Shows one decimal with a trailing "s", e.g. 12.34 becomes "12.3s". Zero or negative values
    /// show as "-".
    /// </summary>
    private static string Secs(double sec)
        => sec <= 0 ? "-" : sec.ToString("0.#", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// Zero or negative values show as "-". Under a minute, the value is rounded to whole seconds
    /// ("42s"). Under an hour, it shows minutes and whole seconds, e.g. 125 gives "2m 5s". From an
    /// hour up, seconds are dropped and hours keep counting past a day, e.g. 5400 gives "1h 30m"
    /// and 90000 gives "25h 0m".
    /// </summary>
    private static string FormatDur(double sec)
    {
        if (sec <= 0) return "-";
        if (sec < 60) return $"{sec:0}s";
        var ts = TimeSpan.FromSeconds(sec);
        return ts.TotalHours < 1 ? $"{ts.Minutes}m {ts.Seconds}s" : $"{(int)ts.TotalHours}h {ts.Minutes}m";
    }

    /// <summary>
    /// CSV field quoting: a value containing a comma, quote, CR or LF is wrapped in quotes with
    /// inner quotes doubled, e.g. a"b,c becomes "a""b,c". Null or empty values give an empty field.
    /// </summary>
    internal static string Csv(string? v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') || v.Contains('\r')
            ? "\"" + v.Replace("\"", "\"\"") + "\""
            : v;
    }

    /// <summary>
    /// Null becomes an empty string, and WebUtility.HtmlEncode escapes &lt;, &gt;, &amp; and quotes
    /// so that values stay text inside table cells.
    /// </summary>
    private static string Html(string? v) => WebUtility.HtmlEncode(v ?? "");
}
