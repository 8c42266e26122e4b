using Microsoft.Extensions.Hosting;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Zjišťuje, zda právě běží playout.
/// </summary>
public interface IPlayoutActivityProbe
{
    /// <summary>Vrátí <c>true</c>, pokud je player aktivní.</summary>
    bool IsPlayoutActive { get; }
}

/// <summary>
/// Výchozí implementace pro případ, kdy skutečná sonda není k dispozici. Vždy hlásí „player není aktivní“.
/// </summary>
public sealed class NullPlayoutActivityProbe : IPlayoutActivityProbe
{
    /// <summary>
    /// Always false, so any check that waits for playout to stop goes ahead immediately.
    /// </summary>
    public bool IsPlayoutActive => false;
}
