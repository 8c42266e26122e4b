using System.Security.Cryptography;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Auth;

/// <summary>
/// Request-signing middleware for device-facing endpoints. A request passes when the
/// pairing service authenticates it against the paired device; the device is then
/// stored in the request items.
/// </summary>
public class DeviceAuthMiddleware
{
    private readonly RequestDelegate _next;

    public const string ItemKey = "device";

    public DeviceAuthMiddleware(RequestDelegate next) => _next = next;

    public async Task Invoke(HttpContext ctx, LedPlayerDbContext db, DevicePairingService pairing)
    {
        // Buffer the body here so the signature check can hash it and the downstream
        // handler can still read it afterwards, regardless of content type.
        ctx.Request.EnableBuffering();
        byte[] bodyBytes;
        using (var ms = new MemoryStream()) { await ctx.Request.Body.CopyToAsync(ms); bodyBytes = ms.ToArray(); }
        // Rewind after copying; otherwise the downstream handler would find the stream at its end
        // and read an empty body.
        ctx.Request.Body.Position = 0;

        var dev = await pairing.AuthenticateAsync(ctx, db, bodyBytes, ctx.RequestAborted);
        // Unauthenticated requests end here with 401; the next middleware never runs.
        if (dev == null)
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "unauthorized" });
            return;
        }

        ctx.Items[ItemKey] = dev;
        await _next(ctx);
    }

    /// <summary>
    /// Null when this middleware did not run for the current request.
    /// </summary>
    public static PairedDevice? Device(HttpContext ctx)
        => ctx.Items.TryGetValue(ItemKey, out var obj) ? obj as PairedDevice : null;
}
