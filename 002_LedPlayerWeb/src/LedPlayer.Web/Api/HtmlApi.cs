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
                if (tpl is null) return Page(s, GraphicApi.Note("Şablon yok: " + s.TemplateKey));
                string? template = await GraphicApi.ReadTemplateAsync(env, tpl.File, "html-templates");
                if (template is null) return Page(s, GraphicApi.Note("Şablon dosyası yok: " + tpl.File));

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
            body = GraphicApi.Note("HTML çizilemedi: " + ex.Message);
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
}
