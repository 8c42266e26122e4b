/*
 * A scheduled match tied to a perimeter configuration and, optionally, to a playlist. It holds the
 * title, competition, kickoff and slot length.
 */
namespace LedPlayer.Domain;

public class MatchEvent
{
    public int Id { get; set; }
    public string? Competition { get; set; }
    public int PerimeterConfigId { get; set; }
    public string? Notes { get; set; }
    public int? PlaylistId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// Kickoff defaults to the time the object is created, and slots default to 10 seconds.
    /// </summary>
    public DateTimeOffset KickoffAt { get; set; } = DateTimeOffset.UtcNow;
    public int SlotSeconds { get; set; } = 10;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
