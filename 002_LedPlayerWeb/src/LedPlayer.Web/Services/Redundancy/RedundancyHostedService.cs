using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Orchestrates backup (yedek) sync. Watches <see cref="RedundancyRuntime"/>: when this server is a slave it
/// spawns the mirror connection, sends periodic signed heartbeats, and runs the hot/content sync; when master
/// it watches for slaves that have gone silent.
/// </summary>
public sealed class RedundancyHostedService : BackgroundService
{
    private readonly RedundancyRuntime _rt;
    private readonly IHubContext<PlayerHub> _hub;
    private readonly IServiceScopeFactory _scopes;
    private readonly PlayerStateService _players;
    private readonly IHttpClientFactory _httpFactory;
    private readonly RedundancySyncService _sync;
    private readonly IMachineFingerprintService _fingerprint;
    private readonly ServerUrlService _selfUrl;
    private readonly SystemLogService _syslog;
    private readonly ILogger<RedundancyHostedService> _log;

    private MirrorConnectionManager? _mirror;
    /// <summary>
    /// MinValue lets the first auto sync of the process pass the 5-minute limiter.
    /// </summary>
    private DateTimeOffset _lastAutoSync = DateTimeOffset.MinValue;
    private string? _lastSeenFp;
    private int _stableCount;

    // Hot-sync bookkeeping: a master fingerprint we could not converge must not be retried on every
    // heartbeat; we back off until the fingerprint changes.
    private string? _hotGaveUpFp;
    /// <summary>
    /// Consecutive Failed pull outcomes for the current fingerprint; reset by Applied, NoChange or
    /// reaching the give-up threshold.
    /// </summary>
    private int _hotFailures;
    private const int HotGiveUpAfterFailures = 3;

    // Debounce for immediate (push-triggered) hot syncs.
    private CancellationTokenSource? _hotDebounce;
    private bool _hotFilesToo;

    public RedundancyHostedService(RedundancyRuntime rt, IHubContext<PlayerHub> hub,
        IServiceScopeFactory scopes, PlayerStateService players, IHttpClientFactory httpFactory,
        RedundancySyncService sync, IMachineFingerprintService fingerprint, ServerUrlService selfUrl,
        SystemLogService syslog, ILogger<RedundancyHostedService> log)
    {
        _rt = rt;
        _hub = hub;
        _scopes = scopes;
        _players = players;
        _httpFactory = httpFactory;
        _sync = sync;
        _fingerprint = fingerprint;
        _selfUrl = selfUrl;
        _syslog = syslog;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // A single session task runs at a time. Role/config changes cancel the active session, and the loop
        // waits for it to end before starting the next one, so two sessions never call StartAsync concurrently
        // on the mirror connection.
        while (!stop.IsCancellationRequested)
        {
            using var session = CancellationTokenSource.CreateLinkedTokenSource(stop);
            // A late ConfigChanged after the using has disposed the source would throw from
            // Cancel; the swallow keeps that out of the raiser.
            void onConfigChanged() { try { session.Cancel(); } catch { } }
            _rt.ConfigChanged += onConfigChanged;

            try
            {
                if (_rt.IsSlave)
                {
                    await RunSlaveSessionAsync(session.Token);
                }
                else if (_rt.IsMaster)
                {
                    await RunMasterWatchAsync(session.Token);
                }
                else
                {
                    // Neither slave nor master: park until a config change or host stop cancels
                    // the token, which restarts the loop.
                    await Task.Delay(Timeout.Infinite, session.Token);
                }
            }
            catch (OperationCanceledException) { /* restart loop for new role/config */ }
            catch (Exception ex)
            {
                _log.LogError(ex, "redundancy session error");
                // Back-off waits on stop, not on the session token, so a config change during
                // those 5 s does not cut it short; this stops a failing session from spinning.
                try { await Task.Delay(TimeSpan.FromSeconds(5), stop); } catch { }
            }
            finally
            {
                _rt.ConfigChanged -= onConfigChanged;
            }
        }
    }

    private async Task RunMasterWatchAsync(CancellationToken ct)
    {
        // Log when the master server becomes active
        _syslog.Info(SystemLogCategory.Redundancy, "log.role_master");

        // Names a loss has already been logged for, compared case-insensitively; Add returns false
        // for a known name, so each loss logs once until the slave is seen again.
        var offline = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Example: HeartbeatSeconds 10 gives 30 s of silence before a slave counts as
                // lost; values under 5 are raised to 5, giving 15 s.
                var timeout = TimeSpan.FromSeconds(Math.Max(5, _rt.HeartbeatSeconds) * 3);
                var now = DateTimeOffset.UtcNow;
                foreach (var s in _rt.Slaves)
                {
                    var isOffline = (now - s.LastSeen) > timeout;
                    if (isOffline && offline.Add(s.Name))
                        _syslog.Error(SystemLogCategory.Redundancy, "log.slave_lost", $"{s.Name} — {(int)(now - s.LastSeen).TotalSeconds} sn sessiz");
                    else if (!isOffline)
                        offline.Remove(s.Name);
                }
            }
            catch (Exception ex) { _log.LogDebug(ex, "master watch failed"); }

            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { throw; }
        }
    }

    private async Task RunSlaveSessionAsync(CancellationToken ct)
    {
        // Without an address or a secret there is nothing to connect to or sign with; park until
        // the config changes.
        if (string.IsNullOrEmpty(_rt.MasterAddress) || string.IsNullOrEmpty(_rt.Secret))
        {
            await Task.Delay(Timeout.Infinite, ct);
            return;
        }

        _syslog.Info(SystemLogCategory.Redundancy, "log.role_slave", _rt.MasterAddress);

        // Reset the per-session detectors: the first-contact log line and the master player-window watch
        // (the heartbeat failure counter itself lives on the singleton so the UI can read it)
        _firstContactLogged = false;
        _masterPlayersGoneBeats = 0;
        _lastBeatHadPlayback = false;

        // The debounce callback gets the session token, so scheduled hot syncs die with this
        // session.
        var mirror = new MirrorConnectionManager(_hub, _rt, _scopes, _log, _syslog,
            c => _sync.PullHotStateAsync(c),
            (id, c) => _sync.EnsurePlaylistAsync(id, c),
            (reason, filesToo) => ScheduleHotSync(reason, filesToo, ct));
        try
        {
            // Published before StartAsync so the health check and sync paths can reach the
            // connection while it starts.
            _mirror = mirror;
            // No proactive pull before going online: the heartbeat's hotStateFingerprint triggers the first hot
            // sync as soon as it lands. If a heartbeat fails, the loop below logs it and retries every cycle.
            await mirror.StartAsync(ct);

            using var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(20);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await HeartbeatOnceAsync(http, ct);

                    await MaybeAutoSyncAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    _rt.LastError = ex.Message;
                    _log.LogDebug(ex, "heartbeat/sync failed");
                    NoteHeartbeatFailure(ex.Message);
                }

                // Independent of heartbeat success: if our connection to the master dropped, reconnect now instead
                // of waiting for the next heartbeat.
                try
                {
                    if (_mirror is not null)
                        await _mirror.EnsureHealthyAsync(ct);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { _log.LogDebug(ex, "mirror health check failed"); }

                // The interval never drops below 5 s, even if HeartbeatSeconds is configured
                // lower.
                try { await Task.Delay(TimeSpan.FromSeconds(Math.Max(5, _rt.HeartbeatSeconds)), ct); }
                catch (OperationCanceledException) { throw; }
            }
        }
        finally
        {
            // Cleared before disposal so no other path picks up the connection while it is being
            // disposed.
            _mirror = null;
            if (mirror is not null) await mirror.DisposeAsync();
        }
    }

    /// <summary>
    /// Fallback full content sync: when enabled, and only for a master content fingerprint the hot sync gave up
    /// on, wait until the same fingerprint was seen in 3 consecutive beats, then pull and apply it. A successful
    /// sync resets the counter; therefore there are no loops in the absence of changes. When auto sync is
    /// disabled (local editing mode), fingerprint comparison is disabled entirely.
    /// </summary>
    private async Task MaybeAutoSyncAsync(CancellationToken ct)
    {
        if (!_rt.AutoSyncEnabled)
        {
            // Content sync disabled: we do not compare fingerprints or alarm on "pending sync" because the backup
            // should be able to edit local assets.
            _stableCount = 0;
            // Tracking the fingerprint while disabled means re-enabling starts the stable count
            // against the current value.
            _lastSeenFp = _rt.MasterContentFingerprint;
            _rt.AutoSyncPending = false; // Clear the "out of sync" warning left behind by a previously-enabled state
            return;
        }

        // No content writes while the mirror override is armed: the backup runs the show, and a flapping master
        // must not push playlists into it.
        if (_rt.MirrorOverride)
        {
            _stableCount = 0;
            _rt.AutoSyncPending = false;
            return;
        }

        // Master content fingerprint, received with the heartbeat
        var fp = _rt.MasterContentFingerprint;
        // No fingerprint from the master yet: the pending flag is left as it was.
        if (string.IsNullOrEmpty(fp)) return;

        // Already synchronized: storage is up-to-date
        if (fp == _rt.LastSyncFingerprint) { _stableCount = 0; _lastSeenFp = fp; _rt.AutoSyncPending = false; return; }

        // The master has content this backup has not synced yet, and the UI must warn the operator
        _rt.AutoSyncPending = true;

        // The hot sync handles this fingerprint unless it gave up on it; only then fall back to the full sync
        if (fp != _hotGaveUpFp) return;

        // STABLE detection: If the fingerprint is the same as the last beat, the counter is incremented, otherwise
        // restarted (the assets might be changing on the master)
        if (fp == _lastSeenFp) _stableCount++;
        else { _stableCount = 1; _lastSeenFp = fp; }

        // Example: with a 10 s heartbeat, the given-up fingerprint must stay unchanged for about
        // 30 s before the full sync runs.
        if (_stableCount < 3) return;                 // Should see a stable state in 3 consecutive heartbeats

        // Do not sync during playback: postponed silently until playback ends, since the sync would otherwise
        // apply a new playlist immediately and interrupt playback.
        if (_players.States.Count > 0) return;

        // Safety limiter: at most one sync every 5 minutes (clock accuracy / risk of loops)
        if (DateTimeOffset.UtcNow - _lastAutoSync < TimeSpan.FromMinutes(5)) return;

        // Stamped before the sync, so a skipped or failed attempt also waits the full 5 minutes.
        _lastAutoSync = DateTimeOffset.UtcNow;

        var (ok, msg) = await _sync.SyncFromMasterAsync(true, ct);
        _log.LogInformation("auto-sync {Result}: {Msg}", ok ? "ok" : "skip", msg);

        if (ok)
        {
            _stableCount = 0;                         // After changes, measure the new state.
            // A full sync may replace displays - rebuild the mirrored player windows.
            if (_mirror is not null)
            {
                try { await _mirror.RebuildAsync(ct); }
                catch (Exception ex) { _log.LogDebug(ex, "mirror rebuild after sync failed"); }
            }
        }
    }

    /// <summary>
    /// Defers a hot sync triggered outside the regular heartbeat cycle: ~2 seconds of quiet, so a burst of
    /// changes turns into ONE pull.
    /// </summary>
    private void ScheduleHotSync(string reason, bool filesToo, CancellationToken sessionCt)
    {
        if (filesToo) _hotFilesToo = true;
        // Taking the old source with Exchange means each pending timer is cancelled and disposed
        // once; its delay then throws OperationCanceledException and that task ends quietly, so
        // only the newest call reaches the pull.
        var old = Interlocked.Exchange(ref _hotDebounce, null);
        try { old?.Cancel(); old?.Dispose(); } catch { }
        var cts = CancellationTokenSource.CreateLinkedTokenSource(sessionCt);
        _hotDebounce = cts;
        // CancellationToken.None lets the task always start, so cancellation is seen inside the
        // body and handled by its own catch instead of faulting an unobserved task.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(2), cts.Token);
                // filesToo is passed as false on purpose: the request is carried by _hotFilesToo
                // (set above), which RunHotSyncAsync ORs in and clears, so a files request from
                // any call in the burst survives even though only the last call's task runs.
                await RunHotSyncAsync(reason, filesToo: false, cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { _log.LogDebug(ex, "scheduled hot sync failed"); }
        }, CancellationToken.None);
    }

    /// <summary>Hot sync bookkeeping shared by the heartbeat cycle and the event-driven trigger.</summary>
    private async Task<HotSyncResult> RunHotSyncAsync(string reason, bool filesToo, CancellationToken ct)
    {
        // The pending files flag is consumed here even if the pull then fails; a later pull only
        // checks files again if it is asked for them again.
        var withFiles = filesToo || _hotFilesToo;
        _hotFilesToo = false;

        var r = await _sync.PullContentAsync(reason, waitForGate: false, checkFilesEvenIfUnchanged: withFiles, outerCt: ct);
        switch (r.Outcome)
        {
            case HotSyncOutcome.Applied:
                _hotFailures = 0;
                _hotGaveUpFp = null;
                // Changed displays need the backup's live player windows rebuilt.
                if (r.DisplaysChanged && _mirror is not null)
                {
                    try { await _mirror.RebuildAsync(ct); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { _log.LogDebug(ex, "mirror rebuild after hot sync failed"); }
                }
                break;
            case HotSyncOutcome.NoChange:
                _hotFailures = 0;
                break;
            case HotSyncOutcome.Mismatch:
                // The master's content could not be reproduced here: stop repeating
                _hotGaveUpFp = r.Fingerprint;
                break;
            case HotSyncOutcome.Failed:
                // Upon repeated transfer failures, stop for this fingerprint (the next change or successful
                // sync will reset _hotGaveUpFp)
                if (++_hotFailures >= HotGiveUpAfterFailures)
                {
                    // The outcome may carry no fingerprint; falling back to the latest master
                    // fingerprint lets the fp != _hotGaveUpFp check in MaybeAutoSyncAsync match
                    // and start the full-sync fallback.
                    _hotGaveUpFp = r.Fingerprint ?? _rt.MasterContentFingerprint;
                    _hotFailures = 0;
                }
                break;
        }
        return r;
    }

    /// <summary>
    /// Registers one failed heartbeat and, once the configured threshold is reached, declares the master lost:
    /// the watchdog logs it, arms the mirror override and tells every page. Keeping the counter purely on the
    /// singleton lets the UI show the same number the watchdog acts on.
    /// </summary>
    private void NoteHeartbeatFailure(string reason)
    {
        _rt.ConsecutiveHeartbeatFailures++;
        // Only the first failure of a streak is logged as a warning, so a long outage does not
        // flood the system log.
        if (_rt.ConsecutiveHeartbeatFailures == 1)
            _syslog.Warn(SystemLogCategory.Redundancy, "log.heartbeat_fail", reason);

        // Example: with LostAfterFailures = 3 the third consecutive failure declares the master
        // lost; later failures return here without repeating the alarm.
        if (_rt.MasterLost || _rt.ConsecutiveHeartbeatFailures < _rt.LostAfterFailures)
            return;

        _rt.MasterLost = true;
        _rt.MasterLostSince = DateTimeOffset.UtcNow;

        _log.LogWarning("MASTER LOST after {N} failed heartbeats ({Reason}). Playback continues on backup; " +
                        "mirror override armed so a returning master cannot take the show back.",
            _rt.ConsecutiveHeartbeatFailures, reason ?? "unknown");
        _syslog.Error(SystemLogCategory.Redundancy, "log.master_lost",
            $"{_rt.ConsecutiveHeartbeatFailures} ardışık başarısız kalp atışı — {reason ?? "sebep bilinmiyor"}");

        // Runs synchronously up to its first await, so the in-memory override is already set when
        // this line returns; the config-row write finishes later and handles its own errors.
        _ = ArmOverrideAsync();
        _rt.NotifyChanged();
    }

    /// <summary>
    /// Arms the mirror override both in memory (immediate) and in the config row (so it survives a restart).
    /// </summary>
    private async Task ArmOverrideAsync()
    {
        // Already armed: also skips the config-row write and keeps the original
        // MirrorOverrideSince.
        if (_rt.MirrorOverride) return;
        _rt.MirrorOverride = true;
        _rt.MirrorOverrideSince = DateTimeOffset.UtcNow;
        _syslog.Warn(SystemLogCategory.Redundancy, "log.override_armed");
        _rt.NotifyChanged();

        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            // Only the first config row is updated; with no row the override lives in memory only
            // and is gone after a restart.
            var cfg = await db.AppConfigs.FirstOrDefaultAsync();
            if (cfg is not null && !cfg.MirrorOverride)
            {
                cfg.MirrorOverride = true;
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex) { _log.LogDebug(ex, "persist mirror override failed"); }
    }

    /// <summary>
    /// A heartbeat got through: clear the outage counter, and when it had tripped the watchdog announce the
    /// recovery - switching back is a deliberate operator decision, never automatic (see
    /// <see cref="RedundancyRuntime.MasterLost"/>).
    /// </summary>
    private void NoteHeartbeatSuccess()
    {
        if (_rt.MasterLost)
        {
            var downSeconds = _rt.MasterLostSince is { } s ? (DateTimeOffset.UtcNow - s).TotalSeconds : 0;
            _log.LogWarning("Master is back after {Down:0} s. Control stays on backup until the operator " +
                            "resumes mirroring.", downSeconds);
            _syslog.Warn(SystemLogCategory.Redundancy, "log.master_back", $"{downSeconds:0} sn kesinti");
            _rt.MasterLost = false;
            _rt.MasterLostSince = null;
            _rt.NotifyChanged();
        }

        // Diagnostics only: the first successful heartbeat of a session is logged as the connection; a success
        // after failures below the watchdog threshold gets one info line.
        if (!_firstContactLogged)
        {
            _firstContactLogged = true;
            _syslog.Info(SystemLogCategory.Redundancy, "log.master_connected", _rt.MasterAddress);
        }
        else if (_rt.ConsecutiveHeartbeatFailures > 0)
        {
            _syslog.Info(SystemLogCategory.Redundancy, "log.heartbeat_recovered",
                $"{_rt.ConsecutiveHeartbeatFailures} başarısız atıştan sonra");
        }

        _rt.MasterLost = false;
        _rt.MasterLostSince = null;
        _rt.ConsecutiveHeartbeatFailures = 0;
    }
    private bool _firstContactLogged;

    // Player-window outage bookkeeping (see TrackMasterPlayerPresence)
    private int _masterPlayersGoneBeats;
    private bool _lastBeatHadPlayback;
    private const int PlayerDownAfterBeats = 2;

    /// <summary>
    /// Watches `playersOnline` and arms the mirror override when the master server is still answering but none of
    /// its player windows are connected while it had playback in progress - i.e. the running app crashed or was
    /// closed. Uses the heartbeat envelope we already have - no new endpoint on the master. PlayerDownAfterBeats
    /// consecutive zero beats rides out the gap right after a player restarts.
    /// </summary>
    private void TrackMasterPlayerPresence(int? playersOnline)
    {
        // A reply without playersOnline leaves every counter untouched, so such a master never
        // trips the player-down watch.
        if (playersOnline is not { } online) return;

        if (online > 0)
        {
            _masterPlayersGoneBeats = 0;
            // Reads this beat's playback because MasterPlaying is assigned before this method is
            // called; any entry not marked paused counts as running.
            _lastBeatHadPlayback = _rt.MasterPlaying.Any(p => p.IsPaused != true); // at least one "running" entry
            if (_rt.MasterPlayerDown)
            {
                _rt.MasterPlayerDown = false;
                _rt.MasterPlayerDownSince = null;
                _log.LogWarning("Master player is back online. Control stays on backup until the operator " +
                                "resumes mirroring.");
                _syslog.Info(SystemLogCategory.Redundancy, "log.master_player_back");
                _rt.NotifyChanged();
            }
            return;
        }

        // zero player windows: only meaningful when the master was rendering a playlist a beat before (so a server that
        // never had players never trips this)
        if (!_lastBeatHadPlayback || _rt.MasterPlayerDown) return;
        // With PlayerDownAfterBeats = 2 the first zero beat only counts to 1; the second
        // consecutive one trips the alarm.
        if (++_masterPlayersGoneBeats < PlayerDownAfterBeats) return;

        _rt.MasterPlayerDown = true;
        _rt.MasterPlayerDownSince = DateTimeOffset.UtcNow;
        _log.LogWarning("MASTER PLAYER DOWN: primary server is up but its player windows disappeared " +
                        "mid-playback ({Beats} consecutive heartbeats). Mirror override armed; controls are now " +
                        "enabled on this backup.", _masterPlayersGoneBeats);
        _syslog.Error(SystemLogCategory.Redundancy, "log.master_player_down", $"{_masterPlayersGoneBeats} ardışık kalp atışı boyunca master player yok");

        _ = ArmOverrideAsync();
        _rt.NotifyChanged();
    }

    /// <summary>
    /// The master's live playback of one display, as carried in the heartbeat reply.
    /// </summary>
    private sealed record MasterPlayingDto(int displayId, int? playlistId, double? epochMs, bool isPaused);

    /// <summary>
    /// Sends one signed heartbeat to the master, verifies the signed reply and applies the master's state
    /// (licence, content fingerprints, live playback, plan snapshot, provisioned key).
    /// </summary>
    private async Task HeartbeatOnceAsync(HttpClient http, CancellationToken ct)
    {
        // TrimEnd keeps a configured trailing slash from producing a double slash in the path.
        var url = _rt.MasterAddress.TrimEnd('/') + "/api/redundancy/heartbeat";
        var machineName = Environment.MachineName;
        var version = AppVersion();
        var anyPlaying = _players.States.Count > 0;
        var onlineCount = _players.OnlineCount;
        var ourAddress = _selfUrl.LanBaseUrl();
        // bind to the MACHINE: the master's backup-seat comparison must see a per-machine fingerprint
        var machineFp = _fingerprint.GetFingerprint();
        // advertise our last synced content fingerprint so the master can see whether this server has caught up
        var ourFp = _rt.LastSyncFingerprint;

        // Serialized once to bytes: the exact bytes that are signed are the bytes that are sent,
        // so never re-serialize the body between signing and sending.
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            machineName, address = ourAddress, version, anyPlaying, onlineCount, fingerprint = machineFp,
            syncFingerprint = ourFp, url = ourAddress,
            lastSyncMs = _rt.LastSyncUtc?.ToUnixTimeMilliseconds(),
        });

        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The path string must stay identical to the one in url; the master rebuilds the canonical
        // form from the request, and any difference fails verification.
        var sig = RedundancyCrypto.Sign(_rt.Secret, RedundancyCrypto.CanonicalHttp(ts, "POST", "/api/redundancy/heartbeat", body));

        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        req.Headers.Add("X-LP-Timestamp", ts.ToString());
        req.Headers.Add("X-LP-Signature", sig);

        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            // Carry the body (trimmed) into the recorded error: a bare status code is opaque, and the master puts
            // the actionable reason right in it.
            var detail = "";
            try { detail = (await resp.Content.ReadAsStringAsync(ct)).Trim(); } catch { }
            // The body is capped at 200 characters so a large error page cannot bloat LastError or
            // the system log.
            if (detail.Length > 200) detail = detail[..200];
            _rt.LastError = detail.Length > 0 ? $"heartbeat HTTP {(int)resp.StatusCode}: {detail}" : $"heartbeat HTTP {(int)resp.StatusCode}";
            NoteHeartbeatFailure(_rt.LastError);
            return;
        }

        // The reply is signed too: its MAC must verify before we trust any of it.
        var rawResp = await resp.Content.ReadAsByteArrayAsync(ct);
        var rts = resp.Headers.TryGetValues("X-LP-Timestamp", out var rtsv) ? rtsv.FirstOrDefault() : null;
        var rsig = resp.Headers.TryGetValues("X-LP-Signature", out var rsigv) ? rsigv.FirstOrDefault() : null;
        // A missing timestamp header leaves rts null, TryParse fails, and the reply counts as a
        // heartbeat failure.
        if (!long.TryParse(rts, out var rTsMs)
            || !RedundancyCrypto.Verify(_rt.Secret, RedundancyCrypto.CanonicalResponse(rTsMs, rawResp), rsig, rTsMs, DateTimeOffset.UtcNow))
        {
            _rt.LastError = "master yanıt imzası doğrulanamadı";
            NoteHeartbeatFailure(_rt.LastError);
            return;
        }

        // Default JsonSerializer options match property names case-sensitively, which is why the
        // reply records use lower-camel parameter names that equal the JSON keys; renaming one
        // silently leaves that field at its default.
        var hr = JsonSerializer.Deserialize<HeartbeatResponse>(rawResp);
        if (hr is null)
        {
            NoteHeartbeatFailure("boş kalp atışı yanıtı");
            return;
        }
        // Success is only recorded after the signature verified and the body parsed.
        NoteHeartbeatSuccess();

        // record the master's state
        var now = DateTimeOffset.UtcNow;
        _rt.LastMasterContactUtc = now;
        _rt.LastMasterVersion = hr.masterVersion;
        _rt.LastMasterLicensed = hr.masterLicensed;
        // The licensed time moves only on licensed replies, so it keeps the last moment the master
        // was licensed.
        if (hr.masterLicensed) _rt.LastMasterLicensedUtc = now;
        _rt.MasterContentFingerprint = hr.contentFingerprint;
        _rt.LastError = null;

        // Immediate hot-state catch-up: the master changed something and told us via the fingerprint
        // in the heartbeat; pull right away instead of waiting for a user action.
        if (!string.IsNullOrEmpty(hr.hotStateFingerprint) && hr.hotStateFingerprint != _rt.LastPulledHotFingerprint)
        {
            // A failed hot-state pull is logged and does not turn the heartbeat into a failure.
            try { await _sync.PullHotStateAsync(ct); }
            catch (Exception ex) { _log.LogDebug(ex, "hot-state pull failed"); }
        }

        // Immediate content sync: the master's content fingerprint changed and we have not pulled it yet.
        // The slow STABLE x3 path remains the fallback if the hot sync gives up on this fingerprint.
        if (!string.IsNullOrEmpty(hr.contentFingerprint)
            && hr.contentFingerprint != _rt.LastSyncFingerprint
            && hr.contentFingerprint != _hotGaveUpFp
            && _rt.AutoSyncEnabled && !_rt.MirrorOverride)
        {
            try { await RunHotSyncAsync("kalp atışı: içerik izi değişti", filesToo: false, ct); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.LogDebug(ex, "hot content sync failed"); }
        }

        // Master's live playback state is applied AFTER the immediate catch-up above, so the
        // displays/playlists this heartbeat may reference are already visible locally.
        _rt.MasterPlaying = hr.playing is { Length: > 0 }
            ? hr.playing.Select(p => new RedundancyRuntime.MasterPlayback(p.displayId, p.playlistId, p.epochMs, p.isPaused)).ToList()
            : [];

        // Master player-window presence watch
        TrackMasterPlayerPresence(hr.playersOnline);

        // Adopt/refresh the master's plan snapshot when it changes.
        if (hr.masterPlan is { } mp)
        {
            var plan = new LedPlayer.Infrastructure.Services.MasterPlan(mp.vids, mp.mp, mp.m2, mp.mods, mp.trial);
            if (_rt.MasterPlan != plan)
            {
                _rt.MasterPlan = plan;
                // Drop the cached entitlements so the next read uses the new snapshot.
                using var scope = _scopes.CreateScope();
                scope.ServiceProvider.GetRequiredService<LedPlayer.Infrastructure.Services.IEntitlementsService>().Invalidate();
            }
        }

        // bring the local players in line with the master's live playback
        await MirrorPlayback.ReconcileAsync(_rt, _hub, _players, _log, ct);

        // Written on every verified heartbeat, so the stored contact time survives a restart.
        await PersistLeaseAsync(now, hr.masterLicensed, ct);

        // License provisioning by the master: a backup with no local license adopts the key.
        // Only when this machine holds no license (never overwrites).
        if (!string.IsNullOrEmpty(hr.provisionedKey))
        {
            await MaybeActivateProvisionedAsync(hr.provisionedKey, ct);
        }
    }

    /// <summary>Activates the master-provisioned key locally when this machine has no license yet.</summary>
    private async Task MaybeActivateProvisionedAsync(string key, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var license = scope.ServiceProvider.GetRequiredService<LedPlayer.Infrastructure.Services.ILicenseService>();
            // An existing local license is never replaced by the provisioned key.
            if (await license.IsLocallyLicensedAsync(ct)) return; // never overwrite an existing license
            var (ok, err) = await license.ActivateAsync(key, "Backup (provisioned by primary)", ct);
            if (ok) { _log.LogInformation("Backup license provisioned by primary."); _syslog.Info(SystemLogCategory.License, "log.license_provisioned"); }
            else { _log.LogDebug("provisioned key activation failed: {Err}", err); _syslog.Warn(SystemLogCategory.License, "log.license_provision_fail", err, TimeSpan.FromHours(1)); }
        }
        catch (Exception ex) { _log.LogDebug(ex, "provision activate failed"); }
    }

    private async Task PersistLeaseAsync(DateTimeOffset now, bool licensed, CancellationToken ct)
    {
        try
        {
            using var scope = _scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var cfg = await db.AppConfigs.FirstOrDefaultAsync(ct);
            if (cfg is null) return;
            cfg.LastMasterContactUtc = now;
            if (licensed) cfg.LastMasterLicensedUtc = now;
            await db.SaveChangesAsync(ct);
        }
        catch (Exception ex) { _log.LogDebug(ex, "persist lease failed"); }
    }

    private static string AppVersion()
    {
        var v = typeof(RedundancyHostedService).Assembly.GetName().Version;
        // "0" when the assembly has no version.
        return v?.ToString() ?? "0";
    }

    /// <summary>Master heartbeat reply.</summary>
    private sealed record HeartbeatResponse(bool masterLicensed, string? masterVersion, long serverTimeMs,
        string? contentFingerprint, string? hotStateFingerprint, int[]? displays, bool backupSeatAvailable, string? provisionedKey,
        MasterPlayingDto[]? playing, int? playersOnline = null, MasterPlanDto? masterPlan = null);

    /// <summary>
    /// Compact snapshot of the primary's plan limits.
    /// </summary>
    private sealed record MasterPlanDto(int? vids, double? mp, double? m2, string? mods, bool trial);
}
