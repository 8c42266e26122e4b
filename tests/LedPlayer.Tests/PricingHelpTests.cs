/*
 * PricingCalculator is checked on both sides of each tier limit: 600,000 px is basic at $600, one
 * more pixel is standard at $1,200, 5,000,000 is pro at $2,000 and 5,000,001 is ultra at $3,000.
 * The Pricing page is then checked on a saved field. The Help page is checked against a
 * LangSelector rendered in the same bUnit context.
 */
using Bunit;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Components.Shared;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

/// <summary>/pricing quotes the package of a saved field's pixels; /help follows the language switch.</summary>
public class PricingHelpTests(LedPlayerFactory app) : IClassFixture<LedPlayerFactory>
{
    [Theory]
    [InlineData(600_000, "basic", 600)]
    [InlineData(600_001, "standard", 1200)]
    [InlineData(5_000_000, "pro", 2000)]
    [InlineData(5_000_001, "ultra", 3000)]
    public void PackageIsTheSmallestTierCoveringThePixels(long pixels, string tier, int usd)
    {
        var q = PricingCalculator.Quote(new PricingInput { TotalPixels = pixels, PixelPitchMm = 10 });
        // Total is decimal, so the int price is cast for the tuple comparison.
        Assert.Equal((tier, (decimal)usd), (q.TierKey, q.Total));
        var withBackup = PricingCalculator.Quote(new PricingInput { TotalPixels = pixels, PixelPitchMm = 10, BackupPc = true });
        // A backup PC adds half the package price; for example basic goes from $600 to $900.
        Assert.Equal(usd * 1.5m, withBackup.Total);
        // The area follows from the pixel count at the given pitch, checked to 6 decimal places.
        Assert.Equal(pixels / 10_000.0, withBackup.SquareMeters, 6);   // 10 mm pitch: 10,000 px per m²
    }

    [Fact]
    public async Task PricingPageQuotesTheSavedFieldsPackage()
    {
        int id;
        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
            // This field's pixel count lies between 600,001 and 5,000,000, which is the standard
            // tier.
            var field = new PerimeterConfig { Name = "Arena", CabinetWidthPx = 192, CabinetHeightPx = 96, Segments = { new Segment { CabinetCount = 50, Label = "Front" } } };
            db.PerimeterConfigs.Add(field);
            await db.SaveChangesAsync();
            id = field.Id;
        }
        using (var scope = app.Services.CreateScope())
        using (var ctx = new BunitContext())
        {
            // The page resolves its services from the app's scope through the fallback provider,
            // so it can list the field just saved.
            ctx.Services.AddFallbackServiceProvider(scope.ServiceProvider);
            var page = ctx.Render<Pricing>();
            page.Find("select").Change(id.ToString());
            Assert.Contains("921,600", page.Markup);   // 192 × 96 × 50 px
            Assert.Contains("Standard package", page.Markup);
            page.Find("input[type=checkbox]").Change(true);
            // The first checkbox adds the backup PC: $1,200 × 1.5 = $1,800.
            Assert.Contains("$1,800", page.Markup);
        }
    }

    [Theory]
    [InlineData("de", "1. Ersteinrichtung")]
    [InlineData("es", "Esta página de ayuda se muestra actualmente en inglés")]   // no Spanish guide: the English one, with a note
    public void HelpFollowsTheLanguageSwitch(string lang, string text)
    {
        using var scope = app.Services.CreateScope();
        using var ctx = Context(scope);
        // The selector and Help share one context, so the language change has to reach Help
        // through the services they both resolve.
        var switcher = ctx.Render<LangSelector>();
        var help = ctx.Render<Help>();

        switcher.Find("select").Change(lang);

        help.WaitForAssertion(() => Assert.Contains(text, help.Markup));
        // Both languages have 21 sections, so the Spanish case shows the whole English guide and
        // not a shortened one.
        Assert.Equal(21, help.FindAll(".help-body section[id]").Count);
    }
}
