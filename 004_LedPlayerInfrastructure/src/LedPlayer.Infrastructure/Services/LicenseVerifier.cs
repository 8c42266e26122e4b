/*
 * Records maintenance status with optional end times and reports remaining grace days.
 */
using System;

namespace LedPlayer.Infrastructure.Services;

public sealed record MaintenanceInfo(
    MaintenanceStatus Status,
    DateTimeOffset? Until,
    DateTimeOffset? GraceEndsAt)
{
    public static readonly MaintenanceInfo Covered = new(MaintenanceStatus.Covered, null, null);
    /// <summary>
    /// Partial days round up, so 1.2 days left gives 2; a missing or past end gives 0.
    /// </summary>
    public int GraceDaysLeft(DateTimeOffset now) =>
        GraceEndsAt is { } g && g > now ? (int)Math.Ceiling((g - now).TotalDays) : 0;
}
