using System.Diagnostics;

namespace LedPlayer.Web.Services;

/// <summary>
/// Uygulamayı kendi kendine yeniden başlatır (ör. otomatik güncellemeden
/// sonra). Aynı EXE'yi `--await-restart {pid}` ile açar; yeni süreç eski
/// PID çıkana kadar bekler. Ardından eski süreç
/// IHostApplicationLifetime.StopApplication ile kapanır ve port serbest kalır.
/// Development'ta atlanır.
/// </summary>
public sealed class AppRestarter : IAppRestarter
{
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IHostEnvironment _env;
    private readonly ILogger<AppRestarter> _log;
    private int _requested; // Interlocked guard: en fazla bir kez

    public AppRestarter(
        IHostApplicationLifetime lifetime,
        IHostEnvironment env,
        ILogger<AppRestarter> log)
    {
        _lifetime = lifetime;
        _env = env;
        _log = log;
    }

    public bool RequestRestart(string reason)
    {
        // These checks run before the guard, so a skipped attempt leaves later requests free to
        // restart.
        if (_env.IsDevelopment())
        {
            _log.LogWarning("Yeniden başlatma istendi ({Reason}) ama Development'ta atlanıyor.", reason);
            return false;
        }

        // ProcessPath can be null, and without an existing file there is nothing to relaunch.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
        {
            _log.LogError("Yeniden başlatılamıyor: süreç yolu bulunamadı ({Exe}).", exe);
            return false;
        }

        // Only the first caller schedules the restart. Later callers get true without a second
        // process being spawned.
        if (Interlocked.Exchange(ref _requested, 1) == 1)
            return true; // zaten planlandı

        var pid = Environment.ProcessId;
        _log.LogInformation("Uygulama yeniden başlatılıyor ({Reason}). Yeniden-başlatıcı açılıyor; eski PID={Pid} beklenecek.",
            reason, pid);

        // This runs in the background so the caller gets its answer before shutdown begins.
        _ = Task.Run(async () =>
        {
            try
            {
                // With pid 4120 and the argument C:\My Data, the arguments become --await-restart
                // 4120 "C:\My Data" --no-browser.
                var psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    // --await-restart: yeni süreç bu PID çıkana kadar bekler. Açılış argümanları (adres, veri
                    // klasörleri) aynen geçer; değersiz --no-browser sonraki argümanı yutmasın diye en sonda.
                    Arguments = $"--await-restart {pid} "
                        + string.Join(' ', Environment.GetCommandLineArgs().Skip(1).Select(a => a.Contains(' ') ? $"\"{a}\"" : a))
                        + " --no-browser",
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Yeniden-başlatıcı süreç açılamadı — kapanma iptal edildi.");
                // Clearing the flag lets a later request try again.
                Interlocked.Exchange(ref _requested, 0);
                return;
            }

            // Kısa bekleme, ardından bu süreç kapanır ve port serbest kalır.
            await Task.Delay(300);
            _lifetime.StopApplication();
        });

        return true;
    }
}
