namespace LedPlayer.Domain;

public class CampaignSchedule
{
    public int Id { get; set; }
    public int CampaignId { get; set; }
    public Campaign? Campaign { get; set; }
    public List<CampaignScheduleMedia> Media { get; set; } = new();
}
