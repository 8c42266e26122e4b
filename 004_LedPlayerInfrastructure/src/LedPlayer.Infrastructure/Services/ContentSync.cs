/*
 * Dumps SQLite content tables into column names and row arrays, wrapping blobs in a Base64 object
 * so rows can pass through JSON, and decodes those cells back into SQLite values. The MediaAssets
 * dump yields the files that media rows point to, and those references are matched against storage
 * to build a manifest of files that exist. Playlist closure hashes join the row text of a playlist
 * and every item, scene, scene item and media row it reaches, then hash it with SHA-256, so a
 * change in any of those rows changes that playlist's hash. Each helper works on the TableDump
 * list from DumpAsync and finds tables and columns by case-insensitive name. A missing table or
 * column gives an empty or shorter result instead of an error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LedPlayer.Infrastructure.Data;
using Microsoft.Data.Sqlite;

namespace LedPlayer.Infrastructure.Services;

/// <summary>Bir medya kaydının başvurduğu dosya (dizin + ad + isteğe bağlı SHA-256).</summary>
public sealed record ContentFileRef(long AssetId, string Dir, string Name, string? Sha256, bool Critical);

/// <summary>
/// İçerik senkronizasyonu: tablo dökümü, hücre kodlama/çözme, dosya manifesti ve
/// oynatma listesi kapanış hash'leri.
/// </summary>
public static class ContentSync
{
    /// <summary>
    /// Directory keys stored in ContentFileRef.Dir and ContentFileInfo.Dir; DirPath maps each one
    /// to a storage folder.
    /// </summary>
    public const string DirMedia = "media";
    public const string DirNormalized = "normalized";
    public const string DirThumbnails = "thumbnails";

    /// <summary>MediaKind.LiveStream — medya dosyası yok, almayız.</summary>
    private const int KindLiveStream = (int)Domain.MediaKind.LiveStream;

    // ── Dump ──────────────────────────────────────────────────────────

    /// <summary>
    /// Verilen tabloları sırasıyla, verilen transaction içinde satır satır okur
    /// (SELECT * → sütun adları + satırlar). İkili veriler <see cref="BlobCell"/> olarak kodlanır.
    /// </summary>
    public static async Task<List<TableDump>> DumpAsync(
        SqliteConnection conn, SqliteTransaction tx, IEnumerable<string> tables, CancellationToken ct)
    {
        var result = new List<TableDump>();
        foreach (var table in tables)
        {
            var t = new TableDump { Name = table };
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Embedded double quotes are doubled so the name stays one quoted identifier, and
            // ORDER BY rowid gives a repeatable row order between dumps.
            cmd.CommandText = $"SELECT * FROM \"{table.Replace("\"", "\"\"")}\" ORDER BY rowid";
            using var r = await cmd.ExecuteReaderAsync(ct);
            // Column names come from the reader, so every row array has the same length and order
            // as Columns.
            int n = r.FieldCount;
            var cols = new string[n];
            for (int i = 0; i < n; i++) cols[i] = r.GetName(i);
            t.Columns = cols;
            while (await r.ReadAsync(ct))
            {
                var row = new object[n];
                for (int i = 0; i < n; i++)
                    row[i] = r.IsDBNull(i) ? null! : EncodeCell(r.GetValue(i));
                t.Rows.Add(row);
            }
            result.Add(t);
        }
        return result;
    }

    /// <summary>İkili veri Base64 içeren bir <see cref="BlobCell"/> olarak kodlanır;
    /// sayılar ve dizeler olduğu gibi geçer.</summary>
    private static object EncodeCell(object v)
    {
        // Serialized to JSON this becomes an object with a single "b" string, which is the shape
        // the JsonElement branch of DecodeCell turns back into bytes.
        if (v is byte[] b) return new BlobCell { b = Convert.ToBase64String(b) };
        return v; // long | double | string
    }

    public sealed class BlobCell
    {
        /// <summary>
        /// The lower-case name is the JSON key that DecodeCell looks for.
        /// </summary>
        public string b { get; set; } = "";
    }

    /// <summary>
    /// Hücreyi SQLite değerine çözer: null → DBNull, JsonElement (JSON kanalı) veya
    /// <see cref="BlobCell"/> → byte[], diğerleri olduğu gibi.</summary>
    public static object DecodeCell(object? cell) => cell switch
    {
        null => DBNull.Value,
        JsonElement je => je.ValueKind switch
        {
            JsonValueKind.Null => DBNull.Value,
            JsonValueKind.Number => je.TryGetInt64(out long l) ? (object)l : je.GetDouble(),
            JsonValueKind.String => je.GetString() ?? "",
            JsonValueKind.True => 1L,
            JsonValueKind.False => 0L,
            JsonValueKind.Object when je.TryGetProperty("b", out JsonElement b) && b.ValueKind == JsonValueKind.String =>
                Convert.FromBase64String(b.GetString() ?? ""),
            JsonValueKind.Object => throw new InvalidDataException("bilinmeyen hücre nesnesi"),
            _ => throw new InvalidDataException($"desteklenmeyen hücre türü: {je.ValueKind}"),
        },
        BlobCell cb => Convert.FromBase64String(cb.b),
        _ => cell, // zaten long | double | string | byte[]
    };

    /// <summary>Hücrenin değişmez kültürdeki metni; NULL için <c>"\0"</c>.</summary>
    private static string CellText(object cell)
    {
        // NULL becomes "\0" so that a NULL cell and an empty string give different text in hashed
        // rows.
        object v = DecodeCell(cell);
        // Invariant culture keeps numbers stable across machines, e.g. 1.5 is always written as
        // "1.5", never "1,5".
        return v is DBNull ? "\0" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    public static int ColumnIndex(TableDump t, string column)
    {
        // The first case-insensitive match wins, and -1 means the column is absent; CellInt and
        // CellStr treat -1 as an empty cell.
        for (int i = 0; i < t.Columns.Length; i++)
            if (string.Equals(t.Columns[i], column, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    // ── Referans verilen dosyalar ──────────────────────────

    private static long? CellInt(object[] row, int idx)
    {
        // This bounds check also covers the -1 from ColumnIndex, so callers need no separate
        // missing-column test.
        if (idx < 0 || idx >= row.Length) return null; // sütun yok.
        object v = DecodeCell(row[idx]);
        if (v is long l) return l;
        // A double is truncated toward zero, e.g. 3.9 becomes 3.
        if (v is double d) return (long)d;
        if (v is string s && long.TryParse(s, out long p)) return p;
        return null;
    }

    /// <summary>
    /// Numbers, blobs, NULL and missing columns all give "", so only real text counts as a name or
    /// hash.
    /// </summary>
    private static string CellStr(object[] row, int idx)
        => idx >= 0 && idx < row.Length ? DecodeCell(row[idx]) as string ?? "" : "";

    /// <summary>
    /// "MediaAssets" satırlarından başvurulan dosyaları hesaplar: orijinal → media
    /// ("StoredFileName"), normalize edilmiş → normalized (yalnızca NormalizationCompleted ise,
    /// kritik) ve küçük resim → thumbnails (hash'siz). Canlı yayın kayıtları atlanır.
    /// </summary>
    public static List<ContentFileRef> ReferencedFiles(IReadOnlyList<TableDump> tables)
    {
        var list = new List<ContentFileRef>();
        var media = tables.FirstOrDefault(t => t.Name.Equals("MediaAssets", StringComparison.OrdinalIgnoreCase));
        if (media == null) return list;

        int idId = ColumnIndex(media, "Id"),
            idKind = ColumnIndex(media, "Kind"),
            idStored = ColumnIndex(media, "StoredFileName"),
            idNorm = ColumnIndex(media, "NormalizedFileName"),
            idThumb = ColumnIndex(media, "ThumbnailFileName"),
            idSha = ColumnIndex(media, "Sha256"),
            idNormSha = ColumnIndex(media, "NormalizedSha256"),
            idDone = ColumnIndex(media, "NormalizationCompleted");

        foreach (var row in media.Rows)
        {
            // A row with no usable Id is still processed, with AssetId 0.
            long id = CellInt(row, idId) ?? 0;
            // A missing or NULL Kind gives null, which never equals the live-stream value, so such
            // rows are kept.
            if (CellInt(row, idKind) == KindLiveStream) continue; // almayız

            string stored = CellStr(row, idStored),
                   norm = CellStr(row, idNorm),
                   thumb = CellStr(row, idThumb);
            // Only a nonzero NormalizationCompleted counts as done; NULL or a missing column
            // counts as not done.
            bool done = (CellInt(row, idDone) ?? 0) != 0;

            // Names that fail IsSafeFileName, including empty ones, are skipped, so later
            // Path.Combine calls only ever get plain names.
            if (IsSafeFileName(stored))
                list.Add(new ContentFileRef(id, DirMedia, stored, NullIfEmpty(CellStr(row, idSha)), false));
            // Only the normalized file is marked Critical, and it is listed only once
            // normalization is complete.
            if (done && IsSafeFileName(norm))
                list.Add(new ContentFileRef(id, DirNormalized, norm, NullIfEmpty(CellStr(row, idNormSha)), Critical: true));
            // Thumbnails never carry a hash.
            if (IsSafeFileName(thumb))
                list.Add(new ContentFileRef(id, DirThumbnails, thumb, null, false));
        }
        return list;
    }

    /// <summary>
    /// A blank or whitespace-only hash counts as no hash.
    /// </summary>
    private static string? NullIfEmpty(string s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Dosya manifesti: referanslar dosya sistemiyle eşleştirilir. Normalize edilmiş dosya
    /// kendi dizininde yoksa media dizininde aranır; bulunamayan dosyalar atlanır.
    /// </summary>
    public static List<ContentFileInfo> BuildManifest(IReadOnlyList<TableDump> tables, MediaStorageService storage)
    {
        // Entries are keyed by "dir/name" ignoring case. If a normalized file falls back to media
        // under the same name as the original, e.g. both are x.mp4, only one media/x.mp4 entry is
        // added.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<ContentFileInfo>();
        foreach (var r in ReferencedFiles(tables))
        {
            string dir = r.Dir;
            // The null-forgiving operator holds because ReferencedFiles only uses the three known
            // directory keys.
            string path = Path.Combine(DirPath(storage, dir)!, r.Name);
            // A normalized file missing from its own folder is looked up under the same name in
            // the media folder, and the entry then reports Dir as media.
            if (!File.Exists(path) && dir == DirNormalized)
            {
                dir = DirMedia;
                path = Path.Combine(storage.MediaDir, r.Name);
            }
            // A file absent from both places is left out without any error.
            if (!File.Exists(path)) continue;
            if (!seen.Add(dir + "/" + r.Name)) continue;
            var fi = new FileInfo(path);
            list.Add(new ContentFileInfo
            {
                Dir = dir,
                Name = r.Name,
                Size = fi.Length,
                MtimeMs = new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
            });
        }
        return list;
    }

    /// <summary>
    /// Any key other than the three constants gives null.
    /// </summary>
    public static string? DirPath(MediaStorageService storage, string dir) => dir switch
    {
        DirMedia => storage.MediaDir,
        DirNormalized => storage.NormalizedDir,
        DirThumbnails => storage.ThumbnailDir,
        _ => null,
    };

    /// <summary>
    /// Yalnızca düz dosya adlarını kabul eder: boş değil, en çok 255 karakter, "." / ".." değil,
    /// geçersiz karakter ve '/' ya da '\' içermez.</summary>
    public static bool IsSafeFileName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name.Length <= 255
        && name != "."
        && name != ".."
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && !name.Contains('/')
        && !name.Contains('\\')
        && Path.GetFileName(name) == name;

    // ── Oynatma listesi kapanış + hash ──────────────────────────

    /// <summary>
    /// Oynatma listesi Id → kapanış hash'i. Kapanış: oynatma listesinin satırı + her PlaylistItem
    /// satırı + o öğenin Scene satırı + o sahnenin SceneItem satırları + bunların MediaAssets satırları.
    /// Hash, bu satırların metninin SHA-256'sıdır (küçük harf hex).</summary>
    public static Dictionary<long, string> PlaylistClosureHashes(IReadOnlyList<TableDump> tables)
    {
        var map = new Dictionary<long, string>();
        var pls = Table("Playlists", tables);
        var items = Table("PlaylistItems", tables);
        var scenes = Table("Scenes", tables);
        var sitems = Table("SceneItems", tables);
        var media = Table("MediaAssets", tables);
        // If any of the five tables is missing, no playlist gets a hash.
        if (pls is null || items is null || scenes is null || sitems is null || media is null) return map;

        int plId = ColumnIndex(pls, "Id"),
            iId = ColumnIndex(items, "Id"), iPl = ColumnIndex(items, "PlaylistId"),
            iSc = ColumnIndex(items, "SceneId"), iOrd = ColumnIndex(items, "Order"),
            sId = ColumnIndex(scenes, "Id"),
            siId = ColumnIndex(sitems, "Id"), siSc = ColumnIndex(sitems, "SceneId"),
            siMa = ColumnIndex(sitems, "MediaAssetId"), siOrd = ColumnIndex(sitems, "Order"),
            mId = ColumnIndex(media, "Id");
        // The Order columns are optional. When one is missing every sort key is 0, so rows are
        // ordered by Id alone.
        if (plId < 0 || iId < 0 || iPl < 0 || iSc < 0 || sId < 0 || siId < 0 || siSc < 0 || siMa < 0 || mId < 0)
            return map;

        // Only called on rows already filtered to have a numeric Id; duplicate Ids would make
        // ToDictionary throw.
        static long Id(object[] r, int idx) => CellInt(r, idx)!.Value;
        // Scene and media rows are stored as joined row text, which is appended as-is to each
        // closure that reaches them.
        var sceneById = scenes.Rows.Where(r => CellInt(r, sId) != null)
            .ToDictionary(r => Id(r, sId), HashRow);
        var mediaById = media.Rows.Where(r => CellInt(r, mId) != null)
            .ToDictionary(r => Id(r, mId), HashRow);
        // Rows are grouped by parent id, with a missing parent grouped under -1, and sorted by
        // Order then Id, so the hash does not depend on the order of rows in the dump.
        var sitemBySc = sitems.Rows.GroupBy(r => CellInt(r, siSc) ?? -1)
            .ToDictionary(g => g.Key,
                g => g.OrderBy(r => CellInt(r, siOrd) ?? 0).ThenBy(r => CellInt(r, siId) ?? 0).ToList());
        var itemsByPl = items.Rows.GroupBy(r => CellInt(r, iPl) ?? -1)
            .ToDictionary(g => g.Key,
                g => g.OrderBy(r => CellInt(r, iOrd) ?? 0).ThenBy(r => CellInt(r, iId) ?? 0).ToList());

        foreach (var pl in pls.Rows)
        {
            long? key = CellInt(pl, plId);
            // Playlists without a numeric Id get no entry in the map.
            if (key is null) continue;
            // Each appended row ends with '\n': first the playlist, then each item followed by its
            // scene and that scene's items with their media.
            var sb = new StringBuilder(HashRow(pl)).Append('\n');
            if (itemsByPl.TryGetValue(key.Value, out var its))
                foreach (var it in its)
                {
                    sb.Append(HashRow(it)).Append('\n');
                    long scId = CellInt(it, iSc) ?? -1;
                    // A scene that is not found adds "?", so a broken reference still adds a line
                    // and a later fix changes the hash.
                    sb.Append(sceneById.GetValueOrDefault(scId, "?")).Append('\n');
                    if (sitemBySc.TryGetValue(scId, out var sis))
                        foreach (var si in sis)
                        {
                            sb.Append(HashRow(si)).Append('\n');
                            // A missing media row adds "?" in the same way.
                            sb.Append(mediaById.GetValueOrDefault(CellInt(si, siMa) ?? -1, "?")).Append('\n');
                        }
                }
            // The result is 64 lower-case hex characters.
            map[key.Value] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).ToLowerInvariant();
        }
        return map;
    }

    /// <summary>
    /// Tablodaki satırların Id kümesi. Tablo yoksa boş küme döner.</summary>
    public static HashSet<long> Ids(IReadOnlyList<TableDump> tables, string table)
    {
        // A missing table gives an empty set, and rows without a numeric Id, or a table with no Id
        // column, add nothing.
        var ids = new HashSet<long>();
        var t = Table(table, tables);
        if (t is null) return ids;
        int idx = ColumnIndex(t, "Id");
        foreach (var row in t.Rows)
            if (CellInt(row, idx) is { } v) ids.Add(v);
        return ids;
    }

    private static TableDump? Table(string name, IReadOnlyList<TableDump> tables)
        => tables.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Satır hücreleri arasındaki ayırıcı (ASCII Unit Separator).</summary>
    private const char Sep = '\u001F';
    /// <summary>
    /// Cells are joined with the unit separator, e.g. [5, "a", NULL] gives "5", "a" and "\0"
    /// separated by U+001F, so cell borders stay distinct in ordinary text.
    /// </summary>
    internal static string HashRow(object[] row) => string.Join(Sep, row.Select(CellText));

    /// <summary>Bilinen içerik tabloları, üst tablolar önce gelecek sırada.</summary>
    public static readonly string[] TablesParentFirst =
    {
        "Advertisers", "Campaigns", "PerimeterConfigs", "MediaAssets",
        "Scenes", "Playlists", "Segments", "SceneItems", "PlaylistItems",
    };
}
