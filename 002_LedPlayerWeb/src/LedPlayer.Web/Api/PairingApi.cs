using LedPlayer.Infrastructure.Data;
using LedPlayer.Shared;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

/// <summary>
/// Controller (mobile app) pairing — plaintext, unsigned (RequireLoginMiddleware lets /api/pair through):
///   GET  /api/pair/hello  → <see cref="HelloResponse"/> (discovery: "is this a LedPlayMeter server?")
///   POST /api/pair/claim  ← <see cref="PairClaimRequest"/> → <see cref="PairClaimResponse"/> (deviceId + shared secret)
/// The secret signs every later /api/control request (X-LP-Device / X-LP-Timestamp / X-LP-Signature,
/// checked by DeviceAuthMiddleware).
/// </summary>
public static class PairingApi
{
    private const string AppName = "LedPlayMeter";

    public static void MapPairingApi(this WebApplication app)
    {
        var g = app.MapGroup("/api/pair").DisableAntiforgery();
        g.MapGet("/hello", HelloAsync);
        g.MapPost("/claim", ClaimAsync);
    }

    private static async Task<IResult> HelloAsync(LedPlayerDbContext db, CancellationToken ct)
    {
        var displays = await db.PerimeterConfigs.CountAsync(ct);
        return Results.Ok(new HelloResponse(AppName, AppVersion.Current, Environment.MachineName, displays));
    }

    // Wrong, expired or used-up code → 401 with a JSON body (like DeviceAuthMiddleware), so the
    // status-code page does not replace it; the client only checks for success.
    private static async Task<IResult> ClaimAsync(PairClaimRequest req, DevicePairingService pairing,
        LedPlayerDbContext db, CancellationToken ct)
    {
        var (ok, deviceId, secret) = await pairing.ClaimAsync(db, req.Code, req.Name, req.Platform, ct);
        if (!ok || secret is null) return Results.Json(new { error = "invalid code" }, statusCode: StatusCodes.Status401Unauthorized);
        return Results.Ok(new PairClaimResponse(deviceId, secret, Environment.MachineName, AppVersion.Current));
    }
}
