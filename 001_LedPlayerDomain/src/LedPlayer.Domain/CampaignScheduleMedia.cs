namespace LedPlayer.Domain;

public class CampaignScheduleMedia
{
    public int Id { get; set; }
    public int CampaignScheduleId { get; set; }
    public CampaignSchedule? CampaignSchedule { get; set; }
    public int? MediaAssetId { get; set; }
    public MediaAsset? MediaAsset { get; set; }
    public int Repetitions { get; set; } = 1;
}
