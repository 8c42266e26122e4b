/*
 * Declares an immutable positional record that holds one lock's settings, with Kind and
 * MatchDirection as plain ints.
 */
namespace LedPlayer.Web.Api;

public record PanelLockDto(
    int Id,
    string Name,
    int Kind,
    int StartCabinet,
    int CabinetCount,
    int? MediaAssetId,
    string? Text,
    string? TextColor,
    string? BgColor,
    int FontSizePct,
    string ClockFormat,
    int MatchDirection,
    int MatchStartSeconds,
    int MatchAccumulatedSeconds,
    DateTimeOffset? MatchRunningSince);
