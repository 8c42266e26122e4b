/*
 * Declares a full playlist record with items, int-keyed media and locks, plus a lighter summary
 * record that gives only an item count.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LedPlayer.Web.Api;

/// <summary>
/// Record equality compares the List and Dictionary fields by reference, not contents, and
/// DemoReason defaults to null.
/// </summary>
public record PlaylistDto(
    int Id,
    string Name,
    bool IsQuickAction,
    bool HoldUntilTaken,
    PerimeterDto Perimeter,
    List<PlaylistItemDto> Items,
    Dictionary<int, MediaDto> Media,
    List<PanelLockDto> Locks,
    bool Demo,
    bool Tampered,
    string? DemoReason = null);

public record PlaylistSummaryDto(
    int Id,
    string Name,
    bool IsShortcut,
    bool IsQuickAction,
    int ItemCount);
