/*
 * Integration tests run the LedPlayer host in memory through LedPlayerFactory, checking ping,
 * loopback-only shutdown via the host's stopping token, and startup on a database whose AppConfigs
 * table was dropped.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using LedPlayer.Infrastructure.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>/api/app: ping answers anyone; shutdown only from this machine. The start migrates an older database.</summary>
public class AppControlTests
{
    [Fact]
    public async Task PingAnswersAndShutdownIsTakenOnlyFromLoopback()
    {
        using var app = new LedPlayerFactory();
        var ping = await app.CreateClient().GetFromJsonAsync<JsonElement>("/api/app/ping");
        Assert.Equal("LedPlayMeter", ping.GetProperty("app").GetString());
        Assert.Equal(Environment.ProcessId, ping.GetProperty("pid").GetInt32());
        var stopping = app.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

        // Both a LAN address and a missing address must be refused.
        Assert.NotEqual(StatusCodes.Status200OK, (await Shutdown(app, IPAddress.Parse("192.168.1.20"))).Response.StatusCode);
        Assert.NotEqual(StatusCodes.Status200OK, (await Shutdown(app, null)).Response.StatusCode);
        // Gives a wrongly accepted shutdown time to trigger stopping before asserting it did not.
        await Task.Delay(800);
        Assert.False(stopping.IsCancellationRequested);

        Assert.Equal(StatusCodes.Status200OK, (await Shutdown(app, IPAddress.IPv6Loopback)).Response.StatusCode);
        // Waits until stopping fires; ContinueWith swallows the cancellation, and WaitAsync fails
        // the test after 5 seconds.
        await Task.Delay(Timeout.Infinite, stopping).ContinueWith(_ => { }).WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task ADatabaseFromBeforeTheAppConfigsTableStartsAndGetsIt()
    {
        using var older = new LedPlayerFactory();
        using (var scope = older.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>().Database.ExecuteSqlRaw("DROP TABLE AppConfigs");
        // A second host opens the same database file, so its startup must restore the table.
        using var app = new LedPlayerFactory { Settings = { ["ConnectionStrings:Default"] = "Data Source=" + Path.Combine(older.DataDir, "ledplayer.db") } };
        Assert.False(await app.ReadAsync(db => db.AppConfigs.AnyAsync(c => c.MirrorOverride)));
    }

    private static Task<HttpContext> Shutdown(LedPlayerFactory app, IPAddress? from) =>
        app.Server.SendAsync(c =>
        {
            c.Request.Method = "POST";
            c.Request.Path = "/api/app/shutdown";
            // The test server lets the remote address be set directly, including to null.
            c.Connection.RemoteIpAddress = from;
        });
}
