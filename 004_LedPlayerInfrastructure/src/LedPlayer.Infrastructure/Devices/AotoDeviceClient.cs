using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using LedPlayer.Domain;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Infrastructure.Devices;

/// <summary>
/// Aoto Electronics ATLVC controller.
/// </summary>
/// <remarks>
/// Two independent transports are used: the HTTP web service and the vendor TCP port. HTTP is
/// tried first, TCP when HTTP cannot be reached. Only brightness is wired — see
/// <see cref="Capabilities"/>.
///
/// Brightness is in nits, so percent is mapped onto the configured controller max.
/// </remarks>
public class AotoDeviceClient : ILedDeviceClient
{
    /// <summary>Path of the Aoto web service; the function name is appended to it.</summary>
    private const string WebServicePath = "/ng_ctrl_sys/aoto/webservice/";

    /// <summary>
    /// Aoto's TCP control port, a channel separate from the HTTP web service. A request is
    /// <c>CTRLCMD:&lt;FunctionName&gt;?par1=val1&amp;par2=...</c> in ASCII; the answer carries a
    /// <c>result=</c> field, where <c>result=1</c> is success.
    /// </summary>
    private const int TcpControlPort = 12345;

    private const string TcpPrefix = "CTRLCMD:";

    private readonly DeviceController _cfg;
    private readonly IHttpClientFactory _http;
    private readonly ILogger<AotoDeviceClient> _log;

    public AotoDeviceClient(
        DeviceController cfg,
        IHttpClientFactory http,
        ILogger<AotoDeviceClient> log)
    {
        _cfg = cfg; _http = http; _log = log;
    }

    public DeviceVendor Vendor => DeviceVendor.Aoto;

    /// <summary>
    /// Only what is wired is advertised — the capability flags gate the controls and the periodic
    /// status poll. Power, blackout and feed switching have no wired command.
    /// </summary>
    public DeviceCapabilities Capabilities => new(
        Brightness: true,
        Power: false,
        Blackout: false,
        FeedSwitch: false,
        Status: true);    // reachability of HTTP and TCP only — no measurements

    public async Task<DeviceStatus> GetStatusAsync(CancellationToken ct = default)
    {
        // HTTP and TCP are independent transports and either one is sufficient. Both probes are
        // cheap, so run them in parallel.
        var httpTask = ProbeHttpAsync(ct);
        // Both probes start before either is awaited, so they run concurrently and the wait is
        // about one 3 s timeout, not two. Neither probe throws, so awaiting them in turn loses
        // nothing.
        var tcpTask = ProbeTcpAsync(ct);
        var webOnline = await httpTask;
        var cmdOnline = await tcpTask;
        // One reachable transport is enough, because SendCommandAsync falls back from HTTP to TCP.
        var online = webOnline || cmdOnline;
        var message = $"HTTP {(webOnline ? "OK" : "—")} ({_cfg.Port}) · TCP {(cmdOnline ? "OK" : "—")} ({TcpControlPort})";
        if (!online) return DeviceStatus.Offline(message);

        // No status function is queried: brightness, power and temperature stay unknown.
        return new DeviceStatus(true, Message: message);
    }

    public async Task SetBrightnessAsync(int percent, CancellationToken ct = default)
    {
        percent = Math.Clamp(percent, 0, 100);
        // A max of zero or below becomes 1 so the result is never negative. Example: 50 % of 1000
        // nits sends 500. Math.Round rounds halves to even, so 25 % of 10 nits (2.5) sends 2.
        var maxNits = Math.Max(1, _cfg.MaxBrightnessNits);
        var nits = (int)Math.Round(percent / 100.0 * maxNits);

        await SendCommandAsync("setScreenBright", $"nBright={nits}", ct);

        // Reached only after result=1. Any rejection or transport failure has already thrown.
        _log.LogInformation("Aoto ATLVC {Host}: brightness set to {Percent}% ({Nits} nits)",
            _cfg.Host, percent, nits);
    }

    /// <summary>
    /// Power is false in Capabilities, so callers that honour the flags never get here.
    /// </summary>
    public Task SetPowerAsync(bool on, CancellationToken ct = default)
    {
        return NotWired("power");
    }

    public Task SetBlackoutAsync(bool blackout, CancellationToken ct = default)
    {
        return NotWired("blackout");
    }

    public Task SwitchFeedAsync(DisplayFeed feed, CancellationToken ct = default)
    {
        return NotWired("feed switch");
    }

    /// <summary>
    /// Honest refusal for an action with *no* documented Aoto command. Returning silently here
    /// would show the operator a switched state that never happened.
    /// </summary>
    private Task NotWired(string action) => throw new DeviceControlException(
        $"Aoto ATLVC '{action}' is not in the documented API surface yet. It gets wired when " +
        "Aoto's \"Next Generation Controller System External Call Interface\" document is available.");

    // ----- transport (HTTP web service + TCP control port) -----

    /// <summary>
    /// Try HTTP first, then the vendor TCP port when HTTP cannot be reached. On both transports
    /// an answer other than <c>result=1</c> is a rejection.
    /// </summary>
    private async Task SendCommandAsync(string fn, string query, CancellationToken ct)
    {
        // Assigned only on the HTTP failure path, which is the only way to reach the TCP attempt.
        Exception httpFailure;
        try
        {
            // A DeviceControlException here means the controller answered and refused. Retrying
            // over TCP would send the same command a second time.
            EnsureResultOk(await SendHttpAsync(fn, query, ct), fn, "HTTP");
            return;
        }
        catch (DeviceControlException) { throw; } // a definite answer must not be retried
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException covers the HttpClient timeout. Exceptions of any other type
            // propagate without trying TCP.
            httpFailure = ex;
            _log.LogDebug(ex, "Aoto ATLVC {Host}: HTTP transport failed for {Fn}, falling back to TCP",
                _cfg.Host, fn);
        }

        try
        {
            // Every TCP failure is wrapped, and the message carries both transport errors so the
            // operator sees why each path failed.
            EnsureResultOk(await SendTcpAsync(fn, query, ct), fn, "TCP");
        }
        catch (DeviceControlException) { throw; }
        catch (Exception ex)
        {
            throw new DeviceControlException(
                $"Aoto ATLVC unreachable for '{fn}' — HTTP {_cfg.Host}:{_cfg.Port} failed ({httpFailure.Message}); "
                + $"TCP {_cfg.Host}:{TcpControlPort} failed ({ex.Message}).");
        }
    }

    /// <summary>The one place that decides whether the controller accepted a command.</summary>
    private static void EnsureResultOk(string? result, string fn, string transport)
    {
        // Ordinal string match: only "1" passes. "1.0", "true" and a missing field (null) are
        // rejections.
        if (result == ResultOk) return;
        throw new DeviceControlException(
            $"Aoto ATLVC rejected '{fn}' over {transport} (result={result ?? "<none>"}).");
    }

    /// <summary>
    /// HTTP GET of the web service function with its parameters; the JSON reply's
    /// <c>result</c> field is returned.
    /// </summary>
    private async Task<string?> SendHttpAsync(string fn, string query, CancellationToken ct)
    {
        // Timeout is set on a fresh client before its first request, so it applies to this call
        // only.
        var http = _http.CreateClient();
        http.Timeout = IoTimeout;
        var url = $"{BaseUrl}{WebServicePath}{fn}?{query}";
        // A 2xx reply without a readable result yields null, a rejection, so it does not fall back
        // to TCP.
        var body = await http.GetStringAsync(url, ct); // non-2xx throws HttpRequestException
        return ParseHttpResult(body);
    }

    /// <summary>
    /// The <c>result</c> field of an Aoto web reply; null when the body is not such an object.
    /// A string value is returned as is, any other value as its raw JSON text, so both
    /// <c>"1"</c> and <c>1</c> read as success.
    /// </summary>
    private static string? ParseHttpResult(string? body)
    {
        try
        {
            // Examples: {"result":1} and {"result":"1"} both give "1"; {"result":1.0} gives "1.0"
            // and is rejected.
            using var doc = System.Text.Json.JsonDocument.Parse(body!);
            if (doc.RootElement.TryGetProperty("result", out var res))
                return res.ValueKind == System.Text.Json.JsonValueKind.String
                    ? res.GetString()
                    : res.GetRawText();
        }
        catch (System.Text.Json.JsonException) { /* not JSON — a default/HTML page is not an answer */ }
        return null;
    }

    /// <summary>
    /// The vendor's TCP control transport (TCP port 12345).
    /// </summary>
    private async Task<string?> SendTcpAsync(string fn, string query, CancellationToken ct)
    {
        // One linked token bounds connect, write and all reads together. IoTimeout is for the
        // whole exchange, not per read, and caller cancellation stops it as well.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(IoTimeout);
        var t = timeoutCts.Token;
        using var tcp = new TcpClient();

        await tcp.ConnectAsync(_cfg.Host, TcpControlPort, t);
        await using var stream = tcp.GetStream();

        // CTRLCMD:<Name>?par=val&par=val as bare ASCII.
        var request = Encoding.ASCII.GetBytes($"{TcpPrefix}{fn}?{query}");
        await stream.WriteAsync(request, t);
        await stream.FlushAsync(t);

        // Read until the answer carries a result= field or the peer closes the connection.
        var buffer = new byte[512];
        var response = new StringBuilder();
        while (true)
        {
            // The reply can arrive split across reads, so chunks are accumulated before searching.
            var read = await stream.ReadAsync(buffer, t);     // blocks until data OR peer close (0)
            if (read == 0)
                break;                                        // connection closed by peer — all the reply there is

            response.Append(Encoding.ASCII.GetString(buffer, 0, read));
            // This test is case-sensitive while ParseTcpResult is not. A reply written as
            // "RESULT=1" is read until the peer closes, then still parsed.
            if (response.ToString().Contains("result="))      // Aoto's answer carries a result= field
                break;
        }

        return ParseTcpResult(response.ToString());
    }

    /// <summary>The value after <c>result=</c> in a TCP reply; null when there is none.</summary>
    private static string? ParseTcpResult(string response)
    {
        var i = response.IndexOf("result=", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return null;

        // Example: "x result= 1;y" gives "1". Text after the value ends at CR, LF, space, ';' or
        // ','.
        var rest = response[(i + "result=".Length)..].Trim();
        var end = rest.IndexOfAny(new[] { '\r', '\n', ' ', ';', ',' });
        return end < 0 ? rest : rest[..end];
    }

    private async Task<bool> ProbeHttpAsync(CancellationToken ct)
    {
        var http = _http.CreateClient();
        // Probe timeout of 3 s is shorter than the 5 s used for commands, so a status poll stays
        // quick.
        http.Timeout = TimeSpan.FromSeconds(3);
        try
        {
            // Any response, including 404 or 500, counts as reachable, because GetAsync does not
            // throw on status codes. Only headers are read.
            using var _ = await http.GetAsync(BaseUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            return true;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Aoto ATLVC {Url} web probe failed", BaseUrl);
            return false;
        }
    }

    /// <summary>
    /// Can we reach Aoto's vendor TCP port? A connect is a *reachability* fact, never proof of what
    /// answers.
    /// </summary>
    private async Task<bool> ProbeTcpAsync(CancellationToken ct)
    {
        try
        {
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(3));
            using var tcp = new TcpClient();
            // The connection is closed right after connecting, and no command is sent.
            await tcp.ConnectAsync(_cfg.Host, TcpControlPort, timeoutCts.Token);
            return true;
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "Aoto ATLVC {Host}:{Port} TCP probe failed", _cfg.Host, TcpControlPort);
            return false;
        }
    }

    private string BaseUrl => $"{(_cfg.UseHttps ? "https" : "http")}://{_cfg.Host}:{_cfg.Port}";

    /// <summary>
    /// Aoto's result value for "command executed". Accepted as a string or a number — see
    /// <see cref="ParseHttpResult"/>.
    /// </summary>
    private const string ResultOk = "1";

    /// <summary>Per-transport I/O timeout.</summary>
    private static readonly TimeSpan IoTimeout = TimeSpan.FromSeconds(5);
}
