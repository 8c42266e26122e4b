/*
 * An external data feed: its kind, URL, headers, row path and mapping as JSON text, how often it
 * is polled, the last fetched payload, and the last error.
 */
namespace LedPlayer.Domain;

public class DataSource
{
    /// <summary>
    /// A floor of 10 seconds, kept next to the default PollSeconds of 60. This class does not
    /// enforce it.
    /// </summary>
    public const int MinPollSeconds = 10;

    public int Id { get; set; }
    public string? Url { get; set; }
    public string? HeadersJson { get; set; }
    public string? RowsPath { get; set; }
    public string? MappingJson { get; set; }
    public string? CachedJson { get; set; }
    public DateTimeOffset? LastFetchedAt { get; set; }
    public string? LastError { get; set; }
    public string Name { get; set; } = "";
    public DataSourceKind Kind { get; set; } = DataSourceKind.RestJson;
    public int PollSeconds { get; set; } = 60;
    public bool IsActive { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
