namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Machine identity for license binding. GetAcceptableFingerprints returns a list of the shape
/// ITrialGuard and ILicenseVault take.
/// </summary>
public interface IMachineFingerprintService
{
    /// <summary>
    /// A single value; the acceptable list starts with the primary fingerprint.
    /// </summary>
    string GetFingerprint();

    /// <summary>
    /// Componente canónico con el que se sella la licencia.
    /// </summary>
    MachineIdComponent SealComponent { get; }

    /// <summary>
    /// <see langword="true"/> si hay identidad de hardware real para ligar la licencia.
    /// </summary>
    bool HasHardwareIdentity { get; }

    /// <summary>
    /// Devuelve el fingerprint principal seguido de las variantes aceptables.
    /// El consumidor itera y prueba cada uno.
    /// </summary>
    IReadOnlyList<string> GetAcceptableFingerprints();

    /// <summary>Componentes estructurados para diagnóstico (panel admin / log).</summary>
    IReadOnlyList<MachineIdComponent> GetComponents();

    /// <summary>Re-emite fresco desde los probes.</summary>
    IReadOnlyList<MachineIdComponent> RecomputeComponents();
}
