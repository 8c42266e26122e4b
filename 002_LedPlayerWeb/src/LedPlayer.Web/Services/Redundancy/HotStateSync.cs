/*
 * Defines immutable records for a hot state snapshot: a fingerprint string, a list of lock entries
 * and an optional list of key/value UI settings.
 */
namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Ui defaults to null, so a caller may leave it out.
/// </summary>
public sealed record HotStateDto(
    string Fingerprint,
    List<HotLockDto> Locks,
    List<UiSettingDto>? Ui = null);

public sealed record UiSettingDto(string Key, string Value);

public sealed record HotLockDto(
    int Id, int PerimeterConfigId, string Name,
    int Kind, int StartCabinet, int CabinetCount, int? MediaAssetId,
    string? Text, string TextColor, string BgColor, int FontSizePct, string ClockFormat,
    int MatchDirection, int MatchStartSeconds, int MatchAccumulatedSeconds, DateTimeOffset? MatchRunningSince,
    bool IsActive, DateTimeOffset CreatedAt);
