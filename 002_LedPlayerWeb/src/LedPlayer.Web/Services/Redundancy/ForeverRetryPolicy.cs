using Microsoft.AspNetCore.SignalR.Client;

namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Mirror connections retry <b>forever</b>. The default policy gives up after ~2 minutes;
/// since a dead master is a normal event (that is the whole scenario), the mirrors have to
/// survive a long outage without anyone restarting them.
/// </summary>
public sealed class ForeverRetryPolicy : IRetryPolicy
{
    private static readonly int[] StepsMs = { 2000, 2000, 5000, 10000, 20000, 30000 };
    public TimeSpan? NextRetryDelay(RetryContext ctx)
    {
        // Clamping holds retry 5 onward at 30–31 s; never returning null means retries never stop.
        var i       = (int)Math.Min(ctx.PreviousRetryCount, StepsMs.Length - 1);
        // Adds 0–999 ms so mirrors don't reconnect in lockstep.
        int jitter  = Random.Shared.Next(0, 1_000);
        return TimeSpan.FromMilliseconds(StepsMs[i] + jitter);
    }
}
