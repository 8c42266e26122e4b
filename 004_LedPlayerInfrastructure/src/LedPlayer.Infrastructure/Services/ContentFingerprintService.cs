/*
 * Computes SHA-256 fingerprints of the synced SQLite content tables and, separately, of the hot
 * tables. GetAsync caches both hashes for ten seconds, measured with the caller's clock. The
 * static helpers hash each table on their own so DiffTablesAsync can list the tables whose hash
 * differs from a remote set. Every hash is built by HashTablesAsync from sorted columns and
 * rowid-ordered rows. TableDump, ContentFileInfo and ContentSnapshot are plain data holders for
 * table dumps, file metadata and a content snapshot.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using LedPlayer.Infrastructure.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// İçerik (senkronize edilen veri) parmak izini hesaplar: içerik tabloları ve sıcak tablolar
/// için ayrı SHA-256 hash'leri. Sonuç kısa süre önbelleğe alınır.
/// </summary>
public class ContentFingerprintService
{
    private readonly IServiceScopeFactory _scopes;
    /// <summary>
    /// Null means no cached value; At holds the now value supplied by the caller that computed it.
    /// </summary>
    private (string Content, string Hot, DateTimeOffset At)? _cache;
    private readonly object _lock = new();

    public ContentFingerprintService(IServiceScopeFactory scopes) => _scopes = scopes;

    /// <summary>
    /// İçerik ve sıcak tablo hash'lerini beraber alır. Kendi scope/connection'ından sorgular ki
    /// arka plan görevleriyle paylaşılmasın. Sonuç 10sn cache'lenir.
    /// </summary>
    public async Task<(string Content, string Hot)> GetAsync(DateTimeOffset now, CancellationToken ct = default)
    {
        lock (_lock)
        {
            // If now is within 10 s of At, the cached pair is returned, e.g. At=t and now=t+9s
            // hits, now=t+10s recomputes.
            if (_cache is not null && now - _cache.Value.At < Ttl)
                return (_cache.Value.Content, _cache.Value.Hot);
        }

        // The lock is not held while computing, so two callers arriving together after expiry can
        // each compute, and the later one's result stays cached.
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        var (content, hot) = await ComputeAsync(db, ct);
        lock (_lock) _cache = (content, hot, now);
        return (content, hot);
    }

    /// <summary>Cache'i geçersiz kıl (düzenleme sonrası hemen yeni hash için).</summary>
    public void Invalidate() { lock (_lock) _cache = null; }

    /// <summary>
    /// The order of this array is part of the combined content hash, because the tables are fed to
    /// one hash in this sequence.
    /// </summary>
    public static readonly string[] ContentTables = {
        "PerimeterConfigs", "Segments", "Playlists", "PlaylistItems", "Scenes", "SceneItems", "MediaAssets"
    };

    // Sıcak tablolar: ana içerik hash'inden ayrı hash'lenir.
    private static readonly string[] HotTables = {
        "PanelLocks", "TickerPresets", "UiSettings"
    };

    private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(10);
    /// <summary>
    /// ASCII unit separator, appended after every cell so adjacent values such as "ab","c" and
    /// "a","bc" hash differently.
    /// </summary>
    private static readonly byte[] CellSeparator = { 31 };
    /// <summary>
    /// ASCII record separator, appended after every row.
    /// </summary>
    private static readonly byte[] RowSeparator = { 30 };

    public static Task<string> HashContentAsync(SqliteConnection conn, SqliteTransaction tx, CancellationToken ct = default)
        => HashTablesAsync(conn, ContentTables, ct, tx);

    /// <summary>Tablo başına içerik hash'leri.</summary>
    public static async Task<Dictionary<string, string>> HashContentPerTableAsync(SqliteConnection conn, SqliteTransaction tx, CancellationToken ct = default)
    {
        // Case-insensitive keys, so remote names that differ only in case still match.
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in ContentTables)
            dict[t] = await HashTablesAsync(conn, new[] { t }, ct, tx);
        return dict;
    }

    /// <summary>Yerel tablo hash'lerini uzaktakilerle kıyaslar; farklı (veya bir tarafta eksik) tabloları döndürür.</summary>
    public async Task<List<string>> DiffTablesAsync(LedPlayerDbContext db, IReadOnlyDictionary<string, string> remote, CancellationToken ct = default)
    {
        // Uses the context's own connection, opens it only if it was closed, and closes only what
        // it opened.
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        var wasOpen = conn.State == ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(ct);
        try
        {
            var local = await HashContentPerTableAsync(conn, null, ct);
            // A table is listed when the remote lacks it or the hashes differ, ignoring hex case;
            // a remote holding only PerimeterConfigs with an equal hash yields the other six
            // names.
            return ContentTables
                .Where(t => !remote.TryGetValue(t, out var rh) || !local.TryGetValue(t, out var lh) || !string.Equals(rh, lh, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    /// <summary>Verilen bağlamın bağlantısı üzerinden içerik ve sıcak tablo hash'lerini hesaplar.</summary>
    public async Task<(string Content, string Hot)> ComputeAsync(LedPlayerDbContext db, CancellationToken ct = default)
    {
        var conn = (SqliteConnection)db.Database.GetDbConnection();
        var wasOpen = conn.State == ConnectionState.Open;
        if (!wasOpen) await conn.OpenAsync(ct);
        try
        {
            using (var pragma = conn.CreateCommand())
            {
                // SQLite then waits up to 5 s on a locked database instead of failing at once, and
                // the setting stays on the connection afterwards.
                pragma.CommandText = "PRAGMA busy_timeout=5000;";
                await pragma.ExecuteNonQueryAsync(ct);
            }
            var content = await HashTablesAsync(conn, ContentTables, ct);
            var hot = await HashTablesAsync(conn, HotTables, ct);
            return (content, hot);
        }
        finally
        {
            if (!wasOpen) await conn.CloseAsync();
        }
    }

    private static async Task<string> HashTablesAsync(SqliteConnection conn, string[] tables, CancellationToken ct, SqliteTransaction? tx = null)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var t in tables)
        {
            // The table marker is hashed even when the table is missing or empty, so the name
            // always contributes.
            hash.AppendData(Encoding.UTF8.GetBytes("\n#" + t + "\n"));
            // Kolonlar ada göre sıralanır; satırlar rowid sırasıyla hash'lenir.
            try
            {
                var cols = new List<string>();
                using (var infoCmd = conn.CreateCommand())
                {
                    infoCmd.Transaction = tx;
                    // Column 1 of each table_info row holds the column name.
                    infoCmd.CommandText = $"PRAGMA table_info(\"{t}\");";
                    using var ir = await infoCmd.ExecuteReaderAsync(ct);
                    while (await ir.ReadAsync(ct)) cols.Add(ir.GetString(1));
                }
                // A nonexistent table gives no columns, so only its marker is hashed.
                if (cols.Count == 0) continue;
                // Ordinal sorting makes the hash independent of the column order in the schema.
                cols.Sort(StringComparer.Ordinal);
                var colSelect = string.Join(",", cols.Select(c => $"\"{c.Replace("\"", "\"\"")}\""));

                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Rows are read in rowid order, so the same data inserted in a different order
                // hashes differently.
                cmd.CommandText = $"SELECT {colSelect} FROM \"{t}\" ORDER BY rowid";
                using var r = await cmd.ExecuteReaderAsync(ct);
                var fc = r.FieldCount;
                while (await r.ReadAsync(ct))
                {
                    for (var i = 0; i < fc; i++)
                    {
                        // NULL is hashed as "\0" so it differs from an empty string, and values
                        // are formatted with the invariant culture so numbers hash the same under
                        // any locale.
                        var s = r.IsDBNull(i)
                            ? "\0"
                            : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "";
                        hash.AppendData(Encoding.UTF8.GetBytes(s));
                        hash.AppendData(CellSeparator);
                    }
                    hash.AppendData(RowSeparator);
                }
            }
            catch (SqliteException) { /* eksik tabloları atla */ }
        }
        // Returns 64 lowercase hex characters.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }
}

/// <summary>Tablo içeriğinin dump'ı (kolon adları + ham satırlar).</summary>
public sealed class TableDump
{
    public string Name { get; set; } = "";
    public string[] Columns { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Each row is an object array whose values follow the order of Columns.
    /// </summary>
    public List<object?[]> Rows { get; set; } = new();
}

/// <summary>Tek medya/font dosyasının metadata'sı (boyut + değişim zamanı).</summary>
public sealed class ContentFileInfo
{
    public string Dir { get; set; } = "";
    public string Name { get; set; } = "";
    public long Size { get; set; }
    public long MtimeMs { get; set; }
}

/// <summary>
/// İçeriğin görüntüsü: DB tabloları (+ her tablonun hash'i), dosya kümesi ve versiyon.
/// </summary>
public sealed class ContentSnapshot
{
    public List<TableDump> Tables { get; set; } = new();

    /// <summary>Tablo başına içerik hash'leri.</summary>
    public Dictionary<string, string>? TableHashes { get; set; }

    /// <summary>İçerik versiyonu.</summary>
    public string Version { get; set; } = "";

    /// <summary>Medya kümesinin parmak izi.</summary>
    public string Fingerprint { get; set; } = "";

    public List<ContentFileInfo> Files { get; set; } = new();
    public long TakenAtMs { get; set; }
}
