using System.Threading.Channels;
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// A schedule rule reaches the player through the program's own wiring: the /schedule page saves it,
/// <see cref="SchedulerHostedService.TickAsync"/> picks it, PlayoutCommands sends it through the
/// player hub to a registered player.
/// The timer-driven copy of the scheduler is swapped for the same class as a plain singleton, so the
/// test sets the clock.
/// </summary>
public class SchedulerTests : IDisposable
{
    // Tied to this date, the rules never match the wall clock.
    private static readonly DateTime Evening = new(2031, 3, 15, 20, 30, 0);

    private readonly LedPlayerFactory _app = new()
    {
        TestServices = s =>
        {
            // Single throws unless exactly one such hosted registration exists. As a plain
            // singleton no timer runs, so ticks come only from the test.
            s.Remove(s.Single(d => d.ServiceType == typeof(IHostedService) && d.ImplementationType == typeof(SchedulerHostedService)));
            s.AddSingleton<SchedulerHostedService>();
        },
    };
    /// <summary>
    /// Collects the hub messages in the order they arrive.
    /// </summary>
    private readonly Channel<string> _received = Channel.CreateUnbounded<string>();

    private SchedulerHostedService Scheduler => _app.Services.GetRequiredService<SchedulerHostedService>();
    private SchedulerState State => _app.Services.GetRequiredService<SchedulerState>();

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task RuleSavedOnTheSchedulePageStartsItsPlaylistAtItsTime()
    {
        var (displayId, playlistId) = await SeedAsync(schedulerOn: true);
        using (var scope = _app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<Schedule>();
            page.FindAll("input[type=time]")[0].Change("20:00:00");   // as the browser sends it
            page.FindAll("input[type=time]")[1].Change("21:00:00");
            page.Find("input[type=date]").Change(Evening.ToString("yyyy-MM-dd"));
            page.FindAll("button").Single(b => b.TextContent.Contains("Save")).Click();
            page.WaitForAssertion(() => Assert.Contains("20:00–21:00", page.Markup));
        }
        await using var player = await PlayerAsync(displayId);

        // These three ticks may produce only one LoadPlaylist, so the Stop read later must be the
        // very next message.
        await Scheduler.TickAsync(Evening.AddMinutes(-45));   // 19:45 — not yet
        await Scheduler.TickAsync(Evening);                   // 20:30 — in force
        await Scheduler.TickAsync(Evening.AddMinutes(1));     // still in force — not sent again

        Assert.Equal($"LoadPlaylist {playlistId}", await NextAsync());
        // The end is kept in minutes from midnight: 21 × 60 = 1260.
        Assert.Equal(new ZoneSchedule(playlistId, "Evening loop", "", 21 * 60), State.For(displayId));
        await Scheduler.TickAsync(Evening.AddHours(1));       // 21:30 — the window is over
        Assert.Equal("Stop", await NextAsync());
    }

    [Fact]
    public async Task RuleAcrossMidnightHoldsUntilItsEnd()
    {
        // An end of 02:00 (120) before a start of 22:00 (1320) makes the window cross midnight.
        var (displayId, playlistId) = await SeedAsync(schedulerOn: true, start: 22 * 60, end: 2 * 60);
        await using var player = await PlayerAsync(displayId);

        // The rule is dated Evening's day, yet it still holds at 01:00 of the day after.
        await Scheduler.TickAsync(Evening.Date.AddDays(1).AddHours(1));   // 01:00 the next day

        Assert.Equal($"LoadPlaylist {playlistId}", await NextAsync());
    }

    [Fact]
    public async Task SchedulerSwitchedOffOnThePageSendsNothing()
    {
        var (displayId, _) = await SeedAsync(schedulerOn: true, start: 20 * 60, end: 21 * 60);
        using (var scope = _app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<Schedule>();
            page.Find("input[type=checkbox]").Change(false);   // "Auto scheduling"
            page.WaitForAssertion(() => Assert.Contains("Auto scheduling is off", page.Markup));
        }
        await using var player = await PlayerAsync(displayId);

        await Scheduler.TickAsync(Evening);

        // Gives the hub time to deliver anything sent before asserting that nothing came.
        await Task.Delay(500);
        // If a message did arrive, it becomes the failure text.
        Assert.False(_received.Reader.TryRead(out var msg), msg);
        Assert.False(State.Enabled);
        Assert.Null(State.For(displayId));
    }

    /// <summary>A display and a playlist, the switch, and a rule for <see cref="Evening"/>'s date when a window is given.</summary>
    private async Task<(int DisplayId, int PlaylistId)> SeedAsync(bool schedulerOn, int? start = null, int end = 0)
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var display = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field };
        var playlist = new Playlist { Name = "Evening loop" };
        db.AddRange(display, playlist);
        (await db.AppConfigs.FirstAsync()).SchedulerEnabled = schedulerOn;
        // Saved first so the display and playlist have Ids for the rule to reference.
        await db.SaveChangesAsync();
        if (start is null) return (display.Id, playlist.Id);
        db.ScheduleRules.Add(new ScheduleRule
        {
            PerimeterConfigId = display.Id,
            PlaylistId = playlist.Id,
            SpecificDate = DateOnly.FromDateTime(Evening),
            StartMinutes = start.Value,
            EndMinutes = end,
        });
        await db.SaveChangesAsync();
        return (display.Id, playlist.Id);
    }

    /// <summary>Stands in for the /player page: registers for a display and records what it is told.</summary>
    private async Task<HubConnection> PlayerAsync(int displayId)
    {
        var hub = _app.PlayerHub();
        // The handler's types match the two arguments sent; the second one is ignored.
        hub.On<int, long>("LoadPlaylist", (id, _) => _received.Writer.TryWrite($"LoadPlaylist {id}"));
        hub.On("Stop", () => _received.Writer.TryWrite("Stop"));
        // Handlers are set before the connection starts, so no message is missed.
        await hub.StartAsync();
        // The player receives commands for the display only after registering for it.
        await hub.InvokeAsync("RegisterAsPlayer", displayId);
        return hub;
    }

    private async Task<string> NextAsync()
    {
        // Each message is awaited for at most 10 s.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await _received.Reader.ReadAsync(timeout.Token);
    }
}
