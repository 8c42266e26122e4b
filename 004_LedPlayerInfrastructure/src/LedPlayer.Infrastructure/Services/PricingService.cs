namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Cenové tiery podle rozlišení obrazovky v megapixelech (cena v USD).
///
/// Tier matching = první tier, u kterého platí <c>MaxMegapixels == null || mp &lt;= MaxMegapixels</c>;
/// poslední (ultra) je catch-all s <c>MaxMegapixels == null</c>.
/// <c>BackupPcMultiplier</c> je násobitel ceny pro záložní PC.
/// </summary>

public sealed record PricingTier(string Key, double? MaxMegapixels, decimal Usd)
{
    /// <summary>
    /// A null limit covers every value. The bound is inclusive, so exactly 0.6 MP still falls in
    /// basic.
    /// </summary>
    public bool Covers(double mp) => !MaxMegapixels.HasValue || mp <= MaxMegapixels.Value;
}

public record PricingPlan
{
    public IReadOnlyList<PricingTier> Tiers { get; init; }
    public double BackupPcMultiplier { get; init; }

    public PricingTier TierFor(double mp)
        => Tiers.FirstOrDefault(t => t.Covers(mp)) ?? Tiers[^1];

    public PricingPlan()
    {
        Tiers = new[]
        {
            new PricingTier("basic",    0.6, 600m),
            new PricingTier("standard", 2.5, 1200m),
            new PricingTier("pro",      5.0, 2000m),
            new PricingTier("ultra",    null, 3000m),
        };
        BackupPcMultiplier = 0.5;
    }

    public static PricingPlan Default { get; } = new PricingPlan();
}

public record PricingInput
{
    public long TotalPixels { get; init; }
    public double PixelPitchMm { get; init; }
    public bool BackupPc { get; init; }
}
