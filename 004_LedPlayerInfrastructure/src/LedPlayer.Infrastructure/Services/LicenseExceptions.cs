namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Carried on LicenseLimitException so callers can branch on which cap was hit rather than parse
/// the message.
/// </summary>
public enum LicenseLimitKind
{
    /// <summary>The per-user license cap is exhausted.</summary>
    Licenses,
    /// <summary>The per-user concurrent-activation cap is exhausted.</summary>
    Activations,
    /// <summary>The plan's cap on stored videos is exhausted.</summary>
    VideoSlots
}

/// <summary>Thrown when the user is already at a cap, telling which cap was
/// hit (a machine/activation limit is not the same as a license limit).</summary>
public sealed class LicenseLimitException(
    LicenseLimitKind kind, int have, int max) : Exception(
        kind == LicenseLimitKind.Licenses
            ? $"License limit reached: you have {have} of {max}."
            : $"Activation limit reached: you have {have} of {max} active.")
{
    public LicenseLimitKind Kind { get; } = kind;
    /// <summary>
    /// Have and Max are the counts quoted in the message, e.g. 3 of 3.
    /// </summary>
    public int Have { get; } = have;
    public int Max { get; } = max;
}
