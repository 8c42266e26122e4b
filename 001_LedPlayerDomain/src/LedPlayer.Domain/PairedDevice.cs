/*
 * A paired device with its name, platform, shared secret, last-seen time and IP, and a revoked
 * flag that starts false.
 */
namespace LedPlayer.Domain;

public class PairedDevice
{
    public int Id { get; set; }
    public bool IsRevoked { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public string? LastIp { get; set; }
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Secret { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
