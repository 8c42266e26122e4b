/*
 * Tests the Home control panel in bUnit with a test player registered on a field display. Each
 * button press must reach the player as a command, and the PlayerState or preload the test reports
 * back decides which buttons the panel offers next. SeedAndConnectAsync trims the seeded quick
 * actions to GOAL, which gives the "Playlists (3)" count. The layout test saves the window sizes
 * to UiSettings and re-renders Home in a new scope to prove they are read back. The last test
 * clicks Open Player on a machine without powershell and expects a failure message.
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

/// <summary>
/// The control panel (/) on a field display with a player connected: every operator action reaches the
/// player through PlayoutCommands and the hub; what the player reports back drives the panel.
/// </summary>
public class ControlPanelTests : IDisposable
{
    /// <summary>
    /// A new factory for each test keeps the seeded ids separate between tests.
    /// </summary>
    private readonly LedPlayerFactory _app = new();
    private int _displayId, _main, _second, _goal;

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task OperatorPlaysCuesTakesInterruptsAndStops()
    {
        await using var player = await SeedAndConnectAsync();
        using var scope = _app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<Home>();

        Button(page, "Main loop").Click();                  // shortcut — unassigned to a region, shown for every one
        await player.WaitForAsync($"LoadPlaylist {_main}");
        // Reports that Main loop is playing so the panel shows a playlist on air.
        await ReportAsync(player, new PlayerState("Main loop", 0, 1, "Intro", 10, false, false, DateTimeOffset.UtcNow, _main));
        Button(page, "Playlists (3)").Click();              // Main loop, Second and the seeded GOAL…
        Button(page, "Other (1)").Click();
        // Cue targets Second, as the awaited PreloadPlaylist command shows.
        Button(page, "Cue").Click();
        await player.WaitForAsync($"PreloadPlaylist {_second}");
        // A ready preload of Second lets the dashboard offer Take to air. WaitForAssertion retries
        // the click until that button appears.
        await player.Hub.InvokeAsync("ReportPreload", _displayId, new PreloadInfo(_second, "Second", true, "", DateTimeOffset.UtcNow));
        Button(page, "Dashboard").Click();
        page.WaitForAssertion(() => Button(page, "Take to air").Click());
        await player.WaitForAsync("TakePlaylist");

        Button(page, "GOAL").Click();
        await player.WaitForAsync($"TriggerQuickAction {_goal}");
        // With the first flag set, the state for GOAL brings up the take-off-air button for it.
        await ReportAsync(player, new PlayerState("GOAL", 0, 1, "Goal", 5, true, false, DateTimeOffset.UtcNow, _goal));
        page.WaitForAssertion(() => Button(page, "TAKE OFF AIR · GOAL").Click());
        await player.WaitForAsync("EndQuickAction");

        page.Find("button[title=Pause]").Click();
        await player.WaitForAsync("Pause");
        // The second flag marks the state as paused, which the panel shows as "Paused".
        await ReportAsync(player, new PlayerState("Second", 0, 1, "Intro", 10, false, true, DateTimeOffset.UtcNow, _second));
        page.WaitForAssertion(() => Assert.Contains("Paused", page.Markup));
        page.Find("button[title=Resume]").Click();
        await player.WaitForAsync("Resume");
        // A slider value of 40 reaches the player as 0.4, and 0.4 is the brightness stored on the
        // display.
        page.Find("input[type=range]").Change("40");
        await player.WaitForAsync("SetBrightness 0.4");
        page.Find("button[title=Stop]").Click();
        // Stop needs a confirmation click before the command is sent.
        Button(page, "Confirm").Click();
        await player.WaitForAsync("Stop");
        Assert.Equal(0.4, await _app.ReadAsync(db => db.PerimeterConfigs.Where(c => c.Id == _displayId).Select(c => c.Brightness).SingleAsync()));
    }

    [Fact]
    public async Task TickersMatchClockAndLayoutAreKept()
    {
        await using var player = await SeedAndConnectAsync();
        using (var scope = _app.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var page = ctx.Render<Home>();
            await ReportAsync(player, new PlayerState("Main loop", 0, 1, "Intro", 10, false, false, DateTimeOffset.UtcNow, _main));
            // The tab count is 0 because nothing seeds a ticker here.
            Button(page, "Ticker (0)").Click();
            Button(page, "New ticker").Click();
            page.Find("input[placeholder='Type the message...']").Change("Welcome fans");
            Button(page, "Show").Click();
            await player.WaitForAsync("ShowTicker Welcome fans");

            Button(page, "Dashboard").Click();
            // Starting the timer sets MatchRunningSince on the single lock and tells the player
            // through LocksChanged.
            page.Find("button[title='Start the match timer']").Click();
            await player.WaitForAsync("LocksChanged");
            Assert.NotNull(await _app.ReadAsync(db => db.PanelLocks.Select(l => l.MatchRunningSince).SingleAsync()));

            Button(page, "Window layout").Click();
            page.FindAll("button[title='Double the width']")[0].Click();   // the quick actions card
            Button(page, "Done").Click();
        }
        // The layout is stored under the "dash.size" key; the quick actions card at double width
        // is saved as "qa:2x1".
        Assert.Contains("qa:2x1", await _app.ReadAsync(db => db.UiSettings.Where(u => u.Key == "dash.size").Select(u => u.Value).SingleAsync()));
        using (var scope = _app.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var page = ctx.Render<Home>();                    // the layout comes back from the database
            // The stored width returns as a two-column span on the first card.
            page.WaitForAssertion(() => Assert.Contains("order:0;grid-column:span 2", page.Markup));
            Assert.Contains("Welcome fans", page.Markup);
        }
    }

    [Fact]
    public async Task OpenPlayerStartsTheKioskScriptFromTheAppFolder()
    {
        // Only a display is seeded and no player is started.
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            db.PerimeterConfigs.Add(new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field, Segments = { new Segment { Label = "Front", CabinetCount = 20 } } });
            await db.SaveChangesAsync();
        }
        using (var scope = _app.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var page = ctx.Render<Home>();
            page.WaitForAssertion(() => Button(page, "Open Player").Click());
            // run-player.ps1 is found beside the program; powershell.exe itself is not on this machine.
            page.WaitForAssertion(() => Assert.Contains("Player açılamadı", page.Markup));
            // The script path must not appear in the page.
            Assert.DoesNotContain("run-player.ps1", page.Markup);
        }
    }

    /// <summary>A field display, a scene, a shortcut playlist for every region, a plain one for the display and a
    /// match clock; a player registered on the display.</summary>
    private async Task<TestPlayer> SeedAndConnectAsync()
    {
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field };
            field.Segments.Add(new Segment { Label = "Front", CabinetCount = 20 });
            var scene = new Scene { Name = "Intro", DurationSeconds = 10 };
            // A shortcut with no display id, shown for every region.
            var main = new Playlist { Name = "Main loop", IsShortcut = true, Items = [new PlaylistItem { Scene = scene }] };
            db.AddRange(field, main);
            await db.SaveChangesAsync();
            // Second belongs to the display, so it needs the field's id from the first save.
            var second = new Playlist { Name = "Second", PerimeterConfigId = field.Id, Items = [new PlaylistItem { Scene = scene }] };
            // The clock covers the last two of the 20 cabinets, 18 and 19.
            db.AddRange(second, new PanelLock { Name = "Clock", Kind = PanelLockKind.MatchTimer, PerimeterConfigId = field.Id, StartCabinet = 18, CabinetCount = 2 });
            var goal = await db.Playlists.SingleAsync(p => p.Name == "GOAL");
            // Deletes every seeded quick action except GOAL, leaving three playlists: Main loop,
            // Second and GOAL.
            db.Playlists.RemoveRange(db.Playlists.Where(p => p.IsQuickAction && p.Id != goal.Id));
            await db.SaveChangesAsync();
            (_displayId, _main, _second, _goal) = (field.Id, main.Id, second.Id, goal.Id);
        }
        return await TestPlayer.StartAsync(_app, _displayId);
    }

    /// <summary>
    /// Sends a player state for the seeded display through the player's hub connection.
    /// </summary>
    private Task ReportAsync(TestPlayer player, PlayerState state) => player.Hub.InvokeAsync("ReportState", _displayId, state);
}
