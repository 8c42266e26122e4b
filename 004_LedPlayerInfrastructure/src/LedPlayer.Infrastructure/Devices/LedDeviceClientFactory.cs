/*
 * Picks a device client by the controller's configured vendor. Aoto gets an AotoDeviceClient built
 * from the controller settings, the shared HTTP client factory and its own logger. Every other
 * vendor gets NullDeviceClient, which advertises no capabilities, reports offline and throws
 * DeviceControlException on each command.
 */
using LedPlayer.Domain;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Infrastructure.Devices;

/// <summary>Creates the right device client for a controller, by vendor.</summary>
public interface ILedDeviceClientFactory
{
    ILedDeviceClient Create(DeviceController controller);
}

public class LedDeviceClientFactory : ILedDeviceClientFactory
{
    private readonly System.Net.Http.IHttpClientFactory _http;
    private readonly ILoggerFactory _loggers;

    public LedDeviceClientFactory(System.Net.Http.IHttpClientFactory http, ILoggerFactory loggers)
    {
        _http = http; _loggers = loggers;
    }

    /// <summary>
    /// Nothing is cached: each call builds a new client bound to the given controller's settings.
    /// </summary>
    public ILedDeviceClient Create(DeviceController controller) => controller.Vendor switch
    {
        DeviceVendor.Aoto => new AotoDeviceClient(controller, _http, _loggers.CreateLogger<AotoDeviceClient>()),

        // Any other vendor has no client: hardware control is disabled.
        _ => new NullDeviceClient(controller.Vendor),
    };
}

/// <summary>Client for settings that select no supported vendor (control disabled). Status reports
/// offline; every command throws.</summary>
public class NullDeviceClient : ILedDeviceClient
{
    /// <summary>
    /// Keeps the configured vendor, even an unsupported one, so Vendor reports what the settings
    /// selected.
    /// </summary>
    public NullDeviceClient(DeviceVendor vendor) { Vendor = vendor; }

    public DeviceVendor Vendor { get; }
    public DeviceCapabilities Capabilities => DeviceCapabilities.None;
    /// <summary>
    /// Completes at once with an offline status instead of throwing, as GetStatusAsync's contract
    /// requires.
    /// </summary>
    public Task<DeviceStatus> GetStatusAsync(CancellationToken ct = default) =>
        Task.FromResult(DeviceStatus.Offline("manual / software-only"));
    public Task SetBrightnessAsync(int percent, CancellationToken ct = default) => Fail();
    public Task SetPowerAsync(bool on, CancellationToken ct = default) => Fail();
    public Task SetBlackoutAsync(bool blackout, CancellationToken ct = default) => Fail();
    public Task SwitchFeedAsync(DisplayFeed feed, CancellationToken ct = default) => Fail();

    /// <summary>
    /// Fail is not async, so each command throws while being called, before any task exists to
    /// await.
    /// </summary>
    private static Task Fail() => throw new DeviceControlException(
        "No hardware controller selected (manual / software-only mode).");
}
