/*
 * Maps the domain entities onto one EF Core context. Each DbSet property calls Set<T>() rather
 * than holding a field. The few model settings that differ from convention go in OnModelCreating.
 * A model-wide convention sends every DateTimeOffset property through the nested converter.
 */
using LedPlayer.Domain;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Infrastructure.Data;

/// <summary>
/// SQLite database of the player. Table names are the DbSet names (SchemaMigrator relies on them);
/// DateTimeOffset values are stored as Unix milliseconds so they sort and filter in SQL.
/// </summary>
public class LedPlayerDbContext : DbContext
{
    public LedPlayerDbContext(DbContextOptions<LedPlayerDbContext> options) : base(options) { }

    public DbSet<Advertiser> Advertisers => Set<Advertiser>();
    public DbSet<AppConfig> AppConfigs => Set<AppConfig>();
    public DbSet<AppFont> AppFonts => Set<AppFont>();
    public DbSet<Campaign> Campaigns => Set<Campaign>();
    public DbSet<DataSource> DataSources => Set<DataSource>();
    public DbSet<DemoUser> DemoUsers => Set<DemoUser>();
    public DbSet<DeviceController> DeviceControllers => Set<DeviceController>();
    public DbSet<GraphicPreset> GraphicPresets => Set<GraphicPreset>();
    public DbSet<HtmlSource> HtmlSources => Set<HtmlSource>();
    public DbSet<LicenseState> LicenseStates => Set<LicenseState>();
    public DbSet<MatchEvent> MatchEvents => Set<MatchEvent>();
    public DbSet<MediaAsset> MediaAssets => Set<MediaAsset>();
    public DbSet<MediaPlayback> MediaPlaybacks => Set<MediaPlayback>();
    public DbSet<PairedDevice> PairedDevices => Set<PairedDevice>();
    public DbSet<PanelLock> PanelLocks => Set<PanelLock>();
    public DbSet<PerimeterConfig> PerimeterConfigs => Set<PerimeterConfig>();
    public DbSet<PlaybackEvent> PlaybackEvents => Set<PlaybackEvent>();
    public DbSet<Playlist> Playlists => Set<Playlist>();
    public DbSet<PlaylistItem> PlaylistItems => Set<PlaylistItem>();
    public DbSet<Scene> Scenes => Set<Scene>();
    public DbSet<SceneItem> SceneItems => Set<SceneItem>();
    public DbSet<ScheduleRule> ScheduleRules => Set<ScheduleRule>();
    public DbSet<Segment> Segments => Set<Segment>();
    public DbSet<SystemLog> SystemLogs => Set<SystemLog>();
    public DbSet<Team> Teams => Set<Team>();
    public DbSet<TeamPlayer> TeamPlayers => Set<TeamPlayer>();
    public DbSet<TickerPreset> TickerPresets => Set<TickerPreset>();
    public DbSet<UiSetting> UiSettings => Set<UiSetting>();

    /// <summary>
    /// As a convention, the converter reaches every DateTimeOffset property of every entity,
    /// including ones added later, with no per-property mapping.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        b.Properties<DateTimeOffset>().HaveConversion<UnixMillisConverter>();
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // UiSetting rows are keyed by their Key property instead of a conventional Id.
        b.Entity<UiSetting>().HasKey(s => s.Key);
        // The database never generates AppConfig ids, so a new AppConfig row must have its Id set
        // by the caller before it is saved.
        b.Entity<AppConfig>().Property(c => c.Id).ValueGeneratedNever();
        // A second DemoUser with an Email already stored fails on save because of this unique
        // index.
        b.Entity<DemoUser>().HasIndex(u => u.Email).IsUnique();
    }

    private sealed class UnixMillisConverter : Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<DateTimeOffset, long>
    {
        /// <summary>
        /// Reading back uses FromUnixTimeMilliseconds, which yields offset zero. A value written
        /// with a +02:00 offset therefore returns as the same instant at UTC, and ticks below one
        /// millisecond are dropped.
        /// </summary>
        public UnixMillisConverter() : base(v => v.ToUnixTimeMilliseconds(), v => DateTimeOffset.FromUnixTimeMilliseconds(v)) { }
    }
}
