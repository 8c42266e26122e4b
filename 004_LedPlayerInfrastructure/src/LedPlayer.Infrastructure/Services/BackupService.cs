/*
 * Packs the live SQLite database and the media, normalized, thumbnail and font folders into one
 * zip, and unpacks such a zip as a pending restore. CreateBackupZipAsync copies the live DB to a
 * temp file with the SQLite backup API and clears that copy's LicenseStates table. It then writes
 * manifest.json, ledplayer.db and data/<folder>/ entries. RestoreFromZipAsync extracts into a temp
 * stage folder and moves the DB to the pending path that PendingRestore derives from the live DB.
 * It adjusts that DB, seals it, records the live license, then overwrites the live file folders.
 */
using System.IO.Compression;
using System.Text.Json;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Tüm uygulama verisini tek dosyada (.zip) yedekler / geri yükler: canlı SQLite
/// (`ledplayer.db`) + Media / Normalized / Thumbnail / Font dosyaları.
/// LİSANS YEDEĞE ALINMAZ — her makine kendi lisansını korur.
/// </summary>
public class BackupService
{
    /// <summary>
    /// Used to find the live DB file and for the row counts in the manifest; the copy itself goes
    /// through separate SqliteConnections.
    /// </summary>
    private readonly LedPlayerDbContext _db;
    private readonly MediaStorageService _storage;
    private readonly PathResolver _paths;

    public BackupService(LedPlayerDbContext db, MediaStorageService storage, PathResolver paths)
    {
        _db = db;
        _storage = storage;
        _paths = paths;
    }

    private string LiveDbPath()
    {
        // A rooted Data Source is used as is, while a relative one is resolved through
        // PathResolver; the backup source and every pending-restore path are derived from this
        // result.
        var raw = _db.Database.GetDbConnection().DataSource;
        return Path.IsPathRooted(raw) ? raw : _paths.Resolve(raw);
    }

    /// <summary>Canlı DB + dosya klasörleri (lisans dahil değil) tek .zip'e paketler.</summary>
    public async Task CreateBackupZipAsync(string destZipPath, CancellationToken ct = default)
    {
        var liveDbPath = LiveDbPath();
        // A fresh GUID per call gives each backup its own temp copy, and the finally block deletes
        // it whether or not zipping succeeds.
        var tempDb = Path.Combine(Path.GetTempPath(), $"ledplayer-backup-{Guid.NewGuid():N}.db");

        try
        {
            // 1) Canlı DB'nin tutarlı kopyasını al (WAL güvenli)
            await using (var src = new SqliteConnection($"Data Source={liveDbPath}"))
            await using (var dst = new SqliteConnection($"Data Source={tempDb}"))
            {
                await src.OpenAsync(ct);
                await dst.OpenAsync(ct);
                await using (var cp = src.CreateCommand())
                {
                    // A passive checkpoint moves committed WAL pages into the main file without
                    // waiting on other readers or writers.
                    cp.CommandText = "PRAGMA wal_checkpoint(PASSIVE);";
                    // A failed checkpoint does not stop the backup, because BackupDatabase below
                    // copies the database as this connection reads it.
                    try { await cp.ExecuteNonQueryAsync(ct); } catch { }
                }
                src.BackupDatabase(dst);
            }

            // Yedek lisans İÇERMEZ (lisans makineye özgü) – geçici kopyadaki lisans tablosunu temizle.
            StripLicense(tempDb);

            // 2) Tek .zip'te topla
            await using var zipFile = File.Create(destZipPath);
            // Archive order is manifest, then the DB, then each folder, and a folder that does not
            // exist adds no entries.
            using (var zip = new ZipArchive(zipFile, ZipArchiveMode.Create, leaveOpen: false))
            {
                // The manifest counts rows through the live context _db, not through the
                // license-stripped temp copy.
                await AddManifest(zip, _db, ct);
                await AddFile(zip, tempDb, "ledplayer.db", ct);
                await AddDir(zip, _storage.MediaDir, "data/media", ct);
                await AddDir(zip, _storage.NormalizedDir, "data/normalized", ct);
                await AddDir(zip, _storage.ThumbnailDir, "data/thumbnails", ct);
                await AddDir(zip, _storage.FontDir, "data/fonts", ct);
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace an exception thrown while
            // zipping.
            try { File.Delete(tempDb); } catch { }
        }
    }

    // ── Geri yükleme – bekleyen (pending) olarak ─────────────────────────────
    //
    // Geri yükleme CANLI veritabanını değiştirmez: yeni veri pending DB'ye yazılır,
    // MEVCUT lisans pending bilgisine taşınır. Pending DB sonraki açılışta devreye girer.

    public string PendingDbPath => PendingRestore.DbPathFor(LiveDbPath());

    /// <summary>
    /// HasPending and PendingDbPath both pass the live DB path to PendingRestore, so pending state
    /// follows whichever file the context's connection points at.
    /// </summary>
    public bool HasPending => PendingRestore.IsPending(LiveDbPath());

    /// <summary>Pending DB'yi ayrı bir bağlamla açar. Dispose edilmeli.</summary>
    public LedPlayerDbContext OpenPendingDb()
    {
        // Builds a standalone context on the pending file outside dependency injection, so the
        // caller owns it and must dispose it.
        var opts = new Microsoft.EntityFrameworkCore.DbContextOptionsBuilder<LedPlayerDbContext>();
        opts.UseSqlite($"Data Source={PendingDbPath}");
        return new LedPlayerDbContext(opts.Options);
    }

    /// <summary>Pending DB'yi mühürler.</summary>
    public void SealPending() => PendingRestore.Seal(PendingDbPath);

    /// <summary>Kaynak verilmez, tür "backup".</summary>
    public Task RestoreFromZipAsync(Stream zipStream, CancellationToken ct = default)
        => RestoreFromZipAsync(zipStream, null, "backup", ct);

    /// <summary>
    /// Yedek .zip'ini geri yükler — CANLI veritabanı değiştirilmez. Pending DB'yi yazar, lisansını
    /// temizler, 'QuickActionsReset' bayrağını pending'e (AppConfigs) yazar; kaynak adı, tür ve
    /// mevcut lisans pending bilgisine kaydedilir. Dosyalar canlı klasörlere çıkarılır.
    /// </summary>
    public async Task RestoreFromZipAsync(Stream zipStream, string? sourceName, string kind, CancellationToken ct = default)
    {
        var liveDbPath = LiveDbPath();
        var pendingDbPath = PendingRestore.DbPathFor(liveDbPath);
        // Each restore stages into its own GUID-named temp folder, which the finally block deletes
        // recursively.
        var stageDir = Path.Combine(Path.GetTempPath(), $"ledplayer-restore-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stageDir);

        // Mevcut lisansı oku – paket lisans içermez; pending bilgisine aynen yazılır.
        var preservedLicense = PendingRestore.ReadLicenseRaw(liveDbPath);
        try
        {
            // 1) Zip'i geçici klasöre aç (ledplayer.db + data/*)
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: true))
            {
                var entries = zip.Entries.ToList();
                // The check runs before any entry is extracted, so a zip without ledplayer.db
                // writes nothing to the stage folder.
                if (!entries.Any(e => e.FullName.Equals("ledplayer.db", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("ZIP içinde 'ledplayer.db' bulunamadı — geçerli yedek değil");

                foreach (var entry in entries)
                {
                    // Entries with an empty Name are directory entries and produce no file.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // dizin girdisi
                    var rel = entry.FullName.Replace('\\', '/').TrimStart('/');
                    // Entries whose path contains ".." anywhere or is rooted are skipped without
                    // failing the restore.
                    if (rel.Contains("..") || Path.IsPathRooted(rel)) continue; // path traversal koruması
                    var dest = Path.Combine(stageDir, rel.Replace('/', Path.DirectorySeparatorChar));
                    // Creates nested folders such as data/media on first use.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    await using var es = entry.Open();
                    await using var fs = File.Create(dest);
                    await es.CopyToAsync(fs, ct);
                }
            }

            var stagedDb = Path.Combine(stageDir, "ledplayer.db");
            if (!File.Exists(stagedDb)) throw new InvalidDataException("ZIP içinden 'ledplayer.db' çıkarılamadı");

            // 2) Canlı DB'ye dokunmadan paketi pending olarak yaz: lisans tablosu temizlenir,
            //    "QuickActionsReset" bayrağı pending'e yazılır.
            PendingRestore.Discard(liveDbPath);
            // Any earlier pending restore was discarded just above, and overwrite also replaces a
            // file still left at the pending path.
            File.Move(stagedDb, pendingDbPath, overwrite: true);
            using (var pdb = OpenPendingDb())
            {
                // The schema is migrated first, because the raw SQL below expects the
                // LicenseStates and AppConfigs tables.
                SchemaMigrator.Apply(pdb);
                await pdb.Database.ExecuteSqlRawAsync("DELETE FROM LicenseStates", ct);
                // Inserts row Id 1 only when AppConfigs is empty, so the UPDATE below always has
                // at least one row on which to set the flag.
                await pdb.Database.ExecuteSqlRawAsync("INSERT INTO AppConfigs (Id, QuickActionsReset) SELECT 1, 1 WHERE NOT EXISTS (SELECT 1 FROM AppConfigs)", ct);
                await pdb.Database.ExecuteSqlRawAsync("UPDATE AppConfigs SET QuickActionsReset = 1", ct);
            }
            // Sealing happens only after the pending context is disposed and all its SQL has
            // finished.
            PendingRestore.Seal(pendingDbPath);
            PendingRestore.WriteInfo(liveDbPath, new PendingRestoreInfo
            {
                Kind = kind, SourceName = sourceName, License = preservedLicense
            });

            // 3) Dosyaları canlı klasörlere yaz.
            ReplaceDir(Path.Combine(stageDir, "data", "media"), _storage.MediaDir);
            // A folder is replaced only if the zip held it; a zip with data/media but no
            // data/fonts replaces media files and leaves the live fonts folder as it is.
            ReplaceDir(Path.Combine(stageDir, "data", "normalized"), _storage.NormalizedDir);
            ReplaceDir(Path.Combine(stageDir, "data", "thumbnails"), _storage.ThumbnailDir);
            ReplaceDir(Path.Combine(stageDir, "data", "fonts"), _storage.FontDir);
        }
        catch
        {
            // Any failure, including one during folder replacement, discards the pending state
            // before the original exception is rethrown.
            PendingRestore.Discard(liveDbPath);
            throw;
        }
        finally
        {
            try { Directory.Delete(stageDir, recursive: true); } catch { }
        }
    }

    /// <summary>
    /// Deletes every LicenseStates row in the given file and ignores any error, such as a missing
    /// table. It clears the connection pools afterwards so no pooled handle keeps the temp file
    /// open for zipping and deletion.
    /// </summary>
    private static void StripLicense(string dbPath)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM LicenseStates";
            cmd.ExecuteNonQuery();
        }
        catch { /* tablo yoksa sorun değil */ }
        finally { SqliteConnection.ClearAllPools(); }
    }

    private static async Task AddManifest(ZipArchive zip, LedPlayerDbContext db, CancellationToken ct)
    {
        // The counts only summarize the archive for readers, and restore never reads
        // manifest.json.
        var manifest = new
        {
            v = 1,
            createdAt = DateTimeOffset.UtcNow,
            contents = new
            {
                database = "ledplayer.db",
                license = new
                {
                    includesLicense = false,
                    note = "Lisans yedeğe dahil edilmez; her makine kendi lisansını korur."
                },
                perimeters = await db.PerimeterConfigs.CountAsync(ct),
                htmlSources = await db.HtmlSources.CountAsync(ct),
                dataSources = await db.DataSources.CountAsync(ct),
                mediaAssets = await db.MediaAssets.CountAsync(ct),
                scenes = await db.Scenes.CountAsync(ct),
                playlists = await db.Playlists.CountAsync(ct),
                teams = await db.Teams.CountAsync(ct),
                teamPlayers = await db.TeamPlayers.CountAsync(ct),
                graphicPresets = await db.GraphicPresets.CountAsync(ct),
                appFonts = await db.AppFonts.CountAsync(ct)
            },
            note = "Tüm liste DB içinde saklanır; bu dosya sadece insanların bakabilmesi için bir özettir."
        };

        var entry = zip.CreateEntry("manifest.json", CompressionLevel.Fastest);
        await using var es = entry.Open();
        // Written as indented UTF-8 JSON and stored with Fastest compression like the other
        // entries.
        await es.WriteAsync(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true })), ct);
    }

    private static async Task AddFile(ZipArchive zip, string sourcePath, string archivePath, CancellationToken ct)
    {
        // A source file that no longer exists is skipped without error.
        if (!File.Exists(sourcePath)) return;
        var entry = zip.CreateEntry(archivePath, CompressionLevel.Fastest);
        await using var es = entry.Open();
        // The share flags let files be read while other handles have them open for writing or
        // deletion.
        await using var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        await fs.CopyToAsync(es, ct);
    }

    private static async Task AddDir(ZipArchive zip, string sourceDir, string archiveDir, CancellationToken ct)
    {
        if (!Directory.Exists(sourceDir)) return;
        // Only files directly inside sourceDir are added, and subfolders are ignored; each entry
        // is named archiveDir/filename with a forward slash.
        foreach (var file in Directory.EnumerateFiles(sourceDir))
        {
            var name = Path.GetFileName(file);
            await AddFile(zip, file, $"{archiveDir}/{name}", ct);
        }
    }

    private static void ReplaceDir(string sourceDir, string destDir)
    {
        if (!Directory.Exists(sourceDir)) return;
        Directory.CreateDirectory(destDir);
        // Existing files are deleted first, ignoring failures; a file that cannot be deleted
        // survives unless a staged file of the same name overwrites it.
        foreach (var f in Directory.EnumerateFiles(destDir))
        {
            try { File.Delete(f); } catch { }
        }
        foreach (var f in Directory.EnumerateFiles(sourceDir))
        {
            var name = Path.GetFileName(f);
            // Copies rather than moves, so the stage folder stays complete until the finally block
            // removes it.
            File.Copy(f, Path.Combine(destDir, name), overwrite: true);
        }
    }
}
