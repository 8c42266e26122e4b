/*
 * The test seeds a field, three scenes and a "Half time" playlist that holds only Intro. On the
 * Playlists page it appends Sponsors and Outro from the dock and moves them up to get Sponsors,
 * Outro, Intro. It then sets two flags and saves. Next a TestPlayer reports Sponsors on air in the
 * first row. The page then locks that row and refuses to move Outro onto it, but still appends a
 * new row, and the player receives PlaylistChanged. The final database order shows that only the
 * append took effect.
 */
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>The playlist editor (/playlists): scenes added and ordered, flags saved, and edits while on air.</summary>
public class PlaylistTests(LedPlayerFactory app) : IClassFixture<LedPlayerFactory>
{
    [Fact]
    public async Task PlaylistIsBuiltFlaggedAndEditedOnAirWithoutTouchingTheSceneOnScreen()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field };
        var intro = new Scene { Name = "Intro", DurationSeconds = 10 };
        Scene outro = new() { Name = "Outro", DurationSeconds = 10 }, sponsors = new() { Name = "Sponsors", DurationSeconds = 10 };
        var playlist = new Playlist { Name = "Half time", Items = [new PlaylistItem { Scene = intro }] };
        db.AddRange(field, outro, sponsors, playlist);
        await db.SaveChangesAsync();

        using var ctx = Context(scope);
        // Passing Id opens the editor on the seeded playlist rather than on an empty one.
        var page = ctx.Render<Playlists>(p => p.Add(x => x.Id, playlist.Id));
        page.FindAll("button[title='Add to the end of the list']")[2].Click();   // Sponsors (the dock is by name)
        page.FindAll("button[title='Add to the end of the list']")[1].Click();   // Outro
        Up(page, 1).Click();                                                     // Sponsors (row 2), then Outro (row 3)
        // The rows were Intro, Sponsors, Outro, and after the first click Sponsors, Intro, Outro;
        // this click moves Outro up, giving Sponsors, Outro, Intro.
        Up(page, 2).Click();
        // The checkboxes are found by their label text, whose input is inside the label.
        page.FindAll("label").Single(l => l.TextContent.Trim() == "Quick Action").QuerySelector("input")!.Change(true);
        page.FindAll("label").Single(l => l.TextContent.Trim() == "Hold until taken off air").QuerySelector("input")!.Change(true);
        Button(page, "Save").Click();

        // Read back with items and scenes included, then ordered by Order, since the saved order
        // lives in that column.
        var saved = await app.ReadAsync(d => d.Playlists.Include(p => p.Items).ThenInclude(i => i.Scene).SingleAsync(p => p.Id == playlist.Id));
        Assert.Equal(["Sponsors", "Outro", "Intro"], saved.Items.OrderBy(i => i.Order).Select(i => i.Scene!.Name));
        // IsShortcut was never touched, so only the two ticked flags may be set.
        Assert.True(saved.IsQuickAction && saved.HoldUntilTaken && !saved.IsShortcut);

        // On air on the first row: that row can't be moved, new rows still go in and the player is told.
        await using var player = await TestPlayer.StartAsync(app, field.Id);
        var now = DateTimeOffset.UtcNow;
        // Reports this playlist's Sponsors scene by SceneId, ending 8000 ms from now, so the page
        // still sees it on screen while the edits below run.
        await player.Hub.InvokeAsync("ReportState", field.Id, new PlayerState("Half time", 0, 3, "Sponsors", 10, false, false,
            now, playlist.Id, SceneId: sponsors.Id, SceneEndsAtMs: now.ToUnixTimeMilliseconds() + 8000));
        page.WaitForAssertion(() => Assert.Contains("the scene on screen is locked", page.Markup));
        Up(page, 1).Click();                                                     // Outro onto the locked row
        // The move is refused with this message, and the final order confirms the rows stayed as
        // they were.
        Assert.Contains("This row is on air and cannot be changed right now.", page.Markup);
        page.FindAll("button[title='Add to the end of the list']")[1].Click();
        // The append is saved while on air, and the test waits for the hub message naming this
        // playlist.
        await player.WaitForAsync($"PlaylistChanged {playlist.Id}");

        // The refused move left the first three rows alone, and the new Outro went to the end.
        Assert.Equal(["Sponsors", "Outro", "Intro", "Outro"], await app.ReadAsync(d => d.PlaylistItems
            .Where(i => i.PlaylistId == playlist.Id).OrderBy(i => i.Order).Select(i => i.Scene.Name).ToListAsync()));
    }

    /// <summary>
    /// Returns the up-arrow button of the given row, counted from 0, among buttons whose whole text
    /// is "arrow_upward".
    /// </summary>
    private static AngleSharp.Dom.IElement Up(IRenderedComponent<Playlists> page, int row)
        => page.FindAll("button").Where(b => b.TextContent.Trim() == "arrow_upward").ElementAt(row);
}
