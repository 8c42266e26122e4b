using System.Net;
using System.Text;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// HTML source page that the headless renderer turns into the source's image
/// (HtmlAssetService.PageUrlFor) and that "Open page" shows:
///   GET /api/html/page/{id}
///     Inline   → the source's HTML through HtmlTemplateEngine with its data source's fields/rows
///     Template → wwwroot/html-templates/{file} with the template fields over the data source's fields
///     Url      → redirect to the address
/// A fragment is wrapped in PageComposer at the source's size; a whole document is served as is.
/// </summary>
public static class HtmlApi
{
    public static void MapHtmlApi(this WebApplication app)
    {
        app.MapGet("/api/html/page/{id:int}", GetPageAsync);
    }

    private static async Task<IResult> GetPageAsync(int id, LedPlayerDbContext db, DataSourceService data,
        IWebHostEnvironment env, CancellationToken ct)
    {
        var s = await db.HtmlSources.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (s is null) return Results.NotFound();

        if (s.Mode == HtmlSourceMode.Url)
            return Uri.TryCreate(s.Url?.Trim(), UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
                ? Results.Redirect(u.AbsoluteUri)
                : Results.NotFound();

        string body;
        try
        {
            var d = await data.GetAsync(s.DataSourceId, ct);
            if (s.Mode == HtmlSourceMode.Template)
            {
                var tpl = HtmlTemplateCatalog.Find(s.TemplateKey ?? "");
                if (tpl is null) return Page(s, Note("Şablon yok: " + s.TemplateKey));
                string? template = await ReadTemplateAsync(env, tpl.File);
                if (template is null) return Page(s, Note("Şablon dosyası yok: " + tpl.File));

                // A template field the user changed wins over a same-named data field; a field left
                // empty or at its default gives way to the data source (weather: sicaklik…), else the default.
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in d.Fields) fields[key] = value;
                var defaults = tpl.Params.ToDictionary(p => p.Key, p => p.Default, StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in HtmlTemplateCatalog.ReadParams(tpl, s.ParamsJson))
                {
                    var def = defaults.GetValueOrDefault(key, "");
                    if (!string.IsNullOrWhiteSpace(value) && value != def) fields[key] = value;
                    else if (!fields.ContainsKey(key)) fields[key] = string.IsNullOrWhiteSpace(value) ? def : value;
                }
                body = HtmlTemplateEngine.Render(template, new TemplateData(fields, d.Rows));
            }
            else
            {
                body = HtmlTemplateEngine.Render(s.Html ?? "", d);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            body = Note("HTML çizilemedi: " + ex.Message);
        }
        return Page(s, body);
    }

    private static IResult Page(HtmlSource s, string body)
    {
        string html = body.Contains("<html", StringComparison.OrdinalIgnoreCase)
            ? body
            : PageComposer.Compose(s.Name.Length > 0 ? s.Name : "html", body,
                s.WidthPx > 0 ? s.WidthPx : 1920, s.HeightPx > 0 ? s.HeightPx : 96);
        return Results.Content(html, "text/html", Encoding.UTF8);
    }

    private static string Note(string message)
        => "<div style=\"padding:12px;font:600 20px Inter,sans-serif;color:#f87171\">" + WebUtility.HtmlEncode(message) + "</div>";

    // Template file under wwwroot/html-templates (read like GraphicApi reads graphic-templates).
    private static async Task<string?> ReadTemplateAsync(IWebHostEnvironment env, string fileName)
    {
        if (env.WebRootFileProvider?.GetFileInfo("html-templates/" + fileName) is { Exists: true } f)
        {
            await using var st = f.CreateReadStream();
            using var sr = new StreamReader(st, Encoding.UTF8);
            return await sr.ReadToEndAsync();
        }
        foreach (string root in new[] { env.WebRootPath, Path.Combine(env.ContentRootPath, "wwwroot"), Path.Combine(AppContext.BaseDirectory, "wwwroot") })
        {
            if (string.IsNullOrEmpty(root)) continue;
            string p = Path.Combine(root, "html-templates", fileName);
            if (File.Exists(p)) return await File.ReadAllTextAsync(p, Encoding.UTF8);
        }
        return null;
    }
}
