/*
 * One log entry with level, category, code, optional detail, machine name, redundancy role, and a
 * UTC time.
 */
namespace LedPlayer.Domain;

public class SystemLog
{
    public int Id { get; set; }
    public SystemLogLevel Level { get; set; }
    public SystemLogCategory Category { get; set; }
    public string? Detail { get; set; }
    public string? Machine { get; set; }
    public RedundancyRole Role { get; set; }
    public DateTimeOffset At { get; set; } = DateTimeOffset.UtcNow;
    public string Code { get; set; } = "";
}
