/*
 * A labelled part of a perimeter with its order, cabinet count and position.
 */
namespace LedPlayer.Domain;

public class Segment
{
    public int Id { get; set; }
    public int PerimeterConfigId { get; set; }
    public PerimeterConfig? PerimeterConfig { get; set; }
    public int Order { get; set; }
    public int CabinetCount { get; set; }
    public SegmentPosition Position { get; set; }
    public string Label { get; set; } = "";
}
