/*
 * Content built from HTML: a URL, inline markup or a template with JSON parameters. It also holds
 * an optional data source, the output size, the media asset it produced, refresh timing, and the
 * last render time and error.
 */
namespace LedPlayer.Domain;

public class HtmlSource
{
    /// <summary>
    /// A floor of 10 seconds, kept next to the default RefreshSeconds of 60. This class does not
    /// enforce it.
    /// </summary>
    public const int MinRefreshSeconds = 10;

    public int Id { get; set; }
    public string? Url { get; set; }
    public string? Html { get; set; }
    public string? TemplateKey { get; set; }
    public string? ParamsJson { get; set; }
    public int? DataSourceId { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public int? MediaAssetId { get; set; }
    public DateTimeOffset? LastRenderedAt { get; set; }
    public string? LastError { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Chooses which of Url, Html or TemplateKey applies. Inline is the default.
    /// </summary>
    public HtmlSourceMode Mode { get; set; } = HtmlSourceMode.Inline;
    public int RefreshSeconds { get; set; } = 60;
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
