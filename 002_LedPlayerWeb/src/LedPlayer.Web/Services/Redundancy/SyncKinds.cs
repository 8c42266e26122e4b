namespace LedPlayer.Web.Services.Redundancy;

/// <summary>Which sync a <see cref="SyncProgress"/> reports: the full content pull or the hot-state sync.</summary>
public enum SyncKind
{
    /// <summary>
    /// Full and Hot are the only kinds a SyncProgress can report.
    /// </summary>
    Full,
    Hot,
}

/// <summary>Result kind of a hot-state sync (<see cref="HotSyncResult"/>).</summary>
public enum HotSyncOutcome
{
    Applied,
    NoChange,
    Skipped,
    Mismatch,
    Failed,
    Deferred,
}
