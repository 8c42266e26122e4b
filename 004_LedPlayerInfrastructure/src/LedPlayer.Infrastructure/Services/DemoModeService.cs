/*
 * Holds an immutable plan value: four optional fields plus a trial flag.
 */
namespace LedPlayer.Infrastructure.Services;

public sealed record MasterPlan(int? Vids, double? Mp, double? M2, string? Mods, bool Trial);
