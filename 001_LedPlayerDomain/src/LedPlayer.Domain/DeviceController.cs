/*
 * Connection and login details for an LED display controller, with vendor, host, port, HTTPS flag,
 * maximum brightness in nits, and an enabled switch.
 */
namespace LedPlayer.Domain;

public class DeviceController
{
    public int Id { get; set; }
    public bool UseHttps { get; set; }
    public string? Notes { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The default is Aoto, not Manual, which is the zero value of DeviceVendor.
    /// </summary>
    public DeviceVendor Vendor { get; set; } = DeviceVendor.Aoto;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 8080;
    public int MaxBrightnessNits { get; set; } = 1000;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
}
