namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Verificador offline de consumo del trial.
/// </summary>
public interface ITrialGuard
{
    /// <summary>
    /// Takes the whole collection, so a consumption record written under any accepted fingerprint
    /// still counts, as TryReadConsumed describes.
    /// </summary>
    bool IsConsumed(IReadOnlyCollection<string> fingerprints);

    /// <summary>
    /// Si el registro de consumo pertenece a una fingerprint aceptable, devuelve en
    /// <paramref name="startedAt"/> cuándo empezó el trial. Si no, <c>false</c>.
    /// </summary>
    bool TryReadConsumed(IReadOnlyCollection<string> fingerprints, out DateTimeOffset startedAt);

    /// <summary>
    /// Marca el trial como consumido para estas fingerprints, anclado en <paramref name="startedAt"/>.
    /// </summary>
    void MarkConsumed(IReadOnlyCollection<string> fingerprints, DateTimeOffset startedAt);
}
