/*
 * Immutable positional records with value equality, holding data for device pairing, a server
 * hello, and control listings of displays, playlists and tickers.
 */
namespace LedPlayer.Shared;

public record PairClaimRequest(string Code, string Name, string Platform);
public record PairClaimResponse(int DeviceId, string Secret, string ServerName, string Version);
public record HelloResponse(string App, string Version, string ServerName, int Displays);
public record ControlDisplayDto(int Id, string Name, string Kind, int TotalCabinets, int BrightnessPct);
public record ControlPlaylistDto(int Id, string Name, int ItemCount, bool IsQuickAction, bool IsShortcut, int PanelOrder);
/// <summary>
/// DisplayId is nullable, so a ticker can have no display attached.
/// </summary>
public record ControlTickerDto(int Id, int? DisplayId, string Text, int Speed, int SegmentIndex, bool PauseUnder, bool IsActive);
