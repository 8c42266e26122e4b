using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using LedPlayer.Domain;
using LedPlayer.Infrastructure;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Api;
using LedPlayer.Web.Auth;
using LedPlayer.Web.Components;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;
using LedPlayer.Web.Services.Redundancy;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

// --console → görünür konsol (Ctrl+C).
if (args.Contains("--console"))
    NativeMethods.AllocConsole();

var builder = WebApplication.CreateBuilder(args);
// Static web assets (framework scripts, wwwroot) also when run from the build output, not only in Development.
builder.WebHost.UseStaticWebAssets();

// In Development (dotnet run) the restart wait, process kill and mutex below are all skipped.
if (!builder.Environment.IsDevelopment())
{
    // --await-restart <ebeveynPid>: uygulama-içi yeniden başlatma —
    // ebeveyn (eski örnek) çıkana kadar bekle; mutex/portu o serbest bırakınca başla.
    var awaitIdx = Array.IndexOf(args, "--await-restart");
    // This runs only when a parsable pid follows the flag. It waits at most 30 s; if the parent is
    // still alive after that, the port checks below take over.
    if (awaitIdx >= 0 && awaitIdx + 1 < args.Length
        && int.TryParse(args[awaitIdx + 1], out var awaitPid))
        AwaitParentExit(awaitPid, TimeSpan.FromSeconds(30));
}

var listenUrl = ResolveListenUrl(builder.Configuration);
var port = GetListenPort(listenUrl);

// Açılışta çift-çalışan koruması: port dolu + loopback'te LedPlayMeter yanıt
// veriyorsa → ikinci örnek paneli tarayıcıda açıp hemen çıkar.
if (!builder.Environment.IsDevelopment() && IsPortInUse(port))
{
    // Detection relies on the X-Robots-Tag header that the middleware below adds to every
    // response. Without that header a running copy would look foreign and be killed.
    if (IsLedPlayMeterListening(port))
    {
        if (!args.Contains("--no-browser"))
            OpenUrlInBrowser(listenUrl);
        return; // ikinci kopya — mevcut örnek çalışıyor
    }

    // Yanıt vermeyen eski LedPlayMeter kopyalarını kapat, portun boşalmasını bekle.
    KillLedPlayMeterProcesses();
    WaitForPortFree(port, TimeSpan.FromSeconds(15));
}

// Tek-örnek kilidi: ikinci örnek paneli tarayıcıda açıp çıkar.
// Development'ta (dotnet run) atlanır.
Mutex? instanceLock = null;
if (!builder.Environment.IsDevelopment())
{
    bool createdNew = true;
    // initiallyOwned: true → kilidi bu süreç edinir.
    instanceLock = new Mutex(true, $"LedPlayMeter.SingleInstance.{port}", out createdNew);
    if (!createdNew)
    {
        if (!args.Contains("--no-browser"))
            OpenUrlInBrowser(ResolveListenUrl(builder.Configuration));
        return;
    }
}

// The database path is resolved before any DbContext exists, because a pending restore replaces
// the file.
var dbPath = new PathResolver(builder.Environment)
    .Resolve(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder(
        builder.Configuration.GetConnectionString("Default") ?? "Data Source=ledplayer.db").DataSource
        ?? "ledplayer.db");

string? restoreNote = null;
bool restoreApplied = false;
PendingRestoreInfo? pendingRestoreInfo = null;
string? dbIntegrityIssue = null;
bool licenseRestoreFailed = false;
bool licenseRestoredFromVault = false;

// DB açılmadan önce bekleyen geri yüklemeyi uygula (SQLite dosyası kilitlenmeden).
if (PendingRestore.IsPending(dbPath))
{
    // A failed restore does not stop startup; the note is logged once the database is opened.
    restoreApplied = PendingRestore.Apply(dbPath, out var restoreError);
    restoreNote = restoreApplied
        ? $"Bekleyen geri yükleme uygulandı → {dbPath} (öncesi: {dbPath}.pre-restore)"
        : "Bekleyen geri yükleme UYGULANAMADI: " + restoreError;
}

// The short timeout keeps shutdown quick; an in-app restart waits for this process to exit.
builder.Host.ConfigureHostOptions(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));

// Büyük medya yüklemeleri (4 GB'a kadar).
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 4L * 1024 * 1024 * 1024);
// These limits match Kestrel's body limit of 4 × 1024³ = 4,294,967,296 bytes. Either limit alone
// would cap multipart uploads lower.
builder.Services.Configure<FormOptions>(o =>
{
    o.MultipartBodyLengthLimit = 4L * 1024 * 1024 * 1024;
    o.ValueLengthLimit = int.MaxValue;
    o.MultipartHeadersLengthLimit = int.MaxValue;
});

// 500 × 1024 × 1024 = 524,288,000 bytes per message on the Blazor circuit hub. The same limit is
// set for PlayerHub by AddSignalR below.
builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents()
    .AddHubOptions(o => o.MaximumReceiveMessageSize = 500 * 1024 * 1024);

builder.Services.AddLedPlayerInfrastructure(builder.Configuration);
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 500 * 1024 * 1024);

builder.Services.AddSingleton<PlayerStateService>();
builder.Services.AddSingleton<IPlayoutActivityProbe, PlayoutActivityProbe>();
builder.Services.AddSingleton<IAppRestarter, AppRestarter>();
builder.Services.AddScoped<DemoContentService>();
builder.Services.AddSingleton<RedundancySyncService>();
builder.Services.AddHostedService<RedundancyHostedService>();
builder.Services.AddScoped<TakeoverService>();
builder.Services.AddSingleton<ServerUrlService>();
builder.Services.AddScoped<HtmlAssetService>();
builder.Services.AddScoped<DataSourceService>();
builder.Services.AddHostedService<HtmlRefreshHostedService>();
builder.Services.AddScoped<GraphicAssetService>();
builder.Services.AddScoped<GoogleFontsService>();
builder.Services.AddSingleton<SchedulerState>();
builder.Services.AddHostedService<SchedulerHostedService>();
builder.Services.AddSingleton<RuntimeAuth>();
builder.Services.AddSingleton<PlayoutCommands>();
builder.Services.AddSingleton<DevicePairingService>();
builder.Services.AddHostedService<ControllerBroadcastService>();
builder.Services.AddHostedService<LicenseWatchdogService>();
builder.Services.AddScoped<ILocalization, Localization>();

// Oturum çerezleri yeniden başlatmada geçerli kalsın: anahtarlar kalıcı klasörde.
var keysDir = Environment.ExpandEnvironmentVariables("%PROGRAMDATA%\\LedPlayer\\dpkeys");
// If PROGRAMDATA is unset, the %PROGRAMDATA% token stays unexpanded, so the keys go beside the
// executable instead.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROGRAMDATA")))
    keysDir = Path.Combine(AppContext.BaseDirectory, "dpkeys");
Directory.CreateDirectory(keysDir);
// The fixed application name and persisted keys let auth cookies issued before a restart still be
// decrypted.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(keysDir))
    .SetApplicationName("LedPlayer");

builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        o.Cookie.Name = "ledplayer.auth";
        o.Cookie.HttpOnly = true;
        o.Cookie.SameSite = SameSiteMode.Lax;
        o.LoginPath = "/login";
        o.LogoutPath = "/auth/logout";
        // The 30 days restart on activity because of sliding expiration.
        o.ExpireTimeSpan = TimeSpan.FromDays(30);
        o.SlidingExpiration = true;
    });
builder.Services.AddAuthorization();
builder.Services.AddCascadingAuthenticationState();
builder.Services.AddHttpContextAccessor();

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
    var dbFile = ((Microsoft.Data.Sqlite.SqliteConnection)db.Database.GetDbConnection()).DataSource;
    var dbDir = Path.GetDirectoryName(dbFile);
    // Creating the folder lets SQLite create the database file on first run.
    if (!string.IsNullOrEmpty(dbDir))
        Directory.CreateDirectory(dbDir);
    app.Logger.LogInformation("Veritabanı: {Path}", dbFile);
    if (restoreNote is not null)
        app.Logger.LogInformation("{Note}", restoreNote);

    // Schema migration runs before the integrity check and the license write below, both of which
    // read the migrated tables.
    SchemaMigrator.Apply(db);
    // WAL, as the backup (wal_checkpoint) and PendingRestore (-wal/-shm) expect: page saves and the system log writer overlap.
    db.Database.ExecuteSqlRaw("PRAGMA journal_mode=WAL;");

    dbIntegrityIssue = CheckDatabaseIntegrity(db);
    // A failed check does not stop startup; ApplicationStarted also records it in the system log.
    if (dbIntegrityIssue is not null)
        app.Logger.LogError("Veritabanı bütünlük denetimi BAŞARISIZ: {Issue}", dbIntegrityIssue);

    // Geri yüklemeyle gelen lisans satırını yeni DB'ye yaz.
    if (restoreApplied)
    {
        pendingRestoreInfo = PendingRestore.ReadInfo(dbFile);
        if (pendingRestoreInfo is not null)
        {
            var licenseOk = true;
            if (pendingRestoreInfo.License is not null)
            {
                try
                {
                    licenseOk = PendingRestore.WriteLicenseRaw(dbFile, pendingRestoreInfo.License);
                    if (!licenseOk)
                        app.Logger.LogError("Geri yükleme sonrası lisans satırı yazılamadı (uygun kolon yok).");
                }
                catch (Exception ex)
                {
                    licenseOk = false;
                    app.Logger.LogError(ex, "Geri yükleme sonrası lisans satırı yazılamadı");
                }
            }
            // Restore info is cleared only when there was no license row or it was written.
            // Otherwise the failure is reported at startup.
            if (licenseOk)
                PendingRestore.ClearInfo(dbFile);
            else
                licenseRestoreFailed = true;
        }
    }

    // This runs on every start; the QuickActionsReset flag limits the full reset to once.
    EnsureQuickActions(db);

    var runtimeAuth = scope.ServiceProvider.GetRequiredService<RuntimeAuth>();
    var authOptions = scope.ServiceProvider.GetRequiredService<IOptions<AuthOptions>>().Value;
    // Login required in configuration overrides the database flags. Otherwise the first run
    // inserts AppConfig row 1 with setup not completed.
    if (authOptions.RequireLogin)
    {
        runtimeAuth.SetupCompleted = true;
        runtimeAuth.RequireLogin = true;
    }
    else
    {
        var appConfig = db.AppConfigs.FirstOrDefault();
        if (appConfig is null)
        {
            appConfig = new AppConfig { Id = 1, SetupCompleted = false, RequirePassword = false };
            db.AppConfigs.Add(appConfig);
            db.SaveChanges();
        }
        runtimeAuth.SetupCompleted = appConfig.SetupCompleted;
        runtimeAuth.RequireLogin = appConfig.RequirePassword;
    }

    var redundancy = scope.ServiceProvider.GetRequiredService<RedundancyRuntime>();
    var redundancyConfig = db.AppConfigs.AsNoTracking().FirstOrDefault();
    if (redundancyConfig is not null)
        redundancy.Load(redundancyConfig);

    try
    {
        var license = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        // Order: vault restore, then trial marker, then vault snapshot. A failure in any step is
        // logged as a warning and startup continues.
        if (await license.RestoreFromVaultAsync())
        {
            licenseRestoredFromVault = true;
            app.Logger.LogInformation("Lisans DB-dışı kasadan (.lplic) geri yüklendi.");
        }
        if (await license.RestoreTrialFromMarkerAsync())
            app.Logger.LogInformation("Süren deneme .lpmeta işaretinden geri yüklendi.");
        await license.EnsureVaultSnapshotAsync();
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning(ex, "Deneme işaretinden geri yükleme başarısız oldu");
    }
}

// Açılışta filigran tutarlılığı ve eksik küçük resimlerin onarımı (arka planda).
_ = Task.Run(async () =>
{
    // This runs concurrently with startup in its own scope, because the startup scope is already
    // disposed. Exceptions are caught so none go unobserved.
    try
    {
        using var scope = app.Services.CreateScope();
        var mediaIngest = scope.ServiceProvider.GetRequiredService<MediaIngestService>();
        await mediaIngest.EnsureWatermarkConsistencyAsync(force: false);
        await mediaIngest.RepairMissingThumbnailsAsync();
    }
    catch (Exception ex)
    {
        app.Logger.LogWarning(ex, "Açılış filigran taraması başarısız oldu");
    }
});

// Arama motoru dizinlemesini engelle: statik dosya yanıtları dahil tüm HTTP cevaplarında.
app.Use(async (ctx, next) =>
{
    // OnStarting adds the header even to responses that later middleware, such as static files,
    // produce or end early. The duplicate-instance check depends on it.
    ctx.Response.OnStarting(() =>
    {
        ctx.Response.Headers["X-Robots-Tag"] = "noindex, nofollow";
        return Task.CompletedTask;
    });
    await next();
});

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
    app.UseHsts();
}
app.UseStatusCodePagesWithReExecute("/not-found", createScopeForStatusCodePages: true);
app.UseHttpsRedirection();

app.UseAuthentication();
app.UseAuthorization();
// Placed after authentication so the login check sees the signed-in user.
app.UseMiddleware<RequireLoginMiddleware>();

// /api/control/* uçları cihaz yetki kapısından geçer.
app.UseWhen(
    ctx => ctx.Request.Path.StartsWithSegments("/api/control"),
    b => b.UseMiddleware<DeviceAuthMiddleware>());

app.UseAntiforgery();
app.MapStaticAssets();

// With several providers, the first one holding a file serves it. A normalized copy therefore
// shadows an original of the same name.
var media = app.Services.GetRequiredService<MediaStorageService>();
// /media → normalized (oynatma) + orijinaller + küçük resimler; ilk bulan sağlayıcı servis eder.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new CompositeFileProvider(
        new PhysicalFileProvider(media.NormalizedDir),
        new PhysicalFileProvider(media.MediaDir),
        new PhysicalFileProvider(media.ThumbnailDir)),
    RequestPath = "/media"
});

// REST Player API — polling fallback (/api/player/state vb.)
app.MapPlayerApi();

// Web tabanlı uygulama kontrolü (/api/control/*).
app.MapAppControlApi();

// Cihaz eşleştirme uçları.
app.MapPairingApi();

// Control API — entegrasyon uçları.
app.MapControlApi();

// Yedekleme / Geri yükleme / Senkronizasyon
app.MapBackupApi();

// Çift kabin redundancy yönetim API'si.
app.MapRedundancyApi();
// Cihaz istatistikleri.
app.MapStatsApi();
// Sistem günlüğü.
app.MapSystemLogApi();
// Raporlama.
app.MapReportApi();
// HTML içerik uçları.
app.MapHtmlApi();
app.MapGraphicApi();   // grafik asset uçları
app.MapFontApi();      // Google Fonts önbellek/katalog uçları
app.MapAuthEndpoints();
app.MapHub<PlayerHub>("/hubs/player");

// Blazor Server (kabin paneli — aynı Kestrel portunda)
app.MapRazorComponents<App>()
   .AddInteractiveServerRenderMode();

// Sunucu açıldığında açılış durumunu sistem günlüğüne yaz.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var startupLog = app.Services.GetRequiredService<SystemLogService>();
    var startupRedundancy = app.Services.GetRequiredService<RedundancyRuntime>();
    startupLog.Info(SystemLogCategory.System, "log.app_started", $"{typeof(Program).Assembly.GetName().Version} — rol: {startupRedundancy.Role}");
    // Geri yükleme uygulandıysa bildir: senkron (`sync` türü) normal işlem olarak bilgi,
    // diğer geri yüklemeler uyarı olarak gösterilir.
    if (pendingRestoreInfo is not null)
    {
        if (pendingRestoreInfo.Kind == "sync")
            startupLog.Info(SystemLogCategory.Sync,   "log.sync_ok",        pendingRestoreInfo.SourceName);
        else
            startupLog.Warn(SystemLogCategory.Backup, "log.restore_applied", pendingRestoreInfo.SourceName);
    }
    if (dbIntegrityIssue is not null)
        startupLog.Error(SystemLogCategory.System, "log.db_corrupt", dbIntegrityIssue);
    if (licenseRestoreFailed)
        startupLog.Error(SystemLogCategory.License, "log.license_restore_failed", pendingRestoreInfo?.SourceName);
    if (licenseRestoredFromVault)
        startupLog.Warn(SystemLogCategory.License, "log.license_vault_restored", null);
});

// App kapanırken log kayıtlarını diske flush et.
app.Lifetime.ApplicationStopping.Register(() =>
{
    // Blocks for up to 2 s, inside the 5 s shutdown timeout set above.
    var stopLog = app.Services.GetRequiredService<SystemLogService>();
    stopLog.Info(SystemLogCategory.System, "log.app_stopping", null);
    // Senkron blokla — process çıkmadan önce kuyruk + dosya yazımı biter
    stopLog.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
});

// Sunucu dinlemeye başlayınca paneli tarayıcıda aç (best-effort).
if (!app.Environment.IsDevelopment() && !args.Contains("--no-browser"))
{
    app.Lifetime.ApplicationStarted.Register(() =>
    {
        // Server addresses are known only after binding, hence this handler.
        var urls = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()
            ?.Addresses;
        // Tarayıcıda çalışan link http:// olarak kalsın — Kestrel'de şifreli dinleme
        // varsa adreslerin sonunda gelir, FirstOrDefault tek başına ona takılırdı.
        var browserUrl = urls?.FirstOrDefault(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                         ?? urls?.FirstOrDefault();
        OpenUrlInBrowser(browserUrl is null ? ResolveListenUrl(app.Configuration) : NormalizeUrl(browserUrl));
    });
}

try
{
    // The catch applies only to address-in-use errors without --no-browser. In every other case
    // the exception propagates.
    app.Run();
}
catch (Exception ex) when (IsAddressInUse(ex) && !args.Contains("--no-browser"))
{
    // Port başka bir program tarafından tutuluyor: kullanıcıyı uyar, paneli aç.
    NativeMethods.MessageBoxW(IntPtr.Zero,
        "LedPlayMeter could not start because TCP port 5216 is in use by another program on this PC (it is not a LedPlayMeter process — those are closed automatically).\n\nPlease close that program, or change the port in appsettings.Production.json, then start LedPlayMeter again.",
        "LedPlayMeter", 0x30 | 0x10000);
    OpenUrlInBrowser(ResolveListenUrl(app.Configuration));
}
// Keeps the mutex reachable until Run returns; if it were collected earlier, the single-instance
// lock could be released.
GC.KeepAlive(instanceLock);

// ---------------------------------------------------------------------------
// Küçük çalışma zamanı yardımcıları
// ---------------------------------------------------------------------------

// SQLite hızlı bütünlük denetimi; sorun yoksa null, varsa bulguları döner.
static string? CheckDatabaseIntegrity(LedPlayerDbContext db)
{
    try
    {
        var connection = db.Database.GetDbConnection();
        var wasOpen = connection.State == System.Data.ConnectionState.Open;
        if (!wasOpen)
            connection.Open();
        try
        {
            using var command = connection.CreateCommand();
            // The (5) caps the error rows at five. A healthy database returns a single "ok" row.
            command.CommandText = "PRAGMA quick_check(5)";
            var problems = new List<string>();
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = reader.IsDBNull(0) ? "" : reader.GetString(0);
                    if (!string.Equals(row, "ok", StringComparison.OrdinalIgnoreCase))
                        problems.Add(row);
                }
            }
            return problems.Count == 0 ? null : string.Join(" | ", problems);
        }
        finally
        {
            // The connection is returned to its prior state so EF's own open/close handling is
            // undisturbed.
            if (!wasOpen)
                connection.Close();
        }
    }
    catch (Exception ex)
    {
        // If the check cannot run, that is reported as an integrity issue too.
        return "quick_check çalıştırılamadı: " + ex.Message;
    }
}

// Hızlı eylem çalma listelerini (GOAL, PENALTY, VAR, RED CARD) bir kez sıfırla / oluştur.
static void EnsureQuickActions(LedPlayerDbContext db)
{
    var config = db.AppConfigs.FirstOrDefault();
    if (config is null)
    {
        config = new AppConfig { Id = 1, SetupCompleted = false, RequirePassword = false };
        db.AppConfigs.Add(config);
    }

    string[] wanted = ["GOAL", "PENALTY", "VAR", "RED CARD"];
    var existing = db.Playlists.Where(p => p.IsQuickAction).ToList();

    // After the one-time reset, existing quick actions keep their names and order; all four are
    // recreated only if none exist. Before the reset, other quick-action playlists are deleted and
    // the four get orders 0–3.
    if (config.QuickActionsReset)
    {
        if (existing.Count > 0)
        {
            // This save persists a config row that may have just been created.
            db.SaveChanges();
            return;
        }
    }
    else
    {
        var stale = existing.Where(p => !wanted.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
        if (stale.Count > 0)
            db.Playlists.RemoveRange(stale);
        existing = existing.Where(p => wanted.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    var order = 0;
    foreach (var name in wanted)
    {
        var playlist = existing.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        if (playlist is null)
        {
            db.Playlists.Add(new Playlist { Name = name, IsQuickAction = true, IsShortcut = false, PanelOrder = order });
        }
        else
        {
            // Renames to canonical casing, e.g. "goal" becomes "GOAL".
            playlist.Name = name;
            playlist.PanelOrder = order;
        }
        order++;
    }

    config.QuickActionsReset = true;
    db.SaveChanges();
}

static string ResolveListenUrl(IConfiguration cfg)
{
    // Kestrel:Endpoints:Http:Url, yoksa urls, yoksa varsayılan.
    var raw = cfg["Kestrel:Endpoints:Http:Url"]
              ?? cfg["urls"]
              ?? "http://localhost:5216";

    // ";" ile ayrılmış birden fazla olası adresten yalnız http:// satırını al
    // (https:// sertifika gerektirir). Yoksa ilk satırı normalize et.
    var candidate = raw.Split(';', StringSplitOptions.RemoveEmptyEntries)
                       .FirstOrDefault(u => u.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    ?? raw;

    return NormalizeUrl(candidate);
}

static string NormalizeUrl(string url) =>
    url.Trim()
       .Replace("0.0.0.0", "localhost")
       .Replace("[::]", "localhost")
       .Replace("+", "localhost");

// URL'den port (parse edilemezse 5216 varsayılan).
static int GetListenPort(string url) =>
    Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Port > 0 ? u.Port : 5216;

// Portta etkin bir TCP dinleyicisi var mı.
static bool IsPortInUse(int port)
{
    try
    {
        return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
            .Any(e => e.Port == port);
    }
    catch
    {
        // If listeners cannot be read, the port is treated as free.
        return false;
    }
}

// Portta yanıt veren prosesin LedPlayMeter olduğunu ispatla (durum ucu; one-shot istemci).
static bool IsLedPlayMeterListening(int port)
{
    // Tries IPv4 loopback, then IPv6, each with a 4 s timeout. No proxy or redirect is used, so
    // only the local listener answers, and only headers are awaited.
    foreach (var host in new[] { "127.0.0.1", "[::1]" })
    {
        try
        {
            using var handler = new System.Net.Http.SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false };
            using var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
            using var resp = client.GetAsync(
                $"http://{host}:{port}/api/player/state",
                System.Net.Http.HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            // Uygulamanın tüm yanıtlarına eklediği X-Robots-Tag başlığı var = dinleyici LedPlayMeter
            return resp.Headers.Contains("X-Robots-Tag");
        }
        catch
        {
            // bu adres dinlemiyordu — diğerini dene
        }
    }
    return false;
}

// Bu süreç dışındaki LedPlayMeter proseslerini (alt süreçleriyle) kapat.
static void KillLedPlayMeterProcesses()
{
    var currentPid = Environment.ProcessId;
    // Both executable names are checked; this process is skipped. Each kill takes the whole
    // process tree and waits up to 5 s.
    foreach (var name in new[] { "LedPlayMeter", "LedPlayer.Web" })
    {
        Process[] procs;
        try { procs = Process.GetProcessesByName(name); }
        catch { continue; }
        foreach (var p in procs)
        {
            try
            {
                if (p.Id == currentPid) continue;
                p.Kill(entireProcessTree: true);
                p.WaitForExit(5000);
            }
            catch { /* zaten çıkmış / erişim yok — sonraki port beklemesi devralır */ }
            finally { p.Dispose(); }
        }
    }
}

static void AwaitParentExit(int pid, TimeSpan timeout)
{
    try
    {
        using var parent = Process.GetProcessById(pid);
        parent.WaitForExit((int)timeout.TotalMilliseconds);
    }
    catch { /* ebeveyn zaten çıkmış / erişim engelli — port beklemesi devralır */ }
}

static void WaitForPortFree(int port, TimeSpan timeout)
{
    var deadline = DateTime.UtcNow + timeout;
    while (IsPortInUse(port) && DateTime.UtcNow < deadline)
        Thread.Sleep(250);
}

static void OpenUrlInBrowser(string url)
{
    try
    {
        // UseShellExecute is required for a URL to open in the default browser.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
    catch
    {
        // Headless/sunucu ortamında sessizce devam et
    }
}

// Port başka bir süreçte dolu mu (iç istisnalar dahil).
static bool IsAddressInUse(Exception ex)
{
    Exception? cur = ex;
    while (cur is not null)
    {
        // The inner-exception chain is walked because the bind failure can arrive wrapped.
        if (cur is AddressInUseException) return true;
        if (cur is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.AddressAlreadyInUse })
            return true;
        cur = cur.InnerException;
    }
    return false;
}
