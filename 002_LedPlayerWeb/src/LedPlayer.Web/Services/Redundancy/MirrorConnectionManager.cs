using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;

namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// <b>The mirror side of redundancy.</b>
///
/// The mirror renders <b>nothing</b> by itself. It opens a SignalR connection UP to the master's
/// hidden hub and relays each command it receives into ITS OWN local PlayerHub. Because the
/// clients already listen there, they cannot tell the difference.
///
/// One connection per scope (one for all players, scope 0, and one per display) — so a
/// display-2-specific command is never relayed to a display-1 client.
/// </summary>
public sealed class MirrorConnectionManager : IAsyncDisposable
{
    private readonly IHubContext<PlayerHub>                    _hub;
    private readonly RedundancyRuntime                         _rt;
    private readonly IServiceScopeFactory                      _scopes;
    private readonly Microsoft.Extensions.Logging.ILogger      _log;
    private readonly SystemLogService                          _syslog;
    private readonly Func<CancellationToken, Task>?            _onLocksChanged;
    // Does the mirror have this playlist locally? If its playlist table missed a row
    // during the partition, the clients behind it would get nothing back — content
    // would appear gone from the mirror display. Verifying closes that gap. May pull
    // (returns true); returns false only when not even a pull could provide it.
    private readonly Func<int, CancellationToken, Task<bool>>? _ensurePlaylist;
    // The mirror's content copy went stale — the master re-keyed a playlist/scene/media
    // (PlaylistChanged / SceneChanged / MediaRefreshed), so the child files here were deleted and every player was told
    // to reload. The mirror must re-pull too, otherwise the reload lands on a playlist it
    // cannot find and the displays behind it go dark.
    private readonly Action<string, bool>?                     _onContentChanged;
    /// <summary>
    /// Scope 0's connection, the only one used for clock probes.
    /// </summary>
    private HubConnection?                                     _clockConn;
    private CancellationTokenSource?                           _cts;
    private bool                                               _clockInitialized;
    // Shutdown, not a bug. Cleared when the connection is deliberately replaced so we don't
    // mistake our own Dispose for losing the master.
    private bool                                               _stopping;

    private readonly List<(HubConnection Conn, int Scope)> _connections = new();

    public MirrorConnectionManager(IHubContext<PlayerHub> hub, RedundancyRuntime rt,
        IServiceScopeFactory scopes, Microsoft.Extensions.Logging.ILogger log,
        SystemLogService syslog, Func<CancellationToken, Task>? onLocksChanged = null,
        Func<int, CancellationToken, Task<bool>>? ensurePlaylist = null,
        Action<string, bool>? onContentChanged = null)
    {
        _syslog          = syslog;
        _hub             = hub;
        _rt              = rt;
        _scopes          = scopes;
        _log             = log;
        _onLocksChanged  = onLocksChanged;
        _ensurePlaylist  = ensurePlaylist;
        _onContentChanged = onContentChanged;
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Linked so DisposeAsync can stop the clock loop and playlist pulls without cancelling the
        // caller's token.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        await RebuildAsync(_cts.Token);
        // Not awaited; the loop runs until the linked token is cancelled.
        _ = ClockLoopAsync(_cts.Token);
    }

    /// <summary>
    /// (Re)open the mirror connections. Called again after a sync that changes the displays or the master settings —
    /// which may change the master address/secret, the scope set, or the whole identity.
    /// </summary>
    public async Task RebuildAsync(CancellationToken ct)
    {
        // Old channels are disposed first, so a rebuild never leaves duplicates; with no address
        // or secret it ends with no channels.
        await StopConnectionsAsync();

        if (string.IsNullOrEmpty(_rt.MasterAddress) || string.IsNullOrEmpty(_rt.Secret)) return;

        // Scope 0 always exists, plus one per display; displays 1 and 2 give channels 0, 1 and 2.
        var scopes = new List<int> { 0 };
        scopes.AddRange(await GetDisplayIdsAsync(ct));

        foreach (var scope in scopes)
        {
            var conn = BuildConnection(scope);
            _connections.Add((conn, scope));
            if (scope == 0) _clockConn = conn;
            // Connections start one after another; a failed start stays in the list for the health
            // loop to retry.
            await StartConnectionAsync(conn, scope, ct);
        }

        PublishHealth();
    }

    /// <summary>Health loop: reopen any connection that has fallen out. Survives master
    /// restarts and network flaps without anyone pressing anything.</summary>
    public async Task EnsureHealthyAsync(CancellationToken ct)
    {
        if (string.IsNullOrEmpty(_rt.MasterAddress) || string.IsNullOrEmpty(_rt.Secret)) return;

        // An empty list means no channel was ever built, so a full rebuild also picks up the scope
        // set.
        if (_connections.Count == 0) { await RebuildAsync(ct); return; }

        foreach (var (conn, scope) in _connections.ToArray())
        {
            // Only a Disconnected connection is restarted; StartAsync on a connecting or
            // reconnecting HubConnection throws.
            if (conn.State != HubConnectionState.Connected && conn.State != HubConnectionState.Reconnecting &&
                conn.State != HubConnectionState.Connecting)
            {
                _log.LogInformation("mirror channel {Scope} is {State} — reconnecting", scope, conn.State);
                await StartConnectionAsync(conn, scope, ct);
            }
        }
        PublishHealth();
    }

    private void PublishHealth()
    {
        _rt.MirrorExpectedChannels  = _connections.Count;
        _rt.MirrorConnectedChannels = _connections.Count(c => c.Conn.State == HubConnectionState.Connected);
    }

    // ==================================================================================
    //  Building a connection and wiring the relay
    // ==================================================================================

    private HubConnection BuildConnection(int scope)
    {
        var url = _rt.MasterAddress!.TrimEnd('/') + "/hubs/player";

        var conn = new HubConnectionBuilder()
            .WithUrl(url)
            // NO bounded retry cap. The default gives up after ~2 minutes, and a dead
            // master is a perfectly normal event here — that is exactly the scenario.
            .WithAutomaticReconnect(new ForeverRetryPolicy())
            .Build();

        // Re-register after an automatic reconnect. The master maps
        // connectionId -> instance in memory; a master restart forgets it would otherwise.
        conn.Reconnected += async _ => { try { await RegisterMirrorAsync(conn, scope); } catch (Exception ex) { _log.LogDebug(ex, "re-register failed"); } _syslog.Info(SystemLogCategory.Redundancy, "log.mirror_reconnected", $"kanal {scope}"); PublishHealth(); };
        // _stopping suppresses the warning for channels torn down by StopConnectionsAsync; health
        // is republished either way.
        conn.Closed += _ => { if (!_stopping) _syslog.Warn(SystemLogCategory.Redundancy, "log.mirror_channel_lost", $"kanal {scope}", TimeSpan.FromSeconds(30)); PublishHealth(); return Task.CompletedTask; };

        // Handlers are wired before StartAsync, so no message arrives unhandled.
        RegisterHandlers(conn, scope);
        return conn;
    }

    private void RegisterHandlers(HubConnection conn, int scope)
    {
        // Every handler that names a playlist relays AND makes sure this mirror holds that
        // playlist first — otherwise the relay lands on a mirror display with nothing to
        // play. (Hub-relayed commands don't carry content, so the next branch's own
        // playlist would be silently ignored.)
        conn.On<int, long>("LoadPlaylist", (id, ts)
            => RelayPlaylistCommand(scope, "LoadPlaylist", new object[] { id, ts }, epochIndex: 1));
        // TakePlaylist names no playlist, so it skips the ensure step and its epoch is argument 0.
        conn.On<long>("TakePlaylist", ts
            => Relay(scope, "TakePlaylist", new object[] { ts }, epochIndex: 0));
        conn.On<int,long>("TriggerQuickAction", (id, ts)
            => RelayPlaylistCommand(scope, "TriggerQuickAction", new object[] { id, ts }, epochIndex: 1));
        conn.On("EndQuickAction", () => Relay(scope, "EndQuickAction", Array.Empty<object>()));
        // PreloadPlaylist carries no epoch, so nothing is rewritten.
        conn.On<int>("PreloadPlaylist", id
            => RelayPlaylistCommand(scope, "PreloadPlaylist", new object[] { id }, epochIndex: -1));
        // Content edits now propagate: the master re-keys every changed playlist/scene
        // and file, tells its own players, and broadcasts these so the mirrors re-pull.
        // Without this the playlist table on a mirror went stale after the first edit.
        conn.On<int>("PlaylistChanged",   id => { _onContentChanged?.Invoke($"playlist #{id} düzenlendi", false); return Task.CompletedTask; });
        conn.On<int>("SceneChanged",      id => { _onContentChanged?.Invoke($"sahne #{id} düzenlendi", false); return Task.CompletedTask; });
        // The second argument is true only for a regenerated medium.
        conn.On<int>("MediaRefreshed",    id => { _onContentChanged?.Invoke($"medya #{id} yeniden üretildi", true); return Task.CompletedTask; });

        conn.On("Pause", () => Relay(scope, "Pause", Array.Empty<object>()));
        conn.On("Resume", () => Relay(scope, "Resume", Array.Empty<object>()));
        conn.On("Stop", () => Relay(scope, "Stop", Array.Empty<object>()));

        conn.On<int, string, int, int, bool>("ShowTicker",
            (tickerId, text, speed, segmentIndex, pauseUnder) => Relay(scope, "ShowTicker", new object[] { tickerId, text, speed, segmentIndex, pauseUnder }));
        conn.On<int>("HideTicker", tid => Relay(scope, "HideTicker", new object[] { tid }));
        conn.On("HideAllTickers", () => Relay(scope, "HideAllTickers", Array.Empty<object>()));

        conn.On("ShowCabinetTest", () => Relay(scope, "ShowCabinetTest", Array.Empty<object>()));
        conn.On("HideCabinetTest", () => Relay(scope, "HideCabinetTest", Array.Empty<object>()));

        // Brightness arrives as a DOUBLE — unbox it as double.
        conn.On<double>("SetBrightness", async b =>
        {
            await Relay(scope, "SetBrightness", new object[] { b });
            // Scope 0 addresses all players and maps to no display row, so only display scopes are
            // persisted.
            if (scope > 0) await PersistBrightnessAsync(scope, b);
        });

        // The master re-pushed its lock/hot state. Re-pull it now rather than per-field
        // events — a locks push without city/weather/hours would strand the sign, and a
        // full re-pull covers every field in one round trip.
        conn.On("LocksChanged", async () =>
        {
            // Without a callback the command is still relayed, just against the mirror's current
            // state.
            if (_onLocksChanged is not null)
            {
                // Re-pull the whole master state before relaying, so the per-field
                // handlers in PlayerHub (snap every player, clock-align schedules) act on
                // fresh locks rather than the mirror's last-known state.
                try { await _onLocksChanged(_cts?.Token ?? CancellationToken.None); }
                catch (Exception ex) { _log.LogDebug(ex, "hot-state pull failed"); }
            }
            await Relay(scope, "LocksChanged", Array.Empty<object>());
        });
    }

    /// <summary>
    /// The single place a relayed command is re-emitted locally.
    /// <paramref name="epochIndex"/> identifies which argument is the master's shared
    /// playback epoch and must be rewritten into this site's clock domain.
    /// </summary>
    public async Task Relay(int scope, string method, object?[] args, int epochIndex = -1)
    {
        // A stranded master may still have connections open to us. We drive the
        // displays then, so its echoes of playlist commands are dropped here — at the
        // relay, the one place every playback command crosses.
        if (_rt.MirrorOverride) return;

        // Only a boxed long is rewritten. Offset is local minus master, so master epoch 1_000_000
        // with offset +40 becomes 1_000_040 in local time.
        if (epochIndex >= 0 && args.Length > epochIndex && args[epochIndex] is long epoch)
            args[epochIndex] = epoch + _rt.ClockOffsetMs;

        // Scope 0 goes to the "players" group; any other scope goes to that display's group only.
        var group = scope == 0 ? "players" : PlayerHub.DisplayGroup(scope);
        await _hub.Clients.Group(group).SendCoreAsync(method, args);
    }

    /// <summary>
    /// A playback command that names a playlist. Ensure this mirror has the playlist, then
    /// relay. Without this the relay could land on a mirror display that has nothing to
    /// play — a playlist the master created during a partition, or one whose sync row is
    /// missing for any reason the delta sweeps did not reach. If the pull cannot provide
    /// it, the command is suppressed.
    /// </summary>
    private async Task RelayPlaylistCommand(int scope, string method, object?[] args, int epochIndex)
    {
        if (_rt.MirrorOverride) return;

        // The playlist id must be argument 0 as an int; all three callers put it there.
        if (_ensurePlaylist is not null && args.Length > 0 && args[0] is int playlistId)
        {
            bool have;
            try   { have = await _ensurePlaylist(playlistId, _cts?.Token ?? CancellationToken.None); }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { _log.LogDebug(ex, "ensure playlist failed"); have = true; }

            // Still missing even after a pull — the file is gone or the copy failed, a
            // genuinely broken content, not a sync problem. The command is dropped and logged.
            if (!have)
            {
                // Throttled to one entry per 30 seconds.
                _syslog.Error(SystemLogCategory.Redundancy, "log.mirror_missing_playlist", $"{method} #{playlistId}", TimeSpan.FromSeconds(30));
                return;
            }
        }
        await Relay(scope, method, args, epochIndex);
    }

    // ==================================================================================
    //  Registration / connect helpers
    // ==================================================================================

    private async Task RegisterMirrorAsync(HubConnection conn, int scope)
    {
        var ts   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The signature covers timestamp and scope, which binds each registration to its own
        // channel.
        var hash = RedundancyCrypto.Sign(_rt.Secret!, RedundancyCrypto.CanonicalMirror(ts, scope));
        await conn.InvokeAsync("RegisterAsMirror", ts, hash, scope);
    }

    private async Task StartConnectionAsync(HubConnection conn, int scope, CancellationToken ct)
    {
        try
        {
            await conn.StartAsync(ct);
            await RegisterMirrorAsync(conn, scope);
            _syslog.Info(SystemLogCategory.Redundancy, "log.mirror_connected", $"kanal {scope}", TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            // Caught per scope, so one failed channel does not stop the others from starting.
            _log.LogWarning(ex, "mirror connect failed (scope {Scope})", scope);
            _syslog.Warn(SystemLogCategory.Redundancy, "log.mirror_connect_fail", $"kanal {scope} — {ex.Message}", TimeSpan.FromMinutes(5));
            // The health loop retries this one on its next pass.
        }
    }

    // ==================================================================================
    //  Clock
    // ==================================================================================

    /// <summary>
    /// Probe the master's clock over the existing channel.
    ///
    /// Not one sample — EIGHT, keeping the fastest round trip. The error bound of a
    /// Cristian/NTP probe is half its round-trip time, so this does not smooth a noisy
    /// estimate, it SELECTS the least delayed one: several hundred ms of raw jitter on
    /// this LAN has to come down to tens for sub-frame agreement between displays.
    ///
    /// Known limitation: the offset assumes the forward and return paths are of equal
    /// length (Cristian). A one-directional bufferbloat episode can bias it, and
    /// min-of-N cannot remove a CONSTANT asymmetry.
    /// </summary>
    private async Task ClockLoopAsync(CancellationToken ct)
    {
        // Eight probes 3 s apart, about 24 s, then one every 15 s.
        int warmup = 8;                                   // fast refresh until we converge
        while (!ct.IsCancellationRequested)
        {
            try { await ProbeClockAsync(ct); } catch (Exception ex) { _log.LogDebug(ex, "clock probe failed"); }
            var delay = warmup > 0 ? TimeSpan.FromSeconds(3) : TimeSpan.FromSeconds(15);
            if (warmup > 0) warmup--;
            // On cancellation the delay throws; the catch lets the while condition end the loop.
            try { await Task.Delay(delay, ct); } catch { /* shutting down */ }
        }
    }

    private async Task ProbeClockAsync(CancellationToken ct)
    {
        var conn = _clockConn;
        if (conn is null || conn.State != HubConnectionState.Connected) return;

        const int N = 8;
        long bestRtt = long.MaxValue, bestOffset = 0;

        for (var i = 0; i < N; i++)
        {
            var sw  = System.Diagnostics.Stopwatch.GetTimestamp();
            long serverT;
            try   { serverT = await conn.InvokeAsync<long>("GetServerTime", ct); }
            catch { break; }
            var sw2 = System.Diagnostics.Stopwatch.GetTimestamp();

            // Stopwatch ticks to milliseconds; e.g. 200_000 ticks at a 10 MHz frequency is 20 ms.
            var rtt       = (long)((sw2 - sw) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            var localMid  = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Example: serverT 10_000, rtt 20 and local 10_050 give 10_050 − 10_010 = 40.
            var candidate = localMid - (serverT + rtt / 2);   // local - masterTime

            if (rtt < bestRtt) { bestRtt = rtt; bestOffset = candidate; }
        }

        // No successful sample leaves the current offset unchanged.
        if (bestRtt == long.MaxValue) return;

        // The first measurement seeds the estimate outright.
        if (!_clockInitialized) { _rt.ClockOffsetMs = bestOffset; _clockInitialized = true; return; }

        // A genuine step (bigger than 150 ms) follows at once: the observed playback
        // epochs are EXACT relationships between two sites' clocks, so a delayed
        // follower is exactly what threatens lockstep. Only sub-step differences get
        // smoothed.
        if (Math.Abs(bestOffset - _rt.ClockOffsetMs) > 150)
        {
            _rt.ClockOffsetMs = bestOffset;
            return;
        }

        // Converge under 3 ms-class noise. The epochs are exact observed
        // relationships, so no drift prediction is needed at this precision.
        _rt.ClockOffsetMs = (long)Math.Round(_rt.ClockOffsetMs * 0.6 + bestOffset * 0.4);
    }

    private async Task<List<int>> GetDisplayIdsAsync(CancellationToken ct)
    {
        // A fresh scope per call, because this manager holds no DbContext of its own.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // Every display kind is included, not just field displays.
        return await db.PerimeterConfigs.AsNoTracking().Select(p => p.Id).ToListAsync(ct);
    }

    /// <summary>The mirror's own operator can also change a display's brightness. Keep the
    /// local record in step, otherwise the sign and the operator's screen disagree.</summary>
    private async Task PersistBrightnessAsync(int displayId, double brightness)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var p  = await db.PerimeterConfigs.FirstOrDefaultAsync(x => x.Id == displayId);
            if (p is not null) { p.Brightness = brightness; await db.SaveChangesAsync(); }
        }
        catch (Exception ex) { _log.LogDebug(ex, "brightness persist failed"); }
    }

    // ==================================================================================
    //  Teardown
    // ==================================================================================

    private async Task StopConnectionsAsync()
    {
        // Set before disposal so the Closed handlers fired by it do not log a lost channel.
        _stopping = true;
        var old = _connections.ToArray();
        // Cleared before disposing, so health and the health loop no longer see the old channels.
        _connections.Clear();
        _clockConn = null;

        // Awaited, not fired: a forgotten DisposeAsync keeps the old HubConnection alive and
        // reconnecting, which the next Rebuild then doubles up on.
        foreach (var (conn, _) in old)
            try { await conn.DisposeAsync(); } catch { /* already gone */ }

        _stopping = false;
        PublishHealth();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelled first, so the clock loop and pending pulls stop before the channels go away.
        try { _cts?.Cancel(); } catch { /* already disposed */ }
        await StopConnectionsAsync();
        _cts?.Dispose();
    }
}
