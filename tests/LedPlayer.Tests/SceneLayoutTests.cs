/*
 * Seeds a Field display with one 20-cabinet segment, three ready video assets and an empty scene,
 * then drives the Scenes page through bUnit and checks what it saved. On 192 px cabinets the band
 * is 3840 px. logo.png pinned on cabinet 10 starts at 9 × 192 = 1728 and ends at 1920, leaving
 * 1728 px before it and 1920 px after it for the fill.
 */
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Components.Pages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>
/// The scene editor (/scenes) on a 20-cabinet band of 192 px: adding media, pinning, filling the
/// free space, re-layout and clone, saved through the program's database.
/// </summary>
public class SceneLayoutTests(LedPlayerFactory app) : IClassFixture<LedPlayerFactory>
{
    [Fact]
    public async Task ClipsAreAddedPinnedFilledAroundThePinAndCloned()
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field };
        field.Segments.Add(new Segment { Label = "Front", CabinetCount = 20 });
        // The age in minutes sets UploadedAt. This gives the newest-first order wide.mp4,
        // logo.png, banner.mp4 that the button indices below rely on.
        MediaAsset Clip(string name, int width, int age) => new()
        {
            OriginalFileName = name, Kind = MediaKind.Video, WidthPx = width, HeightPx = 96,
            NormalizationCompleted = true, UploadedAt = DateTimeOffset.UtcNow.AddMinutes(-age),
        };
        var scene = new Scene { Name = "Sponsors", DurationSeconds = 10 };
        db.AddRange(field, Clip("wide.mp4", 384, 1), Clip("logo.png", 192, 2), Clip("banner.mp4", 2000, 3), scene);
        await db.SaveChangesAsync();

        using var ctx = Context(scope);
        var page = ctx.Render<Scenes>(p => p.Add(x => x.Id, scene.Id));
        page.FindAll("button[title='Add at the next free cabinet']")[0].Click();   // wide.mp4 (newest first)
        page.FindAll("button[title='Add at the next free cabinet']")[1].Click();   // logo.png
        page.FindAll("button").Where(b => b.TextContent.Trim() == "PIN").ElementAt(1).Click();
        page.Find("input[title='Cabinet where the clip starts']").Change("10");  // logo pinned on cabinet 10

        page.FindAll("[title='Click to add to the fill sequence']")[0].Click();
        page.FindAll("label").Single(l => l.TextContent.Contains("Fill exactly")).QuerySelector("input")!.Change(false);
        Button(page, "Fill free space").Click();
        page.WaitForAssertion(() => Assert.Contains("1 panels left empty", page.Markup));   // 4 × 384 px in 1728 px
        Button(page, "Re-layout").Click();
        Button(page, "Confirm").Click();
        page.WaitForAssertion(() => Assert.Contains("Layout is up to date", page.Markup));
        page.FindAll("[title='Click to add to the fill sequence']")[2].Click();   // banner.mp4: wider than either free region
        Button(page, "Fill free space").Click();
        page.WaitForAssertion(() => Assert.Contains("There is no free space left on the band.", page.Markup));   // and the clips stay
        Button(page, "Clone").Click();

        // Clearing the tracker makes the query below read what the page saved, not the instances
        // added at the top.
        db.ChangeTracker.Clear();
        var scenes = await db.Scenes.Include(s => s.Items).OrderBy(s => s.Id).ToListAsync();
        Assert.Equal(["Sponsors", "Sponsors (copy)"], scenes.Select(s => s.Name));
        foreach (var s in scenes)
        {
            // The clone must carry the same pin and fill as the original.
            var pin = Assert.Single(s.Items, i => i.Pinned);
            Assert.Equal((1728, 192), (pin.OffsetX, pin.StretchWidthPx));
            var flow = s.Items.Where(i => !i.Pinned).OrderBy(i => i.OffsetX).ToList();
            Assert.Equal(9, flow.Count);                                     // 4 stretched before the pin, 5 after
            Assert.Equal(1728, flow.Where(i => i.OffsetX < 1728).Sum(i => i.StretchWidthPx));
            // 1920 is the band's 3840 px minus the pin's end at 1920, which five 384 px clips fill
            // exactly. Before the pin, the 1728 px add up in full after Re-layout, although the
            // fill had left one panel empty.
            Assert.Equal(1920, flow.Where(i => i.OffsetX >= 1920).Sum(i => i.StretchWidthPx));
        }
    }
}
