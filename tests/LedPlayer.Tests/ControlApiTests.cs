/*
 * Tests a paired controller against the control API while it listens to the status stream.
 * PairAsync seeds a field display, two playlists, a ticker and a match clock, then pairs a client
 * with a code issued straight from the pairing service. The first test registers a signed
 * controller on the hub and starts a test player. It then sends each command and waits until the
 * player receives it, draining Status pushes to see the state the player reports. The second test
 * checks the error codes: PlayerOffline before a player is connected, NotFound or BadRequest
 * after.
 */
using System.Threading.Channels;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Shared;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// A paired controller (<see cref="LedPlayMeterClient"/>) on <c>/api/control/*</c> and its status
/// stream on <c>/hubs/player</c>, against a player registered on the field display.
/// </summary>
public class ControlApiTests : IDisposable
{
    /// <summary>
    /// A fresh factory for each test instance keeps the seeded ids in the fields private to that
    /// test.
    /// </summary>
    private readonly LedPlayerFactory _app = new();
    private int _displayId, _main, _second, _goal, _ticker, _clock;

    public void Dispose() => _app.Dispose();

    [Fact]
    public async Task ControllerDrivesThePlayerAndHearsItsState()
    {
        var (client, deviceId, secret) = await PairAsync();
        // An unbounded channel keeps every Status push in order, so the test can await them one at
        // a time.
        var statuses = Channel.CreateUnbounded<ControlStatusDto>();
        await using var stream = _app.PlayerHub();
        stream.On<ControlStatusDto>("Status", s => statuses.Writer.TryWrite(s));
        await stream.StartAsync();
        var ts = RequestSigner.NowMs();
        // The hub registration is signed with the paired secret over the current millisecond
        // timestamp and the device id.
        await stream.InvokeAsync("RegisterAsController", deviceId, ts, RequestSigner.Sign(secret, RequestSigner.CanonicalController(ts, deviceId)));
        // The first push comes before any player has connected, so no player may be reported
        // online.
        Assert.False((await NextAsync(statuses)).AnyPlayerOnline);

        await using var player = await TestPlayer.StartAsync(_app, _displayId);
        var boot = (await client.BootstrapAsync()).Value!;
        // The seeded field is the only display, so it becomes the default.
        Assert.Equal(_displayId, boot.DefaultDisplayId);
        Assert.Contains(boot.Playlists, p => p.Id == _goal && p.IsQuickAction);
        Assert.Equal("Welcome", Assert.Single(boot.Tickers).Text);
        Assert.Equal(2700, Assert.Single(boot.MatchTimers).StartSeconds);

        // Asserts that the API call succeeded, naming the command on failure, then waits for the
        // player to receive that exact command text.
        async Task Sends(Task<ApiResult<object>> call, string command)
        {
            var r = await call;
            Assert.True(r.Ok, $"{command}: {r.Error}");
            await player.WaitForAsync(command);
        }
        await Sends(client.PlayAsync(null, _main), $"LoadPlaylist {_main}");
        await player.Hub.InvokeAsync("ReportState", _displayId, new PlayerState("Main loop", 0, 1, "Intro", 10, false, false, DateTimeOffset.UtcNow, _main));
        // Drains pushes until the display reports "Main loop". Each read times out after 10 s, so
        // a missing update fails the test instead of hanging it.
        while ((await NextAsync(statuses)).Displays.SingleOrDefault(d => d.DisplayId == _displayId)?.PlaylistName != "Main loop") { }
        await Sends(client.CueAsync(null, _second), $"PreloadPlaylist {_second}");
        await Sends(client.TakeAsync(null), "TakePlaylist");
        await Sends(client.QuickAsync(_displayId, _goal), $"TriggerQuickAction {_goal}");
        await Sends(client.QuickEndAsync(null), "EndQuickAction");
        await Sends(client.PauseAsync(null), "Pause");
        await Sends(client.ResumeAsync(null), "Resume");
        // A brightness of 70 percent reaches the player as 0.7, and 0.7 is the value stored on the
        // display.
        await Sends(client.SetBrightnessAsync(_displayId, 70), "SetBrightness 0.7");
        await Sends(client.SetTickerTextAsync(null, _ticker, "Half time"), "ShowTicker Half time");
        await Sends(client.ToggleTickerAsync(null, _ticker, false), $"HideTicker {_ticker}");
        // Starting the clock answers with Running set and tells players through LocksChanged.
        Assert.True((await client.MatchAsync(_clock, "start")).Value!.Running);
        await player.WaitForAsync("LocksChanged");
        await Sends(client.StopAsync(null), "Stop");

        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        Assert.Equal(0.7, (await db.PerimeterConfigs.FindAsync(_displayId))!.Brightness);
        // The ticker's text was replaced and the toggle to false cleared IsActive.
        Assert.Equal(("Half time", false), await db.TickerPresets.Select(t => ValueTuple.Create(t.Text, t.IsActive)).SingleAsync());
    }

    [Fact]
    public async Task CommandsNeedAPlayerAndExistingTargets()
    {
        var (client, _, _) = await PairAsync();
        // Every call in the array starts before any is awaited. With no player connected, each
        // must fail with PlayerOffline.
        foreach (var call in new[] { client.PlayAsync(null, _main), client.CueAsync(null, _main), client.QuickAsync(null, _goal),
                     client.QuickEndAsync(null), client.PauseAsync(null), client.ResumeAsync(_displayId), client.ToggleTickerAsync(null, _ticker, true) })
            Assert.Equal(ApiError.PlayerOffline, (await call).Error);     // 409
        // Stop succeeds even though no player is connected.
        Assert.True((await client.StopAsync(null)).Ok);                    // stopping needs no player

        await using var player = await TestPlayer.StartAsync(_app, _displayId);
        // A player is now connected, so missing targets give NotFound and an unknown clock action
        // gives BadRequest.
        Assert.Equal(ApiError.NotFound, (await client.PlayAsync(null, 9999)).Error);
        Assert.Equal(ApiError.NotFound, (await client.SetBrightnessAsync(9999, 50)).Error);
        Assert.Equal(ApiError.NotFound, (await client.MatchAsync(_ticker + 9999, "start")).Error);
        Assert.Equal(ApiError.BadRequest, (await client.MatchAsync(_clock, "rewind")).Error);
        // A display id that does not exist gives different errors: Play reports PlayerOffline,
        // while Stop reports NotFound.
        Assert.Equal(ApiError.PlayerOffline, (await client.PlayAsync(_displayId + 1, _main)).Error);   // no such display: nobody plays it
        Assert.Equal(ApiError.NotFound, (await client.StopAsync(_displayId + 1)).Error);                 // and no display stops
    }

    /// <summary>Seeds a display with its playlists, ticker and match clock; pairs a controller with an issued code.</summary>
    private async Task<(LedPlayMeterClient Client, int DeviceId, string Secret)> PairAsync()
    {
        // Two saves are needed because the clock needs the field's generated id.
        using (var scope = _app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            var field = new PerimeterConfig { Name = "Field", Kind = PerimeterKind.Field };
            Playlist main = new() { Name = "Main loop" }, second = new() { Name = "Second" };
            db.AddRange(field, main, second);
            await db.SaveChangesAsync();
            var ticker = new TickerPreset { Text = "Welcome", Speed = 120, SegmentIndex = -1, IsActive = true };
            var clock = new PanelLock { Name = "Clock", Kind = PanelLockKind.MatchTimer, PerimeterConfigId = field.Id, MatchStartSeconds = 2700 };
            db.AddRange(ticker, clock);
            await db.SaveChangesAsync();
            (_displayId, _main, _second, _ticker, _clock) = (field.Id, main.Id, second.Id, ticker.Id, clock.Id);
            // Takes the first of the quick-action playlists seeded with the database.
            _goal = (await db.Playlists.FirstAsync(p => p.IsQuickAction)).Id;   // the seeded quick actions
        }
        var http = _app.CreateClient();
        // The code is issued straight from the pairing service, without going through a page.
        var code = _app.Services.GetRequiredService<DevicePairingService>().Issue().Code;
        var paired = await LedPlayMeterClient.PairAsync(http, http.BaseAddress!.ToString(), code, "Bench", "test");
        var client = new LedPlayMeterClient(http);
        // No peer URL is given, so the client works against the test server alone.
        client.UseConnection(http.BaseAddress!.ToString(), paired!.DeviceId, paired.Secret);
        return (client, paired.DeviceId, paired.Secret);
    }

    private static async Task<ControlStatusDto> NextAsync(Channel<ControlStatusDto> statuses)
    {
        // The 10 s token turns a missing push into a cancellation that fails the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        return await statuses.Reader.ReadAsync(timeout.Token);
    }
}
