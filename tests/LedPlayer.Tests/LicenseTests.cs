/*
 * Tests licensing through the license page and ILicenseService, with the trial marker and the
 * licence vault replaced. MemoryGuard holds one trial start that a test can preset and read, and
 * NoVault stores nothing. Token builds tokens in the wire format but signs them with a freshly
 * generated P-256 key, so every such token fails verification. The key id decides which refusal is
 * reported. Each test builds its own factory through App.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bunit;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Pages;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>
/// The /license page: machine id shown, the trial started, a token signed by anyone but the
/// vendor refused. The trial marker and the licence vault normally live outside the data folder
/// (ProgramData, the user profile): here they are kept in memory, so no test uses up this
/// machine's trial.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// The same guard object is registered and kept by the test, so the trial start that the
    /// program writes is visible to it.
    /// </summary>
    private static LedPlayerFactory App(MemoryGuard guard) => new()
    {
        TestServices = s => s.AddSingleton<ITrialGuard>(guard).AddSingleton<ILicenseVault, NoVault>()
    };

    [Fact]
    public async Task PageShowsTheMachineIdStartsTheTrialAndRefusesAForeignToken()
    {
        var guard = new MemoryGuard();
        using var app = App(guard);
        using var scope = app.Services.CreateScope();
        using var ctx = Context(scope);
        var fp = app.Services.GetRequiredService<IMachineFingerprintService>().GetFingerprint();

        var page = ctx.Render<License>();
        page.WaitForAssertion(() => Assert.Contains(page.FindAll("input[readonly]"), i => i.GetAttribute("value") == fp));
        // With key id k1 the refusal is BadSignature; with k9, in the next test, it is UnknownKey.
        page.Find("input[placeholder='eyJ….MEUC…']").Change(Token(fp, "k1", ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        page.FindAll("button").Single(b => b.TextContent.Trim() == "Apply").Click();
        page.WaitForAssertion(() => Assert.Contains("could not be applied: BadSignature", page.Markup));

        page.FindAll("button").Single(b => b.TextContent.Contains("Start trial")).Click();
        page.WaitForAssertion(() => Assert.Contains("30 days left", page.Markup));
        Assert.True(guard.Start.HasValue);
        // The running trial counts as a local licence.
        Assert.True(await scope.ServiceProvider.GetRequiredService<ILicenseService>().IsLocallyLicensedAsync());
    }

    [Fact]
    public async Task TokensNotFromTheVendorKeyAreRefused()
    {
        using var app = App(new MemoryGuard());
        using var scope = app.Services.CreateScope();
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        var fp = license.GetMachineFingerprint();

        Assert.Equal("UnknownKey", (await license.ActivateFromTokenAsync(Token(fp, "k9", ECDsa.Create(ECCurve.NamedCurves.nistP256)))).message);
        // A string without the token's shape is reported as BadFormat, and none of the refusals
        // licenses the machine.
        Assert.Equal("BadFormat", (await license.ActivateFromTokenAsync("LPM-not-a-token")).message);
        Assert.False(await license.IsLocallyLicensedAsync());
    }

    [Theory]
    [InlineData(5, true)]     // started 5 days ago on this machine: the same trial comes back, not a new one
    [InlineData(40, false)]   // ran out: never again
    public async Task TrialStartsOncePerMachine(int daysAgo, bool resumed)
    {
        var start = DateTimeOffset.UtcNow.AddDays(-daysAgo);
        using var app = App(new MemoryGuard { Start = start });
        using var scope = app.Services.CreateScope();
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();

        var (ok, _) = await license.StartTrialAsync();

        Assert.Equal(resumed, ok);
        Assert.Equal(resumed, await license.IsLocallyLicensedAsync());
        // A resumed trial ends 30 days after its first start, not after this call. Seconds are
        // compared so that sub-second precision is dropped.
        if (resumed) Assert.Equal(start.AddDays(30).ToUnixTimeSeconds(), (await license.GetStateAsync()).ValidUntil!.Value.ToUnixTimeSeconds());
    }

    /// <summary>A token in the vendor's wire format, signed with <paramref name="key"/>.</summary>
    private static string Token(string fp, string kid, ECDsa key)
    {
        // The JSON body is base64url-encoded: padding is trimmed, and + and / are swapped for -
        // and _.
        var body = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1, fp, tier = "pro", trial = false, holder = "Mallory", iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), exp = (long?)null, kid
        })).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The signature is SHA-256 ECDSA over the encoded body's ASCII bytes, in the fixed-size
        // r‖s form rather than DER. It is then base64url-encoded the same way as the body.
        var sig = key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return body + "." + Convert.ToBase64String(sig).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private sealed class MemoryGuard : ITrialGuard
    {
        /// <summary>
        /// Null means no trial has been started on this machine.
        /// </summary>
        public DateTimeOffset? Start;
        public bool IsConsumed(IReadOnlyCollection<string> fingerprints) => Start.HasValue;
        /// <summary>
        /// Fingerprints are ignored: one trial start stands for every machine id.
        /// </summary>
        public bool TryReadConsumed(IReadOnlyCollection<string> fingerprints, out DateTimeOffset startedAt)
        {
            // When no trial exists, the out value is default and must not be used.
            startedAt = Start ?? default;
            return Start.HasValue;
        }
        public void MarkConsumed(IReadOnlyCollection<string> fingerprints, DateTimeOffset startedAt) => Start = startedAt;
    }

    private sealed class NoVault : ILicenseVault
    {
        public void Save(Dictionary<string, JsonElement> row, IReadOnlyCollection<string> fingerprints) { }
        public Dictionary<string, JsonElement>? Load(IReadOnlyCollection<string> fingerprints) => null;
        public void Clear() { }
    }
}
