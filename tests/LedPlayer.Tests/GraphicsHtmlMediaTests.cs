/*
 * Exercises the graphics, HTML and media pages through bunit on a program that really listens on a
 * free port, since a headless browser fetches the graphic and HTML pages over the network. xunit
 * builds the class anew for every test, so each test gets a new factory and database seeded with
 * one 4-cabinet field band. That is why each test can expect a single media asset. Results are
 * checked three ways: page markup, rows read through ReadAsync, and the files the program then
 * serves over HTTP.
 */
using System.Net;
using System.Text;
using AngleSharp.Dom;
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;
using static LedPlayer.Tests.MediaRenderTests;

namespace LedPlayer.Tests;

/// <summary>
/// The content pages (/graphics, /html, /media) driven with bunit over the program on a real socket (the
/// headless browser loads the graphic and HTML pages from it), on a field display of 4 cabinets of 128×64 px.
/// </summary>
public class GraphicsHtmlMediaTests : IDisposable
{
    /// <summary>
    /// Used for the upload and normalization waits, which take longer than bunit's default wait.
    /// </summary>
    private static readonly TimeSpan Slow = TimeSpan.FromSeconds(60);
    private readonly LedPlayerFactory _app = new();

    public GraphicsHtmlMediaTests()
    {
        // Port 0 lets the system pick a free port.
        _app.UseKestrel(0);
        _app.StartServer();
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // 4 cabinets of 128 × 64 px make a 512 × 64 band, the size later checked for the graphic
        // and the HTML render.
        var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field, CabinetWidthPx = 128, CabinetHeightPx = 64 };
        field.Segments.Add(new Segment { Label = "Front", CabinetCount = 4, Position = SegmentPosition.FrontLong });
        db.PerimeterConfigs.Add(field);
        db.SaveChanges();
    }

    public void Dispose() => _app.Dispose();

    /// <summary>/graphics: a new graphic at the band size is generated into the media library and served.</summary>
    [Fact]
    public async Task GraphicIsGeneratedIntoTheMediaLibraryAtTheBandSize()
    {
        using var scope = _app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<Graphics>();

        await Button(page, "New graphic").ClickAsync(new());
        await page.Find("input[placeholder='e.g. Home club · Man of the match']").InputAsync("Captain");
        await page.Find("input[placeholder='Overrides the player selection']").InputAsync("Hero");
        await Button(page, "Generate & save to library").ClickAsync(new());
        Assert.Contains("Generated: Captain — Hero.png (512 × 64 px)", page.Markup);

        var asset = await _app.ReadAsync(db => db.MediaAssets.AsNoTracking().SingleAsync());
        // The generated image is stored as an image asset at the full band size, with a watermark
        // applied.
        Assert.Equal((MediaKind.Image, 512, 64, true), (asset.Kind, asset.WidthPx, asset.HeightPx, asset.WatermarkApplied));
        Assert.Equal((512, 64), PngSize(await _app.CreateClient().GetByteArrayAsync("/media/" + asset.NormalizedFileName)));
    }

    /// <summary>/html: the news template bound to an RSS feed (served by the test) is rendered to a media item.</summary>
    [Fact]
    public async Task TemplateBoundToAnRssFeedRendersTheFeedToAMediaItem()
    {
        // The feed server answers every path with this document, so the file name in the URL has
        // no effect.
        using var feed = Serve("<rss version=\"2.0\"><channel><title>Club</title><item><title>Derby moved to Sunday</title></item></channel></rss>", out var feedUrl);
        using var scope = _app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<HtmlContent>();

        await Button(page, "Data sources").ClickAsync(new());
        await Button(page, "New data source").ClickAsync(new());
        await Field(page, "Name").ChangeAsync("Club feed");
        await Field(page, "Type").ChangeAsync(nameof(DataSourceKind.Rss));
        await Field(page, "Address (URL)").ChangeAsync(feedUrl);
        await Button(page, "Save").ClickAsync(new());
        Assert.Contains("title=Derby moved to Sunday", page.Markup);   // the fetch preview

        await Button(page, "HTML sources").ClickAsync(new());
        await Button(page, "New HTML source").ClickAsync(new());
        await Field(page, "Name").ChangeAsync("News band");
        await Field(page, "Mode").ChangeAsync(nameof(HtmlSourceMode.Template));
        await Field(page, "Template").ChangeAsync("news");
        var source = Field(page, "Data source");
        // The option is found by its visible text, and its value attribute is what the select is
        // changed to.
        await source.ChangeAsync(source.QuerySelectorAll("option").Single(o => o.TextContent == "Club feed").GetAttribute("value"));
        // Paused, so the refresh service leaves the first render to the page.
        await page.FindAll("label").Single(l => l.TextContent.Trim() == "Active").QuerySelector("input")!.ChangeAsync(false);
        await Button(page, "Save").ClickAsync(new());
        // Saving the paused source still renders it, and the page shows the produced image from
        // /media.
        Assert.Contains("<img src=\"/media/html_", page.Markup);

        var html = await _app.ReadAsync(db => db.HtmlSources.AsNoTracking().SingleAsync());
        var asset = await _app.ReadAsync(db => db.MediaAssets.AsNoTracking().SingleAsync(a => a.Id == html.MediaAssetId));
        // A render without error yields an HTML-kind asset at the band size of 512 × 64.
        Assert.Equal((null, MediaKind.Html, 512, 64), (html.LastError, asset.Kind, asset.WidthPx, asset.HeightPx));
        // The page served for the source carries the feed item's title, so the feed data went
        // through the template.
        Assert.Contains("Derby moved to Sunday", await _app.CreateClient().GetStringAsync($"/api/html/page/{html.Id}"));
    }

    /// <summary>/media: a clip uploaded on the page is normalized and listed, a live stream is added, and deleting
    /// the clip deletes its normalized file.</summary>
    [Fact]
    public async Task UploadLiveStreamAndDeleteOnTheMediaPage()
    {
        var clip = Path.Combine(_app.DataDir, "clip.mp4");
        // A one-second 320 × 180 test-pattern clip is written into the data folder for uploading.
        await FfmpegAsync(_app, $"-v error -y -f lavfi -i testsrc=size=320x180:rate=25 -t 1 -pix_fmt yuv420p \"{clip}\"");
        using var scope = _app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<Media>();

        await Button(page, "Upload").ClickAsync(new());
        // Uploads the bytes through the InputFile component as if they had been picked in the
        // browser.
        page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(await File.ReadAllBytesAsync(clip), "clip.mp4"));
        page.WaitForAssertion(() => Assert.Contains("1 added", page.Markup), Slow);
        page.WaitForAssertion(() => Assert.Contains("_thumb.jpg", page.Markup), Slow);   // normalized; the page's list refreshed
        var video = await _app.ReadAsync(db => db.MediaAssets.AsNoTracking().SingleAsync());
        Assert.Equal((MediaKind.Video, 128, 64), (video.Kind, video.WidthPx, video.HeightPx));   // fitted to one cabinet
        Assert.True((await _app.CreateClient().GetAsync("/media/" + video.NormalizedFileName)).IsSuccessStatusCode);

        await Button(page, "Add live stream").ClickAsync(new());
        await page.Find("input[placeholder='e.g. Control room feed']").ChangeAsync("Control room");
        await page.Find("input[placeholder='http://localhost:8889/canli/whep']").ChangeAsync("http://127.0.0.1:8889/canli/whep");
        await page.Find("button.lp-btn-tertiary").ClickAsync(new());
        Assert.Contains("title=\"Control room\"", page.Markup);
        // The stored width comes from 16:9 at one cabinet's 64 px: 64 × 16 / 9 ≈ 113.8, which
        // rounds to 114.
        var live = await _app.ReadAsync(db => db.MediaAssets.AsNoTracking().SingleAsync(a => a.Kind == MediaKind.LiveStream));
        Assert.Equal(("http://127.0.0.1:8889/canli/whep", 114, 64), (live.StreamUrl, live.WidthPx, live.HeightPx));   // 16:9 one cabinet high

        // The clip's card is found by its title attribute and then its own Delete button is used,
        // so no other card is touched.
        page.FindAll(".lp-card").Single(c => c.QuerySelector("[title='clip.mp4']") is not null)
            .QuerySelectorAll("button").Single(b => b.TextContent.Trim() == "Delete").Click();
        // The click is retried until the confirmation button has rendered.
        page.WaitForAssertion(() => Button(page, "Confirm").Click());
        page.WaitForAssertion(() => Assert.DoesNotContain("clip.mp4", page.Markup));
        Assert.False(await _app.ReadAsync(db => db.MediaAssets.AnyAsync(a => a.Id == video.Id)));
        // Deleting the asset also removes its normalized file, so the media URL now answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _app.CreateClient().GetAsync("/media/" + video.NormalizedFileName)).StatusCode);
    }

    /// <summary>
    /// Returns the element right after the first label whose trimmed text equals the given label,
    /// which is the control that label names.
    /// </summary>
    private static IElement Field<T>(IRenderedComponent<T> page, string label) where T : IComponent
        => page.FindAll("label").First(l => l.TextContent.Trim() == label).NextElementSibling!;

    /// <summary>Answers every request on 127.0.0.1 with <paramref name="body"/> until disposed.</summary>
    private static HttpListener Serve(string body, out string url)
    {
        var listener = LedPlayerFactory.ListenOnLoopback(out var port);
        // The accept loop runs in the background so the page's fetch can be answered while the
        // test awaits page actions.
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var ctx = await listener.GetContextAsync();
                    // Each request gets the same body, whatever its path or method.
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                    ctx.Response.Close();
                }
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        });
        url = $"http://127.0.0.1:{port}/feed.xml";
        return listener;
    }
}
