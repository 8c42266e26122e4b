/*
 * Holds a fixed catalog of HTML zone templates, each with a key, a page file, a NeedsRows flag and
 * string parameters with default values. Find looks a template up by key. DefaultParamsJson writes
 * a template's defaults as one flat JSON object, and ReadParams lays stored JSON over those
 * defaults. Every declared key is therefore always present, and feeding DefaultParamsJson output
 * back into ReadParams returns the defaults unchanged.
 */
using System.Text.Json;

namespace LedPlayer.Web.Services;

/// <summary>
/// Every parameter value is a string, whatever it means, such as a colour, a date or a score.
/// </summary>
public sealed record TemplateParam(string Key, string Default);

/// <summary>
/// NeedsRows is true only for news and pricelist, whose pages list data rows.
/// </summary>
public sealed record HtmlTemplate(string Key, string File, bool NeedsRows, IReadOnlyList<TemplateParam> Params);

/// <summary>
/// HTML bölgesi şablon kataloğu. Her şablon, varsayılan değerleriyle birlikte
/// özelleştirilebilen parametrelerini (yazı, renk, hedef tarih...) tanımlar.
/// </summary>
public static class HtmlTemplateCatalog
{
    /// <summary>
    /// Template keys must stay unique because Find returns the first match. Parameter keys within a
    /// template must also stay unique, even ignoring case, or the ToDictionary calls throw.
    /// </summary>
    public static readonly IReadOnlyList<HtmlTemplate> All =
    [
        new("clock", "clock.html", false,
            [new TemplateParam("renk", "#e5e7eb")]),
        new("countdown", "countdown.html", false,
            [new TemplateParam("etiket", "KALAN SÜRE"),
             new TemplateParam("hedef", "2026-12-31T23:59"),
             new TemplateParam("renk", "#fbbf24")]),
        new("scoreboard", "scoreboard.html", false,
            [new TemplateParam("ev", "EV"), new TemplateParam("ev_skor", "0"),
             new TemplateParam("dep", "DEPLASMAN"), new TemplateParam("dep_skor", "0"),
             new TemplateParam("alt_metin", "1. YARI"), new TemplateParam("renk", "#ffffff")]),
        new("weather", "weather.html", false,
            [new TemplateParam("sehir", "İSTANBUL"), new TemplateParam("sicaklik", "--"),
             new TemplateParam("birim", "°C"), new TemplateParam("durum", ""),
             new TemplateParam("alt_metin", ""), new TemplateParam("renk", "#38bdf8")]),
        new("news", "news.html", true, // veri satırları gerekir
            [new TemplateParam("baslik", "HABER"),
             new TemplateParam("bos_metin", "Veri yok"), new TemplateParam("renk", "#f87171")]),
        new("pricelist", "pricelist.html", true, // fiyat satırları gerekir
            [new TemplateParam("baslik", "MENÜ"), new TemplateParam("bos_metin", "Veri yok"),
             new TemplateParam("renk", "#2dd4bf"), new TemplateParam("fiyat_renk", "#fbbf24")]),
        new("sponsor", "sponsor.html", false,
            [new TemplateParam("metin", "SPONSORUMUZ"), new TemplateParam("logo_url", ""),
             new TemplateParam("renk", "#ffffff"), new TemplateParam("zemin", "#000000")]),
        new("announcement", "announcement.html", false,
            [new TemplateParam("metin", "DUYURU METNİ"), new TemplateParam("renk", "#ffffff"),
             new TemplateParam("zemin", "#000000")]),
    ];

    /// <summary>
    /// Null or blank keys return null. Matching is ordinal and case-sensitive, so "Clock" finds
    /// nothing.
    /// </summary>
    public static HtmlTemplate? Find(string key) =>
        string.IsNullOrWhiteSpace(key) ? null : All.FirstOrDefault(t => t.Key == key);

    /// <summary>Şablonun varsayılan parametreleri JSON olarak.</summary>
    public static string DefaultParamsJson(HtmlTemplate t) =>
        JsonSerializer.Serialize(t.Params.ToDictionary(p => p.Key, p => p.Default));

    /// <summary>Saklanan ParamsJson'dan parametreleri okur; boşsa varsayılan değerlerle. Bozuk JSON
    /// da varsayılana düşer — yapılandırma ekranı her zaman tam bir parametre seti gösterebilsin.</summary>
    public static Dictionary<string, string> ReadParams(HtmlTemplate t, string? json)
    {
        // The case-insensitive comparer makes a stored "RENK" replace the "renk" default instead
        // of adding a second entry.
        var values = t.Params.ToDictionary(p => p.Key, p => p.Default, StringComparer.OrdinalIgnoreCase);
        // Null, empty or whitespace JSON yields just the defaults.
        if (string.IsNullOrWhiteSpace(json)) return values;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an object, such as an array or number, is ignored in favour of
            // the defaults.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return values;
            // Stored keys the template does not declare are kept as well. Non-string values become
            // their JSON text, so {"ev_skor": 3} gives "3".
            foreach (var p in doc.RootElement.EnumerateObject())
                values[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? p.Value.GetString() ?? ""
                    : p.Value.ToString();
        }
        catch (JsonException) { }
        // Parse reads the whole text before any assignment, so malformed JSON returns the defaults
        // untouched.
        return values;
    }
}
