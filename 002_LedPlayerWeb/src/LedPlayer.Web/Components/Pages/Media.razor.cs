/*
 * Backs the media library page. It lists media assets from the database and filters them by kind
 * and name in the browser. It uploads files through the ingest service under a video license
 * quota, adds live stream entries, re-runs normalization at the template frame rate, and deletes
 * assets that no scene uses, along with their files. Refresh reloads the assets and the first
 * Field perimeter config and tracks how many assets still await normalization. A 3-second timer
 * polls that count. The dbLock semaphore keeps the poll, the sync-triggered reload and Delete from
 * using the shared DbContext at the same time.
 */
#pragma warning disable 436
using System.Linq;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using LedPlayer.Web.Services.Redundancy;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

public partial class Media : IDisposable
{
    // Tür filtresi chip'leri.
    private IReadOnlyDictionary<string, string> MediaFilters => new Dictionary<string, string>
    {
        ["all"]   = L.T("media.filter_all"),
        ["video"] = L.T("media.filter_video"),
        ["image"] = L.T("media.filter_image"),
        ["live"]  = L.T("media.filter_live"),
        ["html"]  = L.T("media.filter_html"),
    };

    // Uygulanan filtre: tür chip'i + ada göre arama; istemci tarafında süzülür.
    private IEnumerable<MediaAsset> FilteredAssets => assets.Where(a =>
        (mediaFilter == "all"
         || (mediaFilter == "video" && a.Kind == MediaKind.Video)
         || (mediaFilter == "image" && a.Kind == MediaKind.Image)
         || (mediaFilter == "live" && a.Kind == MediaKind.LiveStream)
         || (mediaFilter == "html" && a.Kind == MediaKind.Html))
        && (string.IsNullOrWhiteSpace(mediaSearch)
            || a.OriginalFileName.Contains(mediaSearch.Trim(), StringComparison.OrdinalIgnoreCase)));

    // «2.4 GB» / «512 MB» — boyutu anlamlı birime böler.
    private static string FormatSize(long bytes)
    {
        // Zero or negative sizes, such as the 0 that AddLiveStream stores for live streams, return
        // early.
        if (bytes <= 0) return "0 MB";
        // Uses binary units: 536,870,912 bytes gives 512.0 MB, and 2,576,980,378 bytes gives
        // 2457.6 MB.
        var mb = bytes / 1024.0 / 1024.0;
        // From 1024 MB upward the value is shown in GB with one decimal, so 2457.6 MB becomes "2.4
        // GB". Below that, MB is rounded to a whole number, so 512.0 becomes "512 MB".
        return mb >= 1024 ? $"{mb / 1024:0.0} GB" : $"{mb:0} MB";
    }

    // Karttaki form etiketi: LIVE/HTML sabit; diğerlerinde dosya uzantısı
    // (MP4/AVI/JPG/PNG/GIF/BMP), uzantı yoksa «VIDEO/IMG».
    private string FormatBadge(MediaAsset a)
    {
        if (a.Kind == MediaKind.LiveStream) return "LIVE";
        if (a.Kind == MediaKind.Html) return "HTML";
        // The badge is any extension, not only the known ones: "clip.mp4" gives "MP4". A name with
        // no extension gives an empty string and drops to the fallback.
        var extension = Path.GetExtension(a.OriginalFileName).TrimStart('.').ToUpperInvariant();
        if (!string.IsNullOrEmpty(extension)) return extension;
        // Every kind other than Video that reaches this point is labelled as an image.
        return a.Kind == MediaKind.Video ? "VIDEO" : "IMG";
    }

    // Özet şeridinin tonu: en az bir hata varsa kırmızı, atlama varsa ikincil,
    // temiz çalışmada birincil.
    private string SummaryTone
        => failedCount > 0 ? "error" : dupCount > 0 ? "secondary" : "primary";

    // Toplu yükleme özeti, yalnızca gerçekten oluşan durumlar dâhil olmak üzere.
    private string SummaryLine
    {
        get
        {
            var parts = new List<string>();
            // Only non-zero counts add a part. For 3 added, 0 duplicates and 1 failed, the line is
            // the added text and the failed text joined by " · ". With all counts at zero, the
            // result is an empty string.
            if (addedCount > 0) parts.Add(string.Format(L.T("media.up_added"), addedCount));
            if (dupCount > 0) parts.Add(string.Format(L.T("media.up_dup"), dupCount));
            if (failedCount > 0) parts.Add(string.Format(L.T("media.up_failed"), failedCount));
            return string.Join(" · ", parts);
        }
    }

    // Canlı kaynağın gönderildiği çözünürlük: hazır seçimden ya da manuel değerden.
    private (int w, int h) LiveSourceSize()
    {
        if (liveRes != "custom")
        {
            // A liveRes value that matches no preset falls through to the manual width and height,
            // just as "custom" does.
            foreach (var p in LiveResPresets)
                if (p.v == liveRes) return (p.w, p.h);
        }
        return (liveWidth, liveHeight);
    }

    // Bant boyutu: yükseklik şablonun kabin yüksekliği (şablon yoksa kaynağın
    // yüksekliği); genişlik, kaynağın en-boy oranı korunarak hesaplanır.
    // Geçersiz kaynak boyutunda (0,0).
    private (int bandW, int bandH) LiveBandSize()
    {
        // Example: a 1920×1080 source with a cabinet height of 160 gives round(1920*160/1080) =
        // round(284.44), so the band is (284, 160). With no config, the band equals the source
        // size.
        var (w, h) = LiveSourceSize();
        if (w <= 0 || h <= 0) return (0, 0);
        var bandH = config?.CabinetHeightPx ?? h;
        // Math.Max keeps the width at least 1 when a very low band height would otherwise round it
        // to 0.
        var bandW = Math.Max(1, (int)Math.Round((double)w * bandH / h));
        return (bandW, bandH);
    }

    private async Task AddLiveStream()
    {
        liveError = null;
        // A blank name or URL returns without setting liveError, so the form shows no message.
        if (string.IsNullOrWhiteSpace(liveName) || string.IsNullOrWhiteSpace(liveUrl)) return;
        // Only absolute http and https URLs are accepted. Any other scheme, or a relative URL,
        // sets the invalid-URL message.
        if (!Uri.TryCreate(liveUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != "http" && uri.Scheme != "https"))
        {
            liveError = L.T("media.live_url_invalid");
            return;
        }
        // The size is checked here first, so LiveBandSize never reaches its (0,0) case from this
        // method.
        var (w, h) = LiveSourceSize();
        if (w <= 0 || h <= 0)
        {
            liveError = L.T("media.live_size_invalid");
            return;
        }

        var (bandW, bandH) = LiveBandSize();
        // A live stream has no stored file, hash or duration. The asset's pixel size is the band
        // size, not the source size.
        Db.MediaAssets.Add(new MediaAsset
        {
            OriginalFileName = liveName.Trim(),
            // NormalizationCompleted=true: hazırlama sayacı (prepPending) bu kaydı
            // normalizasyon bekliyor saymaz.
            StoredFileName = "",
            NormalizedFileName = "",
            Sha256 = "",
            Kind = MediaKind.LiveStream,
            WidthPx = bandW,
            HeightPx = bandH,
            DurationSeconds = 0,
            SizeBytes = 0,
            NormalizationCompleted = true,
            AutoFitToPanel = false,
            StreamUrl = uri.ToString(),
        });
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Media, "log.livestream_added", $"{liveName.Trim()} · {bandW}×{bandH} · {uri}");
        // Resets the form to the same defaults as the field initializers and closes it.
        liveName = "";
        liveUrl = "";
        liveRes = "1920x1080";
        showLiveForm = false;
        await Refresh();
    }

    [Inject] private RedundancySyncService Sync { get; set; } = null!;
    [Inject] private ILicenseService LicenseSvc { get; set; } = null!;
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private ILogger<Media> Logger { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private MediaStorageService Storage { get; set; } = null!;
    [Inject] private MediaIngestService Ingest { get; set; } = null!;
    [Inject] private SystemLogService SysLog { get; set; } = null!;
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    /// <summary>
    /// Holds the untracked snapshot loaded by Refresh. Delete therefore loads a tracked entity with
    /// FindAsync before it removes one.
    /// </summary>
    private List<MediaAsset> assets = new();
    /// <summary>
    /// Holds the first Field-kind perimeter by Id, or null if there is none. When null, uploads and
    /// single renormalization use 50 fps, and RenormalizeAll does nothing.
    /// </summary>
    private PerimeterConfig? config;
    private bool showUpload;
    private bool autoFitToPanel = true;
    private string mediaSearch = "";
    private string mediaFilter = "all";
    private bool uploading;
    private string? currentFile;
    /// <summary>
    /// Counts every processed file, including skipped and failed ones, so it reaches totalCount at
    /// the end of a batch.
    /// </summary>
    private int uploadedCount;
    private int totalCount;
    // Son yüklemenin özeti: kaç eklendi, kaçı mükerrer olarak atlandı,
    // kaçı başarısız oldu — bir sonraki yüklemeye kadar ekranda kalır.
    private int addedCount;
    private int dupCount;
    private int failedCount;
    private bool summaryShown;
    private List<string> uploadErrors = new();
    // Bilgi amaçlı notlar (atlanan mükerrerler) — hata listesinden ayrı, nötr rengiyle.
    private List<string> uploadInfos = new();

    // Canlı kaynak ekleme
    private bool showLiveForm;
    private string? liveError;
    private string liveName = "";
    private string liveUrl = "";
    // Canlı kaynak çözünürlüğü. Hazır çözünürlük listesi + «Özel» = manuel.
    // Hazır bir çözünürlük seçiliyken giriş kutuları gizlenir, değer oradan okunur.
    private static readonly (string v, string t, int w, int h)[] LiveResPresets =
    {
        ("3840x2160", "4K UHD — 3840×2160", 3840, 2160),
        ("1920x1080", "Full HD — 1920×1080", 1920, 1080),
        ("1280x720", "HD — 1280×720", 1280, 720),
        ("720x576", "SD — 720×576", 720, 576),
    };
    /// <summary>
    /// Starts on a preset that exists. liveWidth and liveHeight are read only when no preset
    /// matches.
    /// </summary>
    private string liveRes = "1920x1080";
    private int liveWidth = 1920;
    private int liveHeight = 1080;

    // Medya hazırlama ilerlemesi — NormalizationCompleted=false kayıtları sayılır
    // ve sayfa 3 sn'de bir yoklanır.
    private System.Threading.Timer? prepTimer;
    /// <summary>
    /// Holds the pending count from the last Refresh. The poll compares against it, and Refresh
    /// uses it to detect the step from pending to none.
    /// </summary>
    private int prepPending;
    private bool prepFinished; // hazırlık tamamlandı; «hazır» şeridi gösterilir
    /// <summary>
    /// Guards against re-entry, so a tick that arrives while a poll is running returns at once.
    /// </summary>
    private bool prepPolling;
    /// <summary>
    /// A single-slot lock, because one EF Core DbContext does not support concurrent operations.
    /// Callers either wait for it or, like the poll, give up when it is held.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim dbLock = new(1, 1);

    // Önizleme modal — kart thumbnail'ine tıklayınca açılır.
    private MediaAsset? previewAsset;

    // Yanlış silmeyi engelleyen onay diyaloğu.
    private ConfirmDialog? confirm;

    /// <summary>
    /// Marshals the re-render onto the component's dispatcher, because the event is raised outside
    /// the renderer.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    // Eş senkronizasyonundan sonra liste tazelenir.
    private void OnContentSynced(string reason) => InvokeAsync(async () =>
    {
        // Waits rather than skipping, so a sync-triggered reload is never lost. It cannot overlap
        // a poll or a delete on the same context.
        await dbLock.WaitAsync();
        try
        {
            // Drops tracked entities, such as one loaded by Delete or added by AddLiveStream, so
            // that later lookups read fresh rows.
            Db.ChangeTracker.Clear();
            await Refresh();
            StateHasChanged();
        }
        catch { /* sayfa kapanıyor olabilir */ }
        finally { dbLock.Release(); }
    });

    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        Sync.ContentSynced += OnContentSynced;
        await Refresh();
        // The timer first fires after 3000 ms and then every 3000 ms on a thread-pool thread.
        // InvokeAsync moves the poll onto the dispatcher.
        prepTimer = new System.Threading.Timer(_ =>
            _ = InvokeAsync(PollPrepAsync), null, 3000, 3000);
    }

    public void Dispose()
    {
        L.CultureChanged -= OnCultureChanged;
        Sync.ContentSynced -= OnContentSynced;
        prepTimer?.Dispose();
    }

    private async Task PollPrepAsync()
    {
        // Skips the tick while an upload or renormalization runs, because each of those refreshes
        // the list when it finishes.
        if (prepPolling || uploading || renormId is not null || bulkRenormRunning) return;
        // A zero timeout returns false at once when the lock is held, so the tick is dropped
        // rather than queued.
        if (!await dbLock.WaitAsync(0)) return;
        prepPolling = true;
        try
        {
            var pending = await Db.MediaAssets.AsNoTracking()
                .CountAsync(a => !a.NormalizationCompleted);
            // Only a change in the count triggers a full reload. For example, pending moving from
            // 2 to 1 reloads, while 2 staying at 2 does not.
            if (pending != prepPending) { await Refresh(); StateHasChanged(); }
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Medya hazırlama yoklaması başarısız");
        }
        finally
        {
            prepPolling = false;
            dbLock.Release();
        }
    }

    // Hazırlanmamış medya ve canlı kaynaklar için önizleme açılmaz.
    private void OpenPreview(MediaAsset a)
    {
        // Not-yet-normalized assets and live streams are ignored, so previewAsset stays as it was.
        if (!a.NormalizationCompleted) return;
        if (a.Kind == MediaKind.LiveStream) return;
        previewAsset = a;
    }

    private void ClosePreview() => previewAsset = null;

    private async Task Refresh()
    {
        assets = await Db.MediaAssets.AsNoTracking().OrderByDescending(a => a.UploadedAt).ToListAsync();
        config = await Db.PerimeterConfigs.AsNoTracking()
            .Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id)
            .FirstOrDefaultAsync();
        var pending = assets.Count(a => !a.NormalizationCompleted);
        // The ready strip appears only on the step from some pending to none. For example, a
        // previous count of 2 and a new count of 0 sets it. A later reload with 0 pending and a
        // previous 0 leaves it unchanged.
        if (pending > 0) prepFinished = false; // yeni hazırlık → «hazır» şeridini gizle
        else if (prepPending > 0) prepFinished = true; // biten hazırlıkta şeridi göster
        prepPending = pending;
    }

    private static readonly string[] VideoExts = { ".mp4", ".avi", ".mov", ".mkv", ".webm" };
    /// <summary>
    /// Judges only by extension, for the quota check before ingest. If ingest itself rejects a file
    /// for the limit, its LicenseLimitException is caught separately.
    /// </summary>
    private static bool IsVideoFile(string name) => VideoExts.Contains(Path.GetExtension(name).ToLowerInvariant());

    private async Task OnUpload(InputFileChangeEventArgs e)
    {
        uploadErrors.Clear();
        uploadInfos.Clear();
        // Clears the summary of the previous batch, so only this batch's results are shown.
        addedCount = dupCount = failedCount = 0;
        summaryShown = false;
        uploading = true;
        totalCount = e.FileCount;
        uploadedCount = 0;
        // Hedef kare hızı şablon ayarından (perimetreden), yoksa 50.
        var fps = config?.TargetFps ?? 50;
        // Video lisans kotası — mevcut video sayısı + bu yüklemede işlenenler bu kotayı geçemez.
        var license = await LicenseSvc.GetCurrentTokenAsync();
        // With no token or no vids value, the quota check is skipped entirely and the video count
        // query does not run.
        var videoLimit = license?.vids;
        var videoCount = videoLimit != null ? await Db.MediaAssets.CountAsync(a => a.Kind == MediaKind.Video) : 0;
        try
        {
            // Passing FileCount as the maximum lets the whole selection through, instead of the
            // default limit of 10 files.
            foreach (var file in e.GetMultipleFiles(e.FileCount))
            {
                if (videoLimit != null && IsVideoFile(file.Name))
                {
                    // Example: a limit of 5 with 4 stored and three .mp4 files. The first file
                    // proceeds and brings the count to 5. The other two fail with a single message
                    // and add 2 to failedCount.
                    if (videoCount >= videoLimit.Value)
                    {
                        var msg = string.Format(L.T("media.video_limit"), videoLimit.Value);
                        if (!uploadErrors.Contains(msg)) uploadErrors.Add(msg);
                        failedCount++;
                        uploadedCount++;
                        continue;
                    }
                    // The slot is taken before ingest, so a file whose ingest later fails still
                    // uses up quota for the rest of this batch.
                    videoCount++;
                }
                currentFile = file.Name;
                // Renders the current file name before the long ingest call starts.
                StateHasChanged();
                try
                {
                    // Caps each file at 500 MiB. A larger file makes the read throw, which lands
                    // in the general catch below.
                    await using var stream = file.OpenReadStream(500L * 1024 * 1024);
                    // Both duplicate outcomes count as skipped and record a message that names the
                    // existing asset. Only a truly new asset counts as added.
                    var (asset, outcome) = await Ingest.IngestAsync(stream, file.Name, fps, autoFitToPanel);
                    if (outcome == IngestOutcome.DuplicateUnchanged)
                    { dupCount++; uploadInfos.Add(string.Format(L.T("media.dup_same"), file.Name, asset.OriginalFileName)); }
                    else if (outcome == IngestOutcome.DuplicateRenormalized)
                    { dupCount++; uploadInfos.Add(string.Format(L.T("media.dup_renorm"), file.Name, asset.OriginalFileName)); }
                    else addedCount++;
                }
                catch (LicenseLimitException lex)
                {
                    // The limit message is added once per batch, however many files hit it.
                    var msg = string.Format(L.T("media.video_limit"), lex.Max);
                    if (!uploadErrors.Contains(msg)) uploadErrors.Add(msg);
                    failedCount++;
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Upload failed: {File}", file.Name);
                    failedCount++;
                    uploadErrors.Add($"{file.Name}: {ex.Message}");
                }
                uploadedCount++;
                StateHasChanged();
            }
        }
        finally
        {
            uploading = false;
            currentFile = null;
            // The finally block also runs if listing the files throws, so the flags are reset and
            // the list is reloaded. The summary appears only when files were selected.
            summaryShown = totalCount > 0;
            if (totalCount > 0)
                SysLog.Info(SystemLogCategory.Media, "log.media_upload_batch", $"{totalCount} dosya · eklendi {addedCount} · mükerrer {dupCount} · başarısız {failedCount}");
            await Refresh();
        }
    }

    /// <summary>
    /// The id of the asset being renormalized. While it is set, the prep poll pauses.
    /// </summary>
    private int? renormId;
    private bool bulkRenormRunning;
    private string? renormError;

    private async Task Renormalize(MediaAsset a)
    {
        renormError = null;
        renormId = a.Id;
        try
        {
            // Aktif şablonun TargetFps'ini kullan (perimetreden), yoksa 50.
            var fps = config?.TargetFps ?? 50;
            await Ingest.RenormalizeAsync(a.Id, fps);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Renormalize failed: {Id}", a.Id);
            SysLog.Error(SystemLogCategory.Media, "log.media_normalize_fail", $"#{a.Id} {a.OriginalFileName} — {ex.Message}");
            // On failure, renormError shows the message and the file name. renormId is cleared and
            // the list reloaded either way.
            renormError = string.Format(L.T("media.renorm_error"), a.OriginalFileName, ex.Message);
        }
        finally
        {
            renormId = null;
            await Refresh();
        }
    }

    // Hazır medyanın tamamını aktif şablonun hızıyla sırayla yeniden işler.
    private async Task RenormalizeAll()
    {
        if (config == null) return;
        var ok = await confirm!.ShowAsync(
            string.Format(L.T("media.renorm_confirm_all"), assets.Count),
            danger: true);
        if (!ok) return;
        renormError = null;
        bulkRenormRunning = true;
        try
        {
            var fps = config.TargetFps;
            // Only finished assets are queued, taken from the current snapshot. Assets still
            // preparing are left to their running normalization.
            var ids = assets.Where(x => x.NormalizationCompleted).Select(x => x.Id).ToList();
            SysLog.Info(SystemLogCategory.Media, "log.media_renorm_all",
                $"{ids.Count} medya · {fps} fps · şablon: {config.Name}");
            foreach (var id in ids)
            {
                // Each failure is logged and skipped, so one bad asset does not stop the rest.
                // Bulk failures set no renormError.
                try { await Ingest.RenormalizeAsync(id, fps); }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Bulk renormalize skipped {Id}", id);
                }
            }
        }
        finally
        {
            bulkRenormRunning = false;
            await Refresh();
        }
    }

    private int? deletingId;
    private string? deleteError;

    private async Task Delete(MediaAsset a)
    {
        // The lock is held for the whole delete, including the confirmation dialog. Polls are
        // dropped and sync reloads wait until the user answers.
        await dbLock.WaitAsync();
        try
        {
        deleteError = null;
        // Sahnelerde kullanılan medya silinmez.
        var usedCount = await Db.SceneItems.CountAsync(si => si.MediaAssetId == a.Id);
        if (usedCount > 0)
        {
            SysLog.Warn(SystemLogCategory.Media, "log.delete_rejected",
                $"Medya #{a.Id} {a.OriginalFileName} — {usedCount} sahnede kullanılıyor");
            deleteError = string.Format(L.T("media.del_used"), a.OriginalFileName, usedCount);
            return;
        }
        // Yanlış silmeyi engellemek için modal + onay kutusu — kullanıcı kasıtlı teyit vermeli.
        var ok = await confirm!.ShowAsync(
            string.Format(L.T("media.del_confirm"), a.OriginalFileName),
            danger: true);
        if (!ok) return;

        deletingId = a.Id;
        try
        {
            // Files are removed before the row. TryDeleteFile swallows errors, so a locked file
            // does not stop the database delete.
            TryDeleteFile(Storage.MediaPath(a.StoredFileName));
            if (!string.IsNullOrEmpty(a.NormalizedFileName))
                TryDeleteFile(Storage.NormalizedPath(a.NormalizedFileName));
            if (!string.IsNullOrEmpty(a.ThumbnailFileName))
                TryDeleteFile(Storage.ThumbnailPath(a.ThumbnailFileName));
            // Loads a tracked entity because the listed asset is untracked. If the row is already
            // gone, nothing is removed or logged.
            var entity = await Db.MediaAssets.FindAsync(a.Id);
            if (entity != null)
            {
                Db.MediaAssets.Remove(entity);
                await Db.SaveChangesAsync();
                SysLog.Warn(SystemLogCategory.Media, "log.media_deleted", $"#{a.Id} {a.OriginalFileName} ({a.Kind})");
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Delete failed: {Id}", a.Id);
            SysLog.Error(SystemLogCategory.Media, "log.delete_failed", $"Medya #{a.Id} {a.OriginalFileName} — {ex.Message}");
            deleteError = string.Format(L.T("media.del_error"), ex.Message);
        }
        finally
        {
            deletingId = null;
            // Reloads while still holding the lock, so the list reflects the delete before any
            // poll can run.
            await Refresh();
        }
        }
        finally { dbLock.Release(); }
    }

    // Dosyanın kilidi veya izin sorunu silmeyi engellemesin — DB kaydı yine
    // silinir, dosya silinemezse uyarı loglanır.
    private void TryDeleteFile(string path)
    {
        try
        {
            // A file that does not exist is skipped without an error.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not delete file: {Path}", path);
        }
    }
}
