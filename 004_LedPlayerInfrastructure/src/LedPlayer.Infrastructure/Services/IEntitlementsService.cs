namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Lectura/cache de las capacidades de la licencia activa.
/// Para forzar releer desde BD, invalidar con <see cref="Invalidate"/>.
/// </summary>
public interface IEntitlementsService
{
    /// <summary>Capacidades de la licencia actual; cachea por defecto.</summary>
    Task<Entitlements> GetAsync(CancellationToken ct = default);

    /// <summary>
    /// Snapshot de uso vs. tope (zonas, lienzo, cabinets) para la pantalla cliente.
    /// </summary>
    Task<CapacityUsage> GetCapacityAsync(CancellationToken ct = default);

    /// <summary>Obliga a releer la licencia desde BD en la próxima llamada.</summary>
    void Invalidate();
}
