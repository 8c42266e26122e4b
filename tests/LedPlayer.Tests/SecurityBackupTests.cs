/*
 * One app walks through the password lifecycle in order, and each step depends on the state the
 * one before left. Local setup turns the password on and signs in the owner. The owner's session
 * then reaches backup download and restore, while the anonymous client is sent to login. The Users
 * page is rendered for an admin and a non-admin. The password is then changed and finally turned
 * off, after which anonymous requests get through.
 */
using System.IO.Compression;
using System.Net;
using Bunit;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Mvc.Testing.Handlers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// With the password on: the session is what /api/backup and /users need; the password is changed
/// and turned off from the security endpoints. Restarts are skipped in the test host (Development).
/// </summary>
public class SecurityBackupTests
{
    private const string Owner = "owner@club.example";

    [Fact]
    public async Task WithThePasswordOnBackupNeedsTheSessionThenThePasswordIsChangedAndTurnedOff()
    {
        using var app = new LedPlayerFactory
        {
            TestServices = s => s.PostConfigure<AuthOptions>(o => o.Admins = [Owner])   // no mail server: the shipped settings confirm the owner
        };
        var options = new WebApplicationFactoryClientOptions { AllowAutoRedirect = false };
        // The cookie container keeps the session cookie between requests. The remote address is
        // set to loopback so the local-only setup accepts the owner, and redirects are not
        // followed here either.
        var owner = new HttpClient(new CookieContainerHandler { InnerHandler = app.Server.CreateHandler(c => c.Connection.RemoteIpAddress = IPAddress.Loopback) })
        { BaseAddress = app.Server.BaseAddress };   // the owner sits at the server machine
        var anon = app.CreateClient(options);
        // The anonymous client has no loopback address set, so setup is refused.
        Assert.Equal("/welcome?err=localonly", (await Post(anon, "/auth/setup-pass", ("email", "fan@club.example"), ("orgName", "Club"), ("password", "secret1"))).Headers.Location!.OriginalString);
        Assert.Equal("/", (await Post(owner, "/auth/setup-pass", ("email", Owner), ("orgName", "Club"), ("password", "secret1"))).Headers.Location!.OriginalString);

        Assert.StartsWith("/login?return=%2Fapi%2Fbackup", (await anon.GetAsync("/api/backup/download")).Headers.Location!.OriginalString);
        var zip = await owner.GetByteArrayAsync("/api/backup/download");
        Assert.Contains(new ZipArchive(new MemoryStream(zip)).Entries, e => e.FullName == "ledplayer.db");

        // Without the session, a restore is redirected rather than applied.
        Assert.Equal(HttpStatusCode.Redirect, (await Restore(anon, zip)).StatusCode);
        var restored = await Restore(owner, zip);
        Assert.Equal("{\"restarting\":false}", await restored.Content.ReadAsStringAsync());
        // The upload leaves a pending restore for the database file in the app's data directory.
        Assert.True(PendingRestore.IsPending(Path.Combine(app.DataDir, "ledplayer.db")));
        var notABackup = new MemoryStream();
        // leaveOpen keeps the stream readable after the archive is disposed, which is when the zip
        // is written out.
        using (var z = new ZipArchive(notABackup, ZipArchiveMode.Create, leaveOpen: true)) z.CreateEntry("notes.txt");
        Assert.Equal(HttpStatusCode.BadRequest, (await Restore(owner, notABackup.ToArray())).StatusCode);   // no ledplayer.db
        Assert.Equal(HttpStatusCode.BadRequest, (await Restore(owner, "not a zip"u8.ToArray())).StatusCode);   // shorter than a zip's end record

        using (var scope = app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            ctx.Services.AddSingleton(scope.ServiceProvider.GetRequiredService<IOptions<AuthOptions>>());   // bunit's own IOptions<> would win
            var auth = ctx.AddAuthorization();
            auth.SetAuthorized(Owner);
            // Rendered as the admin, the page lists the owner; rendered again as another user, it
            // refuses.
            var users = ctx.Render<Users>();
            users.WaitForAssertion(() => Assert.Contains(Owner, users.Markup));
            auth.SetAuthorized("fan@club.example");
            Assert.Contains("Only administrators", ctx.Render<Users>().Markup);
        }

        // A wrong current password is refused and leaves the old one in force, as the next call
        // with secret1 succeeds.
        Assert.Equal("/security?err=current", (await Post(owner, "/auth/security/change-password", ("current", "wrong1"), ("password", "secret2"))).Headers.Location!.OriginalString);
        Assert.Equal("/security?ok=changed", (await Post(owner, "/auth/security/change-password", ("current", "secret1"), ("password", "secret2"))).Headers.Location!.OriginalString);
        // LoginAsync asks DemoAuthService directly, with no form or captcha in the way.
        Assert.Equal(LoginResult.Ok, await LoginAsync(app, "secret2"));
        Assert.Equal(LoginResult.BadPassword, await LoginAsync(app, "secret1"));

        // Before the password is turned off, an anonymous page request is redirected; after it,
        // the same request returns 200.
        Assert.Equal(HttpStatusCode.Redirect, (await anon.GetAsync("/teams")).StatusCode);
        Assert.Equal("/", (await Post(owner, "/auth/security/disable-password")).Headers.Location!.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await anon.GetAsync("/teams")).StatusCode);
    }

    private static Task<HttpResponseMessage> Post(HttpClient http, string path, params (string Key, string Value)[] form) =>
        http.PostAsync(path, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));

    private static Task<HttpResponseMessage> Restore(HttpClient http, byte[] zip) =>
        http.PostAsync("/api/backup/restore", new MultipartFormDataContent { { new ByteArrayContent(zip), "backup", "backup.zip" } });

    private static async Task<LoginResult> LoginAsync(LedPlayerFactory app, string password)
    {
        using var scope = app.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<DemoAuthService>().LoginAsync(Owner, password)).Result;
    }
}
