/*
 * Wires the Infrastructure layer into the dependency container. It binds five configuration
 * sections to options types and registers a SQLite context whose file path goes through
 * PathResolver. Services are added either as singletons shared for the app's lifetime or as scoped
 * services created per scope. NormalizationWorker is registered as a hosted service, so the host
 * starts and stops it.
 */
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace LedPlayer.Infrastructure;

public static class DependencyInjection
{
    /// <summary>Registers the database, the settings sections and every Infrastructure service.</summary>
    public static IServiceCollection AddLedPlayerInfrastructure(this IServiceCollection services, IConfiguration config)
    {
        services.Configure<AuthOptions>(config.GetSection("Auth"));
        services.Configure<SmtpOptions>(config.GetSection("Smtp"));
        services.Configure<HtmlRenderOptions>(config.GetSection("Html"));
        services.Configure<FfmpegOptions>(config.GetSection("Ffmpeg"));
        services.Configure<StorageOptions>(config.GetSection("Storage"));

        services.AddSingleton<PathResolver>();
        // The options lambda runs whenever a context is built, and it resolves PathResolver from
        // that provider, so PathResolver must stay registered.
        services.AddDbContext<LedPlayerDbContext>((sp, o) =>
        {
            // The "Default" connection string is used when present; otherwise a bare "Data
            // Source=ledplayer.db" is used. Any other keys in the string are kept.
            var cs = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(
                config.GetConnectionString("Default") ?? "Data Source=ledplayer.db");
            // Only the Data Source value is rewritten by PathResolver.Resolve; ledplayer.db is the
            // fallback when the string has no Data Source.
            cs.DataSource = sp.GetRequiredService<PathResolver>().Resolve(cs.DataSource ?? "ledplayer.db");
            o.UseSqlite(cs.ToString());
        });

        services.AddHttpClient();
        services.AddSingleton<RedundancyRuntime>();
        services.AddSingleton<SystemLogService>();
        services.AddSingleton<ContentFingerprintService>();
        services.AddSingleton<MediaStorageService>();
        services.AddSingleton<FfmpegService>();
        services.AddSingleton<NormalizationQueue>();
        services.AddHostedService<NormalizationWorker>();
        services.AddSingleton<HtmlRenderService>();
        services.AddSingleton<MathCaptcha>();
        services.AddSingleton<LicenseKeyRing>();
        services.AddSingleton<IMachineFingerprintService, MachineFingerprintService>();
        services.AddSingleton<ILicenseVault, LicenseVault>();
        services.AddSingleton<ITrialGuard, TrialGuard>();
        services.AddSingleton<SmtpSecretLoader>();
        services.AddSingleton<IEmailSender, SmtpEmailSender>();
        services.AddSingleton<LedPlayer.Infrastructure.Devices.ILedDeviceClientFactory, LedPlayer.Infrastructure.Devices.LedDeviceClientFactory>();

        // These live as long as the scope that resolved them, which is the same lifetime
        // AddDbContext gives LedPlayerDbContext by default.
        services.AddScoped<ILicenseService, LicenseService>();
        services.AddScoped<IEntitlementsService, EntitlementsService>();
        services.AddScoped<MediaIngestService>();
        services.AddScoped<BackupService>();
        services.AddScoped<DemoAuthService>();
        return services;
    }
}
