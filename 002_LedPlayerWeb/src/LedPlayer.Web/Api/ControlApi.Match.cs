/*
 * Turns a match-timer panel lock into the controller's DTO, with a current value that adds the
 * time since the timer was started to the stored accumulated seconds.
 */
using LedPlayer.Domain;
using LedPlayer.Shared;

namespace LedPlayer.Web.Api;

public static partial class ControlApi
{
    /// <summary>Match timer lock as the controller sees it; the current value counts the running time.</summary>
    private static ControlMatchDto ToMatchDto(PanelLock l)
    {
        var total = l.MatchAccumulatedSeconds;
        if (l.MatchRunningSince is { } since)
            total += (int)Math.Max(0, (DateTimeOffset.UtcNow - since).TotalSeconds);
        // Example: start 2700, accumulated 100 and running for 20 s gives a total of 120, so
        // count-down shows 2580 and count-up 2820. Count-down never goes below 0.
        var current = l.MatchDirection == MatchTimerDirection.CountDown
            ? Math.Max(0, l.MatchStartSeconds - total)
            : l.MatchStartSeconds + total;
        return new ControlMatchDto(l.Id, l.PerimeterConfigId, l.Name, (int)l.MatchDirection,
            l.MatchStartSeconds, l.MatchAccumulatedSeconds, l.MatchRunningSince is not null, current);
    }
}
