using System.Net;
using System.Net.Sockets;
using LedPlayer.Infrastructure.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace LedPlayer.Tests;

/// <summary>
/// The real program in a test host: environment "Development", its SQLite database and media
/// folders in a temp directory of its own (deleted on dispose). Usable as an xunit class fixture.
/// </summary>
public class LedPlayerFactory : WebApplicationFactory<Program>
{
    /// <summary>Swaps services after the program has registered its own.</summary>
    public Action<IServiceCollection>? TestServices { get; init; }

    /// <summary>Settings given as on the command line (<c>--Auth:AutoConfirmEmail=false</c>).</summary>
    public Dictionary<string, string> Settings { get; init; } = [];

    /// <summary>
    /// A new folder per instance, so test classes running in parallel share no database or files.
    /// </summary>
    public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "lpm-tests-" + Guid.NewGuid().ToString("N"));

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseEnvironment("Development");
        builder.UseSetting("ConnectionStrings:Default", "Data Source=" + Path.Combine(DataDir, "ledplayer.db"));
        foreach (var dir in new[] { "MediaDir", "NormalizedDir", "ThumbnailDir", "FontDir" })
            builder.UseSetting("Storage:" + dir, Path.Combine(DataDir, dir));
        // Applied after the defaults above, so a test can also override these.
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
        if (TestServices is not null)
            builder.ConfigureTestServices(TestServices);
    }

    /// <summary>The pages load from the database asynchronously: on a busy 2-core machine bunit's 1 s wait is too short.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void WaitLonger() => Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Reads through a context of its own, so a page's context (same scope) keeps what it tracks.</summary>
    public async Task<T> ReadAsync<T>(Func<LedPlayerDbContext, Task<T>> read)
    {
        using var scope = Services.CreateScope();
        return await read(scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>());
    }

    /// <summary>An outside server of the test's own: an HTTP listener started on a free port of 127.0.0.1.</summary>
    public static HttpListener ListenOnLoopback(out int port)
    {
        // Port 0 asks the OS for a free port. It is released again because HttpListener takes a
        // fixed port in its prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return listener;
    }

    /// <summary>A SignalR client on <c>/hubs/player</c> (long polling through the in-memory handler); not started.</summary>
    public HubConnection PlayerHub() =>
        new HubConnectionBuilder()
            .WithUrl(new Uri(Server.BaseAddress, "hubs/player"), o =>
            {
                // Long polling uses plain HTTP requests, which the in-memory handler below serves.
                o.Transports = HttpTransportType.LongPolling;
                o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
            })
            .Build();

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first so that nothing is still using the database.
        base.Dispose(disposing);
        if (!disposing) return;
        // Pooled SQLite connections keep the file open; clearing them lets the folder be deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // Deletion is best effort: a file that is still locked leaves the folder behind instead of
        // failing the test.
        try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
