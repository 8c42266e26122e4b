using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;

namespace LedPlayer.Web.Services;

/// <summary>
/// Oynatıcılardan biri çevrimiçi mi? PlayerStateService üzerinden bakar.
/// </summary>
public sealed class PlayoutActivityProbe(PlayerStateService players) : IPlayoutActivityProbe
{
    /// <summary>
    /// True when at least one player is online according to PlayerStateService.
    /// </summary>
    public bool IsPlayoutActive => players.AnyOnline;
}
