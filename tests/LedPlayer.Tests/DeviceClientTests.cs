using System.Net;
using System.Net.Sockets;
using System.Text;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Devices;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

public class DeviceClientTests
{
    [Fact]
    public async Task AotoBrightnessReachesTheControllerAndARejectionIsAnError()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        using var app = new LedPlayerFactory();
        var device = app.Services.GetRequiredService<ILedDeviceClientFactory>()
            .Create(new DeviceController { Vendor = DeviceVendor.Aoto, Host = "127.0.0.1", Port = port, MaxBrightnessNits = 1200 });

        var set = device.SetBrightnessAsync(40);
        Assert.Equal("/ng_ctrl_sys/aoto/webservice/setScreenBright?nBright=480", await Answer(listener, "{\"result\":1}"));
        await set;

        var refused = device.SetBrightnessAsync(100);
        await Answer(listener, "{\"result\":\"0\"}");
        await Assert.ThrowsAsync<DeviceControlException>(() => refused);
    }

    private static async Task<string> Answer(HttpListener listener, string json)
    {
        var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return ctx.Request.RawUrl!;
    }
}
