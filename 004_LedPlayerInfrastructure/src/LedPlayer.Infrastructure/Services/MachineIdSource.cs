namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// One component of the machine-id bundle. <c>Source</c> is the stable
/// namespace string (<c>"uuid"</c>, <c>"board"</c>, <c>"mac"</c>,
/// <c>"mguid"</c>, <c>"v1"</c>) and <c>Fingerprint</c> is the 32-hex,
/// source-namespaced hash of that source's raw reading.
/// </summary>
public record MachineIdComponent(string Source, string Fingerprint);

/// <summary>
/// The source namespaces the fingerprint service emits. Kept as plain string
/// constants (not an enum) so the wire format in
/// <see cref="MachineIdBundle"/> carries the namespace string verbatim and an
/// unknown source token passes through unchanged. The strength is derived
/// from the source string here; unknown sources fall back to
/// <see cref="MachineIdStrength.Weak"/>.
/// </summary>
public static class MachineIdSource
{
    /// <summary>SMBIOS System UUID (type 1). Hardware strength.</summary>
    public const string Uuid = "uuid";

    /// <summary>Combined base-board manufacturer, product and serial (type 2).
    /// Hardware strength.</summary>
    public const string Board = "board";

    /// <summary>Combined system manufacturer, product and serial (type 1).
    /// Hardware strength.</summary>
    public const string System = "sys";

    /// <summary>Combined chassis manufacturer and serial (type 3).
    /// Hardware strength.</summary>
    public const string Chassis = "chas";

    /// <summary>Windows MachineGuid from
    /// <c>HKLM\SOFTWARE\Microsoft\Cryptography</c> — install strength: a
    /// fresh Windows install generates its own guid.</summary>
    public const string MachineGuid = "mguid";

    /// <summary>NIC MAC address — weak strength.</summary>
    public const string Mac = "mac";

    /// <summary>The legacy single fingerprint (MAC + MachineName +
    /// OSVersion.Platform + COMPUTERNAME). Weak strength, like
    /// <see cref="Mac"/>.</summary>
    public const string Legacy = "v1";

    /// <summary>Strength class for a source. Unknown sources get
    /// <see cref="MachineIdStrength.Weak"/>.</summary>
    public static MachineIdStrength StrengthOf(string source) => source switch
    {
        Uuid or Board or System or Chassis => MachineIdStrength.Hardware,
        MachineGuid => MachineIdStrength.Install,
        _ => MachineIdStrength.Weak
    };

    /// <summary>True iff the source is of weak strength and so must never
    /// be used as a seal.</summary>
    public static bool IsWeak(string source) => StrengthOf(source) == MachineIdStrength.Weak;
}

/// <summary>
/// Strength class of a machine-id source; higher values are stronger.
/// </summary>
public enum MachineIdStrength
{
    /// <summary>Weak — MAC, the legacy v1 fingerprint and unknown sources.
    /// Never sealed on its own.</summary>
    Weak = 0,

    /// <summary>Install strength — the Windows MachineGuid, which changes on
    /// a fresh install.</summary>
    Install = 1,

    /// <summary>Hardware strength — SMBIOS UUID / board / system /
    /// chassis serials, hashed and namespaced.</summary>
    Hardware = 2
}
