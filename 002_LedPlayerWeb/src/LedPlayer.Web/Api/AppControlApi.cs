using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Web.Api;

/// <summary>
/// Yerel oturum denetimi: varlık kontrolü ve çıkış. Kapatma yalnız loopback'ten kabul edilir —
/// Kestrel 0.0.0.0'a bağlandığı için bu uç LAN'a açık kalırdı; uygulama uzaktan
/// kapatılamamalı.
/// </summary>
public static class AppControlApi
{
    /// <summary>
    /// Empty type that only serves as the logger category for shutdown messages.
    /// </summary>
    public sealed class Marker { }

    public static void MapAppControlApi(this WebApplication app)
    {
        var g = app.MapGroup("/api/app");

        // Varlık kontrolü.
        g.MapGet("/ping", () => Results.Ok(new { app = "LedPlayMeter", pid = Environment.ProcessId }));

        g.MapPost("/shutdown", (HttpContext ctx, IHostApplicationLifetime lifetime, ILogger<Marker> log) =>
        {
            var ip = ctx.Connection.RemoteIpAddress;
            // Remote and unknown addresses get 404 rather than 403, so from outside the endpoint
            // looks absent.
            if (ip == null || !IPAddress.IsLoopback(ip)) return Results.NotFound();
            log.LogInformation("Yerel kapatma isteği alındı ({Ip}) — uygulama kapanıyor.", ip);
            // Asenkron: cevap önce gitsin, sonra uygulama temiz kapansın.
            _ = Task.Run(async () => { await Task.Delay(500); lifetime.StopApplication(); });
            return Results.Ok(new { ok = true });
        });
    }
}
