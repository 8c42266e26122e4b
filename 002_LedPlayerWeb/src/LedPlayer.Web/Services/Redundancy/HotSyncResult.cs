namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Outcome of a detailed sync compare once a manifest has arrived. Distinguishing "the files
/// are identical" from "I could not reach the primary" is load-bearing: callers must be able to
/// tell a replayable file set from one they should refuse.
/// </summary>
public sealed record HotSyncResult(
    HotSyncOutcome Outcome,
    string? Detail = null,
    string? Fingerprint = null,
    bool DisplaysChanged = false);
