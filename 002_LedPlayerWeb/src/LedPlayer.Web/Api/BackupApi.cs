using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Api;

/// <summary>
/// Backup page endpoints:
///   GET  /api/backup/download  → full backup ZIP (database without the licence + media/normalized/thumbnails/fonts)
///   POST /api/backup/restore   ← multipart field "backup" (the ZIP) → { restarting: bool }
/// A restore is written as a pending restore (BackupService / PendingRestore) that the next start
/// applies, so the application restarts itself afterwards. On a backup (slave) machine restore is
/// refused until control has been taken over; downloading always works.
/// </summary>
public static class BackupApi
{
    public static void MapBackupApi(this WebApplication app)
    {
        var g = app.MapGroup("/api/backup").DisableAntiforgery();
        g.MapGet("/download", DownloadAsync);
        g.MapPost("/restore", RestoreAsync);
    }

    // The ZIP is built in a temp file, streamed and deleted.
    private static async Task DownloadAsync(HttpContext ctx, BackupService backup, CancellationToken ct)
    {
        string tempZip = Path.Combine(Path.GetTempPath(), $"ledplayer-backup-{Guid.NewGuid():N}.zip");
        try
        {
            await backup.CreateBackupZipAsync(tempZip, ct);
            ctx.Response.ContentType = "application/zip";
            ctx.Response.ContentLength = new FileInfo(tempZip).Length;
            ctx.Response.Headers.ContentDisposition =
                $"attachment; filename=ledplayer-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            await ctx.Response.SendFileAsync(tempZip, ct);
        }
        catch (Exception ex) when (!ctx.Response.HasStarted && ex is not OperationCanceledException)
        {
            ctx.Response.StatusCode = StatusCodes.Status500InternalServerError;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            await ctx.Response.WriteAsync("backup build failed: " + ex.Message, ct);
        }
        finally
        {
            try { File.Delete(tempZip); } catch { }
        }
    }

    // Errors come back as plain text: the page shows the status code and the body.
    private static async Task<IResult> RestoreAsync(IFormFile? backup, BackupService backups,
        RedundancyRuntime rt, IAppRestarter restarter, CancellationToken ct)
    {
        if (rt.IsSlave && !rt.MirrorOverride)
            return Results.Text("restore is disabled on a backup (slave) machine until control has been taken over",
                statusCode: StatusCodes.Status403Forbidden);
        if (backup is null || backup.Length == 0)
            return Results.Text("no backup file", statusCode: StatusCodes.Status400BadRequest);

        try
        {
            await using var zip = backup.OpenReadStream();
            await backups.RestoreFromZipAsync(zip, backup.FileName, "backup", ct);
        }
        catch (InvalidDataException ex)
        {
            return Results.Text(ex.Message, statusCode: StatusCodes.Status400BadRequest);
        }
        catch (ArgumentOutOfRangeException)   // a file too short to be a zip: the upload stream refuses ZipArchive's seek
        {
            return Results.Text("not a backup .zip file", statusCode: StatusCodes.Status400BadRequest);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Results.Text("restore failed: " + ex.Message, statusCode: StatusCodes.Status500InternalServerError);
        }

        // The pending restore is applied on the next start.
        bool restarting = restarter.RequestRestart("yedekten geri yükleme");
        return Results.Ok(new { restarting });
    }
}
