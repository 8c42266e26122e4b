/*
 * Runs as a hosted loop that sends a status snapshot to the "controllers" SignalR group. It
 * subscribes to state and redundancy change events only while ExecuteAsync runs. Those handlers
 * only raise a shared flag, and the timer loop is the only place that sends.
 */
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Api;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace LedPlayer.Web.Services;

/// <summary>
/// Durum değişince mobil kumandalara güncel durumu gönderir. Değişiklikler
/// yalnızca işaretlenir; 500 ms aralıkla bir değişiklik varsa tek yayın yapılır.
/// </summary>
public class ControllerBroadcastService : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(500);
    private readonly PlayerStateService _state;
    private readonly RedundancyRuntime _redundancy;
    private readonly IHubContext<PlayerHub> _hub;
    private readonly ILogger<ControllerBroadcastService> _log;
    /// <summary>
    /// Holds 1 when a change has arrived since the last send and 0 otherwise. It is touched only
    /// through Interlocked because events may fire on other threads.
    /// </summary>
    private int _dirty;

    public ControllerBroadcastService(PlayerStateService state,
        RedundancyRuntime redundancy, IHubContext<PlayerHub> hub,
        ILogger<ControllerBroadcastService> log)
    {
        _state = state;
        _redundancy = redundancy;
        _hub = hub;
        _log = log;
    }

    /// <summary>
    /// The flag is set, not counted, so any burst of events between ticks yields one send.
    /// </summary>
    private void Mark() => Interlocked.Exchange(ref _dirty, 1);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _state.StateChanged += Mark;
        _redundancy.Changed += Mark;
        try
        {
            using var timer = new PeriodicTimer(Tick);
            while (await timer.WaitForNextTickAsync(ct))
            {
                // The flag is read and cleared in one step, so a change arriving during a send is
                // caught on the next tick. Because the flag is cleared first, a failed send is not
                // retried until another change comes in.
                if (Interlocked.Exchange(ref _dirty, 0) == 0) continue;
                try
                {
                    await _hub.Clients.Group("controllers").SendAsync(
                        "Status",
                        ControlApi.Snapshot(_state, _redundancy), ct);
                }
                catch (Exception ex)
                {
                    // A failed send is logged at debug level and does not stop the loop.
                    _log.LogDebug(ex, "Mobil kumanda durum yayını başarısız oldu.");
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Unsubscribing stops the event sources from calling Mark after this service ends.
            _state.StateChanged -= Mark;
            _redundancy.Changed -= Mark;
        }
    }
}
