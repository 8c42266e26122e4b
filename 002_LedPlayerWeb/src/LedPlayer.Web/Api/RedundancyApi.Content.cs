/*
 * Serves the master's content snapshot to a signed request. The node must be a master with a
 * secret, and the request signature must verify against that secret. The tables, per-table hashes
 * and fingerprint are then read in one SQLite read transaction on the DbContext's own connection.
 * A file manifest is built from the dumped tables, and the result is returned as signed JSON. A
 * failure before any response byte is sent becomes a plain-text 500.
 */
using System.Data;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Api;

public static partial class RedundancyApi
{
    /// <summary>
    /// İçerik dökümü (yedeğin RedundancySyncService.PullContentAsync'i için), imzalı JSON
    /// <see cref="ContentSnapshot"/>: ContentSync.TablesParentFirst tabloları, içerik parmakizi
    /// ve tablo başına hash'ler (ContentFingerprintService ile aynı hesap), uygulama sürümü ve
    /// başvurulan dosyaların manifesti. Tablolar ve parmakizi tek okuma transaction'ında alınır.
    /// </summary>
    private static async Task HandleContentAsync(
        HttpContext ctx, RedundancyRuntime rt, LedPlayerDbContext db, MediaStorageService storage, CancellationToken ct)
    {
        // A slave, a standalone node, or a master without a secret answers 403 before the
        // signature is even checked.
        if (!rt.IsMaster || string.IsNullOrEmpty(rt.Secret))
        {
            await Deny(ctx, StatusCodes.Status403Forbidden, "not a master");
            return;
        }

        // The second value of the verification result is not used here. Only the pass or fail
        // decides.
        var (ok, _) = await VerifyAsync(ctx, rt.Secret, ct);
        if (!ok)
        {
            await Deny(ctx, StatusCodes.Status401Unauthorized, "bad signature");
            return;
        }

        try
        {
            var conn = (SqliteConnection)db.Database.GetDbConnection();
            // The connection belongs to the DbContext. It is opened and closed here only if EF had
            // not already opened it, so a connection its owner opened stays open.
            bool wasOpen = conn.State == ConnectionState.Open;
            if (!wasOpen) await conn.OpenAsync(ct);
            ContentSnapshot snap;
            try
            {
                await using (var pragma = conn.CreateCommand())
                {
                    // Makes SQLite wait up to 5000 ms for a lock held by a writer instead of
                    // failing at once with a busy error.
                    pragma.CommandText = "PRAGMA busy_timeout=5000;";
                    await pragma.ExecuteNonQueryAsync(ct);
                }
                // All reads inside this one transaction see the same database state. That is why
                // the dumped rows, the per-table hashes and the fingerprint describe the same
                // content.
                using var tx = conn.BeginTransaction(deferred: true);
                var tables = await ContentSync.DumpAsync(conn, tx, ContentSync.TablesParentFirst, ct);
                snap = new ContentSnapshot
                {
                    Tables = tables,
                    TableHashes = await ContentFingerprintService.HashContentPerTableAsync(conn, tx, ct),
                    Fingerprint = await ContentFingerprintService.HashContentAsync(conn, tx, ct),
                    Version = AppVersion(),
                    Files = ContentSync.BuildManifest(tables, storage),
                    TakenAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                };
                // Nothing was written, so the commit only ends the read transaction.
                tx.Commit();
            }
            finally
            {
                if (!wasOpen) await conn.CloseAsync();
            }

            // The JSON is signed and sent after the connection has been released, so a slow client
            // does not hold the database.
            await SignedJson(ctx, rt.Secret, snap, ct);
        }
        catch (Exception ex) when (!ctx.Response.HasStarted)
        {
            // The status can still be changed only while nothing has been sent. An error after the
            // body has started is not caught here.
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync("content failed: " + ex.Message, ct);
        }
    }
}
