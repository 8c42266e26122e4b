/*
 * Holds the fixed list of match-graphic templates, each pairing a key and file with its parameter
 * defaults, built from the template's own parameters plus a shared styling set. Lookups go by key,
 * and stored parameter JSON is read by turning a graphic template into an HtmlTemplate so the HTML
 * catalog's reader does the work.
 */
namespace LedPlayer.Web.Services;

/// <summary>
/// Match-graphic template catalog (files under wwwroot/graphic-templates). Like
/// <see cref="HtmlTemplateCatalog"/>, each template declares its parameters with their defaults.
/// </summary>
public static class GraphicTemplateCatalog
{
    /// <summary>
    /// The template's own parameters come first, followed by the shared styling parameters with
    /// their defaults.
    /// </summary>
    private static GraphicParam[] Common(params GraphicParam[] own) =>
    [
        .. own,
        new("renk", "#ffffff"), new("vurgu_renk", "#fbbf24"),
        new("zemin", "grad"), new("zemin_renk", "#111e2f"), new("zemin_gorsel", ""), new("zemin_gorsel_sig", "cover"),
        new("yazi_boy", "84"), new("harf_aralik", "2"), new("bosluk", "26"), new("tekrar", "0"), new("yon", "auto"),
    ];

    public static readonly IReadOnlyList<GraphicTemplate> All =
    [
        new("motm", "motm.html", true, true, Common(new GraphicParam("ust_metin", "MAÇIN OYUNCUSU"), new GraphicParam("rozet_boy", "86"), new GraphicParam("kulup_boy", "0"))),
        new("goal", "goal.html", true, true, Common(new GraphicParam("ust_metin", "GOL"), new GraphicParam("rozet_boy", "86"), new GraphicParam("kulup_boy", "0"))),
        new("player", "player.html", true, true, Common(new GraphicParam("numara_goster", "1"), new GraphicParam("numara_renk", "#fbbf24"), new GraphicParam("rozet_boy", "86"))),
        new("banner", "banner.html", false, true, Common(new GraphicParam("metin", "SPONSORUMUZ"))),
    ];

    /// <summary>
    /// The first entry, "motm", so reordering All changes the default.
    /// </summary>
    public static GraphicTemplate Default => All[0];

    /// <summary>
    /// A null or blank key returns null without scanning; matching is exact and case-sensitive, so
    /// "Goal" finds nothing.
    /// </summary>
    public static GraphicTemplate? Find(string? key) =>
        string.IsNullOrWhiteSpace(key) ? null : All.FirstOrDefault(t => t.Key == key);

    /// <summary>Stored ParamsJson over the template's defaults, read as <see cref="HtmlTemplateCatalog.ReadParams"/> reads them.</summary>
    public static Dictionary<string, string> ReadParams(GraphicTemplate t, string? json) =>
        HtmlTemplateCatalog.ReadParams(
            new HtmlTemplate(t.Key, t.File, false, t.Params.Select(p => new TemplateParam(p.Key, p.Default)).ToList()), json);
}
