using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;
using RedundancyPage = LedPlayer.Web.Components.Pages.Redundancy;

namespace LedPlayer.Tests;

/// <summary>
/// Two instances of the program on real sockets as master and backup, set up on the /redundancy page; and the
/// "Load demo content" button of the home page fetching a backup zip from <c>Demo:BackupUrl</c>.
/// </summary>
public class RedundancyDemoTests
{
    /// <summary>Content sync master → backup (the heartbeat's hot sync), then the backup's watchdog when the master stops.</summary>
    [Fact]
    public async Task BackupPullsTheMastersContentAndTakesOverWhenTheMasterStops()
    {
        using var master = new LedPlayerFactory();
        using var backup = new LedPlayerFactory();
        // Port 0 lets the system pick a free port, so both instances listen side by side on real
        // sockets. The backup reaches the master over HTTP, not through an in-memory server.
        foreach (var app in new[] { master, backup }) { app.UseKestrel(0); app.StartServer(); }
        await SeedAsync(master, "Half time");

        // Filled inside the master's callback and read by the backup's, because the backup form
        // must carry the secret the master generated.
        string secret = "";
        // Read after StartServer, so it holds the port actually bound.
        var masterUrl = master.Services.GetRequiredService<ServerUrlService>().BaseUrl;
        var rt = backup.Services.GetRequiredService<RedundancyRuntime>();
        OnRedundancyPage(master, "#role-master", page =>
        {
            page.WaitForAssertion(() => Assert.True(master.Services.GetRequiredService<RedundancyRuntime>().IsMaster));
            secret = page.Find("input[readonly]").GetAttribute("value")!;     // generated with the role
        });
        OnRedundancyPage(backup, "#role-slave", page =>
        {
            page.WaitForElement("input[placeholder='http://<server-IP>:5216']").Change(masterUrl);
            page.Find("input.font-monospace").Change(secret);
            Button(page, "Save").Click();
            // Saving reloads the runtime. Both values must be there before the backup can sign and
            // send a heartbeat.
            page.WaitForAssertion(() => Assert.Equal((masterUrl, secret), (rt.MasterAddress, rt.Secret)));
        });

        // The first heartbeat brings the master's content fingerprint; the hot sync applies it and marks it synced.
        for (int i = 0; i < 600 && (rt.LastSyncFingerprint is null || rt.LastSyncFingerprint != rt.MasterContentFingerprint); i++)
            await Task.Delay(100);
        // The loop above waits at most 600 × 100 ms = 60 s. On timeout this assert shows both
        // fingerprints.
        Assert.Equal(rt.MasterContentFingerprint, rt.LastSyncFingerprint);
        Assert.Contains("Half time", await PlaylistNamesAsync(backup));

        // From here on, every heartbeat the backup sends fails.
        master.Dispose();
        // Three missed 15 s heartbeats (RedundancyRuntime.LostAfterFailures): about 45 s.
        for (int i = 0; i < 1200 && !(rt.MasterLost && rt.MirrorOverride); i++)
            await Task.Delay(100);
        // The loop above allows 1200 × 100 ms = 120 s, well past the roughly 45 s expected.
        Assert.Equal((true, true, true), (rt.IsSlave, rt.MasterLost, rt.MirrorOverride));
    }

    /// <summary>The home page's demo loader: download from Demo:BackupUrl, pending restore, restart, applied at the next start.</summary>
    [Fact]
    public async Task LoadDemoFetchesTheBackupFromTheDemoUrlAndTheNextStartShowsIt()
    {
        byte[] zip;
        // This extra instance exists only to produce a real backup zip. Its bytes are kept in
        // memory because its data folder goes away with it.
        using (var source = new LedPlayerFactory())
        {
            await SeedAsync(source, "Demo loop", display: "Demo field");
            var file = Path.Combine(source.DataDir, "demo.zip");
            using (var scope = source.Services.CreateScope())
                await scope.ServiceProvider.GetRequiredService<BackupService>().CreateBackupZipAsync(file);
            zip = await File.ReadAllBytesAsync(file);
        }
        using var listener = LedPlayerFactory.ListenOnLoopback(out var port);
        // Answers exactly one request and returns its path, so the test can check which URL the
        // loader asked for.
        var served = Task.Run(async () =>
        {
            var c = await listener.GetContextAsync();
            // The length is declared before any body byte is written.
            c.Response.ContentLength64 = zip.Length;
            await c.Response.OutputStream.WriteAsync(zip);
            c.Response.Close();
            return c.Request.RawUrl;
        });

        var restarter = new RecordingRestarter();
        // The restart request is recorded instead of carried out.
        using var app = new LedPlayerFactory { TestServices = s => s.AddSingleton<IAppRestarter>(restarter) };
        using (var running = app.WithWebHostBuilder(b => b.UseSetting("Demo:BackupUrl", $"http://127.0.0.1:{port}/ledplayer-demo.zip")))
        using (var scope = running.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var home = ctx.Render<Home>();
            Button(home, "Load demo content").Click();
            Button(home, "Confirm").Click();
            // Allows up to 30 s for the download and the staging of the restore.
            home.WaitForAssertion(() => Assert.Contains("Demo content loaded. The application is restarting...", home.Markup), TimeSpan.FromSeconds(30));
        }
        Assert.Equal("/ledplayer-demo.zip", await served.WaitAsync(TimeSpan.FromSeconds(10)));
        // The reason string is pinned exactly, and only one restart request may be made.
        Assert.Equal(["demo içeriği yüklendi"], restarter.Reasons);
        var liveDb = Path.Combine(app.DataDir, "ledplayer.db");
        Assert.True(PendingRestore.IsPending(liveDb));

        // The restarted program: the same data folder, started afresh.
        using var fresh = app.Services.CreateScope();
        var db = fresh.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // A single "Demo field" shows that the restored database replaced the live one rather than
        // merging into it.
        Assert.Equal(["Demo field"], await db.PerimeterConfigs.Select(p => p.Name).ToListAsync());
        Assert.Contains("Demo loop", await PlaylistNamesAsync(app));
        // Applying the restore at start also clears its pending mark.
        Assert.False(PendingRestore.IsPending(liveDb));
    }

    private static async Task SeedAsync(LedPlayerFactory app, string playlist, string? display = null)
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        if (display is not null) db.Add(new PerimeterConfig { Name = display, Kind = PerimeterKind.Field });
        db.Add(new Playlist { Name = playlist, Items = [new PlaylistItem { Scene = new Scene { Name = playlist + " scene", DurationSeconds = 10 } }] });
        await db.SaveChangesAsync();
    }

    private static async Task<List<string>> PlaylistNamesAsync(LedPlayerFactory app)
    {
        using var scope = app.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>().Playlists.Select(p => p.Name).ToListAsync();
    }

    /// <summary>Picks <paramref name="role"/> on the /redundancy page and confirms, then fills the role's card.</summary>
    private static void OnRedundancyPage(LedPlayerFactory app, string role, Action<IRenderedComponent<RedundancyPage>> fill)
    {
        using var scope = app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<RedundancyPage>();
        page.Find(role).Change(true);
        Button(page, "Confirm").Click();
        // The scope and render context are disposed when this method returns, so the callback must
        // finish all its work on the page.
        fill(page);
    }

    /// <summary>Records the restarts asked for; the test host does not restart.</summary>
    private sealed class RecordingRestarter : IAppRestarter
    {
        public List<string> Reasons { get; } = [];
        /// <summary>
        /// Reports the restart as accepted.
        /// </summary>
        public bool RequestRestart(string reason) { Reasons.Add(reason); return true; }
    }
}
