/*
 * Layout and output settings for one LED perimeter: sport, kind, cabinet and processing sizes in
 * pixels, blind cabinets as text, offsets, frame rate, brightness, transition, and ordered
 * segments.
 */
namespace LedPlayer.Domain;

public class PerimeterConfig
{
    public int Id { get; set; }
    public int PixelPitchMm { get; set; }
    public int CabinetsPerRow { get; set; }
    public string? BlindCabinets { get; set; }
    public int AdditionalLeftOffset { get; set; }
    public int AdditionalTopOffset { get; set; }
    public string Name { get; set; } = "Default";
    public PerimeterKind Kind { get; set; } = PerimeterKind.Field;
    public Sport Sport { get; set; } = LedPlayer.Domain.Sport.Football;
    public LedRenderMode RenderMode { get; set; } = LedRenderMode.Continuous;
    /// <summary>
    /// With the defaults, a 1920-pixel processing width holds 1920 / 192 = 10 cabinets side by side
    /// at a height of 96.
    /// </summary>
    public int CabinetWidthPx { get; set; } = 192;
    public int CabinetHeightPx { get; set; } = 96;
    public int ProcessingWidthPx { get; set; } = 1920;
    public int ProcessingHeightPx { get; set; } = 96;
    public int TargetFps { get; set; } = 50;
    /// <summary>
    /// Brightness is a double that defaults to 1.0.
    /// </summary>
    public double Brightness { get; set; } = 1d;
    /// <summary>
    /// Fade lasting 300 ms is the default.
    /// </summary>
    public TransitionType TransitionType { get; set; } = LedPlayer.Domain.TransitionType.Fade;
    public int TransitionDurationMs { get; set; } = 300;
    public List<Segment> Segments { get; set; } = new();
}
