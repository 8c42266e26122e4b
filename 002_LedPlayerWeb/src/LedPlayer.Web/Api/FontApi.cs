/*
 * Publishes the installed fonts from the AppFonts table to browsers. One route builds a stylesheet
 * with an @font-face rule per font, sorted by family then weight. Each rule's src points at the
 * second route, which returns that font's file by id with an ETag and last-modified date.
 */
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Net.Http.Headers;
using System.Text;

namespace LedPlayer.Web.Api;

/// <summary>Player'larin ve onizleyicinin gercek yazi tipini alabilmesi icin font katalogu API'si.</summary>
public static class FontApi
{
    public static void MapFontApi(this WebApplication app)
    {
        var g = app.MapGroup("/api/fonts");

        g.MapGet("/fonts.css", GetCssAsync);
        g.MapGet("/file/{id:int}", GetFileAsync);
    }

    private static async Task<IResult> GetCssAsync(LedPlayerDbContext db)
    {
        var list = await db.AppFonts.AsNoTracking()
            .OrderBy(f => f.Family).ThenBy(f => f.Weight)
            .ToListAsync();

        var sb = new StringBuilder(256 + list.Count * 220);
        sb.AppendLine("/* LedPlayMeter — kurulu yazı tipleri. Üretilmiştir, elle düzenlemeyin. */");

        foreach (var f in list)
        {
            sb.AppendLine("@font-face {");
            sb.Append("  font-family: '").Append(CssString(f.Family)).AppendLine("';");
            // Any Style value other than exactly "italic", including null, is written as normal.
            sb.Append("  font-style: ").Append(f.Style == "italic" ? "italic" : "normal").AppendLine(";");
            sb.Append("  font-weight: ").Append(f.Weight).AppendLine(";");
            sb.AppendLine("  font-display: block;");
            // Example: Id 7 with file Roboto.woff2 yields url(/api/fonts/file/7) format('woff2'),
            // which GetFileAsync serves.
            sb.Append("  src: url(/api/fonts/file/").Append(f.Id).Append(") format('").Append(FormatOf(f.FileName)).AppendLine("');");

            // UnicodeRange is copied verbatim and only when it is not blank.
            if (!string.IsNullOrWhiteSpace(f.UnicodeRange))
            {
                sb.Append("  unicode-range: ").Append(f.UnicodeRange).AppendLine(";");
            }

            sb.AppendLine("}");
        }

        return Results.Text(sb.ToString(), "text/css", Encoding.UTF8);
    }

    private static async Task<IResult> GetFileAsync(int id, LedPlayerDbContext db, MediaStorageService storage)
    {
        var f = await db.AppFonts.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        if (f == null)
        {
            return Results.NotFound();
        }

        // Path.GetFileName drops any directory part of the stored name, so "sub/x.ttf" becomes
        // "x.ttf" before FontPath builds the full path.
        var safe = Path.GetFileName(f.FileName);
        var path = storage.FontPath(safe);

        if (!File.Exists(path))
        {
            return Results.NotFound();
        }

        // Example: id 7 with SizeBytes 48000 gives ETag "7-48000".
        var etag = new EntityTagHeaderValue($"\"{f.Id}-{f.SizeBytes}\"");

        return Results.File(path, ContentTypeOf(safe), lastModified: File.GetLastWriteTimeUtc(path), entityTag: etag);
    }

    /// <summary>
    /// Any extension not listed, or none at all, falls back to truetype, as ContentTypeOf falls
    /// back to font/ttf.
    /// </summary>
    private static string FormatOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".woff2" => "woff2",
        ".woff" => "woff",
        ".otf" => "opentype",
        _ => "truetype"
    };

    private static string ContentTypeOf(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".otf" => "font/otf",
        _ => "font/ttf"
    };

    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the added escape backslashes are not
    /// doubled again: O'Neil becomes O\'Neil.
    /// </summary>
    private static string CssString(string s) => s.Replace("\\", "\\\\").Replace("'", "\\'");
}
