using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace LedPlayer.Web.Services;

/// <summary>
/// The addresses this server answers on: <see cref="BaseUrl"/> for calls the server makes to itself
/// (headless rendering of its own pages), <see cref="LanBaseUrl"/> for peers and controllers on the LAN.
/// </summary>
public class ServerUrlService
{
    private readonly IServer _server;

    public ServerUrlService(IServer server) => _server = server;

    /// <summary>Loopback base URL of the first http address Kestrel listens on.</summary>
    public string BaseUrl
    {
        get
        {
            var uri = ListenUri();
            return uri is null ? "http://127.0.0.1:5216" : $"http://127.0.0.1:{uri.Port}";
        }
    }

    /// <summary>This machine's base URL on the local network, or null when it has no LAN address.</summary>
    public string? LanBaseUrl()
    {
        var uri = ListenUri();
        if (uri is null) return null;
        if (!uri.IsLoopback && uri.Host is not ("0.0.0.0" or "[::]")) return $"http://{uri.Host}:{uri.Port}";
        var ip = LanAddresses().FirstOrDefault();
        return ip is null ? null : $"http://{ip}:{uri.Port}";
    }

    /// <summary>IPv4 addresses of the network interfaces that are up, loopback left out.</summary>
    public static IEnumerable<string> LanAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString());

    private Uri? ListenUri()
    {
        var addresses = _server.Features.Get<IServerAddressesFeature>()?.Addresses ?? Array.Empty<string>();
        var raw = addresses.FirstOrDefault(a => a.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) ?? addresses.FirstOrDefault();
        if (raw is null) return null;
        raw = raw.Replace("://+", "://0.0.0.0").Replace("://*", "://0.0.0.0");
        return Uri.TryCreate(raw, UriKind.Absolute, out var u) ? u : null;
    }
}
