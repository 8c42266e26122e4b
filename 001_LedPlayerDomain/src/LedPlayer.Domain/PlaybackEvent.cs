/*
 * A playback event with its type, optional playlist and scene, an optional duration, and a
 * timestamp that defaults to now in UTC.
 */
namespace LedPlayer.Domain;

public class PlaybackEvent
{
    public int Id { get; set; }
    public PlaybackEventType Type { get; set; }
    public int? PlaylistId { get; set; }
    public int? SceneId { get; set; }
    public double? DurationSec { get; set; }
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
}
