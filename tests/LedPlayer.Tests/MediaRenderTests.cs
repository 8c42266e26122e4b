using System.Buffers.Binary;
using System.Diagnostics;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// Media and HTML reach the player through the program's own services, the real ffmpeg and the
/// headless browser of appsettings: an upload is normalized by the <see cref="NormalizationWorker"/>
/// to the field template's cabinet, an HTML source becomes a PNG the size of the perimeter. The test
/// host is an unlicensed install, so the DEMO watermark is burned in.
/// </summary>
public class MediaRenderTests
{
    [Theory]
    [InlineData("clip.mp4", "-f lavfi -i testsrc=size=320x180:rate=25 -t 1 -pix_fmt yuv420p", MediaKind.Video, "h264")]
    [InlineData("still.png", "-f lavfi -i testsrc=size=200x100 -frames:v 1", MediaKind.Image, "png")]
    public async Task UploadIsNormalizedToTheCabinetThumbnailedAndServed(string name, string ffmpegInput, MediaKind kind, string codec)
    {
        using var app = new LedPlayerFactory();
        // One cabinet is 96 × 48, which is the size the probe below expects after normalization.
        await SeedFieldAsync(app, cabinetW: 96, cabinetH: 48, cabinets: 4);
        var source = Path.Combine(app.DataDir, name);
        // ffmpeg's lavfi testsrc makes the upload: a 1 s 320×180 clip or a 200×100 still. Neither
        // is cabinet-sized, so normalization has to scale it.
        await FfmpegAsync(app, $"-v error -y {ffmpegInput} \"{source}\"");

        using var scope = app.Services.CreateScope();
        var ingest = scope.ServiceProvider.GetRequiredService<MediaIngestService>();
        await using (var upload = File.OpenRead(source))
        {
            // Ingest only records the upload. The worker normalizes it later, hence the polling in
            // WaitReadyAsync.
            var (created, outcome) = await ingest.IngestAsync(upload, name, targetFps: 25);
            Assert.Equal((IngestOutcome.Created, kind), (outcome, created.Kind));
        }

        var asset = await WaitReadyAsync(app, name);
        var storage = app.Services.GetRequiredService<MediaStorageService>();
        Assert.True(File.Exists(storage.ThumbnailPath(asset.ThumbnailFileName!)));
        var probe = await app.Services.GetRequiredService<FfmpegService>().ProbeAsync(storage.NormalizedPath(asset.NormalizedFileName));
        Assert.Equal((96, 48, codec), (probe.Width, probe.Height, probe.VideoCodec));
        // True because the test host is unlicensed.
        Assert.Equal((96, 48, true), (asset.WidthPx, asset.HeightPx, asset.WatermarkApplied));
        var served = await app.CreateClient().GetAsync("/media/" + asset.NormalizedFileName);
        Assert.True(served.IsSuccessStatusCode);

        // A later upload (another page, another scope) of the same bytes.
        using var later = app.Services.CreateScope();
        await using (var again = File.OpenRead(source))
        {
            // Same bytes under a different name and in another scope still return the first asset,
            // so duplicates are found by content, not by file name.
            var (same, outcome) = await later.ServiceProvider.GetRequiredService<MediaIngestService>().IngestAsync(again, "again-" + name, targetFps: 25);
            Assert.Equal((IngestOutcome.DuplicateUnchanged, asset.Id), (outcome, same.Id));
        }
    }

    [Fact]
    public async Task InlineHtmlSourceRendersToAPngOfThePerimetersSize()
    {
        using var app = new LedPlayerFactory();
        // Port 0 lets the OS choose a free port.
        app.UseKestrel(0); // the browser loads /api/html/page/{id} from a real socket
        app.StartServer();
        await SeedFieldAsync(app, cabinetW: 128, cabinetH: 96, cabinets: 3);

        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // Paused, so the refresh service leaves it to this test.
        var src = new HtmlSource { Name = "goal", Mode = HtmlSourceMode.Inline, IsActive = false, Html = "<div style=\"width:100%;height:100%;background:#00ff00\"></div>" };
        db.HtmlSources.Add(src);
        await db.SaveChangesAsync();

        using (var refresher = app.Services.CreateScope())   // the refresh service renders a never-rendered source first…
        {
            var own = await refresher.ServiceProvider.GetRequiredService<LedPlayerDbContext>().HtmlSources.SingleAsync();
            await refresher.ServiceProvider.GetRequiredService<HtmlAssetService>().RefreshAsync(own);
        }
        // A second render of a source that already has an asset.
        await scope.ServiceProvider.GetRequiredService<HtmlAssetService>().RefreshAsync(src);   // …then the page's "render now"

        Assert.Null(src.LastError);
        var asset = await db.MediaAssets.AsNoTracking().SingleAsync();   // both renders went to the source's one asset
        Assert.Equal(asset.Id, src.MediaAssetId);
        // 384 = 128 px × 3 cabinets. The height is one cabinet, 96.
        Assert.Equal((MediaKind.Html, 384, 96, true), (asset.Kind, asset.WidthPx, asset.HeightPx, asset.WatermarkApplied));
        var storage = app.Services.GetRequiredService<MediaStorageService>();
        var png = await File.ReadAllBytesAsync(storage.NormalizedPath(asset.NormalizedFileName));
        Assert.Equal((384, 96), PngSize(png));
        Assert.True(File.Exists(storage.ThumbnailPath(asset.ThumbnailFileName!)));
        // The page filled the whole band: the bottom-right pixel of the browser's shot is the page's green.
        var corner = await FfmpegAsync(app, $"-v error -i \"{storage.MediaPath(asset.StoredFileName)}\" -vf crop=1:1:383:95,format=rgb24 -f rawvideo -");
        Assert.Equal(new byte[] { 0, 255, 0 }, corner);
    }

    private static async Task SeedFieldAsync(LedPlayerFactory app, int cabinetW, int cabinetH, int cabinets)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field, CabinetWidthPx = cabinetW, CabinetHeightPx = cabinetH };
        field.Segments.Add(new Segment { Label = "Front", CabinetCount = cabinets, Position = SegmentPosition.FrontLong });
        db.PerimeterConfigs.Add(field);
        await db.SaveChangesAsync();
    }

    /// <summary>PNG header: IHDR width and height, big-endian, at bytes 16 and 20.</summary>
    internal static (int, int) PngSize(byte[] png) =>
        (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

    /// <summary>Runs the configured ffmpeg; returns what it wrote to stdout.</summary>
    internal static async Task<byte[]> FfmpegAsync(LedPlayerFactory app, string args)
    {
        var exe = app.Services.GetRequiredService<IOptions<FfmpegOptions>>().Value.FfmpegPath;
        using var p = Process.Start(new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var output = new MemoryStream();
        // stdout is drained while stderr is read. Reading one pipe to the end first can block
        // ffmpeg once the other pipe's buffer is full.
        var copy = p.StandardOutput.BaseStream.CopyToAsync(output);
        var err = await p.StandardError.ReadToEndAsync();
        await copy;
        await p.WaitForExitAsync();
        // stderr is the failure message.
        Assert.True(p.ExitCode == 0, err);
        return output.ToArray();
    }

    private static async Task<MediaAsset> WaitReadyAsync(LedPlayerFactory app, string name)
    {
        // 300 polls × 100 ms = the 30 s in the timeout message. Each poll uses a new scope and an
        // untracked query, so it sees the worker's latest row.
        for (var i = 0; i < 300; i++)
        {
            using var scope = app.Services.CreateScope();
            var asset = await scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>().MediaAssets.AsNoTracking()
                .SingleAsync(a => a.OriginalFileName == name);
            if (asset.NormalizationCompleted) return asset;
            await Task.Delay(100);
        }
        throw new TimeoutException(name + " was not normalized within 30 s");
    }
}
