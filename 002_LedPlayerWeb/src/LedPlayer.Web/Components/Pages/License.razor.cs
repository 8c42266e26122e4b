/*
 * Drives the license page: it shows the machine fingerprint and an activation link with its QR
 * code, reads the license, entitlement and capacity state, and lets the user start a trial, apply
 * a token, upload a license file or deactivate. Every action that changes the license goes through
 * LicenseSvc. It then calls RefreshState to reload all displayed fields and SweepAndNotify to
 * re-queue media whose watermark no longer matches. The user is then offered a jump to the media
 * page. Each refresh also writes a one-line summary to the system log.
 */
using System.Linq;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using QRCoder;

namespace LedPlayer.Web.Components.Pages;

// Lisans sayfası — durum teşhisi, etkinleştirme, yeniden bağlama ve iptal.
public partial class License : ComponentBase, IDisposable
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IConfiguration Config { get; set; } = default!;
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;
    [Inject] private MediaIngestService Ingest { get; set; } = default!;
    [Inject] private RedundancyRuntime Redundancy { get; set; } = default!;
    [Inject] private IEntitlementsService Entitlements { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    [Inject] private ILicenseService LicenseSvc { get; set; } = default!;

    private ConfirmDialog confirm = default!;
    private bool isLicensed;
    private bool isTrial;
    private string? holder;
    private DateTimeOffset? validUntil;
    private string? boundFingerprint;
    private LicenseDiagnostics? diag;
    private bool bindingDrifted;
    private string? rebindQr;

    private LicenseKind licenseKind = LicenseKind.Standard;
    private bool masterPlanKnown;
    private bool startingTrial;
    private string? trialError;
    /// <summary>
    /// Starts as an empty string and is replaced by the service value in OnInitializedAsync, before
    /// ActivationUrl is first built.
    /// </summary>
    private string? machineFingerprint = "";
    private MaintenanceInfo maintenance = MaintenanceInfo.Covered;
    private int? planVids;
    private double? planMp, planM2;
    private double usedMp, usedM2;
    private int videoCount;
    private bool overCapacity;
    private string? modules;
    // Yapıştırılmış ya da yüklenmiş tam imzalı token (base64url.base64url).
    private string tokenInput = "";
    private bool applying;
    private string? licenseError;
    private string? licenseSuccess;
    private string? copied;

    // Makine kimlik paketi — boşsa URL'de yalnız fp gider.
    private string machineBundle = "";
    private string? qrDataUri;

    // Etkinleştirme adresi: yapılandırmadan (yoksa varsayılan) + makine izi,
    // sürüm ve varsa kimlik paketi.
    private string ActivationUrl =>
        $"{(Config["License:ActivationUrl"] ?? "https://activation.example/activate").TrimEnd('/')}" +
        $"?fp={machineFingerprint}&v=1" +
        (string.IsNullOrEmpty(machineBundle) ? "" : "&ids=" + Uri.EscapeDataString(machineBundle));

    // Kaynağın gücü rozet renginde.
    private static string StrengthCss(string source) => MachineIdSource.StrengthOf(source) switch
    {
        MachineIdStrength.Hardware => "bg-success",
        MachineIdStrength.Install => "bg-secondary",
        _ => "bg-warning text-dark",
    };

    /// <summary>
    /// The fingerprint and bundle must be read before BuildQr, because ActivationUrl interpolates
    /// both. The rebind QR reuses the same image as the activation QR.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        machineFingerprint = LicenseSvc.GetMachineFingerprint();
        machineBundle = LicenseSvc.GetMachineIdBundle();
        qrDataUri = BuildQr(ActivationUrl);
        rebindQr = qrDataUri;
        await RefreshState();
    }

    /// <summary>
    /// Encodes the text with medium error correction at 6 pixels per module and returns it as a PNG
    /// data URI. Any failure yields null rather than an exception, so the page can simply omit the
    /// image.
    /// </summary>
    internal static string? BuildQr(string text)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            var png = new PngByteQRCode(data).GetGraphic(6);
            return "data:image/png;base64," + Convert.ToBase64String(png);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reloads every displayed value from the services in a fixed order. Entitlements.Invalidate
    /// runs before any of them are read. It is called on first load and after each trial,
    /// activation or deactivation.
    /// </summary>
    private async Task RefreshState()
    {
        Entitlements.Invalidate();
        isLicensed = await LicenseSvc.IsLicensedAsync();
        var payload = await LicenseSvc.GetCurrentTokenAsync();
        boundFingerprint = payload?.fp;
        holder = payload?.holder;
        var e = await Entitlements.GetAsync();
        // Kopya lisansta plan MASTER'dan gelir; MASTER planı henüz
        // bilinmiyorsa sayfa bunu ayrıca belirtir.
        licenseKind = e.Kind;
        masterPlanKnown = Redundancy.MasterPlan is not null;
        isTrial = e.Trial;
        validUntil = e.ValidUntil;
        planVids = e.MaxVideos;
        planMp = e.MaxMegapixels;
        planM2 = e.MaxSquareMeters;
        // Lisanslı ama token yoksa eksikleri lisans durumundan tamamla:
        if (isLicensed && payload is null)
        {
            var st = await LicenseSvc.GetStateAsync();
            validUntil ??= st.ValidUntil;
            boundFingerprint ??= st.MachineFingerprint;
        }
        var cap = await Entitlements.GetCapacityAsync();
        usedMp = cap.UsedMp;
        usedM2 = cap.UsedM2;
        videoCount = cap.VideoCount;
        overCapacity = cap.OverPanelCapacity;
        modules = e.Modules;
        maintenance = e.Maintenance;
        diag = await LicenseSvc.GetDiagnosticsAsync();
        bindingDrifted = await LicenseSvc.IsBindingDriftedAsync();
        // Lisans sayfasının okuduğu durumun izi.
        SysLog.Log(SystemLogCategory.License,
            overCapacity ? SystemLogLevel.Warning : SystemLogLevel.Info,
            "log.license_checked", DescribeCheck("lisans sayfası"),
            TimeSpan.FromSeconds(60));
    }

    /// Günlük özeti — tek satırda durum, sahip, bitiş, kapsam (video/MP/m²),
    /// bakım, modüller ve bağ kaynağı.
    private string DescribeCheck(string source)
    {
        // The first item is always the status word, with unlicensed taking precedence over trial.
        var parts = new List<string>
        {
            !isLicensed ? "LİSANSSIZ (DEMO)" : isTrial ? "deneme" : "lisanslı",
        };
        if (!string.IsNullOrWhiteSpace(holder)) parts.Add(holder!);
        if (validUntil is { } vu)
            parts.Add($"bitiş {vu.ToLocalTime():dd.MM.yyyy} ({Math.Max(0, (int)Math.Ceiling((vu - DateTimeOffset.UtcNow).TotalDays))} gün)");
        // A null plan limit prints as unlimited. For example, 4 videos with a limit of 10 gives
        // "video 4/10", and with no limit gives "video 4/sınırsız".
        parts.Add($"video {videoCount}{(planVids is { } pv ? $"/{pv}" : "/sınırsız")}");
        parts.Add($"MP {usedMp:0.##}{(planMp is { } pm ? $"/{pm:0.##}" : "/sınırsız")}");
        parts.Add($"m² {usedM2:0.##}{(planM2 is { } ps ? $"/{ps:0.##}" : "/sınırsız")}");
        if (overCapacity) parts.Add("KAPASİTE AŞIMI → yayın DEMO");
        // Nothing is added while maintenance is covered. Grace shows the remaining grace days, and
        // any other status reports this version as out of coverage.
        if (maintenance is not null && maintenance.Status != MaintenanceStatus.Covered)
            parts.Add(maintenance.Status == MaintenanceStatus.Grace
                ? $"bakım bitti, lütuf {maintenance.GraceDaysLeft(DateTimeOffset.UtcNow)} gün"
                : "bakım lütufu doldu → bu sürüm kapsam dışı");
        if (!string.IsNullOrWhiteSpace(modules)) parts.Add($"modül {modules}");
        // The binding part appears only when diagnostics report a bound fingerprint. A null source
        // means that fingerprint was not found among this machine's identifiers.
        if (diag?.BoundFingerprint is not null)
        {
            var src = diag.BoundSource;
            parts.Add(src is not null
                ? $"bağ: {src}" + (MachineIdSource.IsWeak(src) ? " (ZAYIF)" : "")
                : "BAĞ KOPUK (iz bu makinede yok)");
        }
        parts.Add($"kaynak: {source}");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The startingTrial flag is cleared in finally, so the button is released even if the service
    /// throws. On a refused trial only the message is shown, with no refresh or sweep.
    /// </summary>
    private async Task StartTrial()
    {
        trialError = null;
        startingTrial = true;
        try
        {
            var (ok, msg) = await LicenseSvc.StartTrialAsync();
            if (!ok) { trialError = msg; return; }
            await RefreshState();
            await SweepAndNotify(true);
        }
        finally { startingTrial = false; }
    }

    /// <summary>
    /// InvokeAsync is used because the culture event may fire outside the component's render
    /// context.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unsubscribing here keeps the localization service from holding on to a disposed page.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    private async Task OnLicUpload(InputFileChangeEventArgs e)
    {
        try
        {
            // The read is capped at 64 KB. A larger file throws, and the exception text becomes
            // licenseError.
            using var reader = new StreamReader(e.File.OpenReadStream(64 * 1024));
            var txt = await reader.ReadToEndAsync();
            // .lic dosyasının içeriği token olarak uygulanır.
            await ApplyToken(txt.Trim());
        }
        catch (Exception ex) { licenseError = ex.Message; licenseSuccess = null; }
    }

    /// <summary>
    /// Clears both messages before the call, so only the outcome of this attempt is shown. The
    /// input box is emptied only on success, leaving a rejected token in place for editing.
    /// </summary>
    private async Task ApplyToken(string token)
    {
        licenseError = null; licenseSuccess = null; applying = true;
        try
        {
            var (ok, msg, _) = await LicenseSvc.ActivateFromTokenAsync(token);
            if (ok)
            {
                licenseSuccess = L.T("license.applied");
                tokenInput = "";
                await RefreshState();
                await SweepAndNotify(true);
            }
            else
            {
                licenseError = string.Format(L.T("license.token_bad"), msg);
                SysLog.Warn(SystemLogCategory.License, "log.license_activate_fail", "lisans dosyası reddedildi — durum: " + msg);
            }
        }
        finally { applying = false; }
    }

    /// <summary>
    /// Messages are cleared after the refresh. The sweep runs with false so that media are
    /// re-rendered toward the DEMO-watermarked target.
    /// </summary>
    private async Task Deactivate()
    {
        await LicenseSvc.DeactivateAsync();
        await RefreshState();
        licenseError = null; licenseSuccess = null;
        await SweepAndNotify(false);
    }

    /// Lisans değişti → damga durumu tutmayan medyalar yeniden render
    /// kuyruğuna alınır; sonuç kullanıcıya bildirilir.
    private async Task SweepAndNotify(bool licensed)
    {
        // n is the number of media items put back in the render queue for the new license state.
        var n = await Ingest.EnsureWatermarkConsistencyAsync(force: true);
        SysLog.Info(SystemLogCategory.License, "log.license_rerender",
            $"{n} medya yeniden render kuyruğunda · hedef: {(licensed ? "temiz" : "DEMO damgalı")}");
        var title = licensed ? L.T("license.rerender_title") : L.T("license.rerender_title_demo");
        // With nothing re-queued, a plain alert with only a close button is shown and no
        // navigation is offered.
        if (n == 0)
        {
            await confirm.ShowAsync(L.T("license.rerender_none"), title,
                L.T("btn.close"), null, danger: false, alert: true);
            return;
        }
        var msg = string.Format(L.T(licensed ? "license.rerender_msg" : "license.rerender_msg_demo"), n);
        // ShowAsync returns true when the user picks the go-to-media button, which leads to the
        // media page.
        if (await confirm.ShowAsync(msg, title, L.T("license.rerender_goto_media"), L.T("btn.close"), danger: false, alert: false))
            Nav.NavigateTo("/media");
    }

    /// <summary>
    /// Uses the null-forgiving operator on the fingerprint value obtained during initialization.
    /// </summary>
    private async Task CopyFingerprint() => await Copy(machineFingerprint!);
    private async Task CopyUrl() => await Copy(ActivationUrl);
    private async Task Copy(string text)
    {
        try
        {
            // When the clipboard call fails, the catch below leaves the copied message unchanged,
            // so no confirmation appears.
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
            copied = L.T("setup.id_copied");
        }
        catch { /* panoya erişim reddedildi (http://, ör. eski TV tarayıcısı) — sessizce geç */ }
    }
}
