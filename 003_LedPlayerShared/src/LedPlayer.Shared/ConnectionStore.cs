namespace LedPlayer.Shared;

public sealed class InMemoryConnectionStore : IConnectionStore
{
    private StoredConnection? _c;

    public InMemoryConnectionStore(string deviceName = "Test", string platform = "windows")
    {
        DeviceName = deviceName;
        Platform = platform;
    }

    public string DeviceName { get; }
    public string Platform { get; }

    public Task<StoredConnection?> LoadAsync() => Task.FromResult(_c);

    public Task SaveAsync(StoredConnection connection)
    {
        _c = connection;
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        _c = null;
        return Task.CompletedTask;
    }
}
