/*
 * An advertiser's campaign with an optional start and end time, a quota setting, an active flag,
 * and the media assets attached to it.
 */
namespace LedPlayer.Domain;

public class Campaign
{
    public int Id { get; set; }
    public int AdvertiserId { get; set; }
    public Advertiser? Advertiser { get; set; }
    public DateTimeOffset? StartsAt { get; set; }
    public DateTimeOffset? EndsAt { get; set; }
    /// <summary>
    /// With no initializer this is None, the zero value, and QuotaTarget starts at 0.
    /// </summary>
    public QuotaKind QuotaKind { get; set; }
    public long QuotaTarget { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<MediaAsset> Media { get; set; } = new();
}
