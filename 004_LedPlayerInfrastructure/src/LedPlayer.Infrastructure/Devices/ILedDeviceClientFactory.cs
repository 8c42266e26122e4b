using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Devices;

/// <summary>
/// Fábrica de clientes de control: resuelve el driver que corresponde al <see cref="DeviceVendor"/>
/// del controlador. Un nuevo fabricante = un cliente nuevo + su case aquí.
/// </summary>
public interface ILedDeviceClientFactory
{
    /// <summary>
    /// Chooses the client from the controller's Vendor.
    /// </summary>
    ILedDeviceClient Create(DeviceController controller);
}
