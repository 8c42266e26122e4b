/*
 * An advertiser with optional contact details and notes, an active flag, a UTC creation time and
 * the list of campaigns it owns, which starts empty.
 */
namespace LedPlayer.Domain;

public class Advertiser
{
    public int Id { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Notes { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Campaign> Campaigns { get; set; } = new();
}
