/*
 * Stores system log rows in the database without blocking callers. Log throttles and truncates
 * each entry, stamps it with the machine name and current redundancy role, and pushes it into a
 * bounded channel. A background loop started by the constructor drains that channel in batches
 * through a fresh scoped LedPlayerDbContext. After enough rows have been written, the loop trims
 * the table to the newest MaxRows by Id. Changed fires after each saved batch, and FlushAsync lets
 * a caller wait briefly for the queue to drain.
 */
using System.Collections.Concurrent;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading.Channels;

namespace LedPlayer.Infrastructure.Services;

public sealed class SystemLogService
{
    public const int MaxRows = 20_000;
    private const int ThrottleKeyLimit = 500;
    private readonly IServiceScopeFactory _scopes;
    private readonly RedundancyRuntime _redundancy;
    private readonly ILogger<SystemLogService> _log;
    /// <summary>
    /// Holds up to 1000 pending rows; when it is full the oldest row is discarded, so TryWrite
    /// never waits.
    /// </summary>
    private readonly Channel<SystemLog> _queue = Channel.CreateBounded<SystemLog>(
        new BoundedChannelOptions(1000)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        });
    /// <summary>
    /// Last accepted time per code-plus-detail key, used only for calls that pass a throttle
    /// window.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _throttle = new();
    private int _sinceTrim;

    public event Action? Changed;

    public SystemLogService(IServiceScopeFactory scopes, RedundancyRuntime redundancy,
        ILogger<SystemLogService> log)
    {
        _scopes = scopes;
        _redundancy = redundancy;
        _log = log;
        _ = Task.Run(ConsumeAsync);
    }

    public void Log(SystemLogCategory category, SystemLogLevel level, string code,
        string? detail = null, TimeSpan? throttle = null)
    {
        try
        {
            if (throttle is { } window)
            {
                // The separator keeps code "ab" with detail "c" distinct from code "a" with detail
                // "bc".
                string key = code + "\u0001" + detail;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                // A first sighting returns MinValue and passes. With a 1-minute window and the
                // last entry at 10:00:00, a call at 10:00:30 is dropped, while one at 10:01:05 is
                // logged and resets the key.
                DateTimeOffset last = _throttle.GetOrAdd(key, DateTimeOffset.MinValue);
                if (now - last < window) return;
                _throttle[key] = now;
                // Past 500 keys the whole map is cleared, so throttling restarts for every key.
                if (_throttle.Count > ThrottleKeyLimit) _throttle.Clear();
            }

            if (detail is { Length: > 900 }) detail = detail[..900];

            _queue.Writer.TryWrite(new SystemLog
            {
                At = DateTimeOffset.UtcNow,
                Level = level,
                Category = category,
                Code = code,
                Detail = string.IsNullOrWhiteSpace(detail) ? null : detail,
                Machine = Environment.MachineName,
                Role = _redundancy.Role
            });
        }
        catch (Exception ex)
        {
            // Any failure is swallowed after a debug log, so logging never throws into its caller.
            _log.LogDebug(ex, "system log enqueue failed");
        }
    }

    public void Info(SystemLogCategory category, string code, string? detail = null,
        TimeSpan? throttle = null)
        => Log(category, SystemLogLevel.Info, code, detail, throttle);

    public void Warn(SystemLogCategory category, string code, string? detail = null,
        TimeSpan? throttle = null)
        => Log(category, SystemLogLevel.Warning, code, detail, throttle);

    public void Error(SystemLogCategory category, string code, string? detail = null,
        TimeSpan? throttle = null)
        => Log(category, SystemLogLevel.Error, code, detail, throttle);

    public async Task FlushAsync(TimeSpan timeout)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        // Counts only rows still in the channel: a batch already read but not yet saved is not
        // waited for, and the timeout ends the wait regardless.
        while (_queue.Reader.Count > 0 && DateTimeOffset.UtcNow < deadline)
            await Task.Delay(50);
    }

    private async Task ConsumeAsync()
    {
        // Exits only if the writer is completed, which nothing here does, so the loop runs for the
        // service's lifetime.
        while (await _queue.Reader.WaitToReadAsync())
        {
            var batch = new List<SystemLog>(32);
            while (batch.Count < 200 && _queue.Reader.TryRead(out var row))
                batch.Add(row);
            if (batch.Count == 0) continue;

            try
            {
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
                db.SystemLogs.AddRange(batch);
                await db.SaveChangesAsync();

                _sinceTrim += batch.Count;
                // The counter counts rows, not batches: batches of 60 and then 50 reach 110, which
                // triggers a trim and resets it to 0.
                if (_sinceTrim >= 100) { _sinceTrim = 0; await TrimAsync(db); }

                Changed?.Invoke();
            }
            catch (Exception ex)
            {
                // A failed batch is dropped without retry.
                _log.LogDebug(ex, "system log write failed ({N} rows dropped)", batch.Count);
            }

            // The pause lets more rows accumulate so the next save covers a larger batch.
            await Task.Delay(200);
        }
    }

    private static async Task TrimAsync(LedPlayerDbContext db)
    {
        // Finds the Id just past the newest MaxRows rows; with 20,005 rows this is the
        // fifth-oldest Id, and every Id at or below it is deleted. With MaxRows or fewer rows it
        // yields 0 and nothing is deleted.
        var cutoff = await db.SystemLogs.AsNoTracking()
            .OrderByDescending(l => l.Id)
            .Skip(MaxRows)
            .Select(l => l.Id)
            .FirstOrDefaultAsync();
        if (cutoff > 0)
            await db.SystemLogs.Where(l => l.Id <= cutoff).ExecuteDeleteAsync();
    }
}
