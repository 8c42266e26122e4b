using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using LedPlayer.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Tanılama görünümü için salt okunur veri: makine kimliğinin parçaları, bağlı parmak izi
/// ve kaynağı, lisans durumu ve paket bilgisi.
/// </summary>
public sealed record LicenseDiagnostics(
    string? BoundFingerprint,
    string? BoundSource,
    string Status,
    string? Holder,
    IReadOnlyList<MachineIdComponent> Components,
    string? Bundle,
    string? SealSource)
{
    /// <summary>
    /// True when at least one collected component has hardware strength.
    /// </summary>
    public bool HasHardwareIdentity => Components.Any(c => MachineIdSource.StrengthOf(c.Source) == MachineIdStrength.Hardware);
    /// <summary>
    /// A fingerprint is stored, but its source is no longer known.
    /// </summary>
    public bool BindingLost => BoundFingerprint is not null && BoundSource is null;
    public bool WeaklyBound => BoundSource is not null && MachineIdSource.IsWeak(BoundSource);
    /// <summary>
    /// True when some component is stronger than MachineGuid, so rebinding to it would be a
    /// stronger identity.
    /// </summary>
    public bool CanStrengthen => Components.Any(c => MachineIdSource.StrengthOf(c.Source) > MachineIdSource.StrengthOf(MachineIdSource.MachineGuid));
}
