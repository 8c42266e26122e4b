/*
 * Immutable request payloads with value equality; most take a nullable DisplayId, while
 * BrightnessRequest requires one.
 */
namespace LedPlayer.Shared;

public record DisplayRequest(int? DisplayId);
public record PlaylistRequest(int? DisplayId, int PlaylistId);
/// <summary>
/// Percent has no range check here.
/// </summary>
public record BrightnessRequest(int DisplayId, int Percent);
public record TickerToggleRequest(int? DisplayId, int TickerId, bool Active);
public record TickerTextRequest(int? DisplayId, int TickerId, string Text);
public record MatchRequest(int LockId, string Action);
