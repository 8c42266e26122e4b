namespace LedPlayer.Infrastructure.Services;

/// <summary>Resultado de un intento de cambio de contraseña self-service (Setup Wizard / ajustes).</summary>
public enum ChangePasswordResult
{
    /// <summary>
    /// Ok is the only success outcome; each other member names one rejection reason.
    /// </summary>
    Ok,
    NotFound,
    BadCurrent,
    WeakPassword
}
