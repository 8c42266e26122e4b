using System.Text.Json;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Vault OS-level para el snapshot de licencia.
/// </summary>
public interface ILicenseVault
{
    /// <summary>
    /// Guarda la fila de licencia + lista de fingerprints aceptados.
    /// </summary>
    void Save(Dictionary<string, JsonElement> row, IReadOnlyCollection<string> fingerprints);

    /// <summary>
    /// Devuelve la fila de licencia o <c>null</c> si no hay entrada válida para estas huellas.
    /// </summary>
    Dictionary<string, JsonElement>? Load(IReadOnlyCollection<string> fingerprints);

    /// <summary>Elimina la entrada (uninstall / reset).</summary>
    void Clear();
}
