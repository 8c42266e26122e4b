namespace LedPlayer.Infrastructure.Services;

using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>
/// Restore PŘED spuštěním aplikace.
///
/// Obnova živé .db při běžící aplikaci je riziková (WAL -wal/-shm handle, connection pool)
/// → upload jen odloží soubory a APLIKACE SE RESTARTUJE. Při dalším startu
/// <see cref="PendingRestore.Apply"/> PŘEPÍŠE .db ještě PŘED EF/migrátorem a licence
/// zálohovaná v manifestu se pak vrátí do LicenseStates.
///
/// SOUBORY (vedle živé .db):
///   &lt;db&gt;.pending         – obnovovaná databáze
///   &lt;db&gt;.pending.json    – manifest {kind, sourceName, license{...}}
///   &lt;db&gt;.pre-restore     – předchozí živá databáze po prohození
/// </summary>
public sealed class PendingRestoreInfo
{
    /// Druh obnovovaného souboru — výchozí "backup".
    public string Kind { get; set; } = "backup";
    public string? SourceName { get; set; }
    /// Řádek LicenseStates (sloupec → hodnota) uložený před obnovou; zpět se zapisuje
    /// přes <see cref="PendingRestore.WriteLicenseRaw"/>.
    public Dictionary<string, JsonElement>? License { get; set; }
}

/// <summary>
/// Operace nad čekající obnovou (na boot, ještě PŘED EF a seedem — pracuje jen se SQLite
/// na úrovni souborů): zapečetění, atomické prohození, manifest a přenos licenčního řádku.
/// </summary>
public static class PendingRestore
{
    /// <summary>Přípona manifestu čekající obnovy.</summary>
    public const string InfoSuffix = ".pending.json";
    public const string DbSuffix   = ".pending";
    public const string PreviousSuffix = ".pre-restore";

    public static string DbPathFor(string liveDbPath)   => liveDbPath + DbSuffix;
    public static string InfoPathFor(string liveDbPath) => liveDbPath + InfoSuffix;
    /// <summary>
    /// Only the .pending database file decides this. A manifest on its own does not count as a
    /// pending restore.
    /// </summary>
    public static bool   IsPending(string liveDbPath)   => File.Exists(DbPathFor(liveDbPath));

    /// <summary>
    /// Zapečetí <paramref name="pendingDbPath"/>: PRAGMA wal_checkpoint(TRUNCATE) a
    /// journal_mode=DELETE, takže soubor nezávisí na -wal/-shm. Chyby se tiše ignorují.
    /// </summary>
    public static void Seal(string pendingDbPath)
    {
        if (!File.Exists(pendingDbPath)) return;
        try
        {
            using (var conn = new SqliteConnection($"Data Source={pendingDbPath}"))
            {
                conn.Open();
                using var cmd = conn.CreateCommand();
                // TRUNCATE moves the WAL content into the main file. DELETE journal mode then
                // leaves one self-contained file that can be renamed on its own.
                cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
                cmd.ExecuteNonQuery();
            }
            // Pool drží handle na souboru i po zavření připojení → rename v Apply by selhal.
            SqliteConnection.ClearAllPools();
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Prohodí pending → live: pending se zapečetí a přejmenuje na živou .db, předchozí
    /// živá .db se odloží jako .pre-restore.
    /// Vrátí <c>true</c>, pokud se prohození provedlo; <paramref name="error"/> obsahuje chybu,
    /// pokud rename selhal.
    /// </summary>
    public static bool Apply(string liveDbPath, out string? error)
    {
        error = null;
        var pending = DbPathFor(liveDbPath);
        if (!File.Exists(pending)) return false;

        try
        {
            // Sealing runs before any rename, so data still in .pending-wal is in the main file
            // before that sidecar is deleted below.
            Seal(pending);

            // -wal/-shm živé databáze by k nové .db nepatřily → smazat.
            TryDelete(liveDbPath + "-wal");
            TryDelete(liveDbPath + "-shm");

            // Existující .db se odloží jako .pre-restore; když to nejde, smaže se.
            var previous = liveDbPath + PreviousSuffix;
            // An older .pre-restore is removed first because File.Move fails when the target
            // exists. Only the most recently replaced database is kept.
            TryDelete(previous);
            if (File.Exists(liveDbPath))
            {
                // If the move fails, the live file is deleted so the pending file can still take
                // its place. In that case no .pre-restore copy remains.
                try { File.Move(liveDbPath, previous); }
                catch { TryDelete(liveDbPath); }
            }

            // If this throws, the method returns false with the message. The old live file may
            // already be gone, and .pending stays, so IsPending is still true.
            File.Move(pending, liveDbPath);
            TryDelete(pending + "-wal");
            TryDelete(pending + "-shm");
            return true;
        }
        catch (Exception e)
        {
            error = e.Message;
            return false;
        }
    }

    /// <summary>Zapíše manifest čekající obnovy (JSON, odsazený).</summary>
    public static void WriteInfo(string liveDbPath, PendingRestoreInfo info)
    {
        var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(InfoPathFor(liveDbPath), json);
    }

    /// <summary>Vrátí manifest pendingu nebo <c>null</c>, pokud neexistuje / neparsovatelný.</summary>
    public static PendingRestoreInfo? ReadInfo(string liveDbPath)
    {
        var path = InfoPathFor(liveDbPath);
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<PendingRestoreInfo>(File.ReadAllText(path)); }
        catch { return null; }
    }

    public static void ClearInfo(string liveDbPath) => TryDelete(InfoPathFor(liveDbPath));

    /// <summary>
    /// Přečte první řádek LicenseStates (podle Id) jako sloupec-name→hodnota, bez sloupce Id.
    /// Nezávislé na pořadí sloupců. <c>null</c>, pokud řádek chybí nebo čtení selže.
    /// </summary>
    public static Dictionary<string, JsonElement>? ReadLicenseRaw(string dbPath)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // When several rows exist, only the one with the lowest Id is read.
            cmd.CommandText = "SELECT * FROM LicenseStates ORDER BY Id LIMIT 1";
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            var row = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < r.FieldCount; i++)
            {
                var name = r.GetName(i);
                if (name.Equals("Id", StringComparison.OrdinalIgnoreCase)) continue; // nikdy nevkládat PK (autoincrementní klíč)
                row[name] = r.IsDBNull(i) ? JsonSerializer.SerializeToElement((object?)null)
                                          : JsonSerializer.SerializeToElement(r.GetValue(i));
            }
            // A table whose only column is Id yields an empty row, which is treated the same as no
            // license.
            return row.Count == 0 ? null : row;
        }
        catch { return null; }
    }

    /// <summary>
    /// Nahradí obsah LicenseStates v <paramref name="dbPath"/> jedním řádkem (name→value).
    /// Použijí se jen sloupce, které cílové schéma obsahuje; ostatní se vynechají.
    /// Vrací, jestli se řádek zapsal.
    /// </summary>
    public static bool WriteLicenseRaw(string dbPath, Dictionary<string, JsonElement> row)
    {
        if (row == null || row.Count == 0) return false;
        using var conn = new SqliteConnection($"Data Source={dbPath}");
        conn.Open();
        using (var busy = conn.CreateCommand())
        {
            // Waits up to 5000 ms for a lock held by another connection before failing as busy.
            busy.CommandText = "PRAGMA busy_timeout=5000;";
            busy.ExecuteNonQuery();
        }
        // Jen PRŮNIK se sloupci LicenseStates v cílovém schématu (tolerantní k starší/novější verzi).
        HashSet<string> cols;
        using (var pragma = conn.CreateCommand())
        {
            pragma.CommandText = "SELECT name FROM pragma_table_info('LicenseStates')";
            using var pr = pragma.ExecuteReader();
            cols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (pr.Read()) cols.Add(pr.GetString(0));
        }
        // Keys the target table lacks are dropped, so a row from an older or newer schema still
        // inserts. Columns absent from the row get their table default or NULL.
        var names = row.Keys.Where(cols.Contains).ToList();
        if (names.Count == 0) return false;

        // The delete and the insert share one transaction. If the insert throws, disposing without
        // Commit rolls back and the old row stays.
        using var tx = conn.BeginTransaction();
        using (var del = conn.CreateCommand()) { del.Transaction = tx; del.CommandText = "DELETE FROM LicenseStates"; del.ExecuteNonQuery(); }
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            // Column names are quoted. Values go in as @p0, @p1 and so on, in the same order as
            // names.
            ins.CommandText = $"INSERT INTO LicenseStates ({string.Join(", ", names.Select(c => "\"" + c + "\""))}) " +
                              $"VALUES ({string.Join(", ", names.Select((_, i) => "@p" + i))})";
            for (int i = 0; i < names.Count; i++) ins.Parameters.AddWithValue("@p" + i, ToDbValue(row[names[i]]));
            ins.ExecuteNonQuery();
        }
        tx.Commit();
        return true;
    }

    /// <summary>
    /// True and false become 1L and 0L. Integral numbers stay Int64 and others become double, e.g.
    /// 42 → 42L and 1.5 → 1.5. Objects and arrays are stored as their JSON text.
    /// </summary>
    private static object ToDbValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => DBNull.Value,
        JsonValueKind.String => (object?)e.GetString() ?? DBNull.Value,
        JsonValueKind.True => 1L,
        JsonValueKind.False => 0L,
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        _ => e.ToString()
    };

    /// <summary>
    /// Zahození čekající obnovy: smaže .pending, jeho -wal/-shm a manifest.
    /// Živá databáze zůstane netknutá.
    /// </summary>
    public static void Discard(string liveDbPath)
    {
        var pending = DbPathFor(liveDbPath);
        // Pool může držet handle na .pending z předchozího Seal(); Delete by jinak selhal.
        SqliteConnection.ClearAllPools();
        TryDelete(pending);
        TryDelete(pending + "-wal");
        TryDelete(pending + "-shm");
        ClearInfo(liveDbPath);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
    }
}
