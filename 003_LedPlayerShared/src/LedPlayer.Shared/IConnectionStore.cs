/*
 * Holds one saved server connection, plus the device name and platform sent when pairing.
 */
namespace LedPlayer.Shared;

public interface IConnectionStore
{
    string DeviceName { get; }
    string Platform { get; }
    Task<StoredConnection?> LoadAsync();
    Task SaveAsync(StoredConnection connection);
    Task ClearAsync();
}
