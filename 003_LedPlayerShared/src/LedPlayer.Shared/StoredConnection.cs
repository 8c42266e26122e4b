/*
 * Saved connection details; PeerUrl is optional and defaults to null.
 */
namespace LedPlayer.Shared;

public record StoredConnection(
    string BaseUrl,
    int DeviceId,
    string Secret,
    string ServerName,
    string? PeerUrl = null);
