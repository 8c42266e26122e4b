/*
 * Talks to a player server as a paired controller. The unsigned hello and pair-claim calls come
 * first; UseConnection then stores the base URL, device id and secret that every signed control
 * request and the hub handshake use. SendAsync signs method, path and body and maps HTTP status
 * codes to ApiError values. StartStreamAsync opens a SignalR hub for pushed status and also runs a
 * 2-second poll loop that fetches status while the hub is not connected. After three network or
 * server failures in a row, the loop probes the other server and switches to it, and status
 * received while on the peer starts periodic return probes to the primary; all switching paths
 * share the _switching flag.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace LedPlayer.Shared;

/// <summary>
/// Controller client: signs every request with the per-(device,secret) HMAC; on primary loss
/// it promotes the server-advertised peerUrl secondary with the SAME secret.
/// </summary>
public sealed class LedPlayMeterClient : IAsyncDisposable
{
    /// <summary>
    /// Serves both signed control calls and failover probes; when none is passed in, the
    /// constructor creates one with a 10-second timeout.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public LedPlayMeterClient(HttpClient? http = null)
    {
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    }

    // ---- configuration ----

    private string _baseUrl = "";
    /// <summary>
    /// Current target; it changes on every failover or return, so every relative control path
    /// follows the switch.
    /// </summary>
    public  string BaseUrl => _baseUrl;
    /// <summary>
    /// Fixed by UseConnection; it is the address that failover from the peer, and the return
    /// probes, go back to.
    /// </summary>
    private string _primaryUrl = "";
    private int    _deviceId;
    /// <summary>
    /// Base64 HMAC key, the same for primary and peer; while empty, SendAsync returns Unauthorized
    /// without any network call.
    /// </summary>
    private string _secret = "";

    /// <summary>
    /// Must run before any signed call or StartStreamAsync; it resets the target to the primary and
    /// clears peer mode, but does not restart a stream that is already running.
    /// </summary>
    public void UseConnection(string baseUrl, int deviceId, string secret, string? peerUrl = null)
    {
        _baseUrl    = baseUrl.TrimEnd('/');
        _primaryUrl = _baseUrl;
        _deviceId   = deviceId;
        _secret     = secret;
        // A blank peer is stored as null, so TryFailoverAsync sees no target until one is learned
        // from status.
        PeerUrl     = string.IsNullOrWhiteSpace(peerUrl) ? null : peerUrl.TrimEnd('/');
        OnPeer      = false;
    }

    // ---- plaintext discovery / pairing (unsigned) ----

    public static async Task<HelloResponse?> HelloAsync(HttpClient http, string baseUrl,
                                                        CancellationToken ct = default)
    {
        // Any failure (unreachable host, non-2xx status, unreadable JSON) yields null instead of
        // an exception.
        try
        {
            var res = await http.GetAsync(baseUrl.TrimEnd('/') + "/api/pair/hello", ct);
            if (!res.IsSuccessStatusCode) return null;
            var hello = await res.Content.ReadFromJsonAsync<HelloResponse>(Json, ct);
            // A successful reply from another service is rejected unless its App field equals the
            // expected marker.
            return hello?.App == "LedPlayMeter" ? hello : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Unsigned, because it runs before any secret is known; returns null on any failure, otherwise
    /// the PairClaimResponse read from the JSON body.
    /// </summary>
    public static async Task<PairClaimResponse?> PairAsync(HttpClient http, string baseUrl,
        string code, string deviceName, string platform, CancellationToken ct = default)
    {
        try
        {
            var res = await http.PostAsJsonAsync(baseUrl.TrimEnd('/') + "/api/pair/claim",
                new PairClaimRequest(code, deviceName, platform), Json, ct);
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadFromJsonAsync<PairClaimResponse>(Json, ct);
        }
        catch { return null; }
    }

    // ---- display-agnostic control API (signed; relative paths fail over) ----

    public Task<ApiResult<ControlBootstrapDto>> BootstrapAsync(CancellationToken ct = default)
        => SendAsync<ControlBootstrapDto>(HttpMethod.Get, "/api/control/bootstrap", null, ct);

    /// <summary>
    /// The poll loop uses this same signed GET, so its Network and Server failures count toward
    /// failover.
    /// </summary>
    public Task<ApiResult<ControlStatusDto>> StatusAsync(CancellationToken ct = default)
        => SendAsync<ControlStatusDto>(HttpMethod.Get, "/api/control/status", null, ct);

    /// <summary>
    /// These Post wrappers ask for no response body: on success Value stays default, and only Ok or
    /// an ApiError is reported; a null display is sent as null in the payload.
    /// </summary>
    public Task<ApiResult<object>> PlayAsync(int? display, int playlistId, CancellationToken ct = default)
        => Post("/api/control/play", new PlaylistRequest(display, playlistId), ct);
    public Task<ApiResult<object>> CueAsync(int? display, int playlistId, CancellationToken ct = default)
        => Post("/api/control/cue", new PlaylistRequest(display, playlistId), ct);
    public Task<ApiResult<object>> TakeAsync(int? display, CancellationToken ct = default)
        => Post("/api/control/take", new DisplayRequest(display), ct);
    public Task<ApiResult<object>> QuickAsync(int? display, int playlistId, CancellationToken ct = default)
        => Post("/api/control/quick", new PlaylistRequest(display, playlistId), ct);
    public Task<ApiResult<object>> QuickEndAsync(int? display, CancellationToken ct = default)
        => Post("/api/control/quick/end", new DisplayRequest(display), ct);
    public Task<ApiResult<object>> PauseAsync(int? display, CancellationToken ct = default)
        => Post("/api/control/pause", new DisplayRequest(display), ct);
    public Task<ApiResult<object>> ResumeAsync(int? display, CancellationToken ct = default)
        => Post("/api/control/resume", new DisplayRequest(display), ct);
    public Task<ApiResult<object>> StopAsync(int? display, CancellationToken ct = default)
        => Post("/api/control/stop", new DisplayRequest(display), ct);
    /// <summary>
    /// Unlike the other wrappers, brightness needs an explicit display number.
    /// </summary>
    public Task<ApiResult<object>> SetBrightnessAsync(int display, int percent, CancellationToken ct = default)
        => Post("/api/control/brightness", new BrightnessRequest(display, percent), ct);
    public Task<ApiResult<object>> ToggleTickerAsync(int? display, int tickerId, bool active, CancellationToken ct = default)
        => Post("/api/control/ticker/toggle", new TickerToggleRequest(display, tickerId, active), ct);
    public Task<ApiResult<object>> SetTickerTextAsync(int? display, int tickerId, string text, CancellationToken ct = default)
        => Post("/api/control/ticker/text", new TickerTextRequest(display, tickerId, text), ct);

    /// <summary>
    /// Unlike the bodyless Post wrappers, this parses the response into a ControlMatchDto.
    /// </summary>
    public Task<ApiResult<ControlMatchDto>> MatchAsync(int lockId, string action, CancellationToken ct = default)
        => SendAsync<ControlMatchDto>(HttpMethod.Post, "/api/control/match", new MatchRequest(lockId, action), ct);

    // ---- control SignalR stream (signed handshake) ----

    public LinkState State { get; private set; } = LinkState.Disconnected;
    /// <summary>
    /// Comes from UseConnection or is learned from status while on the primary; it is the failover
    /// target while OnPeer is false.
    /// </summary>
    public string? PeerUrl { get; private set; }
    /// <summary>
    /// True after a switch to the peer; it decides which server TryFailoverAsync targets and
    /// whether incoming status starts return probes.
    /// </summary>
    public bool    OnPeer  { get; private set; }
    private HubConnection? _hub;
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Reset to 0 when the hub is connected, a poll succeeds or a switch happens; only Network and
    /// Server errors raise it.
    /// </summary>
    private int _consecutiveFails;
    /// <summary>
    /// A 0/1 flag claimed with Interlocked.Exchange, so only one of failover, automatic return or
    /// user return runs its probe-and-switch at a time.
    /// </summary>
    private int _switching;
    /// <summary>
    /// Minimum gap after a switch before automatic failover or return probing runs again, so an
    /// unstable link does not bounce between servers.
    /// </summary>
    private static readonly TimeSpan SwitchCooldown = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Spaces out the return-to-primary probes that incoming status starts while on the peer.
    /// </summary>
    private static readonly TimeSpan ReturnProbeEvery = TimeSpan.FromSeconds(15);
    /// <summary>
    /// MinValue lets the first cooldown check pass at once.
    /// </summary>
    private DateTimeOffset _lastSwitch = DateTimeOffset.MinValue;
    private DateTimeOffset _lastReturnProbe = DateTimeOffset.MinValue;
    /// <summary>
    /// With the 2-second poll delay, failover is first tried after about 6 seconds of failing polls
    /// while the hub is down.
    /// </summary>
    private const int FailoverAfterFails = 3;

    public event Action<ControlStatusDto>? StatusChanged;
    public event Action<LinkState>?        LinkChanged;
    public event Action<bool>?             ServerSwitched;   // true = on peer
    public event Action<string>?           PeerLearned;      // server-advertised peerUrl

    /// <summary>
    /// Restarts from scratch: the old hub and poll loop are torn down, then a new hub is built
    /// against the current _baseUrl.
    /// </summary>
    public async Task StartStreamAsync(CancellationToken ct = default)
    {
        await StopStreamAsync();
        SetState(LinkState.Connecting);

        // The local copy lets the Closed handler tell whether its hub is still the one in _hub;
        // automatic reconnect retries after 0, 2, 5 and 10 seconds, then the hub closes.
        var hub = _hub = new HubConnectionBuilder()
            .WithUrl(_baseUrl + "/hubs/player")
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2),
                                            TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10) })
            .Build();

        // A pushed status proves the link works, so the state is raised to Live before the status
        // is handled.
        _hub.On<ControlStatusDto>("Status", s => { SetState(LinkState.Live); HandleStatus(s); });
        // Registration is sent again after each reconnect with a fresh timestamp and signature;
        // errors are ignored and the poll loop keeps running.
        _hub.Reconnected += async _ => { try { await RegisterAsync(CancellationToken.None); } catch { } };
        // A hub closed by StopStreamAsync (or replaced on a switch) no longer speaks for the link.
        _hub.Closed += async _ => { if (ReferenceEquals(_hub, hub)) SetState(LinkState.Polling); await Task.CompletedTask; };

        // If starting or registering fails, the state drops to Polling without throwing; the poll
        // loop then supplies status and can trigger failover.
        try
        {
            await _hub.StartAsync(ct);
            await RegisterAsync(ct);
            SetState(LinkState.Live);
        }
        catch { SetState(LinkState.Polling); }

        // Polling runs beside the hub in every case; while the hub is connected, each tick only
        // resets the fail count.
        StartPolling();
    }

    /// <summary>
    /// Cancels the poll loop and detaches the hub before disposing it, so that hub's Closed handler
    /// sees a different _hub and leaves the state alone; then reports Disconnected.
    /// </summary>
    public async Task StopStreamAsync()
    {
        _pollCts?.Cancel();
        _pollCts = null;
        var hub = _hub;
        _hub = null;
        if (hub is not null)
        {
            try { await hub.DisposeAsync(); } catch { }
        }
        SetState(LinkState.Disconnected);
    }

    /// <summary>
    /// Proves controller identity over the hub by signing timestamp and device id with the shared
    /// secret; does nothing when no hub exists.
    /// </summary>
    private async Task RegisterAsync(CancellationToken ct)
    {
        if (_hub is null) return;
        var ts = RequestSigner.NowMs();
        var sig = RequestSigner.Sign(_secret, RequestSigner.CanonicalController(ts, _deviceId));
        await _hub.InvokeAsync("RegisterAsController", _deviceId, ts, sig, ct);
    }

    /// <summary>
    /// Each call makes a new token source; StartStreamAsync calls StopStreamAsync first, so the
    /// previous loop is cancelled before a new one starts.
    /// </summary>
    private void StartPolling()
    {
        _pollCts = new CancellationTokenSource();
        var token = _pollCts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Waiting first means the first poll comes 2 seconds after start; cancellation
                    // during the delay ends the loop through the OperationCanceledException catch.
                    await Task.Delay(2000, token);
                    var connected = _hub?.State == HubConnectionState.Connected;
                    if (connected) { _consecutiveFails = 0; continue; }

                    // StatusAsync reads _baseUrl, so after a switch the polls go to the new
                    // server.
                    var r = await StatusAsync(token);
                    if (r.Ok && r.Value is not null)
                    {
                        _consecutiveFails = 0;
                        // A successful poll while the hub is down reports Polling, replacing Live
                        // if the link was live.
                        SetState(LinkState.Polling);
                        HandleStatus(r.Value);
                    }
                    else if (r.Error is ApiError.Network or ApiError.Server)
                    {
                        // Unauthorized, NotFound and the like don't count. For example, three
                        // Network results in a row (1, 2, 3) reach the threshold, and each further
                        // failure tries failover again, subject to the cooldown and the switch
                        // flag.
                        if (++_consecutiveFails >= FailoverAfterFails)
                            await TryFailoverAsync(token);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* keep polling */ }
            }
        }, token);
    }

    /// <summary>
    /// Handles both pushed and polled status.
    /// </summary>
    private void HandleStatus(ControlStatusDto s)
    {
        // auto-failover: learn the server-advertised peerUrl while on primary
        if (!OnPeer && !string.IsNullOrWhiteSpace(s.PeerUrl))
        {
            // A peer is learned only while on the primary, and an address equal to the primary or
            // the current peer is ignored, so PeerLearned fires once per new address.
            var learned = s.PeerUrl.TrimEnd('/');
            if (learned != PeerUrl && learned != _primaryUrl)
            {
                PeerUrl = learned;
                PeerLearned?.Invoke(learned);
            }
        }

        // While on the peer, a status that is not TakenOver, arriving more than 10 s after the
        // last switch and more than 15 s after the last probe, starts a background return attempt;
        // e.g. after a switch at t=0, the first probe can come just after t=10.
        if (OnPeer && !s.TakenOver
            && DateTimeOffset.UtcNow - _lastSwitch > SwitchCooldown
            && DateTimeOffset.UtcNow - _lastReturnProbe > ReturnProbeEvery)
        {
            // Stamped before the probe starts, so status arriving in the meantime does not start a
            // second probe.
            _lastReturnProbe = DateTimeOffset.UtcNow;
            _ = TryReturnToPrimaryAsync(CancellationToken.None);
        }

        StatusChanged?.Invoke(s);
    }

    /// <summary>
    /// Targets the other server: the learned peer when on the primary, the primary when on the
    /// peer.
    /// </summary>
    private async Task TryFailoverAsync(CancellationToken ct)
    {
        var target = OnPeer ? _primaryUrl : PeerUrl;
        // With no peer known there is nothing to switch to.
        if (string.IsNullOrEmpty(target)) return;
        if (DateTimeOffset.UtcNow - _lastSwitch < SwitchCooldown) return;
        // Exchange returns the old value, so a 1 means another switch is in progress and this
        // attempt stops.
        if (Interlocked.Exchange(ref _switching, 1) == 1) return;
        try
        {
            // The switch happens only after a signed status probe to the target succeeds, so an
            // unreachable target leaves the current connection as it is.
            var probe = await ProbeAsync(target!, ct);
            if (probe is null) return;
            await SwitchToAsync(target!, onPeer: !OnPeer);
        }
        catch { }
        finally { Interlocked.Exchange(ref _switching, 0); }
    }

    private async Task TryReturnToPrimaryAsync(CancellationToken ct)
    {
        if (!OnPeer) return;
        if (Interlocked.Exchange(ref _switching, 1) == 1) return;
        try
        {
            var probe = await ProbeAsync(_primaryUrl, ct);
            if (probe is null) return;
            await SwitchToAsync(_primaryUrl, onPeer: false);
        }
        catch { }
        finally { Interlocked.Exchange(ref _switching, 0); }
    }

    /// <summary>User-paced primary retry.</summary>
    public async Task<bool> ReturnToPrimaryAsync(CancellationToken ct = default)
    {
        // Already being on the primary counts as success; false means a switch was already running
        // or the primary did not answer. This path has no cooldown check and no catch around the
        // switch.
        if (!OnPeer) return true;
        if (Interlocked.Exchange(ref _switching, 1) == 1) return false;
        try
        {
            var probe = await ProbeAsync(_primaryUrl, ct);
            if (probe is null) return false;
            await SwitchToAsync(_primaryUrl, onPeer: false);
            return true;
        }
        finally { Interlocked.Exchange(ref _switching, 0); }
    }

    /// <summary>
    /// Signed like SendAsync, but aimed at an explicit base URL instead of _baseUrl, so a server
    /// can be checked before switching to it; returns null on any failure.
    /// </summary>
    private async Task<ControlStatusDto?> ProbeAsync(string baseUrl, CancellationToken ct)
    {
        var ts = RequestSigner.NowMs();
        // The empty body is hashed as an empty byte array, which is what SendAsync signs for a
        // bodyless GET.
        var sig = RequestSigner.Sign(_secret,
            RequestSigner.CanonicalHttp(ts, "GET", "/api/control/status", Array.Empty<byte>()));
        var req = new HttpRequestMessage(HttpMethod.Get, baseUrl.TrimEnd('/') + "/api/control/status");
        using (req)
        {
            req.Headers.TryAddWithoutValidation(RequestSigner.DeviceHeader, _deviceId.ToString());
            req.Headers.TryAddWithoutValidation(RequestSigner.TimestampHeader, ts.ToString());
            req.Headers.TryAddWithoutValidation(RequestSigner.SignatureHeader, sig);
            try
            {
                using var res = await _http.SendAsync(req, ct);
                if (!res.IsSuccessStatusCode) return null;
                return await res.Content.ReadFromJsonAsync<ControlStatusDto>(Json, ct);
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// The new URL and OnPeer are set before StartStreamAsync, so the new hub and poll loop point
    /// at the new server; resetting the fail count keeps the fresh loop from failing over at once.
    /// </summary>
    private async Task SwitchToAsync(string baseUrl, bool onPeer)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        OnPeer = onPeer;
        _lastSwitch = DateTimeOffset.UtcNow;
        _consecutiveFails = 0;
        ServerSwitched?.Invoke(onPeer);
        await StartStreamAsync(CancellationToken.None);   // re-handshake (signature is host-agnostic)
    }

    /// <summary>
    /// LinkChanged fires only on a real change, so repeated Polling reports from each tick raise
    /// nothing.
    /// </summary>
    private void SetState(LinkState s)
    {
        if (State == s) return;
        State = s;
        LinkChanged?.Invoke(s);
    }

    // ---- signed transport ----

    private Task<ApiResult<object>> Post(string path, object payload, CancellationToken ct)
        => SendAsync<object>(HttpMethod.Post, path, payload, ct);

    /// <summary>
    /// Returns Unauthorized without sending when no URL or secret has been supplied.
    /// </summary>
    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string pathAndQuery,
                                                  object? payload, CancellationToken ct)
    {
        if (_baseUrl.Length == 0 || _secret.Length == 0)
            return ApiResult<T>.Fail(ApiError.Unauthorized);

        // The body is serialized once, and the same bytes are both hashed into the signature and
        // sent as content.
        byte[] body = payload is null ? Array.Empty<byte>()
                    : JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var ts = RequestSigner.NowMs();
        var sig = RequestSigner.Sign(_secret,
            RequestSigner.CanonicalHttp(ts, method.Method, pathAndQuery, body));

        // Only pathAndQuery is signed, not the host, so the same signature form works against
        // primary and peer.
        var req = new HttpRequestMessage(method, _baseUrl + pathAndQuery);
        using (req)
        {
            if (payload is not null)
            {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType =
                    new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
            }
            req.Headers.TryAddWithoutValidation(RequestSigner.DeviceHeader, _deviceId.ToString());
            req.Headers.TryAddWithoutValidation(RequestSigner.TimestampHeader, ts.ToString());
            req.Headers.TryAddWithoutValidation(RequestSigner.SignatureHeader, sig);

            HttpResponseMessage res;
            // Transport errors, timeouts and caller cancellation all become Network, which the
            // poll loop counts toward failover.
            try { res = await _http.SendAsync(req, ct); }
            catch { return ApiResult<T>.Fail(ApiError.Network); }

            using (res)
            {
                if (res.IsSuccessStatusCode)
                {
                    // Bodyless calls skip reading the response and succeed with default (null).
                    if (typeof(T) == typeof(object)) return ApiResult<T>.Success(default);
                    // A success body that fails to parse is reported as Server.
                    try { return ApiResult<T>.Success(await res.Content.ReadFromJsonAsync<T>(Json, ct)); }
                    catch { return ApiResult<T>.Fail(ApiError.Server); }
                }
                // For example, 409 maps to PlayerOffline; any unlisted status such as 403 or 500
                // becomes Server, which counts toward failover.
                var err = res.StatusCode switch
                {
                    System.Net.HttpStatusCode.Unauthorized => ApiError.Unauthorized,
                    System.Net.HttpStatusCode.Conflict     => ApiError.PlayerOffline,
                    System.Net.HttpStatusCode.NotFound     => ApiError.NotFound,
                    System.Net.HttpStatusCode.BadRequest   => ApiError.BadRequest,
                    _                                      => ApiError.Server
                };
                return ApiResult<T>.Fail(err);
            }
        }
    }

    /// <summary>
    /// Disposal stops the stream and poll loop; the HttpClient is not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopStreamAsync();
}
