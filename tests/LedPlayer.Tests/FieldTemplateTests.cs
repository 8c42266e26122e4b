/*
 * Tests the setup and panel-locks pages, rendered with bunit over a real program instance. Each
 * test checks the page text and also what lands in the database or reaches a player connected to
 * the hub. Each test gets a fresh LedPlayerFactory, which is disposed with the class instance.
 * Context and Button are shared helpers that the other test classes import statically.
 * CabinetGrid's blind-slot arithmetic is checked directly, without a page.
 */
using System.Net.Http.Json;
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Components.Pages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// The field template (/setup) with its blind cabinets and cabinet test, and panel locks (/locks),
/// through the program's services and the player hub.
/// </summary>
public class FieldTemplateTests : IDisposable
{
    private readonly LedPlayerFactory _app = new();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task TemplateWithBlindCabinetsIsSavedAndItsCabinetTestReachesThePlayer()
    {
        using var scope = _app.Services.CreateScope();
        using var ctx = new BunitContext();
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        var page = ctx.Render<Setup>();
        Button(page, "Create template").Click();
        page.Find(".lp-card-lowest input[type=number]").Change("20");
        page.FindAll("label").Single(l => l.TextContent == "Cabinets per row").NextElementSibling!.Change("10");
        Button(page, "Edge").Click();
        page.FindAll(".lp-card-lowest input[type=number]")[1].Change("4");     // a second edge of 4 cabinets
        // One unreadable token makes the save fail, and the message names that token.
        page.Find("input[placeholder='19-20, 39-40, 60']").Change("3, x");
        page.Find("form").Submit();
        Assert.Contains("Invalid blind cabinet list: x", page.Markup);

        // Duplicates and unsorted numbers are accepted: together with slot 6 from the grid, the
        // saved list becomes "3, 6, 11".
        page.Find("input[placeholder='19-20, 39-40, 60']").Change("11, 3, 3");
        page.FindAll(".lp-led button")[5].Click();                 // slot 6 turns blind on the grid
        page.Find("form").Submit();
        page.WaitForAssertion(() => Assert.Contains("Saved", page.Markup));

        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var saved = await db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments).SingleAsync(c => c.Kind == PerimeterKind.Field);
        Assert.Equal("3, 6, 11", saved.BlindCabinets);
        Assert.Equal([20, 4], saved.Segments.OrderBy(s => s.Order).Select(s => s.CabinetCount));
        // 27 slots at 10 per row round up to 3 rows, and 288 px of height makes the last pixel row
        // 287.
        Assert.Contains("y 0 – 287", page.Markup);                  // 24 cabinets + 3 blind slots = 3 rows of 96 px

        // The player connects only after the save, to the saved template's id, so it receives the
        // test message that the next click sends.
        await using var player = await TestPlayer.StartAsync(_app, saved.Id);
        Button(page, "Start module order test").Click();
        await player.WaitForAsync("ShowCabinetTest");
    }

    [Fact]
    public async Task LockIsCheckedAgainstTheBandThenServedToThePlayer()
    {
        int displayId;
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field };
            field.Segments.Add(new Segment { Label = "Front", CabinetCount = 20 });
            db.PerimeterConfigs.Add(field);
            await db.SaveChangesAsync();
            displayId = field.Id;
        }
        // The player joins before the lock is added so that it can receive the LocksChanged
        // message.
        await using var player = await TestPlayer.StartAsync(_app, displayId);
        using (var scope = _app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<PanelLocks>();
            page.Find("input[placeholder='e.g. Score']").Change("Score");
            page.Find("select").Change("Text");
            // Start 18 with 3 cabinets is refused against the 20-cabinet band, while 2 is
            // accepted. So the band length is checked before the text is required.
            page.FindAll("input[type=number]")[0].Change("18");
            page.FindAll("input[type=number]")[1].Change("3");
            Button(page, "Add").Click();
            Assert.Contains("The lock runs past the end of the band (there are 20 cabinets).", page.Markup);
            page.FindAll("input[type=number]")[1].Change("2");
            Button(page, "Add").Click();
            Assert.Contains("Enter the text.", page.Markup);
            page.Find("input[placeholder='e.g. 1 - 0']").Change("2 : 1");
            Button(page, "Add").Click();
            page.WaitForAssertion(() => Assert.Contains("Existing locks (1)", page.Markup));
        }
        await player.WaitForAsync("LocksChanged");

        var served = await _app.CreateClient().GetFromJsonAsync<LocksView>($"/api/player/locks?display={displayId}");
        Assert.Equal(new PanelLockView("Score", 18, 2, "2 : 1"), Assert.Single(served!.Locks));
    }

    [Fact]
    public void BlindCabinetListsParseFormatAndPushCabinetsOn()
    {
        // Positions are typed from 1 and stored from 0. 3 gives 2, 7-9 gives 6, 7, 8, and 12 – 13
        // (en dash, after a semicolon) gives 11, 12.
        Assert.Equal([2, 6, 7, 8, 11, 12], CabinetGrid.ParseBlind("3, 7-9; 12 – 13", out var error));
        Assert.Null(error);
        CabinetGrid.ParseBlind("3, 9-7, 0, x", out error);
        Assert.Equal("9-7", error);                                    // the first token it can't read
        // Formatting reverses that: it sorts, drops the duplicate 2, adds 1 and joins consecutive
        // runs, so 6, 7, 8 prints as 7-9.
        Assert.Equal("3, 7-9, 12-13", CabinetGrid.FormatBlind([12, 2, 6, 7, 8, 11, 2]));
        Assert.Equal("", CabinetGrid.FormatBlind([]));

        int[] blind = [1, 2];
        // With slots 1 and 2 blind, 5 cabinets sit at slots 0, 3, 4, 5 and 6, so 7 slots in all.
        // 20 cabinets with 3 blind need 23 slots, which is 3 rows of 10.
        Assert.Equal([0, 3, 4, 5, 6], CabinetGrid.SlotOf(5, blind.ToHashSet()));
        Assert.Equal(7, CabinetGrid.SlotCount(5, blind.ToHashSet()));
        Assert.Equal(1, CabinetGrid.Rows(5, 10, new HashSet<int>()));
        Assert.Equal(3, CabinetGrid.Rows(20, 10, new HashSet<int> { 2, 5, 10 }));
    }

    private record PanelLockView(string Name, int StartCabinet, int CabinetCount, string? Text);
    private record LocksView(List<PanelLockView> Locks);

    /// <summary>A bunit context on the program's services of <paramref name="scope"/>; JS calls answered loosely.</summary>
    internal static BunitContext Context(IServiceScope scope)
    {
        var ctx = new BunitContext();
        // Loose mode answers JS calls that nobody set up with default values instead of failing
        // the render.
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
        return ctx;
    }

    /// <summary>The first button whose text ends with <paramref name="text"/> (icon names come first).</summary>
    internal static AngleSharp.Dom.IElement Button<T>(IRenderedComponent<T> page, string text) where T : Microsoft.AspNetCore.Components.IComponent
        => page.FindAll("button").First(b => b.TextContent.Trim().EndsWith(text));
}
