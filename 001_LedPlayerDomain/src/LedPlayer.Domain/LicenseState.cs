/*
 * Licence status: key, holder, activation and expiry times, machine fingerprint, kind, trial
 * start, and when an uncovered build was first seen.
 */
namespace LedPlayer.Domain;

public class LicenseState
{
    public int Id { get; set; }
    public bool IsLicensed { get; set; }
    public string? LicenseKey { get; set; }
    public string? Holder { get; set; }
    public DateTimeOffset? ActivatedAt { get; set; }
    public DateTimeOffset? ValidUntil { get; set; }
    public string? MachineFingerprint { get; set; }
    /// <summary>
    /// No initializer, so this starts as Standard, the zero value.
    /// </summary>
    public LicenseKind Kind { get; set; }
    public DateTimeOffset? TrialStartedAt { get; set; }
    public DateTimeOffset? UncoveredBuildFirstSeenAt { get; set; }
}
