using LedPlayer.Domain;
using LedPlayer.Infrastructure.Services;

namespace LedPlayer.Web.Services;

/// <summary>
/// Lisans durumunu arka planda GÖZLEMLER (BackgroundService + PeriodicTimer).
///
/// Her 15 dakikada bir lisans ve kapasite durumunu sistem günlüğüne yazar,
/// lisansın mühürlü olduğu makine bileşeni kaybolmuşsa uyarır. Lisans durumu
/// çalışırken değişirse değişimi kaydeder ve filigran tutarlılığını yeniden
/// sağlar.
/// </summary>
public sealed class LicenseWatchdogService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly SystemLogService _syslog;
    private readonly ILogger<LicenseWatchdogService> _log;

    /// <summary>
    /// Son turda gözlenen lisans durumu; durum değişimini tespit etmek için
    /// karşılaştırma tabanı.
    /// </summary>
    private bool? _lastLicensed;

    public LicenseWatchdogService(
        IServiceScopeFactory scopes,
        SystemLogService syslog,
        ILogger<LicenseWatchdogService> log)
    {
        _scopes = scopes;
        _syslog = syslog;
        _log = log;
    }

    /// <summary>
    /// The first check runs one full interval after start, not at startup, because the timer's
    /// first tick comes only after the period has elapsed.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);

        while (await SafeWaitAsync(timer, ct))
        {
            try
            {
                // A new scope is created each round, so scoped services come fresh every 15
                // minutes and are disposed when the round ends.
                using var scope = _scopes.CreateScope();
                var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
                var entitlements = scope.ServiceProvider.GetRequiredService<IEntitlementsService>();

                // Her turda önce önbelleği at: yeni yüklenen ya da süresi
                // geçen bir sertifika bu turda görülsün.
                entitlements.Invalidate();

                var licensed = await license.IsLicensedAsync(ct);
                var cap = await entitlements.GetCapacityAsync(ct);
                var state = $"{(licensed ? "lisanslı" : "LİSANSSIZ (DEMO)")} · video {cap.VideoCount} · MP {cap.UsedMp:0.##} · m² {cap.UsedM2:0.##}";
                if (cap.OverPanelCapacity) state += " · KAPASİTE AŞIMI → yayın DEMO";
                state += " · kaynak: lisans gözcüsü";

                // Aynı durum kaydı en fazla 6 saatte bir tekrarlanır; durum
                // DEĞİŞİMİ aşağıda ayrı bir olay olarak kaydedilir.
                _syslog.Log(SystemLogCategory.License,
                    licensed && !cap.OverPanelCapacity ? SystemLogLevel.Info : SystemLogLevel.Warning,
                    "log.license_checked", state, throttle: TimeSpan.FromHours(6));

                // Lisansın mühürlü olduğu makine bileşeni artık okunamıyorsa
                // uyar: uygulama yeniden başlatılırsa lisans düşer.
                if (licensed && await license.IsBindingDriftedAsync(ct))
                {
                    var binding = await license.GetDiagnosticsAsync(ct);
                    _log.LogError("Makine kimliği DEĞİŞTİ: lisans {Fp} izine mühürlü ({Src}) ama bu bileşen artık okunamıyor. Yeniden başlatmada lisans düşecek.",
                        binding.BoundFingerprint, binding.BoundSource);
                    _syslog.Error(SystemLogCategory.License, "log.license_binding_drift",
                        $"lisans {binding.BoundSource} bileşenine mühürlü ({binding.BoundFingerprint}) ama o bileşen artık yok — " +
                        "UYGULAMA YENİDEN BAŞLATILIRSA LİSANS DÜŞER. Lisans sayfasından yenileyin.",
                        throttle: TimeSpan.FromHours(1));
                }

                // On the first successful round there is no baseline yet, so no change event or
                // watermark scan happens. It only records the state at the end of the round.
                if (_lastLicensed is { } previous && previous != licensed)
                {
                    _log.LogWarning("Lisans durumu çalışırken değişti: {Onceki} → {Simdi}. Filigran taraması tetikleniyor.",
                        previous ? "lisanslı" : "lisanssız", licensed ? "lisanslı" : "lisanssız");
                    var d = await license.GetDiagnosticsAsync(ct);
                    _syslog.Log(SystemLogCategory.License,
                        licensed ? SystemLogLevel.Warning : SystemLogLevel.Error,
                        "log.license_changed",
                        $"{(previous ? "lisanslı" : "lisanssız")} → {(licensed ? "lisanslı" : "LİSANSSIZ (DEMO)")} · jeton: {d.Status}" +
                        DescribeBinding(d));

                    // Lisans durumu değişti: medyanın filigran durumunu yeni
                    // lisans durumuyla tutarlı hale getir.
                    var ingest = scope.ServiceProvider.GetRequiredService<MediaIngestService>();
                    // If this throws, the catch below skips updating _lastLicensed. The next round
                    // sees the same change again and retries the scan.
                    await ingest.EnsureWatermarkConsistencyAsync(false, ct);
                }

                // The baseline is updated only after a round completes without error. A failed
                // round leaves the previous state to compare against.
                _lastLicensed = licensed;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Lisans gözcüsü turu başarısız oldu");
                // Failure entries are throttled to one per hour, so a persistent fault does not
                // flood the system log every 15 minutes.
                _syslog.Warn(SystemLogCategory.License, "log.license_check_fail", ex.Message, TimeSpan.FromHours(1));
            }
        }
    }

    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Kayıt satırı operatöre lisansın hangi bileşene mühürlü olduğunu ve
    /// bu bağın zayıf bir iz mi (ağ/ad değişikliğinde kopar) yoksa kopmuş mu
    /// olduğunu söyler.
    /// </summary>
    private static string DescribeBinding(LicenseDiagnostics d)
    {
        // A lost binding takes precedence, and BoundSource is not added to the line in that case.
        if (d.BindingLost)
            return " · BAĞ KOPUK — lisans " + d.BoundFingerprint + " izine mühürlü, bu makinede öyle bir bileşen yok " +
                   "(donanım/ağ değişikliği ya da yabancı lisans)";
        var src = d.BoundSource;
        // With no bound source, nothing is added to the log line.
        if (src is null) return "";
        return $" · bağ: {src}" + (MachineIdSource.IsWeak(src) ? " (ZAYIF — ağ/ad değişikliğinde kopar)" : "");
    }

    /// <summary>Host kapanırken <see cref="PeriodicTimer.WaitForNextTickAsync"/> iptali normal çıkıştır, proses çökmesi değil.</summary>
    private static async Task<bool> SafeWaitAsync(PeriodicTimer timer, CancellationToken ct)
    {
        try
        {
            return await timer.WaitForNextTickAsync(ct);
        }
        catch (OperationCanceledException)
        {
            // Returning false ends the while loop, so shutdown cancellation leaves ExecuteAsync
            // normally instead of faulting the service.
            return false;
        }
    }
}
