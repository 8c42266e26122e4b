/*
 * Restores demo content by passing a zip package to BackupService.RestoreFromZipAsync and then
 * asking IAppRestarter for a restart, with optional progress reports through IProgress.
 * RestoreDemoAsync first checks the redundancy state. It then tries the newest local zip from
 * FindBundledZip, and only if there is none does it stream a configured URL into a temporary file
 * and restore from that. Caught failures come back in the result tuple instead of being thrown,
 * and most outcomes are also written to the system log.
 */
using System.Net.Http;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Web.Services;

/// <summary>
/// One-shot demo content loader. The package is restored as a backup and the
/// process restart is requested afterwards.
///
/// Two ways to get the package, in priority order:
///   1. the newest zip in the <c>demo\</c> folder (or <c>Demo:LocalZipDir</c>),
///      used with no network round-trip;
///   2. otherwise download it from <c>Demo:BackupUrl</c>.
/// Either way it goes through <see cref="BackupService.RestoreFromZipAsync"/>.
/// </summary>
public sealed class DemoContentService
{
    public enum DemoPhase
    {
        /// <summary>Fetching <c>Demo:BackupUrl</c>.</summary>
        Downloading,
        /// <summary>Applying the package; Percent is reported as 100.</summary>
        Restoring
    }

    /// <summary>
    /// Percent runs from 0 to 100 when Content-Length is known and is -1 when it isn't. In the
    /// Restoring phase BytesReceived is 0 and TotalBytes is null.
    /// </summary>
    public sealed record DemoProgress(DemoPhase Phase, int Percent, long BytesReceived,
        long? TotalBytes);

    private readonly BackupService _backup;
    private readonly IConfiguration _config;
    private readonly IHttpClientFactory _httpFactory;
    private readonly RedundancyRuntime _redundancy;
    private readonly IAppRestarter _restarter;
    private readonly SystemLogService _syslog;
    private readonly ILogger<DemoContentService> _log;

    public DemoContentService(BackupService backup, IConfiguration config,
        IHttpClientFactory httpFactory, RedundancyRuntime redundancy,
        IAppRestarter restarter, SystemLogService syslog, ILogger<DemoContentService> log)
    {
        _backup = backup; _config = config; _httpFactory = httpFactory;
        _redundancy = redundancy; _restarter = restarter; _syslog = syslog; _log = log;
    }

    /// <summary>
    /// On a backup (slave) machine demo content is refused unless the mirror
    /// override is active.
    /// </summary>
    public bool RestoreBlockedBySlaveMode =>
        _redundancy.IsSlave && !_redundancy.MirrorOverride;

    /// <summary>
    /// Returns the newest <c>*.zip</c> under the configured <c>demo\</c>
    /// directory, or null if there's nothing to restore from.
    /// </summary>
    public string? FindBundledZip()
    {
        // A relative directory, including the default, is resolved against the application base
        // directory rather than the working directory, so "demo" becomes BaseDirectory plus demo.
        var dir = _config["Demo:LocalZipDir"];
        if (string.IsNullOrWhiteSpace(dir)) dir = "demo";
        if (!Path.IsPathRooted(dir))
            dir = Path.Combine(AppContext.BaseDirectory, dir);

        // A missing directory yields null here instead of an exception from EnumerateFiles.
        if (!Directory.Exists(dir)) return null;
        // Only the top level is searched, the newest file is chosen by UTC last-write time, and an
        // empty result gives null through FirstOrDefault.
        return Directory.EnumerateFiles(dir, "*.zip")
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Rescans the directory on every call and does not cache the result.
    /// </summary>
    public bool HasBundled() => FindBundledZip() != null;

    public async Task<(bool Ok, string Source, string? Error, bool Restarting)> RestoreDemoAsync(
        IProgress<DemoProgress>? progress, CancellationToken ct = default)
    {
        // Checked before the start entry is logged, so a refused restore never records a start.
        if (RestoreBlockedBySlaveMode)
        {
            _log.LogWarning(
                "Demo restore refused: machine is a backup (slave) and control was not taken.");
            _syslog.Warn(SystemLogCategory.Updates, "log.demo_load_refused", "yedek makine (slave)");
            return (false, "", "slave-mode", false);
        }

        _syslog.Warn(SystemLogCategory.Updates, "log.demo_load_started");

        // 1) Prefer the bundled zip
        var local = FindBundledZip();
        if (local is not null)
        {
            // With no download, Restoring at 100 is reported right away. The restore call below
            // reports no progress of its own.
            progress?.Report(new DemoProgress(DemoPhase.Restoring, 100, 0, null));
            try
            {
                await using var fs = File.OpenRead(local);
                await _backup.RestoreFromZipAsync(fs, Path.GetFileName(local), "demo", ct);
                _syslog.Warn(SystemLogCategory.Updates, "log.demo_loaded",
                    "kurulumla gelen paket: " + Path.GetFileName(local));
                // Restart is requested only after the restore returns without throwing, and its
                // return value becomes the Restarting flag.
                return (true, "bundled", null,
                    _restarter.RequestRestart("demo içeriği yüklendi"));
            }
            catch (InvalidDataException ex)
            {
                // Invalid packages are written only to the system log, without the ILogger stack
                // trace that other exceptions get.
                _syslog.Error(SystemLogCategory.Updates, "log.demo_load_failed", ex.Message);
                return (false, "bundled", ex.Message, false);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Bundled demo restore failed from {Path}", local);
                _syslog.Error(SystemLogCategory.Updates, "log.demo_load_failed", ex.Message);
                return (false, "bundled", ex.Message, false);
            }
        }

        // 2) No bundled zip: download from the hosted backup
        var url = _config["Demo:BackupUrl"];
        // This early return writes nothing to the system log, although the start entry already
        // exists.
        if (string.IsNullOrWhiteSpace(url))
            return (false, "online", "Demo yedek adresi (Demo:BackupUrl) yapılandırılmamış.", false);

        // A fresh GUID name keeps concurrent calls from sharing a file. The finally block removes
        // it on every path through the try.
        var tmp = Path.Combine(Path.GetTempPath(), $"ledplayer-demo-{Guid.NewGuid():N}.zip");
        try
        {
            var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromMinutes(10);
            // ResponseHeadersRead lets the body be streamed to disk in chunks instead of buffered
            // in memory first.
            using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            // A non-success status returns without a system log entry. No temp file exists yet, so
            // the cleanup delete has nothing to remove.
            if (!resp.IsSuccessStatusCode)
                return (false, "online", $"Demo yedeği indirilemedi ({(int)resp.StatusCode}): {url}", false);

            var totalBytes = resp.Content.Headers.ContentLength;
            progress?.Report(new DemoProgress(DemoPhase.Downloading,
                totalBytes is > 0 ? 0 : -1, 0, totalBytes));

            await using (var src = await resp.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(tmp))
            {
                var buffer = new byte[81920];
                long received = 0;
                int lastPct = -1;
                long lastBytes = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;

                    if (totalBytes is > 0)
                    {
                        // Multiplying before dividing keeps integer precision; for example,
                        // 40,000,000 of 80,000,000 bytes gives 50. Reports go out only when the
                        // whole percent changes, so there are at most 101 of them.
                        int pct = (int)(received * 100 / totalBytes.Value);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            progress?.Report(new DemoProgress(DemoPhase.Downloading, pct, received, totalBytes));
                        }
                    }
                    else if (received - lastBytes >= 1 << 20)
                    {
                        // No Content-Length: report every MB so the UI still moves.
                        lastBytes = received;
                        progress?.Report(new DemoProgress(DemoPhase.Downloading, -1, received, null));
                    }
                }
            }

            // Both streams are disposed by this point, so the file is flushed and closed before it
            // is reopened for reading.
            progress?.Report(new DemoProgress(DemoPhase.Restoring, 100, 0, null));

            await using var fs = File.OpenRead(tmp);
            // The package name passed here is the fixed "demo", not the temp file's name.
            await _backup.RestoreFromZipAsync(fs, "demo", "demo", ct);
            _syslog.Warn(SystemLogCategory.Updates, "log.demo_loaded", "internetten indirildi: " + url);
            return (true, "online", null, _restarter.RequestRestart("demo içeriği yüklendi"));
        }
        catch (InvalidDataException ex)
        {
            _syslog.Error(SystemLogCategory.Updates, "log.demo_load_failed", ex.Message);
            return (false, "online", ex.Message, false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Demo restore failed from {Url}", url);
            _syslog.Error(SystemLogCategory.Updates, "log.demo_load_failed", ex.Message);
            return (false, "online", ex.Message, false);
        }
        finally
        {
            // The using-declared stream was disposed when the try block ended, so the file can be
            // deleted here. Delete errors are swallowed so they can't replace the returned result.
            try { File.Delete(tmp); } catch { }
        }
    }
}
