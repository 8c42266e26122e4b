using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Požadavek na normalizaci jednoho média (cílové FPS a volitelně rozměry).
/// </summary>
public record NormalizationJob(int MediaAssetId, int TargetFps, int? TargetWidth, int? TargetHeight);

/// <summary>
/// Fronta práce pro <see cref="NormalizationWorker"/>. Upload HTTP handler
/// sem pushne job; BackgroundService ji vyzvedne a spustí
/// MediaIngestService.NormalizeAsync. Interně je to Channel&lt;T&gt; (in-memory,
/// process-lifetime — pokud restart, joby ve frontě se ztratí).
/// </summary>
public class NormalizationQueue
{
    /// <summary>
    /// The channel is unbounded, so EnqueueAsync never waits for space. Jobs build up in memory
    /// while the worker falls behind.
    /// </summary>
    private readonly Channel<NormalizationJob> _channel =
        Channel.CreateUnbounded<NormalizationJob>();

    public ValueTask EnqueueAsync(NormalizationJob job, CancellationToken ct = default)
        => _channel.Writer.WriteAsync(job, ct);

    public IAsyncEnumerable<NormalizationJob> ReadAllAsync(CancellationToken ct)
        => _channel.Reader.ReadAllAsync(ct);
}

/// <summary>
/// BackgroundService, který odebírá joby z <see cref="NormalizationQueue"/>
/// a pro každý spustí MediaIngestService.NormalizeAsync v novém
/// scope (MediaIngestService je Scoped).
/// </summary>
public class NormalizationWorker : BackgroundService
{
    private readonly NormalizationQueue _queue;
    private readonly IServiceScopeFactory _scopes;
    private readonly SystemLogService _syslog;
    private readonly ILogger<NormalizationWorker> _log;

    public NormalizationWorker(NormalizationQueue queue,
                               IServiceScopeFactory scopes,
                               SystemLogService syslog,
                               ILogger<NormalizationWorker> log)
    {
        _queue  = queue;
        _scopes = scopes;
        _syslog = syslog;
        _log    = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Jobs run one at a time in arrival order. The next job is read only after the current
        // NormalizeAsync finishes.
        await foreach (var job in _queue.ReadAllAsync(stoppingToken))
        {
            try
            {
                // Each job gets a fresh scope, so scoped services such as MediaIngestService are
                // disposed after every job instead of living as long as this worker.
                using var scope = _scopes.CreateScope();
                var ingest = scope.ServiceProvider.GetRequiredService<MediaIngestService>();
                await ingest.NormalizeAsync(job, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                // Rethrowing cancellation ends the loop on shutdown. Any other exception is
                // logged, and the worker moves on to the next job.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Normalization job {Id} failed", job.MediaAssetId);
                _syslog.Error(SystemLogCategory.Media, "log.media_normalize_fail",
                    $"#{job.MediaAssetId} — {ex.Message}");
            }
        }
    }
}
