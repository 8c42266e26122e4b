/*
 * Application-wide settings: setup and password flags, redundancy role and master link, the last
 * contact, licence and sync times, sync switches and the heartbeat interval.
 */
namespace LedPlayer.Domain;

public class AppConfig
{
    public bool SetupCompleted { get; set; }
    public bool RequirePassword { get; set; }
    /// <summary>
    /// No initializer, so this starts as Standalone, the enum's zero value.
    /// </summary>
    public RedundancyRole RedundancyRole { get; set; }
    public string? MasterAddress { get; set; }
    public string? RedundancySecret { get; set; }
    public DateTimeOffset? LastMasterContactUtc { get; set; }
    public DateTimeOffset? LastMasterLicensedUtc { get; set; }
    public DateTimeOffset? LastSyncUtc { get; set; }
    public string? LastSyncFingerprint { get; set; }
    public bool MirrorOverride { get; set; }
    public bool QuickActionsReset { get; set; }
    public bool SchedulerEnabled { get; set; }
    public int Id { get; set; } = 1;
    /// <summary>
    /// Interval in seconds, 15 unless changed.
    /// </summary>
    public int HeartbeatSeconds { get; set; } = 15;
    public bool AutoSyncEnabled { get; set; } = true;
}
