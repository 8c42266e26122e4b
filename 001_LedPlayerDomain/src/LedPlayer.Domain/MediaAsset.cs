/*
 * An uploaded or streamed media item: file names for the original, stored and normalized copies,
 * hashes, kind, size, duration, thumbnail, processing flags, and an optional campaign.
 */
namespace LedPlayer.Domain;

public class MediaAsset
{
    public int Id { get; set; }
    /// <summary>
    /// Sha256 is always a non-null string. The hash of the normalized copy is nullable and can stay
    /// null.
    /// </summary>
    public string? NormalizedSha256 { get; set; }
    public MediaKind Kind { get; set; }
    public int WidthPx { get; set; }
    public int HeightPx { get; set; }
    public double DurationSeconds { get; set; }
    public long SizeBytes { get; set; }
    public string? ThumbnailFileName { get; set; }
    public bool NormalizationCompleted { get; set; }
    public bool WatermarkApplied { get; set; }
    public string? StreamUrl { get; set; }
    public int? CampaignId { get; set; }
    public Campaign? Campaign { get; set; }
    public string OriginalFileName { get; set; } = "";
    public string StoredFileName { get; set; } = "";
    /// <summary>
    /// Starts as an empty string, while NormalizationCompleted starts false.
    /// </summary>
    public string NormalizedFileName { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public DateTimeOffset UploadedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// The only flag here that starts true.
    /// </summary>
    public bool AutoFitToPanel { get; set; } = true;
}
