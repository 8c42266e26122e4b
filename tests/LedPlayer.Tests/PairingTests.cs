/*
 * Both tests share the fixture's one LedPlayerFactory, so each issues its own pairing code. The
 * first drives the Mobile page with bUnit, reads the issued code from DevicePairingService,
 * rebuilds the QR payload and pairs with what it carries. The second issues a code directly. It
 * then shows that a wrong secret and an unsigned request get 401, while the genuine secret passes
 * until the device is revoked on the page.
 */
using System.Net;
using Bunit;
using LedPlayer.Shared;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// Pairing end to end: the code the /mobile page issues and the QR content, claimed by the controller
/// client through <c>POST /api/pair/claim</c>, then signed control requests through DeviceAuthMiddleware.
/// </summary>
public class PairingTests(LedPlayerFactory app) : IClassFixture<LedPlayerFactory>
{
    [Fact]
    public async Task IssuedCodePairsAControllerWhoseSignedRequestsPass()
    {
        var http = app.CreateClient();
        string code;
        using (var scope = app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            // The bUnit context falls back to the app's scoped services, so the page uses the same
            // DevicePairingService the HTTP endpoints answer from.
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<Mobile>();
            page.FindAll("button").Single(b => b.TextContent.Contains("Start pairing")).Click();
            // Read after the click, so this is the code the page just issued and must be showing.
            code = app.Services.GetRequiredService<DevicePairingService>().Current!.Value.Code;
            Assert.Contains(code, page.Markup);
            Assert.StartsWith("data:image/png;base64,", page.Find("img").GetAttribute("src"));
        }
        // What the QR carries is all the app needs.
        var qr = QueryHelpers.ParseQuery(new Uri(Mobile.PairingPayload(http.BaseAddress!.ToString(), code)).Query);

        // Only the url and code parsed from the QR query are used, as a phone scanning it would
        // have nothing else.
        var paired = await LedPlayMeterClient.PairAsync(http, qr["url"]!, qr["code"]!, "Bench tablet", "android");

        Assert.NotNull(paired);
        Assert.Null(await LedPlayMeterClient.PairAsync(http, qr["url"]!, qr["code"]!, "Second", "android"));   // single use
        var client = new LedPlayMeterClient(http);
        // The device id and secret returned by the claim are what every later control request is
        // signed with.
        client.UseConnection(qr["url"]!, paired.DeviceId, paired.Secret);
        var status = await client.StatusAsync();
        Assert.True(status.Ok, status.Error.ToString());
        Assert.NotNull(status.Value);
    }

    [Fact]
    public async Task WrongSignatureOrDeviceRevokedOnThePageGets401()
    {
        var http = app.CreateClient();
        var code = app.Services.GetRequiredService<DevicePairingService>().Issue().Code;
        var paired = await LedPlayMeterClient.PairAsync(http, http.BaseAddress!.ToString(), code, "Phone", "ios");
        Assert.NotNull(paired);

        var forged = new LedPlayMeterClient(http);
        // The real device id with a secret other than the paired one must still be refused.
        forged.UseConnection(http.BaseAddress!.ToString(), paired.DeviceId, Convert.ToBase64String(new byte[32]));
        Assert.Equal(ApiError.Unauthorized, (await forged.StatusAsync()).Error);

        // A request without any signature is refused by the status endpoint itself.
        using var unsigned = await http.GetAsync("/api/control/status");
        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);

        var genuine = new LedPlayMeterClient(http);
        genuine.UseConnection(http.BaseAddress!.ToString(), paired.DeviceId, paired.Secret);
        // The genuine secret passes here, so the 401 at the end can only come from the revocation.
        Assert.True((await genuine.StatusAsync()).Ok);
        using (var scope = app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<Mobile>();
            // The row is found by its "#id" text; its button only asks, and the revoke happens
            // after Confirm.
            page.FindAll("tr").Single(r => r.TextContent.Contains($"#{paired.DeviceId}")).QuerySelector("button")!.Click();
            page.FindAll("button").Single(b => b.TextContent.Contains("Confirm")).Click();
            // The page shows "Revoked" only after the revoke completes, so the test waits before
            // calling the API again.
            page.WaitForAssertion(() => Assert.Contains("Revoked", page.Markup));
        }
        Assert.Equal(ApiError.Unauthorized, (await genuine.StatusAsync()).Error);
    }
}
