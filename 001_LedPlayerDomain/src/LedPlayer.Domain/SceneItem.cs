/*
 * Places one media asset in a scene with a position order, horizontal offset, stretch width, and
 * layout flags for pinning, centring and stretching.
 */
namespace LedPlayer.Domain;

public class SceneItem
{
    public int Id { get; set; }
    public int SceneId { get; set; }
    public Scene? Scene { get; set; }
    public int MediaAssetId { get; set; }
    public MediaAsset? MediaAsset { get; set; }
    public int Order { get; set; }
    public int OffsetX { get; set; }
    public int StretchWidthPx { get; set; }
    public bool Pinned { get; set; }
    public bool Centerable { get; set; }
    public bool StretchVertically { get; set; }
    public bool StretchToCabinetGrid { get; set; }
    /// <summary>
    /// Play count, which starts at 1.
    /// </summary>
    public int Repetitions { get; set; } = 1;
}
