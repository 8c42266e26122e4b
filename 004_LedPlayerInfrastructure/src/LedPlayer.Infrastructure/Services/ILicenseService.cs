using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Groups activation, trial, vault restore and machine binding behind one service. IsLicensedAsync
/// answers the front end, while IsLocallyLicensedAsync decides from disk, database and attestation
/// alone. ActivateAsync and StartTrialAsync report failure through the tuple's error text rather
/// than by throwing. MintBackupKey and ValidateKeyFormat are synchronous, and the summary says
/// ValidateKeyFormat never contacts the backend. GetDiagnosticsAsync output must stay out of public
/// JSON.
/// </summary>
public interface ILicenseService
{
    /// <summary>Estado de licencia para el front.</summary>
    Task<bool> IsLicensedAsync(CancellationToken ct = default);

    /// <summary>
    /// Como <see cref="IsLicensedAsync"/> pero con decisión puramente local (disco + BD + atestado).
    /// </summary>
    Task<bool> IsLocallyLicensedAsync(CancellationToken ct = default);

    /// <summary>
    /// <see langword="true"/> si la máquina actual aparece como puesto de respaldo en el token activo.
    /// </summary>
    Task<bool> HasBackupSeatAsync(CancellationToken ct = default);

    /// <summary>
    /// Acuña la clave de rescate para el equipo slave indicado por su fingerprint.
    /// </summary>
    string MintBackupKey(string slaveFingerprint);

    /// <summary>
    /// Raw license state, unlike the boolean answers above.
    /// </summary>
    Task<LicenseState> GetStateAsync(CancellationToken ct = default);

    /// <summary>Activa una licencia. Devuelve (éxito, mensaje).</summary>
    Task<(bool ok, string? error)> ActivateAsync(string key, string? holder, CancellationToken ct = default);

    /// <summary>
    /// Activa a partir del token firmado por el backend. Devuelve (éxito, mensaje, payload).
    /// </summary>
    Task<(bool ok, string message, LicenseTokenPayload? token)> ActivateFromTokenAsync(string token, CancellationToken ct = default);

    /// <summary>
    /// Devuelve el último token que activó esta máquina, o null si no hay.
    /// </summary>
    Task<LicenseTokenPayload?> GetCurrentTokenAsync(CancellationToken ct = default);

    /// <summary>Info de ventana de mantenimiento.</summary>
    Task<MaintenanceInfo> GetMaintenanceAsync(CancellationToken ct = default);

    /// <summary>Desactiva la licencia.</summary>
    Task DeactivateAsync(CancellationToken ct = default);

    /// <summary>Valida la presencia y formato de una clave (sin contactar al backend).</summary>
    bool ValidateKeyFormat(string key);

    /// <summary>Días que dura el trial de licencia integrado.</summary>
    int TrialDays { get; }

    /// <summary>
    /// Inicia el trial integrado. Devuelve (éxito, mensaje).
    /// </summary>
    Task<(bool ok, string? error)> StartTrialAsync(CancellationToken ct = default);

    /// <summary>
    /// Rescata el <c>TrialStartedAt</c> desde el marcador por máquina cuando la BD no lo conoce.
    /// </summary>
    Task<bool> RestoreTrialFromMarkerAsync(CancellationToken ct = default);

    /// <summary>
    /// Intenta restaurar la entrada de licencia desde el vault OS-level
    /// cuando no hay fila en BD. Devuelve true si hay (o se ha restaurado) fila en BD válida.
    /// </summary>
    Task<bool> RestoreFromVaultAsync(CancellationToken ct = default);

    /// <summary>
    /// Si hay fila de licencia en BD, refresca el snapshot del vault OS-level.
    /// </summary>
    Task EnsureVaultSnapshotAsync(CancellationToken ct = default);

    /// <summary>Huella de la máquina actual.</summary>
    string GetMachineFingerprint();

    /// <summary>Bundle de identificadores por máquina.</summary>
    string GetMachineIdBundle();

    /// <summary>
    /// Diagnóstico del estado de licencia. Solo para audit / debug — nunca incluir en JSON público.
    /// </summary>
    Task<LicenseDiagnostics> GetDiagnosticsAsync(CancellationToken ct = default);

    /// <summary>
    /// Indica si el binding de la licencia se ha desviado del hardware actual.
    /// <see langword="null"/> = no conocido.
    /// </summary>
    Task<bool> IsBindingDriftedAsync(CancellationToken ct = default);
}
