using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Application-wide gating policy — the single place every UI screen and
/// command handler asks before allowing an action.
///
/// Resolution order:
///   1. Licensed at all?  If not -> <see cref="Entitlements.Unlicensed"/>.
///   2. Trial token or "TRIAL" license key (or a trial master plan)
///      -> Trial flag set.
///   3. Otherwise restore the customer's exact entitlements (mods, limits,
///      expiry) from the token payload so they keep what they paid for; a
///      group-license node without its own payload uses the master's plan.
///
/// GetAsync caches the snapshot for a few seconds, shared by all instances;
/// call Invalidate after the license changes. Keep this class pure policy;
/// persistence and crypto live in LicenseService.
/// </summary>
public sealed class EntitlementsService : IEntitlementsService
{
    private readonly ILicenseService _license;
    private readonly LedPlayerDbContext _db;
    /// <summary>
    /// Static, so one snapshot is shared by every instance of the service, not just the current
    /// one.
    /// </summary>
    private static Entitlements? _cached;
    private static DateTimeOffset _cachedAt;
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(10);
    private readonly LedPlayer.Infrastructure.Services.RedundancyRuntime _redundancy;
    private static readonly object _gate = new();

    public EntitlementsService(ILicenseService license, LedPlayerDbContext db,
        LedPlayer.Infrastructure.Services.RedundancyRuntime redundancy)
    { _license = license; _db = db; _redundancy = redundancy; }

    public void Invalidate()
    {
        // Clearing the snapshot makes the next GetAsync rebuild it at once instead of waiting out
        // the ten seconds.
        lock (_gate) _cached = null;
    }

    public async Task<Entitlements> GetAsync(CancellationToken ct = default)
    {
        // The lock guards only the read and the write and is never held across an await.
        lock (_gate)
            if (_cached is not null && DateTimeOffset.UtcNow - _cachedAt < CacheFor)
                return _cached;

        // Built outside the lock, so callers that miss at the same time may each build a snapshot;
        // the last one stored wins.
        var built = await BuildAsync(ct);

        lock (_gate) { _cached = built; _cachedAt = DateTimeOffset.UtcNow; }
        return built;
    }

    private async Task<Entitlements> BuildAsync(CancellationToken ct)
    {
        // An unlicensed install returns before the state, token or maintenance is read.
        if (!await _license.IsLicensedAsync(ct)) return Entitlements.Unlicensed;

        var state = await _license.GetStateAsync(ct);
        var token = await _license.GetCurrentTokenAsync(ct);
        var maintenance = await _license.GetMaintenanceAsync(ct);

        // When a token exists, its trial flag decides even if the stored key is "TRIAL"; the key
        // is checked only without a token.
        bool trial = token?.trial ?? state.LicenseKey == "TRIAL";

        // Group license: node operators have no personal payload, but the master's signed
        // plan (already past QuickCheck and delegation gates) is authoritative for their limits.
        var masterPlan = token is null && state.Kind == LicenseKind.MasterWithBackup
            ? _redundancy.MasterPlan : null;

        // Token values win field by field, then the master plan; a limit left null means no cap,
        // since CapacityUsage never reports over a null limit.
        return new Entitlements(
            Licensed: true,
            Trial: trial || (masterPlan?.Trial ?? false),
            Kind: state.Kind,
            MaxVideos: token?.vids ?? masterPlan?.Vids,
            MaxMegapixels: token?.mp ?? masterPlan?.Mp,
            MaxSquareMeters: token?.m2 ?? masterPlan?.M2,
            Modules: token?.mods ?? masterPlan?.Mods,
            ValidUntil: token?.exp is { } exp ? DateTimeOffset.FromUnixTimeSeconds(exp) : state.ValidUntil,
            Maintenance: maintenance);
    }

    public async Task<CapacityUsage> GetCapacityAsync(CancellationToken ct = default)
    {
        var plan = await GetAsync(ct);
        var configs = await _db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments)
            .ToListAsync(ct);
        // Example: a 384×96 px cabinet in 10 cabinets is 368,640 px, or 0.37 MP.
        double usedMp = configs.Sum(Pixels) / 1_000_000.0;
        double usedM2 = configs.Sum(c =>
        {
            // A pitch of zero or less counts as 10 mm, so an unset pitch still adds area.
            int pitch = c.PixelPitchMm > 0 ? c.PixelPitchMm : 10;
            // Pixels times pitch squared gives mm². Example: 368,640 px at 10 mm is 36,864,000
            // mm², or 36.86 m² after dividing by 1,000,000.
            return Pixels(c) * pitch * pitch;
        }) / 1_000_000.0;
        // Counts every stored video, whatever its size.
        int videos = await _db.MediaAssets.CountAsync(m => m.Kind == MediaKind.Video, ct);
        return new CapacityUsage(usedMp, usedM2, videos, plan);
    }

    private static double Pixels(PerimeterConfig c) => (double)c.CabinetWidthPx * c.CabinetHeightPx *
        c.Segments.Sum(s => s.CabinetCount);
}

public sealed record CapacityUsage(double UsedMp, double UsedM2, int VideoCount, Entitlements Plan)
{
    /// <summary>
    /// Panel usage may exceed a limit by up to 0.05 MP or m² before it counts as over; the video
    /// count has no slack.
    /// </summary>
    private const double Tolerance = 0.05;
    public bool OverMp => Plan.MaxMegapixels is { } limit && UsedMp > limit + Tolerance;
    public bool OverM2 => Plan.MaxSquareMeters is { } limit && UsedM2 > limit + Tolerance;
    public bool OverVideos => Plan.MaxVideos is { } limit && VideoCount > limit;
    public bool OverPanelCapacity => OverMp || OverM2;
}
