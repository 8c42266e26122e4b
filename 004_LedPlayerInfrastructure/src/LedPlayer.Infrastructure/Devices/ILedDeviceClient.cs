using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Devices;

/// <summary>
/// Driver for one physical controller, obtained from ILedDeviceClientFactory.Create. Vendor tells
/// which driver is answering.
/// </summary>
public interface ILedDeviceClient
{
    DeviceVendor Vendor { get; }
    DeviceCapabilities Capabilities { get; }

    /// <summary>Lee el estado completo (alimentación, brillo, máscara negra, señal…).</summary>
    Task<DeviceStatus> GetStatusAsync(CancellationToken ct = default);

    /// <summary>Ajusta el brillo físico (0..100). <c>100</c> quita cualquier reducción.</summary>
    Task SetBrightnessAsync(int percent, CancellationToken ct = default);

    /// <summary>Enciende o apaga la alimentación del controlador (display).</summary>
    Task SetPowerAsync(bool on, CancellationToken ct = default);

    /// <summary>Activa o quita la máscara negra del display sin cortar la alimentación.</summary>
    Task SetBlackoutAsync(bool blackout, CancellationToken ct = default);

    /// <summary>Conmuta el controlador a la matriz de salida indicada (Feed A o B).</summary>
    Task SwitchFeedAsync(DisplayFeed feed, CancellationToken ct = default);
}
