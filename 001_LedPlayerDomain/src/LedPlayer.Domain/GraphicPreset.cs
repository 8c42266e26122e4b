/*
 * Settings for making a graphic from a template: an optional team, pixel size, font, JSON
 * parameters, and the last media asset produced along with the time it was made.
 */
namespace LedPlayer.Domain;

public class GraphicPreset
{
    public int Id { get; set; }
    public int? TeamId { get; set; }
    public Team? Team { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public string? FontFamily { get; set; }
    public string? ParamsJson { get; set; }
    /// <summary>
    /// These two stay null until a generated result is recorded.
    /// </summary>
    public int? LastMediaAssetId { get; set; }
    public DateTimeOffset? LastGeneratedAt { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to the key "motm", with font weight 500.
    /// </summary>
    public string TemplateKey { get; set; } = "motm";
    public int FontWeight { get; set; } = 500;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
