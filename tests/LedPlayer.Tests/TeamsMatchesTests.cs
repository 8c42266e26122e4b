/*
 * Drives the Teams and Matches pages through bUnit against services from the shared
 * LedPlayerFactory by clicking and typing as a user would. It then checks what the pages saved by
 * reading the database through app.ReadAsync once the rendering scope is closed. The rotation test
 * first seeds data in its own scope and saves it, then renders Matches in a second scope that
 * falls back to the app's services.
 */
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>
/// /teams: a team and its squad entered on the page; /matches: a match added on the page and its
/// rotation built from the campaigns' content pools into the match playlist.
/// </summary>
public class TeamsMatchesTests(LedPlayerFactory app) : IClassFixture<LedPlayerFactory>
{
    [Fact]
    public async Task TeamAndSquadAreEnteredOnTheTeamsPage()
    {
        using (var scope = app.Services.CreateScope())
        using (var ctx = Context(scope))   // loose JS: InputFile
        {
            var page = ctx.Render<Teams>();
            page.FindAll("button").Single(b => b.TextContent.Contains("New team")).Click();
            page.Find("input[dir=auto]").Change("Besiktas");
            page.FindAll("button").Single(b => b.TextContent.Trim() == "Save").Click();
            // WaitForAssertion retries until the page has re-rendered after the save, so this
            // count text confirms the team was stored.
            page.WaitForAssertion(() => Assert.Contains("1 teams", page.Markup));

            // Only one team exists at this point, so the first Squad button belongs to Besiktas.
            page.FindAll("button").First(b => b.TextContent.Trim() == "Squad").Click();
            page.Find("input[type=number]").Change("10");
            page.FindAll("input[dir=auto]").Last().Input("Ricardo Quaresma");
            page.FindAll("button").Single(b => b.TextContent.Contains("Add player")).Click();
            page.WaitForAssertion(() => Assert.Contains("1 players", page.Markup));

            // Bulk badges: each image becomes a team named after it; a file of another type makes none.
            page.FindComponents<InputFile>()[0].UploadFiles(
                InputFileContent.CreateFromBinary([1, 2, 3], "Away_United.png"), InputFileContent.CreateFromText("x", "readme.txt"));
            // The PNG becomes a team and the text file is counted as failed, which gives this
            // exact summary.
            page.WaitForAssertion(() => Assert.Contains("Badges: 1 teams added, 0 updated, 1 failed.", page.Markup));
        }
        // The file name "Away_United.png" yields the team name "Away United", as this assertion
        // expects. Ordering by name keeps the comparison stable.
        Assert.Equal(new[] { "Away United", "Besiktas" }, await app.ReadAsync(db => db.Teams.OrderBy(t => t.Name).Select(t => t.Name).ToListAsync()));
        // SingleAsync also asserts that exactly one player exists. Include loads the team so its
        // name can be checked.
        var player = await app.ReadAsync(db => db.TeamPlayers.Include(p => p.Team).SingleAsync());
        Assert.Equal(("Besiktas", "Ricardo Quaresma", 10), (player.Team!.Name, player.Name, player.Number));
    }

    [Fact]
    public async Task MatchAddedOnThePageGetsARotationOfTheCampaignClips()
    {
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            db.PerimeterConfigs.Add(new PerimeterConfig { Name = "Field", Segments = { new Segment { CabinetCount = 10, Label = "Front" } } });
            var adv = new Advertiser { Name = "Acme" };
            // Two campaigns each hold one 384x96 asset, one a video and one an image, so the
            // rotation has two distinct sources.
            foreach (var (camp, clip) in new[] { ("Summer", "a.mp4"), ("Winter", "b.png") })
                adv.Campaigns.Add(new Campaign { Name = camp, Media = { new MediaAsset { OriginalFileName = clip, WidthPx = 384, HeightPx = 96 } } });
            db.Advertisers.Add(adv);
            // The seed data is saved before its scope closes, so the page's own scope reads
            // committed rows.
            await db.SaveChangesAsync();
        }
        using (var scope = app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            // Services not registered in the bUnit container are resolved from the app's scope.
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<Matches>();
            page.Find("input[placeholder='e.g. Home vs Away']").Change("Home - Away");
            page.FindAll("button").Single(b => b.TextContent.Trim().EndsWith("Add")).Click();
            // The Build rotation button only shows once the match exists.
            page.WaitForAssertion(() => Assert.Contains("Build rotation", page.Markup));
            page.FindAll("button").Single(b => b.TextContent.Contains("Build rotation")).Click();
            // The label change to Rebuild signals that the rotation was written before the
            // database is read.
            page.WaitForAssertion(() => Assert.Contains("Rebuild rotation", page.Markup));
        }
        var match = await app.ReadAsync(db => db.MatchEvents.SingleAsync());
        // Each playlist item is followed through its Scene back to the source asset, in playlist
        // order.
        var clips = await app.ReadAsync(db => db.PlaylistItems.Where(i => i.PlaylistId == match.PlaylistId)
            .OrderBy(i => i.Order).Select(i => i.Scene!.SourceMediaAssetId).ToListAsync());
        Assert.Equal(2, clips.Count);
        // Two items with two distinct assets means each campaign's clip appears exactly once.
        Assert.Equal(2, clips.Distinct().Count());
    }
}
