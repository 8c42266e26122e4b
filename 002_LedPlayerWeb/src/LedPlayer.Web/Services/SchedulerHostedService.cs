using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// Playlist scheduler: while <c>AppConfig.SchedulerEnabled</c> is on, applies the active
/// <see cref="ScheduleRule"/>s by day and time to their displays. When a rule comes into force its
/// playlist starts on the display; when its window ends the display is stopped. A rule for a
/// specific date wins over weekday rules, then the higher priority, then the later start.
/// </summary>
public sealed class SchedulerHostedService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(15);

    private readonly IServiceScopeFactory _scopes;
    private readonly PlayoutCommands _playout;
    private readonly SchedulerState _state;
    private readonly ILogger<SchedulerHostedService> _log;
    // display id → playlist the scheduler started there
    private readonly Dictionary<int, int> _started = new();

    public SchedulerHostedService(IServiceScopeFactory scopes, PlayoutCommands playout, SchedulerState state,
        ILogger<SchedulerHostedService> log)
    {
        _scopes = scopes;
        _playout = playout;
        _state = state;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Tick);
        try
        {
            do
            {
                try { await TickAsync(DateTime.Now, ct); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log.LogWarning(ex, "Scheduler tick failed"); }
            }
            while (await timer.WaitForNextTickAsync(ct));
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The rule in force on a display at a local time, or null.</summary>
    public static ScheduleRule? Pick(IEnumerable<ScheduleRule> rules, int displayId, DateTime now)
    {
        var minute = now.Hour * 60 + now.Minute;
        var today = DateOnly.FromDateTime(now);
        // A window that ends at or before its start (22:00–02:00) runs past midnight: after
        // midnight it is still yesterday's rule, so yesterday is checked with the minute + 24 h.
        return rules
            .Where(r => r.IsActive && r.PerimeterConfigId == displayId)
            .Where(r => Covers(r, today, minute) || Covers(r, today.AddDays(-1), minute + 1440))
            .OrderByDescending(r => r.SpecificDate.HasValue)
            .ThenByDescending(r => r.Priority)
            .ThenByDescending(r => r.StartMinutes)
            .FirstOrDefault();
    }

    /// <summary>Whether a rule running on <paramref name="day"/> covers a minute counted from that day's midnight.</summary>
    private static bool Covers(ScheduleRule r, DateOnly day, int minute)
    {
        var end = r.EndMinutes <= r.StartMinutes ? r.EndMinutes + 1440 : r.EndMinutes;
        if (minute < r.StartMinutes || minute >= end) return false;
        var flag = (ScheduleDays)(1 << (((int)day.DayOfWeek + 6) % 7));   // Mon = 1 … Sun = 64
        return r.SpecificDate is { } d ? d == day : (r.Days & flag) != ScheduleDays.None;
    }

    /// <summary>One pass: reads the switch and the rules, starts or stops playlists, updates the state.</summary>
    public async Task TickAsync(DateTime now, CancellationToken ct = default)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var enabled = (await db.AppConfigs.AsNoTracking().FirstOrDefaultAsync(ct))?.SchedulerEnabled ?? false;
        var zones = new Dictionary<int, ZoneSchedule>();
        if (!enabled)
        {
            _started.Clear();
            _state.Update(false, zones);
            return;
        }

        var rules = await db.ScheduleRules.AsNoTracking().Where(r => r.IsActive).ToListAsync(ct);
        var names = await db.Playlists.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var displayIds = await db.PerimeterConfigs.AsNoTracking().Select(c => c.Id).ToListAsync(ct);
        foreach (var displayId in displayIds)
        {
            var rule = Pick(rules, displayId, now);
            if (rule is null)
            {
                if (_started.Remove(displayId))
                    await _playout.Stop(displayId, PlayoutCommands.SrcScheduler);
                continue;
            }
            var name = names.GetValueOrDefault(rule.PlaylistId);
            zones[displayId] = new ZoneSchedule(rule.PlaylistId, name, rule.Name, rule.EndMinutes);
            if (_started.GetValueOrDefault(displayId) != rule.PlaylistId)
            {
                _started[displayId] = rule.PlaylistId;
                await _playout.LoadPlaylist(displayId, rule.PlaylistId, name, PlayoutCommands.SrcScheduler);
            }
        }
        _state.Update(true, zones);
    }
}
