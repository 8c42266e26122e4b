/*
 * Holds the in-memory state of a master/slave redundancy pair. It keeps the role, master address
 * and secret copied from AppConfig, the timestamps and fingerprints of master contact, licensing
 * and sync, mirror channel health, and a case-insensitive registry of known slaves keyed by name.
 * Load copies the config values. Reload also clears the slave registry when the role is not Slave,
 * then raises ConfigChanged and then Changed. Properties with public setters are written by
 * callers, who can raise Changed through NotifyChanged.
 */
using System.Collections.Concurrent;
using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Services;

public class RedundancyRuntime
{
    /// <summary>
    /// Window used by HasFreshMasterLicense: a slave stays licensed for 72 hours after
    /// LastMasterLicensedUtc.
    /// </summary>
    public static readonly TimeSpan LeaseGrace = TimeSpan.FromHours(72);

    public record SlaveInfo(
        string Name,
        string Address,
        string Version,
        DateTimeOffset LastSeen,
        bool AnyPlaying,
        int OnlineCount,
        bool InSync = false,
        DateTimeOffset? LastSyncUtc = null,
        string? Url = null);

    public int MirrorChannels; 

    public RedundancyRole Role { get; private set; }
    public string? MasterAddress { get; private set; }
    public string? Secret { get; private set; }
    public DateTimeOffset? LastMasterContactUtc { get; set; }
    public DateTimeOffset? LastMasterLicensedUtc { get; set; }
    public DateTimeOffset? LastSyncUtc { get; set; }
    public string? LastSyncFingerprint { get; set; }
    public long ClockOffsetMs { get; set; }
    public string? LastMasterVersion { get; set; }
    public string? LastError { get; set; }
    public string? MasterContentFingerprint { get; set; }
    public string? LastPulledHotFingerprint { get; set; }
    public bool LastMasterLicensed { get; set; }
    public record MasterPlayback(int DisplayId, int? PlaylistId, double? EpochMs, bool IsPaused);
    public IReadOnlyList<MasterPlayback> MasterPlaying { get; set; } = Array.Empty<MasterPlayback>();
    public bool AutoSyncPending { get; set; }
    public int ConsecutiveHeartbeatFailures { get; set; }
    public bool MasterLost { get; set; }
    public DateTimeOffset? MasterLostSince { get; set; }

    public bool MasterPlayerDown { get; set; }
    public DateTimeOffset? MasterPlayerDownSince { get; set; }

    /// <summary>
    /// Converts about 45 seconds of heartbeats into a failure count, with the interval floored at 5
    /// and the result floored at 2. For example, 15 s gives ceil(3.0)=3, 60 s gives ceil(0.75)=1
    /// raised to 2, and 1 s is treated as 5, giving 9.
    /// </summary>
    public int LostAfterFailures => Math.Max(2, (int)Math.Ceiling(45.0 / Math.Max(5, HeartbeatSeconds)));
    public int HeartbeatSeconds { get; private set; } = 15;
    public int MirrorConnectedChannels { get; set; }
    public int MirrorExpectedChannels { get; set; }
    /// <summary>
    /// Zero expected channels reads as unhealthy, so healthy needs at least one expected channel
    /// with every expected one connected.
    /// </summary>
    public bool MirrorHealthy => MirrorExpectedChannels > 0 && MirrorConnectedChannels >= MirrorExpectedChannels;
    public bool MirrorOverride { get; set; }
    public DateTimeOffset? MirrorOverrideSince { get; set; }
    /// <summary>
    /// True on a slave whose mirror override is still on although the master is no longer marked
    /// lost.
    /// </summary>
    public bool MasterBackWhileOverridden => IsSlave && MirrorOverride && !MasterLost;

    private readonly ConcurrentDictionary<string, SlaveInfo> _slaves
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns a snapshot array, so callers can enumerate it while other threads upsert or prune.
    /// </summary>
    public IReadOnlyCollection<SlaveInfo> Slaves => _slaves.Values.ToArray();
    public bool AutoSyncEnabled { get; private set; } = true;

    /// <summary>
    /// A name that differs only in case replaces the existing entry.
    /// </summary>
    public void UpsertSlave(SlaveInfo info) => _slaves[info.Name] = info;
    public SlaveInfo? GetSlave(string name) => _slaves.TryGetValue(name, out var s) ? s : null;
    public void PruneSlaves(DateTimeOffset olderThan)
    {
        // ConcurrentDictionary enumeration tolerates removals made during the loop.
        foreach (var kv in _slaves)
            if (kv.Value.LastSeen < olderThan)
                _slaves.TryRemove(kv.Key, out _);
    }

    public bool IsMaster => Role == RedundancyRole.Master;
    public bool IsSlave => Role == RedundancyRole.Slave;
    /// <summary>
    /// False on any non-slave role, or when no licensed contact was ever recorded.
    /// </summary>
    public bool HasFreshMasterLicense(DateTimeOffset now)
        => IsSlave
           && LastMasterLicensedUtc.HasValue
           && (now - LastMasterLicensedUtc.Value) < LeaseGrace;

    public event Action? Changed;
    public event Action? ConfigChanged;
    public MasterPlan? MasterPlan { get; set; }
    public void NotifyChanged() => Changed?.Invoke();

    public void Load(AppConfig cfg)
    {
        Role = cfg.RedundancyRole;
        MasterAddress = string.IsNullOrWhiteSpace(cfg.MasterAddress) ? null : cfg.MasterAddress.Trim();
        Secret = string.IsNullOrWhiteSpace(cfg.RedundancySecret) ? null : cfg.RedundancySecret;
        // Zero or negative values fall back to the 15-second default.
        HeartbeatSeconds = cfg.HeartbeatSeconds <= 0 ? 15 : cfg.HeartbeatSeconds;
        AutoSyncEnabled = cfg.AutoSyncEnabled;
        LastMasterContactUtc = cfg.LastMasterContactUtc;
        LastMasterLicensedUtc = cfg.LastMasterLicensedUtc;
        LastSyncUtc = cfg.LastSyncUtc;
        LastSyncFingerprint = cfg.LastSyncFingerprint;
        MirrorOverride = cfg.MirrorOverride;
        // Stamps the start time only when the override is newly on, so a reload keeps the original
        // since-time.
        if (MirrorOverride && MirrorOverrideSince == null)
            MirrorOverrideSince = DateTimeOffset.UtcNow;
    }

    public void Reload(AppConfig cfg)
    {
        Load(cfg);
        // The registry survives a reload only while the role is Slave.
        if (Role != RedundancyRole.Slave) _slaves.Clear();
        ConfigChanged?.Invoke();
        Changed?.Invoke();
    }

    public string? FreshestSlaveUrl()
        => _slaves.Values.Where(s => !string.IsNullOrEmpty(s.Url))
            .OrderByDescending(s => s.LastSeen).FirstOrDefault()?.Url;
}
