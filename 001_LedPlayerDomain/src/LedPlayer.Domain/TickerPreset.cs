/*
 * Scrolling ticker text with speed, order, flags and an optional perimeter.
 */
namespace LedPlayer.Domain;

public class TickerPreset
{
    public int Id { get; set; }
    public int? PerimeterConfigId { get; set; }
    public bool PauseUnder { get; set; }
    public bool IsActive { get; set; }
    public int Order { get; set; }
    public string Text { get; set; } = "";
    public int Speed { get; set; } = 120;
    /// <summary>
    /// Defaults to -1, while IsActive starts false.
    /// </summary>
    public int SegmentIndex { get; set; } = -1;
}
