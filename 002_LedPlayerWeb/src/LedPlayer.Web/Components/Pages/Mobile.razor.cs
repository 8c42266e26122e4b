using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Mobile remote: a pairing code with its QR, this machine's network addresses and the paired
/// devices (revoke access). The code lives only in memory in <see cref="DevicePairingService"/>;
/// the mobile app consumes it through <c>POST /api/pair/claim</c>.
/// </summary>
public partial class Mobile : ComponentBase, IDisposable
{
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private DevicePairingService Pairing { get; set; } = default!;
    [Inject] private ServerUrlService Urls { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;

    private ConfirmDialog confirm = default!;
    private List<PairedDevice> devices = new();
    private List<string> addresses = new();
    private string? lanBaseUrl;
    private string serverUrl = "";
    private int port;

    // The code on screen; it stays when Pairing.Current drops to null (used or expired),
    // and the status line tells which.
    private string? pairCode;
    private DateTimeOffset codeExpires;
    private bool codeUsed;
    private bool codeExpiredShown;
    private string? qrDataUri;
    private Timer? timer;

    private bool CodeLive => pairCode is not null && !codeUsed && codeExpires > DateTimeOffset.UtcNow;

    private string Remaining
    {
        get
        {
            var left = codeExpires - DateTimeOffset.UtcNow;
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            return $"{(int)left.TotalMinutes}:{left.Seconds:00}";
        }
    }

    /// <summary>
    /// QR content: the two things the mobile app needs to pair — the server's LAN address
    /// (the baseUrl of <c>LedPlayMeterClient.PairAsync</c>) and the code.
    /// Format: <c>ledplaymeter://pair?url=http%3A%2F%2F192.168.1.20%3A5216&amp;code=123456</c>.
    /// </summary>
    public static string PairingPayload(string baseUrl, string code) =>
        $"ledplaymeter://pair?url={Uri.EscapeDataString(baseUrl.TrimEnd('/'))}&code={Uri.EscapeDataString(code)}";

    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        lanBaseUrl = Urls.LanBaseUrl();
        // No LAN address: fall back to the address the browser used (tries on the same machine).
        serverUrl = lanBaseUrl ?? Nav.BaseUri.TrimEnd('/');
        port = Uri.TryCreate(lanBaseUrl ?? Urls.BaseUrl, UriKind.Absolute, out var u) ? u.Port : 5216;
        addresses = ServerUrlService.LanAddresses().Distinct().ToList();

        // A code issued in another tab and still valid is shown as it is.
        if (Pairing.Current is { } cur) ShowCode(cur.Code, cur.ExpiresAt);
        await LoadDevices();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Once a second: the countdown, and noticing that a device used the code (interactive circuit only).
        if (firstRender)
            timer = new Timer(_ => InvokeAsync(Tick), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
    }

    private async Task Tick()
    {
        if (pairCode is null || codeUsed || codeExpiredShown) return;
        var cur = Pairing.Current;
        if (cur is null || cur.Value.Code != pairCode)
        {
            // The code went away before it expired: a device used it, so reload the list.
            if (codeExpires > DateTimeOffset.UtcNow)
            {
                codeUsed = true;
                await LoadDevices();
            }
        }
        // Past its expiry the page shows "expired" once and stops ticking until a new code.
        codeExpiredShown = codeExpires <= DateTimeOffset.UtcNow;
        StateHasChanged();
    }

    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        L.CultureChanged -= OnCultureChanged;
        timer?.Dispose();
    }

    private async Task LoadDevices()
    {
        Db.ChangeTracker.Clear();
        devices = await Db.PairedDevices.AsNoTracking().ToListAsync();
        devices = devices.OrderBy(d => d.IsRevoked).ThenByDescending(d => d.LastSeenAt ?? d.CreatedAt).ToList();
    }

    private void IssueCode()
    {
        var (c, expires) = Pairing.Issue();
        ShowCode(c, expires);
    }

    private void ShowCode(string c, DateTimeOffset expires)
    {
        pairCode = c;
        codeExpires = expires;
        codeUsed = false;
        codeExpiredShown = false;
        qrDataUri = License.BuildQr(PairingPayload(serverUrl, c));
    }

    private async Task Revoke(PairedDevice d)
    {
        if (!await confirm.ShowAsync(string.Format(L.T("mobile.revoke_confirm"), d.Name), danger: true)) return;
        var device = await Db.PairedDevices.FindAsync(d.Id);
        if (device is null) return;
        device.IsRevoked = true;
        await Db.SaveChangesAsync();
        SysLog.Warn(SystemLogCategory.Config, "log.device_revoked", $"#{device.Id} \"{device.Name}\" · {device.Platform}");
        await LoadDevices();
    }

    private static string When(DateTimeOffset? at) =>
        at is { } t ? t.ToLocalTime().ToString("dd-MM-yyyy HH:mm") : "—";
}
