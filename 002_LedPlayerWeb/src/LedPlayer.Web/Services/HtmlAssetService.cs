using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// Turns an HTML source (URL, inline HTML or template) into image media: the page is rendered
/// headless to a PNG at the source's size and stored as the source's media asset, which the
/// player shows like any image. Unlicensed installs get the DEMO watermark, as graphics do.
/// </summary>
public class HtmlAssetService
{
    private readonly LedPlayerDbContext _db;
    private readonly HtmlRenderService _render;
    private readonly MediaStorageService _storage;
    private readonly FfmpegService _ffmpeg;
    private readonly ILicenseService _license;
    private readonly ServerUrlService _self;
    private readonly PlayoutCommands _playout;
    private readonly ILogger<HtmlAssetService> _log;

    public HtmlAssetService(LedPlayerDbContext db, HtmlRenderService render, MediaStorageService storage,
        FfmpegService ffmpeg, ILicenseService license, ServerUrlService self, PlayoutCommands playout,
        ILogger<HtmlAssetService> log)
    {
        _db = db; _render = render; _storage = storage; _ffmpeg = ffmpeg;
        _license = license; _self = self; _playout = playout; _log = log;
    }

    /// <summary>The page that is rendered: the source's own URL, or the server's page for inline/template sources.</summary>
    public string PageUrlFor(HtmlSource s) =>
        s.Mode == HtmlSourceMode.Url && !string.IsNullOrWhiteSpace(s.Url)
            ? s.Url!
            : $"{_self.BaseUrl}/api/html/page/{s.Id}";

    /// <summary>Renders the source now and stores the PNG as its media asset; errors land in <c>LastError</c>.</summary>
    public async Task RefreshAsync(HtmlSource s, CancellationToken ct = default)
    {
        // One render at a time, so the page's "render now" and the refresh service don't both create the asset.
        await Gate.WaitAsync(ct);
        try { await RefreshCoreAsync(s, ct); }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Static, so one render runs at a time across every instance and every source, not just per
    /// source.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private async Task RefreshCoreAsync(HtmlSource s, CancellationToken ct)
    {
        // Falls back to the caller's object when no row exists; that object is untracked, so the
        // reload is skipped.
        var src = await _db.HtmlSources.FirstOrDefaultAsync(x => x.Id == s.Id, ct) ?? s;
        if (_db.Entry(src).State != EntityState.Detached)
            await _db.Entry(src).ReloadAsync(ct);   // a long-lived context may hold a stale MediaAssetId
        var tempPath = Path.Combine(Path.GetTempPath(), $"lpm-html-{Guid.NewGuid():N}.png");
        try
        {
            var (w, h) = await ResolveSizeAsync(src, ct);
            await _render.RenderAsync(PageUrlFor(src), w, h, tempPath, ct);

            // Every render gets a new unix-millisecond name, so the previous files stay on disk
            // until the row points at the new one.
            var storedName = $"html_{src.Id}_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}.png";
            File.Copy(tempPath, _storage.MediaPath(storedName), overwrite: true);
            var watermark = !await _license.IsLicensedAsync(ct);
            if (watermark)
                await _ffmpeg.NormalizeImageAsync(_storage.MediaPath(storedName), _storage.NormalizedPath(storedName), w, h, addDemoWatermark: true, ct: ct);
            var served = File.Exists(_storage.NormalizedPath(storedName)) ? _storage.NormalizedPath(storedName) : _storage.MediaPath(storedName);
            var thumbName = Path.ChangeExtension(storedName, null) + "_thumb.jpg";
            await _ffmpeg.GenerateThumbnailAsync(served, _storage.ThumbnailPath(thumbName), 0, 320, ct);

            // The existing asset row is reused so scene items and panel locks that reference its
            // id keep working; old file names are captured before they are overwritten.
            var asset = src.MediaAssetId is int mid ? await _db.MediaAssets.FirstOrDefaultAsync(a => a.Id == mid, ct) : null;
            var oldFiles = asset is null ? Array.Empty<string>() : new[] { asset.StoredFileName, asset.ThumbnailFileName ?? "" };
            if (asset is null)
            {
                asset = new MediaAsset { Kind = MediaKind.Html, AutoFitToPanel = false };
                _db.MediaAssets.Add(asset);
            }
            asset.OriginalFileName = (string.IsNullOrWhiteSpace(src.Name) ? $"html-{src.Id}" : src.Name) + ".png";
            asset.StoredFileName = storedName;
            asset.NormalizedFileName = storedName;
            asset.ThumbnailFileName = thumbName;
            asset.WidthPx = w;
            asset.HeightPx = h;
            // Size and hash are taken from the served file, so both hashes describe the
            // watermarked copy when one was applied.
            asset.SizeBytes = new FileInfo(served).Length;
            asset.Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(served))).ToLowerInvariant();
            asset.NormalizedSha256 = asset.Sha256;
            asset.WatermarkApplied = watermark;
            asset.NormalizationCompleted = true;
            // The first save gives a new asset its Id before the source is linked to it.
            await _db.SaveChangesAsync(ct);

            src.MediaAssetId = asset.Id;
            src.LastRenderedAt = DateTimeOffset.UtcNow;
            src.LastError = null;
            await _db.SaveChangesAsync(ct);
            // Old files are deleted only after both saves succeed; a failure before this point
            // keeps them.
            DeleteFiles(oldFiles);
            await _playout.MediaRefreshed(asset.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "HTML source #{Id} could not be rendered", src.Id);
            src.LastError = ex.Message;
            src.LastRenderedAt = DateTimeOffset.UtcNow;
            await _db.SaveChangesAsync(CancellationToken.None);
        }
        finally
        {
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { }
        }
        // Results are copied back because the caller's object may be a different instance from the
        // tracked row.
        s.MediaAssetId = src.MediaAssetId;
        s.LastRenderedAt = src.LastRenderedAt;
        s.LastError = src.LastError;
    }

    /// <summary>Deletes the source and its media; false while a scene or panel lock still shows that media.</summary>
    public async Task<bool> DeleteAsync(HtmlSource s)
    {
        var src = await _db.HtmlSources.FirstOrDefaultAsync(x => x.Id == s.Id);
        if (src is null) return true;
        var asset = src.MediaAssetId is int mid ? await _db.MediaAssets.FirstOrDefaultAsync(a => a.Id == mid) : null;
        // Deletion is refused while any scene item or panel lock references the asset.
        if (asset is not null
            && (await _db.SceneItems.AnyAsync(i => i.MediaAssetId == asset.Id) || await _db.PanelLocks.AnyAsync(l => l.MediaAssetId == asset.Id)))
            return false;

        _db.HtmlSources.Remove(src);
        if (asset is not null) _db.MediaAssets.Remove(asset);
        await _db.SaveChangesAsync();
        // Files are removed only after the database delete is saved.
        if (asset is not null) DeleteFiles(new[] { asset.StoredFileName, asset.ThumbnailFileName ?? "" });
        return true;
    }

    /// <summary>The source's own size, else the width of the field display's cabinets and one cabinet high.</summary>
    private async Task<(int W, int H)> ResolveSizeAsync(HtmlSource s, CancellationToken ct)
    {
        // Example: 128 px cabinets across 8 columns give 1024 wide; with no field display or no
        // cabinets the fallback is 1920×96.
        if (s.WidthPx > 0 && s.HeightPx > 0) return (s.WidthPx, s.HeightPx);
        var c = await _db.PerimeterConfigs.AsNoTracking().Include(p => p.Segments)
            .Where(p => p.Kind == PerimeterKind.Field).OrderBy(p => p.Id).FirstOrDefaultAsync(ct);
        var cols = c?.Segments.Sum(x => x.CabinetCount) ?? 0;
        var w = c is not null && cols > 0 ? c.CabinetWidthPx * cols : 1920;
        var h = c?.CabinetHeightPx > 0 ? c.CabinetHeightPx : 96;
        return (s.WidthPx > 0 ? s.WidthPx : w, s.HeightPx > 0 ? s.HeightPx : h);
    }

    private void DeleteFiles(IEnumerable<string> names)
    {
        // Empty names, such as a missing thumbnail, are skipped; each name is tried in all three
        // folders.
        foreach (var n in names.Where(n => n.Length > 0))
            foreach (var p in new[] { _storage.MediaPath(n), _storage.NormalizedPath(n), _storage.ThumbnailPath(n) })
                try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { }
    }
}
