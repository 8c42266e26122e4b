namespace LedPlayer.Infrastructure.Services;

/// <summary>Sonda barata de si el playlist está reproduciendo ahora mismo.</summary>
public interface IPlayoutActivityProbe
{
    /// <summary>True si hay reproducción en curso.</summary>
    bool IsPlayoutActive { get; }
}
