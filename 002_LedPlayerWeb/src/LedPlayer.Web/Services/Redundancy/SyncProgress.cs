namespace LedPlayer.Web.Services.Redundancy;

/// <summary>One recorded step of a sync operation (a red.st_* stage key and its detail).</summary>
public sealed record SyncStep(DateTimeOffset At, string Key, string? Detail = null, bool IsError = false);

/// <summary>
/// Observable state of one sync operation, for the operator to watch. Counter fields are read by
/// the UI with no further locking — a one-tick stale bar is not worth a lock per poll.
/// </summary>
public sealed class SyncProgress
{
    public SyncKind Kind { get; init; }
    public string Reason { get; init; } = "";
    /// <summary>True for the background hot loop: its "no change" passes are not operator events,
    /// so the UI can keep them out of the log without keeping a second list.</summary>
    public bool Auto { get; init; }
    /// <summary>
    /// Stamped at construction unless the initializer sets it.
    /// </summary>
    public DateTimeOffset StartedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? FinishedUtc { get; set; }

    /// <summary>Current stage key (red.st_*) and its human detail, if any.</summary>
    public string Stage { get; set; } = "red.st_prepare";
    public string? StageDetail { get; set; }

    public int Percent { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }

    public bool Cancelled { get; set; }
    public bool Failed { get; set; }
    /// <summary>Terminal catalogue key and its detail.</summary>
    public string? ResultKey { get; set; }
    public string? ResultDetail { get; set; }

    /// <summary>
    /// Setting Cancelled or Failed alone does not end the run; only FinishedUtc does.
    /// </summary>
    public bool IsRunning => FinishedUtc is null;
    /// <summary>
    /// While running this measures to the current clock, so it grows on every poll; once
    /// FinishedUtc is set it stays fixed.
    /// </summary>
    public TimeSpan Elapsed => (FinishedUtc ?? DateTimeOffset.UtcNow) - StartedUtc;

    /// <summary>
    /// Every step of the operation, kept as it happened, while it runs and after. Appended under
    /// its own lock because the run loop and the status poll read it from different threads.
    /// </summary>
    public List<SyncStep> Steps { get; } = [];

    public void Step(string key, string? detail = null, bool error = false)
    {
        lock (Steps) Steps.Add(new SyncStep(DateTimeOffset.UtcNow, key, detail, error));
    }

    public SyncStep[] StepsSnapshot()
    {
        // Copies the list under the same lock as Step, so the caller can enumerate the result
        // while the run loop keeps appending.
        lock (Steps) return [.. Steps];
    }
}
