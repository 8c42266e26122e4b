/*
 * A named playlist that can be scoped to a perimeter. Flags mark it as a shortcut, a quick action
 * or hold-until-taken, and it carries its panel position, button colour, timestamps and items.
 */
namespace LedPlayer.Domain;

public class Playlist
{
    public int Id { get; set; }
    public bool IsShortcut { get; set; }
    public bool IsQuickAction { get; set; }
    public bool HoldUntilTaken { get; set; }
    public int PanelOrder { get; set; }
    public string? ButtonColor { get; set; }
    public int? PerimeterConfigId { get; set; }
    public string Name { get; set; } = "New playlist";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Each PlaylistItem has its own Order field, and this list starts empty.
    /// </summary>
    public List<PlaylistItem> Items { get; set; } = new();
}
