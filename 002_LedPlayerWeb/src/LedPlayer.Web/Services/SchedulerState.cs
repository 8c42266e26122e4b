namespace LedPlayer.Web.Services;

/// <summary>What the scheduler is running on one display: the playlist, the rule and when it ends.</summary>
public sealed record ZoneSchedule(int? ActivePlaylistId, string? ActivePlaylistName, string? RuleName, int? EndMinutes);

/// <summary>
/// Live state of the playlist scheduler, written by <see cref="SchedulerHostedService"/> and shown on the
/// control panel: whether scheduling is on and, per display, the rule now in force.
/// </summary>
public sealed class SchedulerState
{
    private IReadOnlyDictionary<int, ZoneSchedule> _zones = new Dictionary<int, ZoneSchedule>();

    public event Action? Changed;

    public bool Enabled { get; private set; }

    public ZoneSchedule? For(int displayId) => _zones.TryGetValue(displayId, out var z) ? z : null;

    public void Update(bool enabled, IReadOnlyDictionary<int, ZoneSchedule> zones)
    {
        var changed = enabled != Enabled || !zones.OrderBy(z => z.Key).SequenceEqual(_zones.OrderBy(z => z.Key));
        Enabled = enabled;
        _zones = zones;
        if (changed) Changed?.Invoke();
    }
}
