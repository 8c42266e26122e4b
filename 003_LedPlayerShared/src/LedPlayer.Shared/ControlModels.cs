/*
 * Declares immutable positional records for control data: a bootstrap record bundles server
 * details, displays, playlists, tickers, match timers and a status snapshot that holds a list of
 * play states.
 */
using System.Collections.Generic;

namespace LedPlayer.Shared;

public record ControlMatchDto(
    int Id,
    int DisplayId,
    string Name,
    int Direction,
    int StartSeconds,
    int AccumulatedSeconds,
    bool Running,
    int CurrentSeconds);

/// <summary>
/// IsQuickAction defaults to false, so callers may omit it.
/// </summary>
public record ControlPlayStateDto(
    int DisplayId,
    bool Online,
    int? PlaylistId,
    string? PlaylistName,
    string? SceneName,
    int Index,
    int Size,
    bool IsPaused,
    bool PreloadReady,
    string? PreloadName,
    bool IsQuickAction = false);

public record ControlStatusDto(
    long AtMs,
    bool AnyPlayerOnline,
    List<ControlPlayStateDto> Displays,
    string? PeerUrl = null,
    bool TakenOver = false);

/// <summary>
/// Record equality compares the List members by reference, not by their contents.
/// </summary>
public record ControlBootstrapDto(
    string ServerName,
    string Version,
    bool MultiRegion,
    int? DefaultDisplayId,
    List<ControlDisplayDto> Displays,
    List<ControlPlaylistDto> Playlists,
    List<ControlTickerDto> Tickers,
    List<ControlMatchDto> MatchTimers,
    ControlStatusDto Status);
