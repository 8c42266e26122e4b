/*
 * One media play recorded under a PlaybackEvent, with its playlist, scene, display, duration and
 * repeat count. Campaign and advertiser names are held as plain strings beside their ids.
 */
namespace LedPlayer.Domain;

public class MediaPlayback
{
    public int Id { get; set; }
    public int PlaybackEventId { get; set; }
    public PlaybackEvent? PlaybackEvent { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public int? PlaylistId { get; set; }
    public int? SceneId { get; set; }
    public int DisplayId { get; set; }
    public int? MediaAssetId { get; set; }
    /// <summary>
    /// DurationSec is a plain double, unlike the nullable duration on PlaybackEvent.
    /// </summary>
    public double DurationSec { get; set; }
    public int? CampaignId { get; set; }
    public string? CampaignName { get; set; }
    public int? AdvertiserId { get; set; }
    public string? AdvertiserName { get; set; }
    public string MediaName { get; set; } = "";
    /// <summary>
    /// Counts plays and starts at 1.
    /// </summary>
    public int Repetitions { get; set; } = 1;
}
