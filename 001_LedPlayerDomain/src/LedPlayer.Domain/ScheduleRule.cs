/*
 * Puts a playlist on a perimeter for a time window on chosen days or on one specific date, with a
 * priority.
 */
namespace LedPlayer.Domain;

public class ScheduleRule
{
    public int Id { get; set; }
    public int PerimeterConfigId { get; set; }
    public int PlaylistId { get; set; }
    /// <summary>
    /// Minutes after midnight. The defaults of 0 to 1440 cover the whole day, and Days defaults to
    /// All.
    /// </summary>
    public int StartMinutes { get; set; }
    public DateOnly? SpecificDate { get; set; }
    public int Priority { get; set; }
    public string Name { get; set; } = "";
    public ScheduleDays Days { get; set; } = ScheduleDays.All;
    public int EndMinutes { get; set; } = 1440;
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
