/*
 * An installed font face: family, weight, style, stored file, size and optional subset or Unicode
 * range, with where it came from and when it was added.
 */
namespace LedPlayer.Domain;

public class AppFont
{
    public int Id { get; set; }
    public string? Subset { get; set; }
    public string? UnicodeRange { get; set; }
    public long SizeBytes { get; set; }
    public string Family { get; set; } = "";
    /// <summary>
    /// Defaults: weight 400, style "normal", source "upload".
    /// </summary>
    public int Weight { get; set; } = 400;
    public string Style { get; set; } = "normal";
    public string FileName { get; set; } = "";
    public string Source { get; set; } = "upload";
    public DateTimeOffset AddedAt { get; set; } = DateTimeOffset.UtcNow;
}
