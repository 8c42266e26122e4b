/*
 * Each test builds its own LedPlayerFactory and disposes it through IDisposable. Most tests seed
 * through SeedAsync: a 12-cabinet "Field" display and a "Match" playlist whose clip's
 * NormalizedSha256 is the hash of the text "frames". Writing that text and then other text to the
 * clip's normalized file makes the playlist API go from demo to tampered. The report test sends
 * SceneStart events through a TestPlayer hub connection and reads the page's tables. The font test
 * uploads through the Fonts page and follows the URL that fonts.css gives. The hello test compares
 * the server's answer with the seeded display count.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Shared;
using LedPlayer.Web.Api;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>
/// What the player loads (<c>/api/player/playlist</c>), the playback report page on the plays it logs,
/// a font uploaded on /fonts as the player's CSS serves it, and the controller's first <c>/api/pair/hello</c>.
/// </summary>
public class PlayerReportDeviceFontTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test starts from its own app and
    /// data folder.
    /// </summary>
    private readonly LedPlayerFactory _app = new();

    public void Dispose() => _app.Dispose();

    /// <summary>Unlicensed: the playlist plays as demo; a normalized file changed on disk makes it "tampered".</summary>
    [Fact]
    public async Task PlayerPlaylistIsDemoUnlicensedAndTamperedWhenANormalizedFileChanges()
    {
        var (display, playlist, clip, _, _) = await SeedAsync();
        // This is the file SeedAsync named as the clip's normalized output; writing "frames" makes
        // its hash equal the seeded NormalizedSha256.
        var file = _app.Services.GetRequiredService<MediaStorageService>().NormalizedPath("clip-n.mp4");
        await File.WriteAllTextAsync(file, "frames");
        var http = _app.CreateClient();
        var url = $"/api/player/playlist/{playlist}?display={display}";

        var pl = (await http.GetFromJsonAsync<PlaylistDto>(url))!;
        // Demo because the host is unlicensed, but not tampered while the file's hash still
        // matches.
        Assert.Equal(("Match", true, false, "unlicensed"), (pl.Name, pl.Demo, pl.Tampered, pl.DemoReason));
        // Twelve cabinets, all from the seeded single "Front" segment.
        Assert.Equal(("Field", 12), (pl.Perimeter.Name, pl.Perimeter.TotalCabinets));
        Assert.Equal(new[] { "Sponsor", "Break" }, pl.Items.Select(i => i.Scene.Name));
        // Media is keyed by asset id; the 2 is the Repetitions set on the Sponsor scene item.
        Assert.Equal(("clip-n.mp4", 2), (pl.Media[clip].File, pl.Items[0].Scene.Items.Single().Repetitions));

        // Any other content changes the hash, so the same request must now report "tampered".
        await File.WriteAllTextAsync(file, "other frames");
        pl = (await http.GetFromJsonAsync<PlaylistDto>(url))!;
        Assert.Equal((true, true, "tampered"), (pl.Demo, pl.Tampered, pl.DemoReason));
        // A playlist id that was never seeded gets 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync("/api/player/playlist/999")).StatusCode);
    }

    /// <summary>/playback-report lists each scene the player reported, per clip, and filters by clip.</summary>
    [Fact]
    public async Task PlaybackReportPageListsThePlayersPlaysAndFiltersByClip()
    {
        var (display, playlist, clip, sponsor, brk) = await SeedAsync();
        // The player is started on the seeded display and sends three SceneStart events, with
        // Sponsor twice, each carrying the playlist, the scene and its seconds; the page is
        // rendered only after this connection is disposed.
        await using (var player = await TestPlayer.StartAsync(_app, display))
            foreach (var (scene, sec) in new[] { (sponsor, 10.0), (brk, 5.0), (sponsor, 10.0) })
                await player.Hub.InvokeAsync("LogEvent", (int)PlaybackEventType.SceneStart, playlist, scene, sec);
        using var scope = _app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<PlaybackReport>();

        // The test clicks Apply and then waits, because the rows are not in the markup straight
        // after rendering.
        Button(page, "Apply").Click();
        // Each row pairs the scene's media name with the scene name, so the Break scene reads
        // "Logo Break".
        page.WaitForAssertion(() => Assert.Equal(new[] { "clip.mp4 Sponsor", "Logo Break", "clip.mp4 Sponsor" }, LogRows(page)));
        Assert.Contains("Total plays: 3", page.Find("#playback-report").TextContent);
        // The select takes the clip's asset id as its value; filtering on it leaves only the two
        // Sponsor plays.
        page.Find("select").Change(clip.ToString());
        Assert.Equal(new[] { "clip.mp4 Sponsor", "clip.mp4 Sponsor" }, LogRows(page));
        // The first table's opening cells read the clip name, its kind and 2, which matches its
        // two logged plays.
        Assert.Equal("clip.mp4 Video 2", string.Join(" ", page.FindAll("#playback-report table")[0].QuerySelectorAll("tbody td").Take(3).Select(td => td.TextContent.Trim())));
    }

    /// <summary>A .ttf uploaded on /fonts is in fonts.css and served by /api/fonts/file.</summary>
    [Fact]
    public async Task UploadedFontIsInFontsCssAndServed()
    {
        // This is a host font file, so the test depends on DejaVu being installed at that path.
        var ttf = await File.ReadAllBytesAsync("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        using (var scope = _app.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var page = ctx.Render<Fonts>();
            page.WaitForAssertion(() => Assert.DoesNotContain("No font matches", page.Markup));   // the catalog has loaded
            // The family is typed into the field with that placeholder; the weight goes into the
            // first number input on the page.
            page.Find("input[placeholder='e.g. Club Sans']").Change("Club Sans");
            page.Find("input[type=number]").Change("700");
            page.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(ttf, "DejaVuSans.ttf"));
            // The upload completes asynchronously, so the test waits for the confirmation that
            // names the family and weight.
            page.WaitForAssertion(() => Assert.Contains("\"Club Sans\" (700) uploaded.", page.Markup));
            Assert.Contains("font-family:'Club Sans'", page.Markup);   // the installed family's preview
        }
        var http = _app.CreateClient();
        var css = await http.GetStringAsync("/api/fonts/fonts.css");
        // [^}]* keeps the match inside one @font-face block, so family, weight 700 and the
        // captured file URL must all belong to the same face.
        var face = Regex.Match(css, @"font-family: 'Club Sans';[^}]*font-weight: 700;[^}]*src: url\((?<url>/api/fonts/file/\d+)\) format\('truetype'\)");
        Assert.True(face.Success, css);
        using var served = await http.GetAsync(face.Groups["url"].Value);
        Assert.Equal("font/ttf", served.Content.Headers.ContentType!.MediaType);
        // The served font must equal the uploaded .ttf byte for byte.
        Assert.Equal(ttf, await served.Content.ReadAsByteArrayAsync());
    }

    /// <summary>A controller's first question: is this a LedPlayMeter server, which version, how many displays.</summary>
    [Fact]
    public async Task HelloAnswersWhatAControllerFirstAsks()
    {
        await SeedAsync();
        // The expected display count is read from the database rather than assumed from the seed.
        var displays = await _app.ReadAsync(db => db.PerimeterConfigs.CountAsync());
        var http = _app.CreateClient();

        var hello = await LedPlayMeterClient.HelloAsync(http, http.BaseAddress!.ToString());

        Assert.NotNull(hello);
        // ServerName is compared with the host's machine name and Version with AppVersion.Current.
        Assert.Equal(("LedPlayMeter", AppVersion.Current, Environment.MachineName, displays), (hello.App, hello.Version, hello.ServerName, hello.Displays));
    }

    /// <summary>A 12-cabinet field display; playlist "Match": scene "Sponsor" (clip.mp4, normalized, twice)
    /// then scene "Break" (an image "Logo").</summary>
    private async Task<(int Display, int Playlist, int Clip, int Sponsor, int Break)> SeedAsync()
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // Only the cabinet count is set here; 12 cabinets in one segment give the playlist's
        // TotalCabinets.
        var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field, Segments = { new Segment { Label = "Front", CabinetCount = 12 } } };
        var clip = new MediaAsset
        {
            OriginalFileName = "clip.mp4", Kind = MediaKind.Video, WidthPx = 384, HeightPx = 96, DurationSeconds = 5,
            NormalizationCompleted = true, NormalizedFileName = "clip-n.mp4",
            NormalizedSha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("frames"))).ToLowerInvariant(),
        };
        // The logo has no normalized file or hash, so it plays no part in the tamper check.
        var logo = new MediaAsset { OriginalFileName = "Logo", Kind = MediaKind.Image, WidthPx = 96, HeightPx = 96 };
        var sponsor = new Scene { Name = "Sponsor", DurationSeconds = 10, Items = { new SceneItem { MediaAsset = clip, Repetitions = 2 } } };
        var brk = new Scene { Name = "Break", DurationSeconds = 5, Items = { new SceneItem { MediaAsset = logo } } };
        var pl = new Playlist { Name = "Match", Items = { new PlaylistItem { Order = 0, Scene = sponsor }, new PlaylistItem { Order = 1, Scene = brk } } };
        // Adding the field and the playlist is enough: EF Core inserts the scenes and assets
        // reached through their navigation properties along with them.
        db.AddRange(field, pl);
        await db.SaveChangesAsync();
        // The ids exist only after SaveChangesAsync has assigned them.
        return (field.Id, pl.Id, clip.Id, sponsor.Id, brk.Id);
    }

    /// <summary>
    /// Reads the second table's body rows as "media scene" strings from their third and fourth
    /// cells, for example "clip.mp4 Sponsor".
    /// </summary>
    private static string[] LogRows(IRenderedComponent<PlaybackReport> page) =>
        page.FindAll("#playback-report table")[1].QuerySelectorAll("tbody tr")
            .Select(r => r.Children[2].TextContent.Trim() + " " + r.Children[3].TextContent.Trim()).ToArray();
}
