/*
 * Takes in uploaded media files and prepares them for playout. The upload is streamed to a temp
 * file and hashed in the same pass, then deduplicated by SHA-256, probed with ffmpeg and checked
 * against the licence's video-slot cap before an asset row is saved and a NormalizationJob is
 * queued. NormalizeAsync handles such a job: it writes the playable output and a thumbnail, adds a
 * DEMO watermark while unlicensed, and records dimensions, output hash and watermark state.
 * Auto-fit sizes come from the first Field perimeter config's cabinet size. Every enqueue path
 * first sets NormalizationCompleted to false, and only the end of NormalizeAsync sets it back to
 * true.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Infrastructure.Services;

public class MediaIngestService
{
    private readonly LedPlayerDbContext _db;
    private readonly MediaStorageService _storage;
    private readonly FfmpegService _ffmpeg;
    /// <summary>
    /// Receives NormalizationJob records from ingest, re-upload and renormalize; NormalizeAsync
    /// takes the same job type.
    /// </summary>
    private readonly NormalizationQueue _queue;
    private readonly ILicenseService _license;
    private readonly SystemLogService _syslog;
    /// <summary>
    /// Read only by the watermark sweep, to hold off rewriting files while playout is active.
    /// </summary>
    private readonly IPlayoutActivityProbe _playout;
    private readonly ILogger<MediaIngestService> _log;

    public MediaIngestService(LedPlayerDbContext db, MediaStorageService storage, FfmpegService ffmpeg,
        NormalizationQueue queue, ILicenseService license, SystemLogService syslog,
        IPlayoutActivityProbe playout, ILogger<MediaIngestService> log)
    {
        _db = db; _storage = storage; _ffmpeg = ffmpeg; _queue = queue; _license = license; _syslog = syslog;
        _playout = playout;
        _log = log;
    }

    /// <summary>
    /// Returns the asset with Created, DuplicateUnchanged or DuplicateRenormalized. It throws after
    /// deleting the stored file when probing fails or the video-slot cap is reached, so no row is
    /// left behind in either case.
    /// </summary>
    public async Task<(MediaAsset Asset, IngestOutcome Outcome)> IngestAsync(Stream input, string originalFileName, int targetFps, bool autoFitToPanel = true, CancellationToken ct = default)
    {
        // Lowercased so ".MP4" and ".mp4" give the same stored name; it is empty when the file
        // name has no extension.
        var ext = Path.GetExtension(originalFileName).ToLowerInvariant();
        // A random temp name lets uploads land on disk before their hash, and so their final name,
        // is known.
        var tempName = $"{Guid.NewGuid():N}{ext}";
        var tempPath = _storage.MediaPath(tempName);

        string sha;
        long size;
        await using (var fs = File.Create(tempPath))
        using (var sha256 = SHA256.Create())
        {
            // Each 80 KB chunk is fed to the hash and written to disk in one loop, so the upload
            // is read only once.
            var buf = new byte[81920];
            size = 0;
            int read;
            while ((read = await input.ReadAsync(buf, ct)) > 0)
            {
                sha256.TransformBlock(buf, 0, read, null, 0);
                await fs.WriteAsync(buf.AsMemory(0, read), ct);
                size += read;
            }
            // Finalizes the incremental hash; sha256.Hash is only populated after this call.
            sha256.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // Lowercase hex SHA-256 of the original bytes. It is the dedupe key and the base of
            // the stored, normalized and thumbnail file names.
            sha = Convert.ToHexString(sha256.Hash!).ToLowerInvariant();
        }

        // Duplicate detection — keyed by the ORIGINAL file's SHA. HTML pages
        // have no source bytes, so they never dedupe.
        var existing = await _db.MediaAssets.FirstOrDefaultAsync(m => m.Sha256 == sha && m.Kind != MediaKind.Html, ct);
        if (existing is not null)
        {
            // The duplicate's bytes already exist under existing.StoredFileName, so the new temp
            // copy is discarded.
            File.Delete(tempPath);

            // Re-uploading the same file with the auto-fit option flipped is
            // the natural way for an operator to change this without
            // deleting the asset — honour it by re-normalizing, and say so
            // in the result so the UI tells the truth. A duplicate whose
            // last normalization never completed (e.g. killed mid-way) also
            // gets retried by the same "start over" path.
            if (existing.AutoFitToPanel != autoFitToPanel || !existing.NormalizationCompleted)
            {
                existing.AutoFitToPanel = autoFitToPanel;
                existing.NormalizationCompleted = false;
                // The flag is saved before the job is queued, so the row reads as not ready while
                // the job is pending.
                await _db.SaveChangesAsync(ct);

                // Re-probes the stored original rather than using existing.WidthPx/HeightPx,
                // because NormalizeAsync overwrites those with the post-fit size.
                var oldProbe = await _ffmpeg.ProbeAsync(_storage.MediaPath(existing.StoredFileName), ct);
                int? oldTw = null, oldTh = null;
                // When auto-fit is now off, both targets stay null and the job keeps the original
                // size.
                if (autoFitToPanel) (oldTw, oldTh) = await ComputeTargetSizeAsync(oldProbe.Width, oldProbe.Height, ct);

                await _queue.EnqueueAsync(new NormalizationJob(existing.Id, targetFps, oldTw, oldTh), ct);
                _log.LogInformation("Duplicate upload with changed auto-fit ({Fit}): re-normalizing asset {Id}", autoFitToPanel, existing.Id);
                _syslog.Info(SystemLogCategory.Media, "log.media_dup_renorm",
                    $"{originalFileName} → #{existing.Id} {existing.OriginalFileName} · panele sığdır: {(autoFitToPanel ? "açık" : "kapalı")}");
                return (existing, IngestOutcome.DuplicateRenormalized);
            }

            _log.LogInformation("Duplicate upload: {Sha} -> reusing asset {Id}", sha, existing.Id);
            _syslog.Info(SystemLogCategory.Media, "log.media_duplicate",
                $"{originalFileName} → mevcut #{existing.Id} {existing.OriginalFileName}");
            return (existing, IngestOutcome.DuplicateUnchanged);
        }

        // The stored name is derived from content, e.g. "<sha>.png", so identical bytes always map
        // to one file.
        var storedName = sha + ext;
        var storedPath = _storage.MediaPath(storedName);
        // Any file already at the target path is removed first, because File.Move without an
        // overwrite flag throws when the destination exists.
        if (File.Exists(storedPath)) File.Delete(storedPath);
        File.Move(tempPath, storedPath);

        MediaProbeResult probe;
        try
        {
            // A probe failure removes the stored file and rethrows, so the caller sees the
            // original exception and no asset row exists.
            probe = await _ffmpeg.ProbeAsync(storedPath, ct);
        }
        catch (Exception ex)
        {
            File.Delete(storedPath);
            _log.LogError(ex, "Probe failed for {File}", originalFileName);
            _syslog.Error(SystemLogCategory.Media, "log.media_upload_fail", originalFileName + " — dosya çözümlenemedi: " + ex.Message);
            throw;
        }

        // Anything ffmpeg does not report as an image is treated as video.
        var kind = probe.IsImage ? MediaKind.Image : MediaKind.Video;

        // Slot limit: the size of the catalog is part of the tier. Stills
        // never count; only NEW video assets are refused (duplicates were
        // already returned above).
        if (kind == MediaKind.Video)
        {
            // A missing token or a null vids value means no cap.
            var vidLimit = (await _license.GetCurrentTokenAsync(ct))?.vids;
            if (vidLimit is { } cap)
            {
                // Every video row counts, including ones still being normalized. With a cap of 10
                // and 10 videos present, the 11th is refused.
                var have = await _db.MediaAssets.CountAsync(m => m.Kind == MediaKind.Video, ct);
                if (have >= cap)
                {
                    // The stored file is removed before the exception so a refused upload leaves
                    // nothing on disk.
                    File.Delete(storedPath);
                    _log.LogWarning("Video slot limiti aşıldı ({Have}/{Max}); {File} reddedildi.", have, cap, originalFileName);
                    _syslog.Warn(SystemLogCategory.Media, "log.media_limit_refused",
                        $"{originalFileName} — video kotası {have}/{cap}");
                    throw new LicenseLimitException(LicenseLimitKind.VideoSlots, have, cap);
                }
            }
        }
        var asset = new MediaAsset
        {
            OriginalFileName = originalFileName,
            StoredFileName = storedName,
            Sha256 = sha,
            Kind = kind,
            WidthPx = probe.Width,
            HeightPx = probe.Height,
            DurationSeconds = probe.DurationSec,
            SizeBytes = size,
            UploadedAt = DateTimeOffset.UtcNow,
            NormalizationCompleted = false,
            AutoFitToPanel = autoFitToPanel
        };
        _db.MediaAssets.Add(asset);
        // Saving here assigns asset.Id, which the queued job needs.
        await _db.SaveChangesAsync(ct);

        int? targetW = null, targetH = null;
        // Uses the probed source size; the target stays null if no Field perimeter is configured.
        if (autoFitToPanel) (targetW, targetH) = await ComputeTargetSizeAsync(probe.Width, probe.Height, ct);

        await _queue.EnqueueAsync(new NormalizationJob(asset.Id, targetFps, targetW, targetH), ct);
        _syslog.Info(SystemLogCategory.Media, "log.media_uploaded",
            $"#{asset.Id} {originalFileName} · {DescribeAsset(asset)} · {FormatSize(size)} · panele sığdır: {(autoFitToPanel ? "açık" : "kapalı")}");
        return (asset, IngestOutcome.Created);
    }

    /// <summary>
    /// Computes the resize target for auto-fit: the height becomes the
    /// cabinet height; the width is the proportionally scaled width, rounded
    /// up to a multiple of the cabinet width (at least one cabinet). Null (=
    /// keep original size) if perimeter metrics aren't set up yet.
    /// </summary>
    private async Task<(int? w, int? h)> ComputeTargetSizeAsync(int origWidth, int origHeight, CancellationToken ct)
    {
        // Picks the lowest-Id Field perimeter config, the same lookup the watermark sweep uses for
        // its fps.
        var perim = await _db.PerimeterConfigs.AsNoTracking()
            .Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id).FirstOrDefaultAsync(ct);
        if (perim is null) return (null, null);
        // Zero or negative cabinet sizes, or a zero source height (which would divide by zero
        // below), fall back to keeping the original size.
        if (perim.CabinetWidthPx <= 0 || perim.CabinetHeightPx <= 0 || origHeight <= 0) return (null, null);

        var h = perim.CabinetHeightPx;
        double exactW = (double)origWidth * h / origHeight;
        // Worked example: a 1920×1080 source on 160×96 cabinets gives exactW = 1920·96/1080 ≈
        // 170.67, which is 1.07 cabinets, rounded up to 2, so the target is 320×96. Max(1, …)
        // keeps a zero-width source at one cabinet.
        var w = Math.Max(1, (int)Math.Ceiling(exactW / perim.CabinetWidthPx)) * perim.CabinetWidthPx;
        return (w, h);
    }

    /// <summary>
    /// A missing asset row is ignored silently, but a missing original file throws. The watermark
    /// sweep catches that exception per asset.
    /// </summary>
    public async Task RenormalizeAsync(int assetId, int targetFps, CancellationToken ct = default)
    {
        var asset = await _db.MediaAssets.FindAsync([assetId], ct);
        if (asset is null) return;
        var input = _storage.MediaPath(asset.StoredFileName);
        if (!File.Exists(input)) throw new InvalidOperationException("Orijinal dosya bulunamadı: " + asset.StoredFileName);

        // Probes the original because the row's stored dimensions may already be the fitted ones.
        var probe = await _ffmpeg.ProbeAsync(input, ct);
        int? targetW = null, targetH = null;
        if (asset.AutoFitToPanel)
            (targetW, targetH) = await ComputeTargetSizeAsync(probe.Width, probe.Height, ct);

        // Cleared before enqueue so the asset is not treated as ready until the new job finishes.
        asset.NormalizationCompleted = false;
        await _db.SaveChangesAsync(ct);
        await _queue.EnqueueAsync(new NormalizationJob(assetId, targetFps, targetW, targetH), ct);
        _syslog.Info(SystemLogCategory.Media, "log.media_renorm_queued",
            $"#{asset.Id} {asset.OriginalFileName}" + (targetW is { } rw && targetH is { } rh ? $" · hedef {rw}×{rh}" : " · özgün boyut"));
    }

    /// <summary>
    /// Produces the playable file for one job. A video is always re-encoded; a still is fitted,
    /// watermarked at its own size, or used as-is. The committed state is saved only at the end.
    /// </summary>
    public async Task NormalizeAsync(NormalizationJob job, CancellationToken ct)
    {
        var asset = await _db.MediaAssets.FindAsync([job.MediaAssetId], ct);
        if (asset is null) return;
        var startedAt = DateTimeOffset.UtcNow;

        var input = _storage.MediaPath(asset.StoredFileName);
        var thumbName = asset.Sha256 + "_thumb.jpg";
        var thumbPath = _storage.ThumbnailPath(thumbName);

        // The licence is read when the job runs, not when it was queued, so the watermark matches
        // the licence at encode time.
        var licensed = await _license.IsLicensedAsync(ct);
        var watermark = !licensed;            // unlicensed = DEMO
        string normName;

        if (asset.Kind == MediaKind.Video)
        {
            // Every video becomes "<sha>.mp4" in the normalized folder, whatever its source
            // extension.
            normName = asset.Sha256 + ".mp4";
            var normPath = _storage.NormalizedPath(normName);
            await _ffmpeg.NormalizeVideoAsync(input, normPath, job.TargetFps, job.TargetWidth, job.TargetHeight, watermark, ct);
            asset.NormalizedFileName = normName;
            // Poster 0.5s into the normalized file, so a card matches what
            // the panel shows.
            await _ffmpeg.GenerateThumbnailAsync(normPath, thumbPath, 0.5, 320, ct);
        }
        else if (job.TargetWidth is not null && job.TargetHeight is not null)
        {
            // Auto-fit: always resize + re-encode (never a straight copy),
            // watermarked while unlicensed. The source extension is kept.
            normName = asset.Sha256 + "_fit" + Path.GetExtension(asset.StoredFileName);
            var normPath = _storage.NormalizedPath(normName);
            await _ffmpeg.NormalizeImageAsync(input, normPath, job.TargetWidth, job.TargetHeight, watermark, ct);
            asset.NormalizedFileName = normName;
            // Thumbnail AFTER the fit: the cards advertise the rendered result.
            await _ffmpeg.GenerateThumbnailAsync(normPath, thumbPath, 0.0, 320, ct);
        }
        else if (watermark)
        {
            // No resize target (perimeter not configured yet), but unlicensed:
            // still re-encode so the DEMO watermark is applied — straight copy
            // would leak an un-watermarked master image.
            normName = asset.Sha256 + "_fit" + Path.GetExtension(asset.StoredFileName);
            var normPath = _storage.NormalizedPath(normName);
            // With no target size, the source's own dimensions are passed so the watermarked copy
            // keeps its size.
            var srcProbe = await _ffmpeg.ProbeAsync(input, ct);
            await _ffmpeg.NormalizeImageAsync(input, normPath,
                srcProbe.Width, srcProbe.Height, addDemoWatermark: true, ct);
            asset.NormalizedFileName = normName;
            await _ffmpeg.GenerateThumbnailAsync(normPath, thumbPath, 0.0, 320, ct);
        }
        else
        {
            asset.NormalizedFileName = asset.StoredFileName; // stills: straight copy is lossless and fine
            await _ffmpeg.GenerateThumbnailAsync(input, thumbPath, 0.0, 320, ct);
        }

        // When a fit target was given, the target dimensions are recorded directly instead of
        // being measured.
        if (job.TargetWidth is not null && job.TargetHeight is not null)
        {
            asset.WidthPx = job.TargetWidth.Value;
            asset.HeightPx = job.TargetHeight.Value;
        }
        else
        {
            // Real post-normalize dimensions, measured from the committed file.
            var normPath = _storage.NormalizedPath(asset.NormalizedFileName);
            // For a straight-copied still, NormalizedFileName is the stored name, which lives in
            // the media folder and not the normalized folder, hence the fallback.
            if (!File.Exists(normPath)) normPath = _storage.MediaPath(asset.NormalizedFileName);
            var outProbe = await _ffmpeg.ProbeAsync(normPath, ct);
            asset.WidthPx = outProbe.Width;
            asset.HeightPx = outProbe.Height;
        }
        asset.ThumbnailFileName = thumbName;
        // Null if the output cannot be found or hashed; this never throws.
        asset.NormalizedSha256 = TryComputeNormalizedSha(asset);
        // This is the value EnsureWatermarkConsistencyAsync compares with the current licence
        // state.
        asset.WatermarkApplied = watermark;
        // Set last, so a throw from any earlier step leaves the asset incomplete. A duplicate
        // upload or renormalize will then run it again.
        asset.NormalizationCompleted = true;
        await _db.SaveChangesAsync(ct);

        var elapsed = (DateTimeOffset.UtcNow - startedAt).TotalSeconds;
        _syslog.Info(SystemLogCategory.Media, "log.media_normalized",
            $"#{asset.Id} {asset.OriginalFileName} · {asset.WidthPx}×{asset.HeightPx}" +
            (asset.Kind == MediaKind.Video ? $" · {job.TargetFps} fps" : "") +
            $" · filigran: {(watermark ? "VAR (DEMO)" : "yok")} · {elapsed:0.0} sn");
    }

    private static string DescribeAsset(MediaAsset a)
    {
        // Turkish labels for the log line; any other kind falls back to its enum name.
        var kind = a.Kind switch { MediaKind.Video => "video", MediaKind.Image => "görsel", MediaKind.LiveStream => "canlı yayın", MediaKind.Html => "HTML", _ => a.Kind.ToString() };
        // Unknown (zero) dimensions or duration are left out rather than printed as 0.
        var dims = a.WidthPx > 0 && a.HeightPx > 0 ? $" {a.WidthPx}×{a.HeightPx}" : "";
        var dur = a.DurationSeconds > 0 ? $" {a.DurationSeconds:0.#} sn" : "";
        return kind + dims + dur;
    }

    private static string FormatSize(long bytes)
    {
        // Binary units. For example, 1,572,864 bytes is "1.5 MB" and 5,000 bytes is 4.88 KB,
        // printed as "5 KB".
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024 / 1024:0.##} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / 1024.0 / 1024:0.#} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:0} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// Watermark-state reconciliation: every ready asset whose committed
    /// output disagrees with the current licence (unlicensed needs
    /// WatermarkApplied = true, licensed false) gets re-normalized through
    /// the same queue. Returns the number of assets queued.
    /// </summary>
    public async Task<int> EnsureWatermarkConsistencyAsync(bool force, CancellationToken ct = default)
    {
        var licensed = await _license.IsLicensedAsync(ct);
        // The expected watermark state is the inverse of the licence: unlicensed assets must carry
        // the watermark.
        var expected = !licensed;

        // Live-safety: the sweep rewrites output files the playout may be
        // serving, so unless forced it is deferred while playout is active.
        if (!force && _playout.IsPlayoutActive)
        {
            _log.LogWarning("Filigran taraması ERTELENDİ: yayın açık (beklenen filigran={Expected}).", expected);
            _syslog.Warn(SystemLogCategory.Media, "log.media_watermark_deferred",
                "yayın açık · beklenen filigran: " + (expected ? "VAR (DEMO)" : "yok") + " — tarama yayın bitince ya da Lisans sayfasından elle yapılabilir");
            // Returns 0 here, the same value as when nothing is stale, so callers cannot tell a
            // deferral from a clean pass by the count alone.
            return 0;
        }

        var cfg = await _db.PerimeterConfigs.AsNoTracking().Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id).FirstOrDefaultAsync(ct);
        // The first Field config's fps is reused for every re-queued job; 50 is used when no such
        // config exists.
        var fps = cfg?.TargetFps ?? 50;

        // Only completed assets are checked. Incomplete ones get the current licence state when
        // their pending job runs. LiveStream and Html rows are never swept.
        var staleIds = await _db.MediaAssets.AsNoTracking()
            .Where(a => a.NormalizationCompleted && a.Kind != MediaKind.LiveStream && a.Kind != MediaKind.Html
                        && a.WatermarkApplied != expected)
            .Select(a => a.Id).ToListAsync(ct);

        foreach (var id in staleIds)
        {
            // Each asset is renormalized on its own, so one failure is logged and the loop
            // continues with the rest.
            try { await RenormalizeAsync(id, fps, ct); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Watermark sweep: asset {Id} yeniden normalize edilemedi", id);
                _syslog.Warn(SystemLogCategory.Media, "log.media_normalize_fail", $"#{id} (filigran taraması) — {ex.Message}");
            }
        }

        if (staleIds.Count > 0)
        {
            _log.LogInformation("Watermark sweep: {Count} medya kuyruğa alındı (beklenen filigran={Expected}).", staleIds.Count, expected);
            _syslog.Info(SystemLogCategory.Media, "log.media_watermark_sweep",
                $"{staleIds.Count} medya · beklenen filigran: {(expected ? "VAR (DEMO)" : "yok")}");
        }

        // The count is the number of stale assets found, including any whose renormalize call
        // failed.
        return staleIds.Count;
    }

    /// <summary>
    /// Regenerates thumbnails that are missing on disk for ready assets,
    /// from the committed normalized file (falling back to the media folder)
    /// — videos at the 0.5s mark, stills at the start. Returns the number
    /// of thumbnails repaired.
    /// </summary>
    public async Task<int> RepairMissingThumbnailsAsync(CancellationToken ct = default)
    {
        // A no-tracking projection, because this pass only reads rows and writes files, never the
        // database.
        var rows = await _db.MediaAssets.AsNoTracking()
            .Where(a => a.NormalizationCompleted && a.ThumbnailFileName != null
                        && a.Kind != MediaKind.LiveStream && a.Kind != MediaKind.Html)
            .Select(a => new { a.Id, a.Kind, a.ThumbnailFileName, a.NormalizedFileName, a.StoredFileName })
            .ToListAsync(ct);

        var repaired = 0;
        foreach (var r in rows)
        {
            var thumbPath = _storage.ThumbnailPath(r.ThumbnailFileName!);
            // Only thumbnails that are missing on disk are regenerated; existing ones are left
            // untouched.
            if (File.Exists(thumbPath)) continue;

            string src;
            // Prefers the normalized output so the thumbnail shows what the panel shows. This
            // mirrors the folder fallback in NormalizeAsync.
            if (r.NormalizedFileName is not null && File.Exists(_storage.NormalizedPath(r.NormalizedFileName)))
                src = _storage.NormalizedPath(r.NormalizedFileName);
            else
                src = _storage.MediaPath(r.NormalizedFileName ?? r.StoredFileName);
            if (!File.Exists(src)) continue; // orphan — better a stable miss than retrying forever

            try
            {
                // The same offsets and 320 width as NormalizeAsync: 0.5 s for videos, the first
                // frame for stills.
                await _ffmpeg.GenerateThumbnailAsync(src, thumbPath, r.Kind == MediaKind.Video ? 0.5 : 0.0, 320, ct);
                repaired++;
            }
            catch (Exception ex)
            {
                // A failed thumbnail is logged and skipped, and does not add to the repaired
                // count.
                _log.LogWarning(ex, "Küçük resim onarılamadı: asset {Id}", r.Id);
            }
        }
        if (repaired > 0) _log.LogInformation("Eksik küçük resim onarıldı: {Count} medya.", repaired);
        return repaired;
    }

    /// <summary>
    /// Hashes the committed output, trying the normalized folder first and then the media folder.
    /// Returns null instead of throwing when the file is missing or unreadable.
    /// </summary>
    private string? TryComputeNormalizedSha(MediaAsset asset)
    {
        try
        {
            var path = _storage.NormalizedPath(asset.NormalizedFileName);
            if (!File.Exists(path)) path = _storage.MediaPath(asset.NormalizedFileName);
            if (!File.Exists(path)) return null;
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(path);
            // Hashes the file as a stream, so the whole output is never loaded into memory at
            // once.
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not hash normalized file for asset {Id}", asset.Id);
            return null;
        }
    }
}
