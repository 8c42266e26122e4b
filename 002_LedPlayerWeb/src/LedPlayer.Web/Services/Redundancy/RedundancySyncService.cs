/*
 * Keeps a slave machine's content in step with its master. A full sync downloads the master's
 * backup zip, restores it, copies the local-only config, license and log rows back in, seals the
 * pending database and asks for an app restart. A hot sync fetches a signed table snapshot,
 * downloads changed media, upserts the tables over raw SQLite in one transaction, checks the
 * result against the master's fingerprint and tells players through the hub. A separate hot-state
 * pull replaces panel locks and UI settings. Full and hot content syncs share one semaphore, so
 * only one runs at a time. Progress objects and events report each stage to the UI.
 */
using System.Net.Http.Json;
using System.Text.Json;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services.Redundancy;

/// <summary>
/// Yedek (slave) makinenin içeriği master'dan senkronlayan arka uç işlemi.
///
/// Tam senkron akışı:
///  1. Oynatma sürüyorsa ya da master sürümü farklıysa senkron yapılmaz.
///  2. Yerel yapılandırma / lisans / log tablosu önbelleğe alınır.
///  3. Master'dan tam yedek indirilir (aynı BackupService formatı).
///  4. Bu yedek BackupService'in mevcut restore yoluyla yüklenir, önbellek bekleyen DB'ye geri yazılır.
///  5. Senkron izi yazılır ve bekleyen DB mühürlenir.
///  6. Uygulamanın yeniden başlatılması istenir.
///
/// Sıcak senkron ise değişen içerik tablolarını ve medya dosyalarını yeniden başlatmadan uygular.
/// </summary>
public sealed class RedundancySyncService
{
    /// <summary>
    /// Longest wait, in seconds, that EnsurePlaylistAsync gives a hot pull. The same value, 15, is
    /// also the percent the file stage starts from in PullContentCoreAsync and SyncFilesAsync.
    /// </summary>
    private const int EnsureWaitSeconds = 15;

    // Sihirbaz (Settings) senkron sonucunu görebilsin diye açık durum tutulur.
    public bool IsSyncing { get; private set; }
    /// <summary>
    /// Overall percent for the full sync. Stage clamps it at 0, so the -1 used while the master
    /// builds its backup shows here as 0.
    /// </summary>
    public int Percent { get; private set; }
    public string? LastResult { get; private set; }

    // Ayrıntılı ilerleme + olay defteri, her durum değişiminde tetiklenir.
    public event Action? ProgressChanged;

    /// <summary>Sıcak içerik senkronu uygulandığında tetiklenir (sebep ile).</summary>
    public event Action<string>? ContentSynced;

    /// <summary>Panel kilitleri / UI ayarları master'dan çekildiğinde tetiklenir.</summary>
    public event Action? HotStateSynced;

    /// <summary>Şu an yapılan işlem — yoksa null.</summary>
    public SyncProgress? Current { get; private set; }

    /// <summary>Son tamamlanan (başarılı, başarısız veya iptal) işlem — sayfa açılınca gösterilir.</summary>
    public SyncProgress? Last { get; private set; }

    /// <summary>Bir işlem sürüyor — Senkron sayfası aynısını tekrar başlatamasın diye.</summary>
    public bool IsBusy => _gate.CurrentCount == 0;

    /// <summary>
    /// Listener exceptions are swallowed and logged at debug level, so a failing UI handler cannot
    /// abort a sync that is halfway through.
    /// </summary>
    private void Notify()
    {
        try { ProgressChanged?.Invoke(); }
        catch (Exception ex) { _log.LogDebug(ex, "progress listener failed"); }
    }

    /// <summary>
    /// Cancels only the source created by Begin. End may dispose that source at the same moment, so
    /// ObjectDisposedException is ignored.
    /// </summary>
    public void CancelCurrent()
    {
        try { _currentCts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// The linked source lets either the caller's token or CancelCurrent stop the operation. The
    /// caller must pair every Begin with exactly one End, which disposes the source and moves the
    /// progress object to Last.
    /// </summary>
    private SyncProgress Begin(SyncKind kind, bool auto, string reason, CancellationToken outer, out CancellationToken ct)
    {
        var p = new SyncProgress { Kind = kind, Auto = auto, Reason = reason };
        var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);
        _currentCts = cts;
        ct = cts.Token;
        Current = p;
        Notify();
        return p;
    }

    /// <summary>
    /// Records the outcome, logs it as the final step (marked as an error when failed or cancelled)
    /// and publishes it as Last. Current is cleared only if it still points at this progress
    /// object. The linked cancellation source is detached before it is disposed, so a later
    /// CancelCurrent sees null.
    /// </summary>
    private void End(SyncProgress p, string resultKey, string? detail = null, bool failed = false, bool cancelled = false)
    {
        p.FinishedUtc = DateTimeOffset.UtcNow;
        p.ResultKey = resultKey;
        p.ResultDetail = detail;
        p.Failed = failed;
        p.Cancelled = cancelled;
        if (failed || cancelled) p.Step(resultKey, detail, error: true);
        else p.Step(resultKey, detail);

        Last = p;
        if (Current == p) Current = null;
        var cts = _currentCts;
        _currentCts = null;
        cts?.Dispose();
        Notify();
    }

    /// <summary>
    /// A null percent leaves both percents as they are. A value updates the progress object as
    /// given but clamps the public Percent at 0. With log false the stage changes without adding a
    /// step to the event log.
    /// </summary>
    private void Stage(SyncProgress p, string key, string? detail = null, int? percent = null, bool log = true)
    {
        p.Stage = key;
        p.StageDetail = detail;
        if (percent is { } pc) { p.Percent = pc; Percent = Math.Max(0, pc); }
        if (log) p.Step(key, detail);
        Notify();
    }

    private readonly RedundancyRuntime _rt;
    private readonly IServiceScopeFactory _scopes;
    private readonly PlayerStateService _players;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ContentFingerprintService _fp;
    private readonly IAppRestarter _restarter;
    private readonly SystemLogService _syslog;
    private readonly IHubContext<PlayerHub> _hub;
    private readonly MediaStorageService _storage;
    private readonly ILogger<RedundancySyncService> _log;

    // Neyin çalıştığı bilgisi UI'a yansıyor, aynı anda iki farklı işlemin olması imkansızlaşıyor
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards PullHotStateAsync on its own, so pulling locks and UI settings does not wait on or
    /// block the content gate.
    /// </summary>
    private readonly SemaphoreSlim _hotGate = new(1, 1);
    /// <summary>
    /// Keys have the form dir/name|size|mtime for downloads whose SHA-256 did not match. The set
    /// lives as long as this service, and a file that changes on the master gets a new key and is
    /// tried again.
    /// </summary>
    private readonly HashSet<string> _rejectedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Source for the operation in progress, set in Begin and cleared in End. CancelCurrent reads
    /// it.
    /// </summary>
    private CancellationTokenSource? _currentCts;

    public RedundancySyncService(
        RedundancyRuntime rt,
        IServiceScopeFactory scopes,
        PlayerStateService players,
        IHttpClientFactory httpFactory,
        ContentFingerprintService fp,
        IAppRestarter restarter,
        SystemLogService syslog,
        IHubContext<PlayerHub> hub,
        MediaStorageService storage,
        ILogger<RedundancySyncService> log)
    {
        _rt = rt;
        _scopes = scopes;
        _players = players;
        _httpFactory = httpFactory;
        _fp = fp;
        _restarter = restarter;
        _syslog = syslog;
        _hub = hub;
        _storage = storage;
        _log = log;
    }

    /// <returns>(ok, mesaj anahtarı) — UI mesajı bununla gösterilir.</returns>
    public async Task<(bool Ok, string Key)> SyncFromMasterAsync(bool auto, CancellationToken outerCt = default)
    {
        // A full sync needs the slave role, a master address and a shared secret. If any is
        // missing it returns before taking the gate, so nothing needs releasing.
        if (!_rt.IsSlave || string.IsNullOrEmpty(_rt.MasterAddress) || string.IsNullOrEmpty(_rt.Secret))
            return (false, "red.sync_not_slave");

        // A zero timeout makes the call fail at once instead of queuing behind a running full or
        // hot sync. Every later return path goes through the finally block that releases the gate.
        if (!await _gate.WaitAsync(0, outerCt))
            return (false, "red.sync_already_running");

        SyncProgress? p = null;
        try
        {
            // 1) Oynatıcı ekranı açıksa senkron yapılmaz.
            if (_players.States.Count > 0)
            {
                // The last argument looks like a repeat-suppression window for this warning. The
                // early return happens before Begin, so p stays null and no progress entry is
                // recorded.
                _syslog.Warn(SystemLogCategory.Redundancy, "log.sync_skipped", "oynatma sürüyor", TimeSpan.FromMinutes(10));
                return (false, "red.sync_busy_playing");
            }

            // Sürüm uyuşmazlığında master'ın şeması yerel kodla uyuşmayabilir — atlanır.
            if (!string.IsNullOrEmpty(_rt.LastMasterVersion) && _rt.LastMasterVersion != AppVersion())
            {
                _syslog.Warn(SystemLogCategory.Redundancy, "log.sync_skipped",
                    $"sürüm uyuşmazlığı (master {_rt.LastMasterVersion} / yedek {AppVersion()})", TimeSpan.FromMinutes(30));
                return (false, "red.sync_version_mismatch");
            }
            CancellationToken ct;
            // Begin is called only after the playing and version checks pass, so skipped attempts
            // never appear as Current or Last.
            p = Begin(SyncKind.Full, auto, auto ? "otomatik" : "elle", outerCt, out ct);
            IsSyncing = true;
            Percent = 0;
            Stage(p, "red.st_prepare", percent: 0);
            _syslog.Info(SystemLogCategory.Redundancy, "log.sync_started", auto ? "otomatik" : "elle");

            // 2) Yerel yapılandırma, lisans ve loglar restore öncesi okunur, sonra geri yazılır.
            AppConfig? savedCfg;
            LicenseState? savedLic;
            List<SystemLog> savedLogs;

            using (var scope = _scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
                savedCfg = await db.AppConfigs.AsNoTracking().FirstOrDefaultAsync(ct);
                savedLic = await db.LicenseStates.AsNoTracking().FirstOrDefaultAsync(ct);
                // Only the newest 2000 log rows are kept, ordered by descending Id. The read is
                // untracked, so these entities can be re-added to the pending database's context
                // later.
                savedLogs = await db.SystemLogs.AsNoTracking().OrderByDescending(l => l.Id).Take(2000).ToListAsync(ct);
            }

            // A GUID file name in the temp folder keeps concurrent or leftover downloads from
            // clashing. The finally block below deletes it whether the restore succeeds or not.
            var tempZip = Path.Combine(Path.GetTempPath(), $"ledplayer-pull-{Guid.NewGuid():N}.zip");
            try
            {
                // 3) Master'dan al
                Stage(p, "red.st_master_build", percent: -1);
                // Any HTTP failure here throws and reaches the general catch, which records
                // red.sync_fail.
                await DownloadMasterBackupAsync(tempZip, p, ct);

                // 4) İndirilen yedek → restore
                Stage(p, "red.st_restore", percent: 60);
                using (var scope = _scopes.CreateScope())
                {
                    var restore = scope.ServiceProvider.GetRequiredService<BackupService>();
                    await using var fs = File.OpenRead(tempZip);
                    // The restore must finish before the write-back step, because that step opens
                    // the pending database through OpenPendingDb and edits the rows the restore
                    // produced.
                    await restore.RestoreFromZipAsync(fs, auto ? "otomatik" : "elle", "sync", ct);
                }

                // 5) Yerel alanları geri yaz — aksi halde master'ın ayarları yedeğin rolünü ezerdi.
                Stage(p, "red.st_writeback", percent: 85);
                using (var scope = _scopes.CreateScope())
                {
                    var backup = scope.ServiceProvider.GetRequiredService<BackupService>();
                    // The context from OpenPendingDb is disposed by hand in the finally block. It
                    // is not owned by the DI scope.
                    var db = backup.OpenPendingDb();
                    try
                    {
                        // Order is config, license, then logs, all saved by one SaveChangesAsync,
                        // so the three write-backs either reach the pending database together or
                        // not at all.
                        await WriteBackConfigAsync(db, savedCfg, ct);
                        await WriteBackLicenseAsync(db, savedLic, ct);
                        await WriteBackLogsAsync(db, savedLogs, ct);
                        await db.SaveChangesAsync(ct);
                    }
                    finally
                    {
                        await db.DisposeAsync();
                    }
                }
            }
            finally
            {
                // A temp file that cannot be deleted does not fail the sync.
                try { File.Delete(tempZip); } catch { /* temp temizliği zorunlu değil */ }
            }

            // Cleared only after the restore and write-back have succeeded. An exception before
            // this point leaves a pending auto-sync flagged.
            _rt.AutoSyncPending = false;

            Stage(p, "red.st_seal", percent: 95);

            // 6) Bekleyen DB'ye senkron izini yaz ve mühürle.
            using (var scope = _scopes.CreateScope())
            {
                var backup = scope.ServiceProvider.GetRequiredService<BackupService>();
                var fpDb = backup.OpenPendingDb();
                try
                {
                    // The fingerprint is taken from the pending database, not the live one, so it
                    // describes the content that will be active after the restart.
                    var (fingerprint, _) = await _fp.ComputeAsync(fpDb, ct);
                    _rt.LastSyncUtc = DateTimeOffset.UtcNow;
                    _rt.LastSyncFingerprint = fingerprint;
                    var a = await fpDb.AppConfigs.FirstOrDefaultAsync(ct);
                    if (a != null)
                    {
                        a.LastSyncUtc = _rt.LastSyncUtc;
                        a.LastSyncFingerprint = _rt.LastSyncFingerprint;
                        await fpDb.SaveChangesAsync(ct);
                    }
                }
                finally
                {
                    await fpDb.DisposeAsync();
                }
                // Called after the fingerprint context is disposed, so the pending database file
                // is no longer held open when it is sealed.
                backup.SealPending();
            }

        Stage(p, "red.st_restart", percent: 100);
        _syslog.Info(SystemLogCategory.Redundancy, "log.sync_ok", auto ? "otomatik" : "elle");

        // Yeniden başlatmadan önce log kuyruğu boşaltılır.
        await _syslog.FlushAsync(TimeSpan.FromSeconds(3));

        // RequestRestart reports whether a restart was actually triggered. This picks between
        // red.sync_ok_restart and red.sync_ok.
        var restartFired = _restarter.RequestRestart("içerik senkronu uygulandı");
        LastResult = restartFired ? "red.sync_ok_restart" : "red.sync_ok";
        End(p, LastResult);
        return (true, LastResult);
    }
    catch (OperationCanceledException) when (p != null && !outerCt.IsCancellationRequested)
    {
        // Kullanıcı iptal etti
        _syslog.Warn(SystemLogCategory.Redundancy, "log.sync_cancelled", auto ? "otomatik" : "elle");
        // Reached only when CancelCurrent fired the linked token after Begin. Cancellation of the
        // caller's token, or any cancellation before Begin while p is null, goes to the general
        // catch instead.
        LastResult = "red.sync_cancelled";
        End(p, LastResult, cancelled: true);
        return (false, LastResult);
    }
    catch (Exception ex)
{
    // The exception message is copied into the runtime's LastError, the app log and the system
    // log. End runs only if Begin has already created a progress object.
    _rt.LastError = ex.Message;
    _log.LogError(ex, "content sync failed");
    _syslog.Error(SystemLogCategory.Redundancy, "log.sync_fail", ex.Message);
    LastResult = "red.sync_fail";
    if (p != null) End(p, LastResult, ex.Message, failed: true);
    return (false, "red.sync_fail");
}
finally
{
    // Runs on every path after the gate was taken, including the early returns for playing and
    // version mismatch, so the gate is never left held.
    IsSyncing = false;
    _gate.Release();
}
}

    /// <summary>Master'dan panel kilitlerini ve UI ayarlarını (sıcak durum) çeker.</summary>
    public async Task PullHotStateAsync(CancellationToken ct = default)
    {
        // IsSyncing is true only inside SyncFromMasterAsync. Hot content syncs do not set it, so
        // they do not block this pull.
        if (!_rt.IsSlave || string.IsNullOrEmpty(_rt.MasterAddress) || string.IsNullOrEmpty(_rt.Secret)) return;
        // Tam senkron sürerken PanelLock/UiSetting tabloları temizlenip yeniden basılmasın.
        if (IsSyncing) return;
        // If the previous pull holds the gate longer than 10 seconds, this one is silently
        // dropped.
        if (!await _hotGate.WaitAsync(TimeSpan.FromSeconds(10), ct)) return;
        try
        {
            var url = _rt.MasterAddress.TrimEnd('/') + "/api/redundancy/hotstate";
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The signed message covers the timestamp, method, path and an empty body. The master
            // must rebuild the same canonical string to verify it.
            var msg = RedundancyCrypto.CanonicalHttp(ts, "GET", "/api/redundancy/hotstate", Array.Empty<byte>());
            var sig = RedundancyCrypto.Sign(_rt.Secret, msg);

            using var http = _httpFactory.CreateClient();
            http.Timeout = TimeSpan.FromSeconds(15);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("X-LP-Timestamp", ts.ToString());
            req.Headers.Add("X-LP-Signature", sig);
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _rt.LastError = $"hotstate HTTP {(int)resp.StatusCode}";
                _syslog.Warn(SystemLogCategory.Redundancy, "log.hotstate_fail", _rt.LastError, TimeSpan.FromMinutes(5));
                return;
            }

            var raw = await resp.Content.ReadAsByteArrayAsync(ct);
            var tsHeader = resp.Headers.TryGetValues("X-LP-Timestamp", out var tv) ? tv.FirstOrDefault() : null;
            var respSig = resp.Headers.TryGetValues("X-LP-Signature", out var sv) ? sv.FirstOrDefault() : null;
            // A missing or non-numeric timestamp header rejects the response just as a bad
            // signature does. The signature covers the master's timestamp and the exact raw bytes,
            // so the bytes are verified before they are deserialized.
            if (!long.TryParse(tsHeader, out var rts)
                || !RedundancyCrypto.Verify(_rt.Secret, RedundancyCrypto.CanonicalResponse(rts, raw), respSig, rts, DateTimeOffset.UtcNow))
            {
                _rt.LastError = "hot-state yanıt imzası doğrulanamadı";
                _syslog.Error(SystemLogCategory.Redundancy, "log.hotstate_fail", _rt.LastError, TimeSpan.FromMinutes(5));
                return;
            }

            var dto = JsonSerializer.Deserialize<HotStateDto>(raw);
            if (dto == null) return;

            using (var scope = _scopes.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();

                // Kilitler: tümü silinir, master'dakiler yeniden eklenir.
                var locks = await db.PanelLocks.ToListAsync(ct);
                // Every local lock is removed and re-created from the DTO without copying its Id,
                // so local lock Ids are reassigned on each pull. The removal and the inserts are
                // committed by the single SaveChangesAsync below.
                db.PanelLocks.RemoveRange(locks);
                foreach (var l in dto.Locks)
                {
                    db.PanelLocks.Add(new PanelLock
                    {
                        PerimeterConfigId = l.PerimeterConfigId,
                        Name = l.Name,
                        Kind = (PanelLockKind)l.Kind,
                        StartCabinet = l.StartCabinet,
                        CabinetCount = l.CabinetCount,
                        MediaAssetId = l.MediaAssetId,
                        Text = l.Text,
                        TextColor = l.TextColor,
                        BgColor = l.BgColor,
                        FontSizePct = l.FontSizePct,
                        ClockFormat = l.ClockFormat,
                        MatchDirection = (MatchTimerDirection)l.MatchDirection,
                        MatchStartSeconds = l.MatchStartSeconds,
                        MatchAccumulatedSeconds = l.MatchAccumulatedSeconds,
                        MatchRunningSince = l.MatchRunningSince,
                        IsActive = l.IsActive,
                        CreatedAt = l.CreatedAt
                    });
                }

                // UI ayarları: master'da olmayanlar silinir, diğerleri eklenir ya da güncellenir.
                if (dto.Ui != null)
                {
                    var existingUi = await db.UiSettings.ToListAsync(ct);
                    // The delete step removes keys that are absent from the master's list. The
                    // loop then updates rows it already has or adds new keys. Example: local
                    // {A,B}, master {B,C} gives A deleted, B updated, C added.
                    db.UiSettings.RemoveRange(existingUi.Where(c => dto.Ui.All(u => u.Key != c.Key)));
                    foreach (var u in dto.Ui)
                    {
                        var row = existingUi.FirstOrDefault(c => c.Key == u.Key);
                        if (row == null) db.UiSettings.Add(new UiSetting { Key = u.Key, Value = u.Value });
                        else row.Value = u.Value;
                    }
                }

                await db.SaveChangesAsync(ct);
            }

            // Stored only after the database save succeeds. An exception in the save skips this
            // and the listener call, and the finally block still releases the gate.
            _rt.LastPulledHotFingerprint = dto.Fingerprint;
            _rt.LastError = null;

            // Açık sayfalar yeni kilit/ayar durumunu yansıtsın diye dinleyicilere haber verilir.
            try { HotStateSynced?.Invoke(); }
            catch (Exception ex) { _log.LogDebug(ex, "hotstate listener failed"); }
        }
        finally
        {
            _hotGate.Release();
        }
    }

    private async Task DownloadMasterBackupAsync(string destZip, SyncProgress p, CancellationToken ct)
    {
        // The null-forgiving operator relies on SyncFromMasterAsync having checked MasterAddress
        // before calling.
        var url = _rt.MasterAddress!.TrimEnd('/') + "/api/redundancy/backup";
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var msg = RedundancyCrypto.CanonicalHttp(ts, "GET", "/api/redundancy/backup", Array.Empty<byte>());
        var sig = RedundancyCrypto.Sign(_rt.Secret, msg);

        using var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromMinutes(10);

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("X-LP-Timestamp", ts.ToString());
        req.Headers.Add("X-LP-Signature", sig);

        // ResponseHeadersRead returns once the headers arrive, so the zip is streamed to disk
        // instead of buffered in memory. EnsureSuccessStatusCode turns a non-2xx status into an
        // exception.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Without a Content-Length, BytesTotal is 0. Percent then stays at 5 for the whole
        // download and the detail shows only the bytes received.
        p.BytesTotal = resp.Content.Headers.ContentLength ?? 0;
        p.BytesDone = 0;
        Stage(p, "red.st_download", FormatBytes(p.BytesTotal), percent: 5);

        // Yanıt akış olarak okunur; indirme ilerlemenin %5–60 aralığında gösterilir.
        await using var net = await resp.Content.ReadAsStreamAsync(ct);
        await using var fs = File.Create(destZip);
        // A 256 KB buffer.
        var buf = new byte[256 * 1024];
        var lastNotify = DateTimeOffset.UtcNow;
        int n;
        while ((n = await net.ReadAsync(buf, ct)) > 0)
        {
            await fs.WriteAsync(buf.AsMemory(0, n), ct);
            p.BytesDone += n;
            // Maps download progress onto 5–60. Example: 50 MB of 100 MB gives 5 + (int)27.5 = 32.
            // A finished download gives 60.
            if (p.BytesTotal > 0)
                p.Percent = 5 + (int)(55.0 * p.BytesDone / p.BytesTotal);

            // En fazla çeyrek saniyede bir bildirilir.
            var now = DateTimeOffset.UtcNow;
            // p.Percent and BytesDone change on every read, but the public Percent, StageDetail
            // and listeners are updated at most every 250 ms.
            if ((now - lastNotify).TotalMilliseconds >= 250)
            {
                lastNotify = now;
                p.StageDetail = p.BytesTotal > 0
                    ? FormatBytes(p.BytesDone) + " / " + FormatBytes(p.BytesTotal)
                    : FormatBytes(p.BytesDone);
                Percent = p.Percent;
                Notify();
            }
        }
        // Set after the loop so the last detail shows the final byte count even if the throttle
        // skipped the last chunk.
        p.StageDetail = FormatBytes(p.BytesDone);
        p.Step("red.st_download_done", $"{FormatBytes(p.BytesDone)} · {(int)p.Elapsed.TotalSeconds} s");
        Notify();
    }

    /// <summary>
    /// Binary units with up to one decimal place, or two for GB. Examples: 0 or a negative value
    /// gives "0 B", 500 gives "500 B", 1536 gives "1.5 KB", 3221225472 gives "3 GB".
    /// </summary>
    internal static string FormatBytes(long b)
    {
        if (b <= 0) return "0 B";
        if (b < 1024) return $"{b} B";
        if (b < 1024L * 1024) return $"{b / 1024.0:0.#} KB";
        if (b < 1024L * 1024 * 1024) return $"{b / (1024.0 * 1024):0.#} MB";
        return $"{b / (1024.0 * 1024 * 1024):0.##} GB";
    }

    private static async Task WriteBackConfigAsync(LedPlayerDbContext db, AppConfig? saved, CancellationToken ct)
    {
        // With no saved config the restored row is kept as the master sent it.
        if (saved == null) return;

        // The restored database holds the master's config. If it has no row, the saved local
        // entity is added with its own key, which works because it was loaded without tracking.
        var a = await db.AppConfigs.FirstOrDefaultAsync(ct); 
        if (a == null)
        {
            db.AppConfigs.Add(saved);
            return;
        }

        // Only these fields are copied back: setup state, password flag, redundancy role, master
        // link and secret, heartbeat, auto-sync and sync trace, and mirror override. Every other
        // config field keeps the master's value from the restore.
        a.SetupCompleted = saved.SetupCompleted;
        a.RequirePassword = saved.RequirePassword;
        a.RedundancyRole = saved.RedundancyRole;
        a.MasterAddress = saved.MasterAddress;
        a.RedundancySecret = saved.RedundancySecret;
        a.HeartbeatSeconds = saved.HeartbeatSeconds;
        a.AutoSyncEnabled = saved.AutoSyncEnabled;
        a.LastMasterContactUtc = saved.LastMasterContactUtc;
        a.LastMasterLicensedUtc = saved.LastMasterLicensedUtc;
        a.LastSyncUtc = saved.LastSyncUtc;
        a.LastSyncFingerprint = saved.LastSyncFingerprint;
        a.MirrorOverride = saved.MirrorOverride;
    }

    private static async Task WriteBackLogsAsync(LedPlayerDbContext db, List<SystemLog> saved, CancellationToken ct)
    {
        // All log rows that came with the master's backup are removed before the local logs are
        // re-inserted.
        var existing = await db.SystemLogs.ToListAsync(ct);
        db.SystemLogs.RemoveRange(existing);

        // New rows are added in ascending order of their old Id and without copying Ids, so the
        // assigned Ids follow the original order.
        foreach (var l in saved.OrderBy(l => l.Id))
        {
            db.SystemLogs.Add(new SystemLog
            {
                At = l.At,
                Level = l.Level,
                Category = l.Category,
                Code = l.Code,
                Detail = l.Detail,
                Machine = l.Machine,
                Role = l.Role
            });
        }
    }

    private static async Task WriteBackLicenseAsync(LedPlayerDbContext db, LicenseState? saved, CancellationToken ct)
    {
        // Any license rows from the master are removed. The slave keeps only its own saved
        // license, or none if it had none.
        var existing = await db.LicenseStates.ToListAsync(ct);
        db.LicenseStates.RemoveRange(existing);

        if (saved != null)
        {
            db.LicenseStates.Add(saved);
        }
    }

    /// <summary>
    /// Uses the assembly version, or "0" if it has none. Both sync paths compare this string with
    /// the master's reported version.
    /// </summary>
    private static string AppVersion()
        => typeof(RedundancySyncService).Assembly.GetName().Version?.ToString() ?? "0";

    // ------------------------------------------------------------------
    // Hot content sync — master'daki değişen tablolar ve dosyalar.
    // ------------------------------------------------------------------
    public DateTimeOffset? LastHotSyncUtc { get; private set; }

    public HotSyncResult? LastHotSync { get; private set; }

    /// <summary>
    /// Master'daki içerik tablolarını ve medya dosyalarını yeniden başlatmadan yerel DB'ye uygular.
    /// <c>checkFilesEvenIfUnchanged=true</c> ise içerik izi aynı olsa da dosyalar denetlenir.
    /// <c>waitForGate</c> ise süren bir senkron için en fazla 15 sn beklenir.
    /// </summary>
    public async Task<HotSyncResult> PullContentAsync(string reason, bool waitForGate,
        bool checkFilesEvenIfUnchanged = false, CancellationToken outerCt = default)
    {
        if (!_rt.IsSlave || string.IsNullOrEmpty(_rt.MasterAddress) || string.IsNullOrEmpty(_rt.Secret))
            return new HotSyncResult(HotSyncOutcome.Skipped, "not a slave");

        // Devralma modunda yedek kendi içeriğini yayınlar.
        if (_rt.MirrorOverride)
            return new HotSyncResult(HotSyncOutcome.Skipped, "devralma modu");

        // Oto-senkron kapalıyken yalnızca elle senkron çalışır.
        if (!_rt.AutoSyncEnabled)
            return new HotSyncResult(HotSyncOutcome.Skipped, "oto-senkron kapalı");

        // Sürüm uyuşmazlığında farklı şema yerel DB'ye yazılmaz.
        if (!string.IsNullOrEmpty(_rt.LastMasterVersion) && _rt.LastMasterVersion != AppVersion())
            return new HotSyncResult(HotSyncOutcome.Skipped, "sürüm uyuşmazlığı");

        // With waitForGate the call waits up to 15 seconds for a full or hot sync in progress.
        // Otherwise it gives up at once and returns Skipped.
        if (!await _gate.WaitAsync(waitForGate ? TimeSpan.FromSeconds(15) : TimeSpan.Zero, outerCt))
        {
            return new HotSyncResult(HotSyncOutcome.Skipped, "senkron sürüyor");
        }

        // Hot syncs are always recorded as automatic. The reason string becomes the progress
        // Reason and appears in the success detail.
        var p = Begin(SyncKind.Hot, auto: true, reason, outerCt, out var ct);
        try
        {
            // The core returns a result for expected outcomes and throws for transport, signature
            // or database errors, which are handled by the catches below.
            var res = await PullContentCoreAsync(reason, checkFilesEvenIfUnchanged, p, ct);
            LastHotSync = res;
            if (res.Outcome == HotSyncOutcome.Applied) LastHotSyncUtc = DateTimeOffset.UtcNow;
            // Mismatch and Failed end as failed. Skipped and NoChange end as normal completions.
            // Only Applied sets LastHotSyncUtc.
            switch (res.Outcome)
            {
                case HotSyncOutcome.Applied: End(p, "red.hot_applied", res.Detail); break;
                case HotSyncOutcome.NoChange: End(p, "red.hot_nochange"); break;
                case HotSyncOutcome.Skipped: End(p, "red.hot_skipped", res.Detail); break;
                case HotSyncOutcome.Mismatch: End(p, "red.hot_mismatch", res.Detail, failed: true); break;
                default: End(p, "red.hot_failed", res.Detail, failed: true); break;
            }
            return res;
        }
        catch (OperationCanceledException) when (!outerCt.IsCancellationRequested)
        {
            End(p, "red.sync_cancelled", cancelled: true);
            // An internal cancel through CancelCurrent is reported as a Failed result rather than
            // an exception, so callers such as EnsurePlaylistAsync do not see it thrown.
            return LastHotSync = new HotSyncResult(HotSyncOutcome.Failed, "iptal edildi");
        }
        catch (OperationCanceledException)
        {
            // When the caller's own token was cancelled, the progress is closed and the exception
            // is rethrown to that caller.
            End(p, "red.sync_cancelled", cancelled: true);
            throw;
        }
        catch (Exception ex)
        {
            _rt.LastError = ex.Message;
            _log.LogWarning(ex, "hot content sync failed ({Reason})", reason);
            _syslog.Warn(SystemLogCategory.Redundancy, "log.hotsync_fail", ex.Message, TimeSpan.FromMinutes(2));
            LastHotSync = new HotSyncResult(HotSyncOutcome.Failed, ex.Message);
            End(p, "red.hot_failed", ex.Message, failed: true);
            return LastHotSync;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Playlist yerelde yoksa master'dan sıcak senkronla çekmeyi dener (en fazla 15 sn beklenir).
    /// </summary>
    /// <returns>Playlist yerelde varsa true.</returns>
    public async Task<bool> EnsurePlaylistAsync(int playlistId, CancellationToken ct)
    {
        // A playlist that already exists locally returns true without any network call, even if
        // this machine is not a slave.
        if (await PlaylistExistsAsync(playlistId, ct)) return true;
        // These are the same conditions that make PullContentAsync return Skipped, checked here so
        // no pull is started in vain.
        if (!_rt.IsSlave || _rt.MirrorOverride || !_rt.AutoSyncEnabled) return false;

        var pull = PullContentAsync($"eksik playlist #{playlistId}", waitForGate: true, outerCt: ct);
        // If ct is cancelled, the delay completes first as cancelled. WhenAny does not throw, so
        // the method takes the timeout branch and returns false.
        var done = await Task.WhenAny(pull, Task.Delay(TimeSpan.FromSeconds(EnsureWaitSeconds), ct));
        // On timeout the pull keeps running and still holds the gate. The continuation only reads
        // a fault so it is never left unobserved.
        if (done != pull)
        {
            // Süre doldu — senkron arka planda sürer, hatası gözlemlenmiş sayılır.
            _ = pull.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            return false;
        }

        // Awaiting the finished pull rethrows only when the caller's token was cancelled. Other
        // failures come back as a result, and the existence check below decides the return value.
        await pull;
        return await PlaylistExistsAsync(playlistId, ct);
    }

    /// <summary>
    /// Uses a fresh scope per call, so the check sees rows committed by the pull that just ran on
    /// its own scope.
    /// </summary>
    private async Task<bool> PlaylistExistsAsync(int playlistId, CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        return await db.Playlists.AsNoTracking().AnyAsync(p => p.Id == playlistId, ct);
    }

    /// <summary>PullContentAsync'in asıl işi — senkron kilidi onun sorumluluğunda.</summary>
    private async Task<HotSyncResult> PullContentCoreAsync(string reason, bool checkFiles,
        SyncProgress p, CancellationToken ct)
    {
        // Fetching the snapshot takes the 5% mark. The step logged next records total rows and
        // file count as "rows / files".
        Stage(p, "red.st_hot_fetch", percent: 5);
        var snap = await FetchSnapshotAsync(ct);
        p.Step("red.st_hot_fetched", $"{snap.Tables.Sum(t => t.Rows.Count)} / {snap.Files.Count}");

        // Sürüm farklıysa şema da farklı olabilir — uygulanmaz.
        if (snap.Version != AppVersion())
            return new HotSyncResult(HotSyncOutcome.Skipped, $"sürüm uyuşmazlığı (master {snap.Version} / yedek {AppVersion()})");
        // A snapshot with no tables counts as Failed, not NoChange, so an empty master reply never
        // wipes the local tables.
        if (snap.Tables.Count == 0)
            return new HotSyncResult(HotSyncOutcome.Failed, "boş döküm", snap.Fingerprint);

        // Compared with the fingerprint of the last applied sync. Example: if the master's content
        // is unchanged since the last pull and checkFiles is false, the method returns NoChange
        // before any file or database work.
        bool unchanged = snap.Fingerprint == _rt.LastSyncFingerprint;
        if (unchanged && !checkFiles)
            return new HotSyncResult(HotSyncOutcome.NoChange, null, snap.Fingerprint);

        // Starts the file stage at 15, the lower end of the 15–65 band that SyncFilesAsync
        // reports.
        Stage(p, "red.st_hot_files", percent: EnsureWaitSeconds);
        // Files are synced before the tables, so the rows that reference new media are written
        // only once their files are on disk.
        var (criticalMissing, replacedAssets) = await SyncFilesAsync(snap, p, ct);

        // İçerik aynı; yalnız dosyalar denetlendi, yenilenen medya bildirilir.
        if (unchanged)
        {
            // Files re-downloaded in place still get a MediaRefreshed message, even though no
            // table changed.
            await NotifyMediaRefreshedAsync(replacedAssets);
            return new HotSyncResult(HotSyncOutcome.NoChange, null, snap.Fingerprint);
        }

        // Yayın için gereken medya eksikse içerik DB'ye uygulanmaz.
        if (criticalMissing.Count > 0)
        {
            // Lists up to three missing file names and adds a count of the rest. Example: five
            // missing files give "a, b, c (+2)".
            var why = "yayın için gereken medya indirilemedi: " +
                      string.Join(", ", criticalMissing.Take(3)) + (criticalMissing.Count > 3 ? $" (+{criticalMissing.Count - 3})" : "");
            _syslog.Warn(SystemLogCategory.Redundancy, "log.hotsync_media_fail", why, TimeSpan.FromMinutes(2));
            return new HotSyncResult(HotSyncOutcome.Failed, why, snap.Fingerprint);
        }

        int affected;
        bool displayGeometryChanged;
        string okDetail;

        using (var scope = _scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            Stage(p, "red.st_hot_apply", percent: 70);

            var conn = (Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection();
            bool wasOpen = conn.State == System.Data.ConnectionState.Open;
            // The connection is closed afterwards only if this code opened it, so a connection EF
            // already had open stays as it was.
            if (!wasOpen) await conn.OpenAsync(ct);
            List<TableDump> before;
            HashSet<long> displaysBefore;
            try
            {
                // Makes statements wait up to 5000 ms for a database lock instead of failing at
                // once while other writers are active.
                await ExecAsync(conn, null, "PRAGMA busy_timeout=5000;", ct);
                // Runs before any write. A table missing on either side or any column difference
                // stops the apply with Failed and leaves the local data unchanged.
                var schemaIssue = await CheckSchemaAsync(conn, snap, ct);
                if (schemaIssue != null)
                {
                    _syslog.Warn(SystemLogCategory.Redundancy, "log.hotsync_fail", schemaIssue, TimeSpan.FromMinutes(10));
                    return new HotSyncResult(HotSyncOutcome.Failed, schemaIssue, snap.Fingerprint);
                }

                // Oynatıcılara neyin değiştiğini bildirebilmek için önceki durum alınır.
                before = await ContentSync.DumpAsync(conn, null, ContentSync.TablesParentFirst, ct);
                // The state before the apply is kept to compare playlist closures and the set of
                // display ids afterwards.
                displaysBefore = ContentSync.Ids(before, "PerimeterConfigs");
                // Any exception here propagates after the finally block has closed the connection.
                // ApplyAsync has already rolled back, so the local tables are left as they were.
                await ApplyAsync(conn, snap, ct);
            }
            finally
            {
                // Closing happens before verification. Verification then goes back through EF on
                // the same context.
                if (!wasOpen) await conn.CloseAsync();
            }

            Stage(p, "red.st_hot_verify", percent: 90);
            // The local fingerprint is recomputed after the apply and compared case-insensitively
            // with the master's. A match means the tables now hold the master's content.
            var (localFp, localVer) = await _fp.ComputeAsync(db, ct);
            if (!string.Equals(localFp, snap.Fingerprint, StringComparison.OrdinalIgnoreCase))
            {
                var diff = "";
                // Per-table hashes are optional in the snapshot. A failing diff is only logged,
                // and the mismatch is still reported without the table list.
                if (snap.TableHashes is { Count: > 0 })
                {
                    try
                    {
                        var mismatched = await _fp.DiffTablesAsync(db, snap.TableHashes, ct);
                        if (mismatched.Count > 0) diff = " · farklı: " + string.Join(", ", mismatched);
                    }
                    catch (Exception ex) { _log.LogDebug(ex, "per-table diff failed"); }
                }
                var why = $"master {Short(snap.Fingerprint)} / yedek {Short(localFp)}{diff}";
                _syslog.Warn(SystemLogCategory.Redundancy, "log.hotsync_mismatch", why,
                    TimeSpan.FromMinutes(10));
                // The runtime fingerprint is not updated on Mismatch, so the next pull sees the
                // content as changed and applies it again.
                return new HotSyncResult(HotSyncOutcome.Mismatch, why, snap.Fingerprint);
            }

            // Runtime sync state is updated only after a verified match. This is the fingerprint
            // that the unchanged check compares against later.
            _rt.LastSyncUtc = DateTimeOffset.UtcNow;
            _rt.LastSyncFingerprint = snap.Fingerprint;
            _rt.AutoSyncPending = false;
            _rt.LastError = null;

            // Senkron izi yerel yapılandırmaya yazılır.
            var c = await db.AppConfigs.FirstOrDefaultAsync(ct);
            // With no config row the trace stays only in memory in the runtime.
            if (c != null) 
            {
                c.LastSyncUtc= _rt.LastSyncUtc;
                c.LastSyncFingerprint = snap.Fingerprint;
                await db.SaveChangesAsync(ct);
            }

            Stage(p, "red.st_hot_notify", percent: 97);
            // Uses the dump taken before the apply and the master's tables, so only playlists
            // whose content hash changed are targeted.
            affected = await NotifyPlayersAsync(before, snap.Tables, replacedAssets);
            // True when the set of PerimeterConfigs ids differs. An edit to an existing display
            // that keeps its id does not count.
            displayGeometryChanged = !displaysBefore.SetEquals(ContentSync.Ids(snap.Tables, "PerimeterConfigs"));
            okDetail = $"{reason} · {affected} playlist tazelendi · iz {Short(snap.Fingerprint)}";
            _syslog.Info(SystemLogCategory.Redundancy, "log.hotsync_ok", okDetail, TimeSpan.FromSeconds(5));

            // Dinleyicilere senkronun uygulandığı bildirilir.
            try { ContentSynced?.Invoke(reason); }
            catch (Exception ex) { _log.LogDebug(ex, "content-synced listener failed"); }
        }
        // okDetail and displayGeometryChanged were assigned inside the scope. Every early return
        // above leaves before they are used.
        return new HotSyncResult(HotSyncOutcome.Applied, okDetail, snap.Fingerprint, displayGeometryChanged);
    }

    /// <summary>
    /// Shows at most the first 8 characters of a fingerprint, or "-" when it is empty.
    /// </summary>
    private static string Short(string fp) => string.IsNullOrEmpty(fp) ? "-" : fp[..Math.Min(8, fp.Length)];

    private async Task<ContentSnapshot> FetchSnapshotAsync(CancellationToken ct)
    {
        // Same signed GET scheme as the other master endpoints, with a 60-second timeout for the
        // snapshot.
        var url = _rt.MasterAddress.TrimEnd('/') + "/api/redundancy/content";
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sig = RedundancyCrypto.Sign(_rt.Secret, RedundancyCrypto.CanonicalHttp(ts, "GET", "/api/redundancy/content", Array.Empty<byte>()));

        using var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(60);
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Add("X-LP-Timestamp", ts.ToString());
        req.Headers.Add("X-LP-Signature", sig);
        using var resp = await http.SendAsync(req, ct);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"content HTTP {(int)resp.StatusCode}");

        var raw = await resp.Content.ReadAsByteArrayAsync(ct);
        var tsHeader = resp.Headers.TryGetValues("X-LP-Timestamp", out var tv) ? tv.FirstOrDefault() : null;
        var respSig = resp.Headers.TryGetValues("X-LP-Signature", out var sv) ? sv.FirstOrDefault() : null;
        // Unlike PullHotStateAsync, failures throw here, and PullContentAsync turns them into a
        // Failed result.
        if (!long.TryParse(tsHeader, out var rts)
            || !RedundancyCrypto.Verify(_rt.Secret, RedundancyCrypto.CanonicalResponse(rts, raw), respSig, rts, DateTimeOffset.UtcNow))
            throw new InvalidDataException("içerik yanıt imzası doğrulanamadı");

        // A JSON null body throws rather than returning null, so callers can rely on a non-null
        // snapshot.
        return JsonSerializer.Deserialize<ContentSnapshot>(raw) ?? throw new InvalidDataException("boş içerik yanıtı");
    }

    /// <summary>
    /// Dökümdeki dosyaları yereldekilerle karşılaştırır (boyut + değişiklik zamanı, 2 sn tolerans)
    /// ve farklı olanları indirir. Master SHA-256 bildirdiyse indirilen dosya onunla doğrulanır;
    /// tutmayan sürüm bir daha denenmez.
    /// </summary>
    private async Task<(List<string> CriticalMissing, List<long> ReplacedAssets)> SyncFilesAsync(
        ContentSnapshot snap, SyncProgress p, CancellationToken ct)
    {
        // Critical files are matched by name only, ignoring their folder, and the comparison is
        // case-insensitive.
        var refs = ContentSync.ReferencedFiles(snap.Tables);
        var critical = new HashSet<string>(
            refs.Where(r => r.Critical).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
        var shaByKey = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys are dir/name. TryAdd keeps the first hash when several references name the same
        // file.
        foreach (var r in refs)
            if (r.Sha256 != null) shaByKey.TryAdd(r.Dir + "/" + r.Name, r.Sha256);
        // Maps each normalized file name to the distinct asset ids that use it, so replacing one
        // file can refresh several assets.
        var assetsByNormName = refs.Where(r => r.Dir == "normalized")
            .GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(x => x.AssetId).Distinct().ToList(), StringComparer.OrdinalIgnoreCase);
        var criticalMissing = new List<string>();
        var replaced = new List<long>();

        using var http = _httpFactory.CreateClient();
        http.Timeout = TimeSpan.FromMinutes(10);

        // Önce indirilecek dosyalar planlanır.
        var plan = new List<(ContentFileInfo F, string Dest, bool Existed, DateTime Mtime, bool Critical, string Key)>();
        // Planning first lets the progress totals be known before any download starts.
        foreach (var f in snap.Files)
        {
            ct.ThrowIfCancellationRequested();
            var dir = ContentSync.DirPath(_storage, f.Dir);
            // Entries whose folder is not mapped or whose name fails the safety check are skipped
            // silently. They are not counted as missing even if they are critical.
            if (dir == null || !ContentSync.IsSafeFileName(f.Name)) continue;
            var dest = Path.Combine(dir, f.Name);
            var fi = new FileInfo(dest);
            bool exists = fi.Exists;
            var mtime = DateTimeOffset.FromUnixTimeMilliseconds(f.MtimeMs).UtcDateTime;
            // A file is up to date when its size matches and its write time is within 2000 ms of
            // the master's. Example: 1000 bytes with a 1.5 s time difference is skipped. A 3 s
            // difference is downloaded again.
            if (exists && fi.Length == f.Size && Math.Abs((fi.LastWriteTimeUtc - mtime).TotalMilliseconds) <= 2000) continue;

            bool isCritical = critical.Contains(f.Name);
            // Size and mtime are part of the key, so a changed file on the master is not blocked
            // by an earlier rejection.
            var key = $"{f.Dir}/{f.Name}|{f.Size}|{f.MtimeMs}";
            // A rejected version is not downloaded again. If it is critical it is still reported
            // as missing, which blocks the apply.
            if (_rejectedFiles.Contains(key))
            {
                if (isCritical) criticalMissing.Add(f.Name);
                continue;
            }
            plan.Add((f, dest, exists, mtime, isCritical, key));
        }

        // Totals cover only the planned files, so the percent reflects actual work.
        p.FilesTotal = plan.Count;
        p.FilesDone = 0;
        p.BytesTotal = plan.Sum(x => x.F.Size);
        p.BytesDone = 0;
        if (plan.Count == 0)
            p.Step("red.st_hot_files_none");
        else
            p.Step("red.st_hot_files_plan", $"{plan.Count} · {FormatBytes(p.BytesTotal)}");

        foreach (var (f, dest, existed, mtime, isCritical, key) in plan)
        {
            ct.ThrowIfCancellationRequested();
            // Percent maps bytes finished onto 15–65. Example: 30 MB of 100 MB done gives 15 + 15
            // = 30.
            p.StageDetail = $"{p.FilesDone + 1}/{p.FilesTotal} · {f.Name} ({FormatBytes(f.Size)})";
            // Dosya indirme ilerlemenin %15–65 aralığında gösterilir.
            p.Percent = EnsureWaitSeconds + (p.BytesTotal > 0 ? (int)(50.0 * p.BytesDone / p.BytesTotal) : 0);
            Notify();

            // With no hash known for this dir/name, only the size is checked.
            var expectedSha = shaByKey.GetValueOrDefault(f.Dir + "/" + f.Name);
            var outcome = await DownloadFileAsync(http, f, dest, expectedSha, ct);

            p.FilesDone++;
            // The full size is counted as done whatever the outcome, so progress still reaches the
            // end when a file fails.
            p.BytesDone += f.Size;
            if (outcome is DownloadOutcome.HashMismatch or DownloadOutcome.Error) p.Step("red.st_hot_file_fail", f.Name, error: true);
            switch (outcome)
            {
                case DownloadOutcome.Ok:
                    // Copying the master's mtime lets the next planning pass treat the file as up
                    // to date. Failing to set it only causes a re-download later.
                    try { File.SetLastWriteTimeUtc(dest, mtime); } catch { /* veri zaten doğru */ }
                    // Only a normalized file that replaced an existing one triggers
                    // MediaRefreshed. A file that is new locally needs no refresh.
                    if (existed && assetsByNormName.TryGetValue(f.Name, out var ids)) replaced.AddRange(ids);
                    break;
                case DownloadOutcome.HashMismatch:
                    // Aynı sürüm bir daha denenmez; dosya değişirse anahtar da değişir.
                    _rejectedFiles.Add(key);
                    // Only a hash mismatch adds the key to the rejected set. HTTP and size errors
                    // are tried again on the next sync.
                    _syslog.Warn(SystemLogCategory.Redundancy, "log.hotsync_media_fail",
                        $"{f.Name}: indirilen dosyanın özeti master'ın kaydıyla tutmuyor", TimeSpan.FromMinutes(10));
                    if (isCritical) criticalMissing.Add(f.Name);
                    break;
                default:
                    if (isCritical) criticalMissing.Add(f.Name);
                    break;
            }
        }

        return (criticalMissing, replaced);
    }

    /// <summary>
    /// Dosyayı geçici adla indirir; boyut ve (biliniyorsa) SHA-256 tutarsa yerine taşır,
    /// aksi halde geçici dosya silinir ve eski kopya olduğu gibi kalır.
    /// </summary>
    private async Task<DownloadOutcome> DownloadFileAsync(HttpClient http, ContentFileInfo f,
        string dest, string? expectedSha, CancellationToken ct)
    {
        // İmza, isteğin yol + sorgu kısmıyla hesaplanır.
        var rawUrl = new Uri(_rt.MasterAddress.TrimEnd('/') + "/api/redundancy/file?dir="
            + Uri.EscapeDataString(f.Dir) + "&name=" + Uri.EscapeDataString(f.Name));
        // The signature uses PathAndQuery of the escaped URI, so the master must sign-check the
        // exact encoded path and query it receives.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sig = RedundancyCrypto.Sign(_rt.Secret, RedundancyCrypto.CanonicalHttp(ts, "GET", rawUrl.PathAndQuery, Array.Empty<byte>()));
        // Data goes to a side file first, so a failed or partial download never overwrites the
        // existing copy.
        var tmp = dest + ".lpsync";

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, rawUrl);
            req.Headers.Add("X-LP-Timestamp", ts.ToString());
            req.Headers.Add("X-LP-Signature", sig);
            // Uses the caller's shared client with its 10-minute timeout. Headers-read streaming
            // keeps large media out of memory.
            using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _log.LogDebug("media download {Name} → HTTP {Code}", f.Name, (int)resp.StatusCode);
                return DownloadOutcome.Error;
            }

            string actualSha;
            // The inner block closes the file stream before the size check and the move, so the
            // length is final and the temp file is not locked.
            await using (var net = await resp.Content.ReadAsStreamAsync(ct))
            {
                // FileShare.None blocks readers of the half-written temp file. The SHA-256 is
                // computed from the same buffers that are written.
                await using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await net.ReadAsync(buf, ct)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n), ct);
                    sha.AppendData(buf, 0, n);
                }
                // Lowercase hex, compared with the master's value without regard to case.
                actualSha = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            }

            // A size mismatch counts as a plain Error, not HashMismatch, so it is retried on the
            // next sync.
            if (new FileInfo(tmp).Length != f.Size)
            {
                TryDelete(tmp);
                _log.LogDebug("media download {Name}: boyut tutmadı", f.Name);
                return DownloadOutcome.Error;
            }
            // With no expected hash, any file of the right size is accepted.
            if (expectedSha != null && !string.Equals(expectedSha, actualSha, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tmp);
                return DownloadOutcome.HashMismatch;
            }
            // The overwrite move replaces the old copy only after both checks have passed.
            File.Move(tmp, dest, overwrite: true);
            return DownloadOutcome.Ok;
        }
        catch (OperationCanceledException)
        {
            // On cancellation the temp file is removed and the cancel is rethrown to end the whole
            // file loop.
            TryDelete(tmp);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(tmp);
            _log.LogDebug(ex, "media download {Name} failed", f.Name);
            return DownloadOutcome.Error;
        }
    }

    private static void TryDelete(string path)
    {
        // Exceptions are ignored, and a leftover .lpsync file is overwritten by FileMode.Create on
        // the next attempt.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* next attempt recreates it */ }
    }

    private static async Task<string?> CheckSchemaAsync(Microsoft.Data.Sqlite.SqliteConnection conn,
        ContentSnapshot snap, CancellationToken ct)
    {
        // Throws if the snapshot lists a table name twice, ignoring case. PullContentAsync reports
        // that as Failed.
        var dumps = snap.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var name in ContentSync.TablesParentFirst)
        {
            if (!dumps.TryGetValue(name, out var dump)) return $"dökümde {name} tablosu yok";

            var local = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info(\"{name}\");";
                await using var r = await cmd.ExecuteReaderAsync(ct);
                while (await r.ReadAsync(ct)) local.Add(r.GetString(1));
            }
            // SQLite returns no rows for a table that does not exist, so an empty list means the
            // local table is missing.
            if (local.Count == 0) return $"yerelde {name} tablosu yok";

            var localSet = new HashSet<string>(local, StringComparer.OrdinalIgnoreCase);
            var dumpSet = new HashSet<string>(dump.Columns, StringComparer.OrdinalIgnoreCase);
            // Both directions are checked, and the first difference found is returned. A column
            // added on either side alone stops the apply.
            foreach (var c in dump.Columns) if (!localSet.Contains(c)) return $"şema farkı: {name}.{c} yerelde yok";
            foreach (var c in local) if (!dumpSet.Contains(c)) return $"şema farkı: {name}.{c} master'da yok";
        }
        return null;
    }

    /// <summary>
    /// Dökümü tek bir transaction içinde upsert eder; dökümde olmayan satırlar ardından silinir.
    /// </summary>
    private static async Task ApplyAsync(Microsoft.Data.Sqlite.SqliteConnection conn, ContentSnapshot snap, CancellationToken ct)
    {
        // The schema check has already confirmed that every table in TablesParentFirst is present,
        // so the dumps lookup below cannot miss.
        var dumps = snap.Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

        var tempTables = new List<string>();
        // All upserts and deletes run in one transaction, so players never see a half-applied
        // snapshot.
        using var tx = (Microsoft.Data.Sqlite.SqliteTransaction)await conn.BeginTransactionAsync(ct);
        try
        {
            // Foreign keys are checked only at commit, so rows can pass through orders that
            // briefly break references. Any remaining violation fails the commit and rolls
            // everything back.
            await ExecAsync(conn, tx, "PRAGMA defer_foreign_keys = ON;", ct);

            foreach (var name in ContentSync.TablesParentFirst)
            {
                // A per-table temp id list, emptied before use in case an earlier run left one on
                // this connection.
                await ExecAsync(conn, tx,
                    $"CREATE TEMP TABLE IF NOT EXISTS \"lp_sync_{name}\" (id INTEGER PRIMARY KEY); DELETE FROM \"lp_sync_{name}\";", ct);
                // Recorded before the upsert, so the finally block drops the temp table even if
                // the upsert throws.
                tempTables.Add(name);
                await UpsertAsync(conn, tx, dumps[name], ct);
            }

            // Master'da olmayan satırlar silinir; önce çocuklar, sonra ebeveynler.
            foreach (var name in Enumerable.Reverse(ContentSync.TablesParentFirst))
                await ExecAsync(conn, tx, $"DELETE FROM \"{name}\" WHERE \"Id\" NOT IN (SELECT id FROM \"lp_sync_{name}\");", ct);

            // The child-first delete above removes local rows whose Id the master did not send.
            // Example: if local Ids are {1,2,3} and the master sent {1,3}, row 2 is deleted.
            await tx.CommitAsync(ct);
        }
        catch
        {
            // Rollback uses an uncancelled token so a cancelled operation still undoes its writes.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { /* rollback failure should not mask the original error */ }
            throw;
        }
        finally
        {
            // Drops run after commit or rollback, outside any transaction, and a failed drop is
            // ignored.
            foreach (var name in tempTables)
            {
                try { await ExecAsync(conn, null, $"DROP TABLE IF EXISTS \"lp_sync_{name}\";", CancellationToken.None); }
                catch { /* connection-scoped temp table, harmless leftover */ }
            }
        }
    }

    private static async Task UpsertAsync(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction tx, TableDump dump, CancellationToken ct)
    {
        // The Id column is required, because it is both the conflict target and the value stored
        // in the temp table.
        var idIdx = ContentSync.ColumnIndex(dump, "Id");
        if (idIdx < 0) throw new InvalidDataException($"{dump.Name}: Id kolonu yok");

        var cols = dump.Columns;
        var colList = string.Join(",", cols.Select(c => Q(c)));
        var paramList = string.Join(",", cols.Select((_, i) => "@p" + i));
        // Every column except Id is overwritten from the incoming row. A table whose only column
        // is Id produces an empty set, and the statement becomes DO NOTHING.
        var updateSet = string.Join(",", cols.Where((_, i) => i != idIdx).Select(c => Q(c) + "=excluded." + Q(c)));

        // Example: columns Id and Name give INSERT INTO "T" ("Id","Name") VALUES (@p0,@p1) ON
        // CONFLICT("Id") DO UPDATE SET "Name"=excluded."Name".
        string sql = $"INSERT INTO {Q(dump.Name)} ({colList}) VALUES ({paramList}) ON CONFLICT({Q("Id")}) {(updateSet.Length > 0 ? "DO UPDATE SET " + updateSet : "DO NOTHING")}";

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // One command and its parameters are reused for every row, with only the values changing.
        var ps = new Microsoft.Data.Sqlite.SqliteParameter[cols.Length];
        for (int i = 0; i < cols.Length; i++)
        {
            ps[i] = cmd.CreateParameter();
            ps[i].ParameterName = "@p" + i;
            cmd.Parameters.Add(ps[i]);
        }

        // Gelen Id'ler geçici tabloya işaretlenir; işaretsiz satırlar sonra silinir.
        await using var idCmd = conn.CreateCommand();
        idCmd.Transaction = tx;
        // INSERT OR IGNORE tolerates duplicate Ids within the dump.
        idCmd.CommandText = "INSERT OR IGNORE INTO \"lp_sync_" + dump.Name + "\" (id) VALUES (@id);";
        var idP = idCmd.CreateParameter();
        idP.ParameterName = "@id";
        idCmd.Parameters.Add(idP);

        foreach (var row in dump.Rows)
        {
            // A row with the wrong number of cells throws, which rolls back the whole transaction.
            if (row.Length != cols.Length) throw new InvalidDataException($"{dump.Name}: satır/kolon sayısı uyuşmuyor");
            // Cells are decoded by ContentSync before binding, so the values bound are the decoded
            // values, not the serialized ones.
            for (int i = 0; i < cols.Length; i++) ps[i].Value = ContentSync.DecodeCell(row[i]);
            await cmd.ExecuteNonQueryAsync(ct);
            // The decoded Id is reused, so the temp table stores the same value that was upserted.
            idP.Value = ps[idIdx].Value;
            await idCmd.ExecuteNonQueryAsync(ct);
        }
    }

    private static async Task ExecAsync(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction? tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// İçeriği (playlist ve bağlı satırlar) değişen playlist'ler için oynatıcılara "PlaylistChanged",
    /// yerinde değiştirilen medya için "MediaRefreshed" gönderir.
    /// </summary>
    /// <returns>Bildirilen playlist sayısı.</returns>
    private async Task<int> NotifyPlayersAsync(IReadOnlyList<TableDump> before, IReadOnlyList<TableDump> after, List<long> replacedAssets)
    {
        // Each playlist maps to a hash of itself and its dependent rows. Comparing old and new
        // hashes finds which playlists changed.
        var oldClosure = ContentSync.PlaylistClosureHashes(before);
        var newClosure = ContentSync.PlaylistClosureHashes(after);
        var targets = new HashSet<long>();
        // When the master has no playlists, the targets are taken from what the players are
        // currently playing.
        if (newClosure.Count == 0)
        {
            // Master'da hiç playlist yok — oynatılan tüm playlist'ler bildirilir.
            foreach (var s in _players.States.Values)
                if (s.PlaylistId is { } pid) targets.Add(pid);
        }
        else foreach (var (pid, hash) in newClosure)
        {
            // A playlist is a target if it is new or its hash changed. Example: old {1:h1, 2:h2}
            // and new {1:h1, 2:h9, 3:h3} give targets 2 and 3.
            if (!oldClosure.TryGetValue(pid, out var was) || was != hash) targets.Add(pid);
        }
        // Each changed id is broadcast to the players group. The return value is the number of
        // distinct targets.
        foreach (var pid in targets) await _hub.Clients.Group("players").SendAsync("PlaylistChanged", (int)pid);
        await NotifyMediaRefreshedAsync(replacedAssets);
        return targets.Count;
    }

    private async Task NotifyMediaRefreshedAsync(List<long> assetIds)
    {
        // Distinct, because one asset can appear in the list once for each file that used it.
        foreach (var id in assetIds.Distinct()) await _hub.Clients.Group("players").SendAsync("MediaRefreshed", (int)id);
    }

    /// <summary>
    /// Quotes an SQL identifier and doubles any inner quotes. Example: a"b becomes "a""b".
    /// </summary>
    internal static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// HashMismatch means the file was downloaded but its SHA-256 did not match. Error covers HTTP,
    /// size and I/O failures.
    /// </summary>
    private enum DownloadOutcome { Ok, HashMismatch, Error }
}
