/*
 * Turns a graphic preset into a stored image media asset. GenerateAsync checks the "mom" module
 * entitlement, resolves the pixel size, builds the page URL, renders it into a temporary PNG and
 * copies that into media storage. When the installation is unlicensed, it also writes a
 * watermarked copy to the normalized path. It then makes a thumbnail from whichever file is
 * served, inserts the MediaAsset, and records it on the preset. The one injected DbContext is
 * shared by the layout lookup, the asset insert and the preset update.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Text;

namespace LedPlayer.Web.Services;

/// <summary>
/// Profesyonel grafikleri (<see cref="GraphicPreset"/>) <see cref="MediaAsset"/>'e üretir.
///
/// PNG tam ebatında üretildiği için bu dosya AutoFitToPanel=false ile saklanır.
/// </summary>
public sealed class GraphicAssetService
{
    private readonly LedPlayerDbContext _db;
    private readonly HtmlRenderService _render;
    private readonly MediaStorageService _storage;
    private readonly FfmpegService _ffmpeg;
    private readonly ILicenseService _license;
    private readonly IEntitlementsService _entitlements;
    /// <summary>
    /// Supplies the BaseUrl prefix that PageUrl adds when an absolute URL is requested.
    /// </summary>
    private readonly ServerUrlService _self;
    private readonly ILogger<GraphicAssetService> _log;

    public GraphicAssetService(
        LedPlayerDbContext db,
        HtmlRenderService render,
        MediaStorageService storage,
        FfmpegService ffmpeg,
        ILicenseService license,
        IEntitlementsService entitlements,
        ServerUrlService self,
        ILogger<GraphicAssetService> log)
    {
        _db = db; _render = render; _storage = storage; _ffmpeg = ffmpeg;
        _license = license; _entitlements = entitlements; _self = self; _log = log;
    }

    /// <summary>
    /// Render taraması için tam sayfa URL'i (preset'in şablonu, boyutu, takımı ve yazı tipiyle).
    /// </summary>
    public string PageUrl(GraphicPreset preset, int? playerId, string? nameOverride,
                          IReadOnlyDictionary<string, string>? overrides = null, bool absolute = true)
    {
        // With absolute false, the result is a root-relative URL beginning with /api/graphic/page.
        var b = new StringBuilder(absolute ? _self.BaseUrl : "");
        b.Append("/api/graphic/page?preset=").Append(preset.Id);
        // A null TemplateKey is sent as an empty value, and a null TeamId is sent as 0.
        b.Append("&tpl=").Append(Uri.EscapeDataString(preset.TemplateKey ?? ""));
        b.Append("&team=").Append(preset.TeamId ?? 0);
        b.Append("&w=").Append(preset.WidthPx).Append("&h=").Append(preset.HeightPx);
        b.Append("&weight=").Append(preset.FontWeight);
        if (!string.IsNullOrWhiteSpace(preset.FontFamily))
            b.Append("&font=").Append(Uri.EscapeDataString(preset.FontFamily));
        // A null, zero or negative playerId leaves the player parameter out.
        if (playerId is > 0) b.Append("&player=").Append(playerId.Value);
        if (!string.IsNullOrWhiteSpace(nameOverride))
            b.Append("&isim=").Append(Uri.EscapeDataString(nameOverride));
        // Override pairs are added after the fixed parameters, so a key equal to a fixed one, such
        // as w, appears twice in the query string.
        if (overrides is not null)
            foreach (var (k, v) in overrides)
                b.Append('&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v ?? ""));
        return b.ToString();
    }

    /// <summary>
    /// MOM (profesyonel grafik) modülü bu kurulumda lisanslı mı?
    /// </summary>
    public async Task<bool> IsModuleLicensedAsync(CancellationToken ct = default)
    {
        var e = await _entitlements.GetAsync(ct);
        return e.HasModule("mom");
    }

    /// <summary>
    /// Grafiği render edip medya varlığı olarak kaydeder.
    /// <paramref name="overrides"/> — sayfaya eklenen ek URL parametreleri (varsayılan null).
    /// </summary>
    public async Task<MediaAsset> GenerateAsync(GraphicPreset preset, int? playerId, string? nameOverride,
                                                 IReadOnlyDictionary<string, string>? overrides = null,
                                                 string? label = null, CancellationToken ct = default)
    {
        // Throws before any file is written or any row is added.
        if (!await IsModuleLicensedAsync(ct))
            throw new InvalidOperationException("MOM (match graphics) module is not covered by this license.");

        var (w, h) = await ResolveSizeAsync(preset, ct);

        // The second-resolution stamp plus six hex characters from a new GUID keep names distinct
        // when one preset renders twice in the same second.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var storedName = $"graphic_{preset.Id}_{stamp}_{Guid.NewGuid().ToString("N")[..6]}.png";
        var storedPath = _storage.MediaPath(storedName);

        // Önce geçici bir yere dosyalar; tamamlanmadan asla stored'ın üzerine yazılmaz.
        var tempPath = Path.Combine(Path.GetTempPath(), $"lpm-graphic-{Guid.NewGuid():N}.png");
        try
        {
            var url = PageUrl(preset, playerId, nameOverride, overrides);
            // If rendering throws, nothing reaches storage or the database, and the finally block
            // removes the temporary file.
            await _render.RenderAsync(url, w, h, tempPath, ct);

            // Stored'a özgün sürüm; lisans yoksa normalized'a filigranlı sürüm.
            File.Copy(tempPath, storedPath, overwrite: true);
            var licensed = await _license.IsLicensedAsync(ct);
            var watermark = !licensed;
            // When licensed, no normalized file is written, so ResolveServedPath falls back to the
            // stored original. NormalizedFileName is still set to storedName below in both cases.
            if (watermark)
                await _ffmpeg.NormalizeImageAsync(storedPath, _storage.NormalizedPath(storedName), w, h, addDemoWatermark: true, ct: ct);

            // ChangeExtension with null strips ".png", so "graphic_7_x.png" becomes
            // "graphic_7_x_thumb.jpg".
            var thumbName = Path.ChangeExtension(storedName, null) + "_thumb.jpg";
            // The thumbnail is taken from the served path, so it carries the watermark whenever
            // the normalized copy was written.
            await _ffmpeg.GenerateThumbnailAsync(ResolveServedPath(storedName), _storage.ThumbnailPath(thumbName), 0, 320, ct);

            // Sha256 falls back to an empty string when the stored file cannot be hashed, while
            // NormalizedSha256 may stay null.
            var asset = new MediaAsset
            {
                Kind = MediaKind.Image,
                // Grafik zaten tam ebatında üretilir — panele/duvara ayrıca ölçeklemek onu yumuşatırdı.
                AutoFitToPanel = false,
                OriginalFileName = FileNameFor(label, preset, nameOverride),
                StoredFileName = storedName,
                NormalizedFileName = storedName,
                ThumbnailFileName = thumbName,
                WidthPx = w, HeightPx = h,
                SizeBytes = new FileInfo(storedPath).Length,
                Sha256 = Sha256Of(storedPath) ?? "",
                NormalizedSha256 = Sha256Of(ResolveServedPath(storedName)),
                WatermarkApplied = watermark,
                NormalizationCompleted = true,
                UploadedAt = DateTimeOffset.UtcNow,
            };
            _db.MediaAssets.Add(asset);
            await _db.SaveChangesAsync(ct);

            // The update is applied to the preset row loaded here by id. If that preset no longer
            // exists, only the asset is saved and it is still returned.
            var fresh = await _db.GraphicPresets.FirstOrDefaultAsync(p => p.Id == preset.Id, ct);
            if (fresh is not null)
            {
                fresh.LastMediaAssetId = asset.Id;
                fresh.LastGeneratedAt = DateTimeOffset.UtcNow;
                await _db.SaveChangesAsync(ct);
            }
            _log.LogInformation("Grafik üretildi: {Name} ({W}×{H}) → varlık {Id}", asset.OriginalFileName, w, h, asset.Id);
            return asset;
        }
        finally
        {
            // Only IOException is swallowed here, so other cleanup errors still propagate.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tarama çözünürlüğü: önce preset'in kendi boyutu, yoksa ilk yerleşim düzeninin
    /// kabin boyutları ve segmentlerdeki toplam kabin sayısından türetilir.
    /// </summary>
    public async Task<(int W, int H)> ResolveSizeAsync(GraphicPreset preset, CancellationToken ct = default)
    {
        // When both dimensions are positive, no database query is made.
        if (preset.WidthPx > 0 && preset.HeightPx > 0) return (preset.WidthPx, preset.HeightPx);

        // Uses the Field perimeter with the lowest Id, with its segments loaded and no change
        // tracking.
        var layout = await _db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments)
            .Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id).FirstOrDefaultAsync(ct);
        // A missing layout or a non-positive cabinet size falls back to a 256 by 128 cabinet.
        var modW = layout?.CabinetWidthPx > 0 ? layout!.CabinetWidthPx : 256;
        var modH = layout?.CabinetHeightPx > 0 ? layout!.CabinetHeightPx : 128;
        var cols = layout is null ? 0 : layout.Segments.Sum(s => s.CabinetCount);
        // E.g. 192 by 96 cabinets across segments of 10 and 12 give 4224 by 96. With no layout at
        // all, the result is 2048 by 128.
        if (cols <= 0) cols = 8; // hiçbir veri yoksa makul bir varsayılan — sıfır boyut grafiği susturur

        // A preset with only one positive dimension keeps it and derives only the other.
        return (preset.WidthPx > 0 ? preset.WidthPx : modW * cols,
                preset.HeightPx > 0 ? preset.HeightPx : modH);
    }

    /// <summary>"{Grafik} — {Öğe}.png" gibi okunaklı bir ad; boşsa şablon adına düşer.</summary>
    private static string FileNameFor(string? label, GraphicPreset preset, string? nameOverride)
    {
        // A label takes precedence over nameOverride. E.g. preset "Goal" with override "Player 10"
        // and no label gives "Goal — Player 10.png".
        var left = !string.IsNullOrWhiteSpace(label) ? label!
            : (!string.IsNullOrWhiteSpace(nameOverride) ? nameOverride! : "");
        // When both Name and TemplateKey are empty, Trim turns the name into "grafik".
        var mid = string.IsNullOrWhiteSpace(preset.Name) ? preset.TemplateKey : preset.Name;
        var baseName = left.Length > 0 ? $"{mid} — {left}" : mid;
        // The 240-character cut applies before ".png" is appended.
        return Trim(baseName, 240) + ".png";
    }

    /// <summary>Normalize edildiyse oynatılan yol (sıradan medya ile aynı).</summary>
    private string ResolveServedPath(string fileName)
    {
        var n = _storage.NormalizedPath(fileName);
        return File.Exists(n) ? n : _storage.MediaPath(fileName);
    }

    private static string Trim(string s, int max) => string.IsNullOrEmpty(s) ? "grafik" : (s.Length <= max ? s : s[..max]);

    /// <summary>
    /// Returns lowercase hex, or null when the file is missing or reading fails with an
    /// IOException.
    /// </summary>
    private static string? Sha256Of(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fs = File.OpenRead(path);
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch (IOException) { return null; }
    }
}
