/*
 * Checks that playback logged through the player hub feeds the campaign, proof, sponsor and
 * statistics views and their exports. InitializeAsync seeds a 10-cabinet display, a campaign
 * owning one clip, a scene holding that clip (5 repetitions) and a logo, and a playlist of that
 * scene. It then logs one playlist start and two 10 s scene starts. Every count the tests assert
 * traces back to those three events. Each test gets its own factory, so the seeded ids in the
 * fields belong to that test only.
 */
using System.Net;
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>
/// A played playlist (the player's LogEvent calls through the hub) is what the campaign pages, the
/// proof, the sponsor report exports and the statistics export count: a clip in a campaign's content
/// pool, repeated 5 times in its scene, aired twice for 10 s.
/// </summary>
public class CampaignReportTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test runs against a fresh app and
    /// database.
    /// </summary>
    private readonly LedPlayerFactory _app = new();
    private HttpClient _http = null!;
    private int _campaign, _clip;

    public async Task InitializeAsync()
    {
        // Redirects are not followed, so the setup post below returns its own answer instead of
        // the page it points to.
        _http = _app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The no-password setup form is posted before any report call on this client.
        await _http.PostAsync("/auth/setup-nopass", new FormUrlEncodedContent([new("accept", "on")]));
        int display, playlist, scene;
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var field = new PerimeterConfig { Name = "Field", Segments = { new Segment { CabinetCount = 10, Label = "Front" } } };
            var clip = new MediaAsset { OriginalFileName = "clip, A.mp4", Kind = MediaKind.Video, WidthPx = 384, HeightPx = 96 };
            // The quota target of 10 is the denominator the Campaigns page shows as "2 / 10" after
            // two airings.
            var campaign = new Campaign { Name = "Copa Café", QuotaKind = QuotaKind.Plays, QuotaTarget = 10, Media = { clip } };
            // The logo item is the scene's second entry. Each scene start therefore counts two
            // items, which gives the unfiltered "Total plays: 4" on the report page: 2 starts × 2
            // items.
            var sc = new Scene { Name = "Sponsor", DurationSeconds = 10, Items = { new SceneItem { MediaAsset = clip, Repetitions = 5 },
                new SceneItem { MediaAsset = new MediaAsset { OriginalFileName = "logo.png", Kind = MediaKind.Image }, Order = 1 } } };
            var pl = new Playlist { Name = "Match", Items = { new PlaylistItem { Scene = sc } } };
            // The advertiser graph brings the campaign and its clip along, and the playlist brings
            // the scene, so one save stores everything.
            db.AddRange(field, new Advertiser { Name = "Acme", Campaigns = { campaign } }, pl);
            await db.SaveChangesAsync();
            (display, playlist, scene, _campaign, _clip) = (field.Id, pl.Id, sc.Id, campaign.Id, clip.Id);
        }
        await using var player = _app.PlayerHub();
        await player.StartAsync();
        await player.InvokeAsync("RegisterAsPlayer", display);
        // The single playlist start is what the statistics export reports as "Playlist starts,1".
        await player.InvokeAsync("LogEvent", (int)PlaybackEventType.PlaylistStart, playlist, null, null);
        // Two scene starts of 10 s each give 2 plays and 20 s of airtime ("1,Match,1,20"), and two
        // rows on the proof page.
        for (var i = 0; i < 2; i++)
            await player.InvokeAsync("LogEvent", (int)PlaybackEventType.SceneStart, playlist, scene, 10.0);
    }

    public Task DisposeAsync() { _app.Dispose(); return Task.CompletedTask; }

    [Fact]
    public void CampaignsAndProofPagesShowTheDelivery()
    {
        using var scope = _app.Services.CreateScope();
        // The bUnit context comes from the shared helper and uses this scope's services.
        using var ctx = Context(scope);

        var campaigns = ctx.Render<Campaigns>();
        // WaitForAssertion retries because the page loads its data asynchronously after the first
        // render.
        campaigns.WaitForAssertion(() => Assert.Contains("2 / 10", campaigns.Markup));
        var proof = ctx.Render<Proof>(p => p.Add(x => x.CampaignId, _campaign));
        // There is one proof row per scene start, and each row must carry the clip name and its 10
        // s.
        proof.WaitForAssertion(() => Assert.Equal(2, proof.FindAll("#proof tr").Count(r => r.TextContent.Contains("clip, A.mp4") && r.TextContent.Contains("10s"))));
    }

    [Fact]
    public async Task ProofExportsCarryThePlaysInEachFormat()
    {
        var csv = await _http.GetStringAsync($"/api/report/campaign?campaign={_campaign}&format=csv");
        Assert.Contains("Total plays,2", csv);
        Assert.Contains("\"clip, A.mp4\",2,10,20,100", csv);   // plays, panels, screen s, exposure panel-s; the comma quoted
        // Every format except csv must return its own media type and file extension, with the clip
        // name in an HTML table cell.
        foreach (var (format, type) in new[] { ("xls", "application/vnd.ms-excel"), ("doc", "application/msword"), ("html", "text/html") })
        {
            var res = await _http.GetAsync($"/api/report/campaign?campaign={_campaign}&format={format}");
            Assert.Equal(type, res.Content.Headers.ContentType!.MediaType);
            Assert.EndsWith("." + format, res.Content.Headers.ContentDisposition!.FileName);
            Assert.Contains("<td>clip, A.mp4</td>", await res.Content.ReadAsStringAsync());
        }
        // An unknown campaign id answers 404 instead of an empty report.
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("/api/report/campaign?campaign=999")).StatusCode);
    }

    [Fact]
    public async Task SponsorReportAndStatisticsExportsCountTheEvents()
    {
        // The range is today because the events were logged moments ago; the media filter narrows
        // the report to the clip.
        var sponsors = await _http.GetStringAsync($"/api/report/sponsors?range=today&format=csv&media={_clip}");
        Assert.Contains("Total displays,2", sponsors);
        // Each airing gives one line: clip name, 5 repetitions, scene, playlist, kind and 10 s.
        Assert.Equal(2, sponsors.Split('\n').Count(l => l.Contains("\"clip, A.mp4\",5,Sponsor,Match,Video,10")));
        using (var scope = _app.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var page = ctx.Render<Report>();
            page.WaitForAssertion(() => Assert.Contains("Total plays: 4", page.Find("#sponsor-report").TextContent));
            page.Find("select").Change(_clip.ToString());   // the header counts the filtered clip's plays, as its export does
            Assert.Contains("Total plays: 2", page.Find("#sponsor-report").TextContent);
        }
        // A window in 2001 holds none of the logged events, so the total is zero.
        Assert.Contains("Total displays,0", await _http.GetStringAsync("/api/report/sponsors?format=csv&from=2001-01-01T00:00:00Z&to=2001-01-02T00:00:00Z"));

        var stats = await _http.GetStringAsync("/api/stats/export.csv?range=today");
        Assert.Contains("Playlist starts,1", stats);
        Assert.Contains("Scene starts,2", stats);
        Assert.Contains("1,Match,1,20", stats);   // most played: starts and the time of its scene starts
    }
}
