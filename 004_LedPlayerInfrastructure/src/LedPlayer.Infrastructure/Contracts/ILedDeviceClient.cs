using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Devices;

/// <summary>
/// What an LED controller can be asked for. The UI asks this — not the vendor type — which
/// commands are available.
/// </summary>
/// <remarks>
/// A capability means the command is actually wired for this controller, never a guessed one:
/// the status poll and the UI's switches are gated on it.
/// </remarks>
public record DeviceCapabilities(bool Brightness, bool Power, bool Blackout, bool FeedSwitch, bool Status)
{
    /// <summary>
    /// All flags false. A client with no wired control returns this, so the UI shows no switches
    /// and the status poll stays off.
    /// </summary>
    public static readonly DeviceCapabilities None =
        new(false, false, false, false, false);
}

/// <summary>Live controller state as far as the service and this device's protocol know it.</summary>
public record DeviceStatus(
    bool Online,
    int? BrightnessPercent = null,
    bool? PowerOn = null,
    double? TemperatureC = null,
    string? Message = null)
{
    /// <summary>
    /// Brightness, power and temperature stay null, meaning unknown rather than zero. Only the
    /// message says why the device is offline.
    /// </summary>
    public static DeviceStatus Offline(string? message = null) =>
        new(Online: false, Message: message);
}

/// <summary>
/// Controls an LED display controller over its native control interface
/// (Aoto: HTTP web service + vendor TCP port). Concrete clients are per-vendor; pick one through
/// <see cref="LedDeviceClientFactory"/>.
/// </summary>
public interface ILedDeviceClient
{
    DeviceVendor Vendor { get; }
    /// <summary>
    /// Check this before calling a command. In both shown clients, a command whose flag is false
    /// throws DeviceControlException instead of silently doing nothing.
    /// </summary>
    DeviceCapabilities Capabilities { get; }

    /// <summary>Reads current status. Never throws for an offline controller — returns
    /// <see cref="DeviceStatus.Offline"/> instead. For a vendor whose service has no status
    /// function Online still means something: it is then the reachability of the service, not a
    /// claim about measurements the service cannot produce (see <see cref="AotoDeviceClient"/>).</summary>
    Task<DeviceStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Sets display brightness, clamped to 0–100 %.</summary>
    Task SetBrightnessAsync(int percent, CancellationToken ct = default);

    /// <summary>Powers the display on or off.</summary>
    Task SetPowerAsync(bool on, CancellationToken ct = default);

    /// <summary>Blacks the picture out (or restores it) without powering the panel off.</summary>
    Task SetBlackoutAsync(bool blackout, CancellationToken ct = default);

    /// <summary>Switches the controller's signal input.</summary>
    Task SwitchFeedAsync(DisplayFeed feed, CancellationToken ct = default);
}

/// <summary>Thrown when a controller command fails or the controller is unreachable.</summary>
public class DeviceControlException : Exception
{
    /// <summary>
    /// Pass the transport exception as inner when there is one; a rejection that did get an answer
    /// has none.
    /// </summary>
    public DeviceControlException(string message, Exception? inner = null) : base(message, inner) { }
}
