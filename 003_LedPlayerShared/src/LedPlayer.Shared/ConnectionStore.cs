/*
 * Holds at most one StoredConnection in memory, with no persistence; each save replaces it and
 * clearing resets it to null.
 */
namespace LedPlayer.Shared;

public sealed class InMemoryConnectionStore : IConnectionStore
{
    private StoredConnection? _connection;

    public InMemoryConnectionStore(string deviceName = "Test", string platform = "windows")
    {
        DeviceName = deviceName;
        Platform = platform;
    }

    public string DeviceName { get; }
    public string Platform { get; }

    /// <summary>
    /// Returns null before any save or after ClearAsync; completes synchronously.
    /// </summary>
    public Task<StoredConnection?> LoadAsync() => Task.FromResult(_connection);

    public Task SaveAsync(StoredConnection connection)
    {
        _connection = connection;
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        _connection = null;
        return Task.CompletedTask;
    }
}
