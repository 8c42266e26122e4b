/*
 * Claims a run of cabinets on a perimeter, starting at StartCabinet and CabinetCount long, and
 * fills it with media, text, a clock or a match timer according to Kind. Only the fields for that
 * Kind apply.
 */
namespace LedPlayer.Domain;

public class PanelLock
{
    public int Id { get; set; }
    public int PerimeterConfigId { get; set; }
    public PerimeterConfig? PerimeterConfig { get; set; }
    public int StartCabinet { get; set; }
    public int? MediaAssetId { get; set; }
    public MediaAsset? MediaAsset { get; set; }
    public string? Text { get; set; }
    public string? TextColor { get; set; }
    public string? BgColor { get; set; }
    public string? ClockFormat { get; set; }
    /// <summary>
    /// Match timer state: direction, starting seconds, seconds accumulated so far, and a start time
    /// that is null when no run is recorded.
    /// </summary>
    public MatchTimerDirection MatchDirection { get; set; }
    public int MatchStartSeconds { get; set; }
    public int MatchAccumulatedSeconds { get; set; }
    public DateTimeOffset? MatchRunningSince { get; set; }
    public string Name { get; set; } = "";
    public PanelLockKind Kind { get; set; } = PanelLockKind.Media;
    public int CabinetCount { get; set; } = 1;
    /// <summary>
    /// Text size as a percentage, 70 by default.
    /// </summary>
    public int FontSizePct { get; set; } = 70;
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
