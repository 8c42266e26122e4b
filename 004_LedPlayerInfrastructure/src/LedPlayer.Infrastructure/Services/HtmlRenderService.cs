using System.Diagnostics;
using LedPlayer.Domain;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Bir "HTML alanı"nın kendi URL'sini yerel bir PNG'ye başsız (headless) render eden servis.
/// Windows üzerindeki krom tabanlı tarayıcıyı (Chrome/Edge) komut satırından çağırır; PNG
/// dosyası ardından normal bir resim olarak kullanılır — bu sayede tarayıcı penceresi hiç
/// görünmez ve oynatma kırpmasını (clip) bozmaz.
///
/// Güvenlik: yalnızca http/https adresleri kabul edilir (file:// ve yerel yollar reddedilir).
/// </summary>
public class HtmlRenderService
{
    private readonly HtmlRenderOptions _opt;
    private readonly string _profileDir;
    private readonly ILogger<HtmlRenderService> _log;
    /// <summary>
    /// Cache state: null means no search has run yet, "" means the search found nothing, anything
    /// else is the resolved path. It is never reset, so a browser installed later is found only by
    /// a new instance.
    /// </summary>
    private string? _browserPath;

    public HtmlRenderService(IOptions<HtmlRenderOptions> opt, PathResolver paths, ILogger<HtmlRenderService> log)
    {
        _opt = opt.Value;
        _log = log;
        // Profile folder for the browser's --user-data-dir. When PROGRAMDATA is unset, it goes
        // next to the application binaries instead.
        _profileDir = paths.Resolve("%PROGRAMDATA%\\LedPlayer\\htmlrender");
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROGRAMDATA")))
            _profileDir = Path.Combine(AppContext.BaseDirectory, "htmlrender");
    }

    /// <summary>Sistemde kullanılabilir bir tarayıcı bulunuyor mu (yapılandırma/keşif)?</summary>
    public bool IsAvailable => ResolveBrowser() is not null;

    /// <summary>Sağlık raporu için çözülmüş tarayıcı yolu (yoksa null).</summary>
    public string? BrowserExecutable => ResolveBrowser();

    /// <summary>
    /// <paramref name="url"/> sayfasını tam <paramref name="width"/>×<paramref name="height"/>
    /// boyutunda görünüm alanında render edip <paramref name="outputPngPath"/> dosyasına PNG
    /// olarak kaydeder. Zaman aşımı, tarayıcı hatası veya dosya üretilmezse exception.
    /// </summary>
    public async Task RenderAsync(string url, int width, int height, string outputPngPath, CancellationToken ct = default)
    {
        var exe = ResolveBrowser()
            ?? throw new InvalidOperationException("Başsız render için tarayıcı bulunamadı (Chrome/Edge). Html:BrowserPath ile elle tanımlanabilir.");

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException($"Yalnız http/https adresi render edilebilir: {url}");

        // Out-of-range sizes are clamped, not rejected. For example, width 20000 becomes 16384 and
        // height 0 becomes 16.
        width = Math.Clamp(width, 16, 16384);
        height = Math.Clamp(height, 16, 4096);

        Directory.CreateDirectory(_profileDir);
        var outDir = Path.GetDirectoryName(outputPngPath);
        if (!string.IsNullOrEmpty(outDir)) Directory.CreateDirectory(outDir);
        // Eski bir dosya kalmışsa başarı sanılmasın diye önce temizle.
        if (File.Exists(outputPngPath)) File.Delete(outputPngPath);

        // The browser receives these arguments through ArgumentList, so paths with spaces need no
        // quoting.
        var argList = new[]
        {
            "--headless",
            "--disable-gpu",
            "--hide-scrollbars",
            "--no-first-run",
            "--no-default-browser-check",
            "--disable-extensions",
            "--disable-background-networking",
            "--disable-sync",
            "--mute-audio",
            "--default-background-color=FF000000",
            // Sanal zaman bütçesi boyunca JS/CSS animasyonları ilerletilir, ardından ekran
            // görüntüsü alınır.
            "--run-all-compositor-stages-before-draw",
            $"--virtual-time-budget={Math.Max(200, _opt.VirtualTimeBudgetMs)}",
            $"--window-size={width},{height}",
            $"--user-data-dir={_profileDir}",
            $"--screenshot={outputPngPath}",
            uri.ToString()
        };
        // Joined only for the debug log; this string is never used to start the process.
        var args = string.Join(' ', argList);

        // The gate is static, so renders are serialized across all instances. Waiting on it
        // honours the caller's token but not the render timeout.
        await _gate.WaitAsync(ct);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is at least 5 s. Linking to ct lets caller cancellation end the wait
            // too, and the catch filters below tell the two apart.
            timeout.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, _opt.TimeoutSeconds)));

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                RedirectStandardOutput = true,
                // Hata çıktısı yalnızca dosya üretilmediğinde teşhis için kullanılır.
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in argList) psi.ArgumentList.Add(arg);
            // Chromium, root olarak (Linux servis/konteyner) sandbox'la açılmayı reddeder.
            if (OperatingSystem.IsLinux() && Environment.UserName == "root") psi.ArgumentList.Add("--no-sandbox");
            _log.LogDebug("HTML render: {Exe} {Args}", exe, args);

            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Tarayıcı başlatılamadı: " + exe);
            // Oynatmayı etkilemesin diye tarayıcı süreci düşük öncelikte çalışır.
            try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { /* zaten kapandıysa görmezden gel */ }
            // Both pipes are drained before waiting. A child blocked on a full pipe would
            // otherwise never exit and only the timeout would end it.
            var stderrTask = p.StandardError.ReadToEndAsync();
            _ = p.StandardOutput.ReadToEndAsync(); // tampon dolup bloke kalmasın diye tüket
            try
            {
                await p.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                TryKill(p);
                throw new InvalidOperationException($"Render zaman aşımına uğradı ({_opt.TimeoutSeconds} sn): {url}");
            }
            catch (OperationCanceledException)
            {
                TryKill(p);
                throw;
            }

            // Success is judged by a non-empty PNG, not by the exit code. Deleting any stale file
            // beforehand keeps an old file from passing this check.
            if (!File.Exists(outputPngPath) || new FileInfo(outputPngPath).Length == 0)
            {
                // teşhis için stderr'in kırpılmış kuyruğunu ekle
                var stderr = await stderrTask ?? "";
                // Keeps only the last 500 characters of stderr for the exception message.
                if (stderr.Length > 500) stderr = stderr[^500..];
                throw new InvalidOperationException($"Render çıktısı üretilmedi (exit {p.ExitCode}). {stderr.Trim()}");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private static void TryKill(Process p)
    {
        // Kills the whole process tree so child processes the browser started do not outlive it.
        // Errors are ignored because the process may exit on its own in between.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { /* best-effort */ }
    }

    /// <summary>
    /// Aynı anda birden fazla tarayıcı başlatılmaz — tek bir oluşturma profili paylaşılır.
    /// </summary>
    private static readonly SemaphoreSlim _gate = new(1, 1);

    private string? ResolveBrowser()
    {
        if (_browserPath is not null) return _browserPath.Length == 0 ? null : _browserPath;

        // A configured path wins only if, after environment-variable expansion, the file exists.
        // Otherwise discovery runs.
        var configured = Environment.ExpandEnvironmentVariables(_opt.BrowserPath ?? "");
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured))
            return _browserPath = configured;

        foreach (var path in Candidates())
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
            _log.LogInformation("HTML render tarayıcısı: {Path}", path);
            return _browserPath = path;
        }

        _log.LogWarning("HTML render için tarayıcı bulunamadı (Chrome/Edge aranan yollarda yok).");
        _browserPath = "";
        return null;
    }

    /// <summary>
    /// Yield order sets the preference: Chrome installs first, then Edge. The first existing file
    /// is used.
    /// </summary>
    private static IEnumerable<string?> Candidates()
    {
        var pf = Environment.GetEnvironmentVariable("ProgramFiles") ?? "";
        var pf86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? "";
        var local = Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "";

        yield return Path.Combine(pf, "Google\\Chrome\\Application\\chrome.exe");
        yield return Path.Combine(pf86, "Google\\Chrome\\Application\\chrome.exe");
        yield return Path.Combine(local, "Google\\Chrome\\Application\\chrome.exe");
        yield return Path.Combine(pf86, "Microsoft\\Edge\\Application\\msedge.exe");
        yield return Path.Combine(pf, "Microsoft\\Edge\\Application\\msedge.exe");
    }
}
