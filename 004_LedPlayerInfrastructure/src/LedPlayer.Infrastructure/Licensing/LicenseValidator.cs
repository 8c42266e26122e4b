/*
 * Holds what a license grants: licensed and trial flags, kind, optional limits, modules, expiry
 * and maintenance. Unlicensed is the shared default, with both flags false and covered
 * maintenance.
 */
using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Services;

public sealed record Entitlements(bool Licensed, bool Trial, LicenseKind Kind,
    int? MaxVideos, double? MaxMegapixels, double? MaxSquareMeters,
    string? Modules, DateTimeOffset? ValidUntil, MaintenanceInfo Maintenance)
{
    public static readonly Entitlements Unlicensed = new(false, false, default,
        null, null, null, null, null, MaintenanceInfo.Covered);

    public bool HasModule(string code) => LicenseModules.Covers(Modules, code);
}
