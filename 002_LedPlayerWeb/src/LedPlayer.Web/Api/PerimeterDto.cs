/*
 * Records that carry a display's cabinet grid, processing size, frame rate, render, brightness and
 * transition settings, its ordered segments and an optional BlindCabinets list, in the shape sent
 * to the player.
 */
namespace LedPlayer.Web.Api;

/// <summary>Display geometry and output settings sent to the player.</summary>
public record PerimeterDto(
    int Id,
    string Name,
    int CabinetWidthPx,
    int CabinetHeightPx,
    int CabinetsPerRow,
    int TotalCabinets,
    int ProcessingWidthPx,
    int ProcessingHeightPx,
    int TargetFps,
    string RenderMode,
    double Brightness,
    string TransitionType,
    int TransitionDurationMs,
    List<SegmentDto> Segments,
    List<int>? BlindCabinets);

public record SegmentDto(int Order, string Label, int Position, int StartCabinet, int CabinetCount);
