/*
 * Turns a display's total pixel count and pixel pitch into megapixels and square meters, then
 * prices it through a PricingPlan (the default plan when none is passed). The tier is chosen from
 * megapixels alone, and the quote lists the tier package plus an optional backup-PC line priced as
 * a multiple of that tier.
 */
namespace LedPlayer.Infrastructure.Services;

public record PricingLine(string Key, decimal Amount);

public record PricingQuote
{
    public double Megapixels { get; init; }
    public double SquareMeters { get; init; }
    public string TierKey { get; init; } = "basic";
    public double? LicensedMegapixels { get; init; }
    public IReadOnlyList<PricingLine> Lines { get; init; } = Array.Empty<PricingLine>();
    public decimal Total { get; init; }
}

public static class PricingCalculator
{
    public static double Megapixels(long totalPixels) => totalPixels / 1_000_000.0;

    public static double SquareMeters(long totalPixels, double pitchMm)
        => totalPixels * pitchMm * pitchMm / 1_000_000.0;

    public static string SuggestTier(double mp, PricingPlan? plan = null)
        => (plan ?? PricingPlan.Default).TierFor(mp).Key;

    public static PricingQuote Quote(PricingInput input, PricingPlan? plan = null)
    {
        plan ??= PricingPlan.Default;
        var mp = Megapixels(input.TotalPixels);
        var sqm = SquareMeters(input.TotalPixels, input.PixelPitchMm);

        var tier = plan.TierFor(mp);
        var lines = new List<PricingLine> { new("pkg_" + tier.Key, tier.Usd) };
        var total = tier.Usd;

        if (input.BackupPc)
        {
            // The backup price is rounded to whole units with the default to-even midpoint rule;
            // for example, a tier of 1000 with multiplier 0.5 gives 500.
            var b = Math.Round(tier.Usd * (decimal)plan.BackupPcMultiplier, 0);
            lines.Add(new PricingLine("backup_pc", b));
            total += b;
        }

        return new PricingQuote
        {
            Megapixels = mp,
            SquareMeters = sqm,
            TierKey = tier.Key,
            LicensedMegapixels = tier.MaxMegapixels,
            Lines = lines,
            Total = total
        };
    }
}
