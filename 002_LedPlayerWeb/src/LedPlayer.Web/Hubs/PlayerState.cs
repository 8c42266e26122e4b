/*
 * Keeps thread-safe, in-memory per-display records of the last reported playback state, preview
 * state and preload status, plus a map from connection ids to display ids that decides which
 * displays are online. Subscribers to StateChanged get no arguments, so they re-read the
 * properties they need after each change.
 */
using System.Collections.Concurrent;

namespace LedPlayer.Web.Hubs;

/// <summary>
/// Last reported playback state from a player.
/// </summary>
public record PlayerState(
    string PlaylistName,
    int PlaylistIndex,
    int PlaylistSize,
    string SceneName,
    int SceneDuration,
    bool IsQuickAction,
    bool IsPaused,
    DateTimeOffset ReportedAt,
    int? PlaylistId = null,
    double? EpochMs = null,
    int? SceneId = null,
    double? SceneEndsAtMs = null);
    
public record PreloadInfo(
    int PlaylistId,
    string PlaylistName,
    bool Ready,
    string Error,
    DateTimeOffset ReportedAt);

public class PlayerStateService
{
    private readonly ConcurrentDictionary<int, PlayerState> _states = new();
    private readonly ConcurrentDictionary<int, PreloadInfo> _preloads = new();
    private readonly ConcurrentDictionary<int, PlayerState> _previewStates = new();
    /// <summary>
    /// Keyed by connection id, so one display can have several connections and stays online until
    /// all of them are removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _connections = new();

    public event Action? StateChanged;

    public bool AnyOnline => !_connections.IsEmpty;
    public bool IsOnline(int displayId) => _connections.Values.Contains(displayId);
    /// <summary>
    /// Counts connections, not displays: two connections for display 3 give 2 here, while
    /// OnlineDisplays lists 3 once.
    /// </summary>
    public int OnlineCount => _connections.Count;
    public IReadOnlyCollection<int> OnlineDisplays => _connections.Values.Distinct().ToList();

    public void AddConnection(string connectionId, int displayId)
    {
        // A reused connection id is moved to the new display and still raises the event.
        _connections[connectionId] = displayId;
        StateChanged?.Invoke();
    }

    public void RemoveConnection(string connectionId)
    {
        // The event fires only when the id was present, so repeated or unknown removals stay
        // silent.
        if (_connections.TryRemove(connectionId, out _))
            StateChanged?.Invoke();
    }

    /// <summary>
    /// Hands out the live dictionaries, so readers see later updates without copying.
    /// </summary>
    public IReadOnlyDictionary<int, PlayerState> States => _states;
    public IReadOnlyDictionary<int, PreloadInfo> Preloads => _preloads;

    // Returns null when no entry exists.
    public PlayerState? StateFor(int displayId) => _states.TryGetValue(displayId, out var state) ? state : null;
    public PreloadInfo? PreloadFor(int displayId) => _preloads.TryGetValue(displayId, out var preload) ? preload : null;

    public PlayerState? PreviewStateFor(int displayId) => _previewStates.TryGetValue(displayId, out var state) ? state : null;

    public void UpdateState(int displayId, PlayerState? state)
    {
        // Null deletes the entry; the event fires even when nothing was stored.
        if (state is null) _states.TryRemove(displayId, out _);
        else _states[displayId] = state;
        StateChanged?.Invoke();
    }

    public void UpdatePreload(int displayId, PreloadInfo? preload)
    {
        if (preload is null) _preloads.TryRemove(displayId, out _);
        else _preloads[displayId] = preload;
        StateChanged?.Invoke();
    }

    public void UpdatePreviewState(int displayId, PlayerState? state)
    {
        if (state is null) _previewStates.TryRemove(displayId, out _);
        else _previewStates[displayId] = state;
        StateChanged?.Invoke();
    }
}
