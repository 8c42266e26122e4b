/*
 * Pairs a fingerprint source name with its fingerprint, which may be null.
 */
namespace LedPlayer.Infrastructure.Services;

public sealed record MachineIdComponent(string Source, string? Fingerprint);
