/*
 * Drives the devices page against a loopback HTTP listener that stands in for a display
 * controller. A controller is added at the listener's port with 1200 as its maximum. Each Apply is
 * answered by Answer, which returns the request path so the test can check the brightness that was
 * sent. The page's clicks are started first and awaited only after Answer replies, because each
 * click waits on the controller's HTTP response.
 */
using System.Net;
using System.Text;
using Bunit;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

public class DeviceClientTests
{
    /// <summary>An Aoto controller added on /devices: the brightness applied there reaches it in nits; its
    /// rejection is shown as an error.</summary>
    [Fact]
    public async Task AotoBrightnessSetOnTheDevicesPageReachesTheControllerAndARejectionIsShown()
    {
        using var listener = LedPlayerFactory.ListenOnLoopback(out var port);

        using var app = new LedPlayerFactory();
        using var scope = app.Services.CreateScope();
        using var ctx = Context(scope);
        var page = ctx.Render<Devices>();
        page.Find("input[placeholder='e.g. Main stand processor']").Change("Main stand");   // vendor: Aoto, the default
        page.Find("input[placeholder='192.168.1.2']").Change("127.0.0.1");
        page.Find("input[max='65535']").Change(port.ToString());
        page.Find("input[max='20000']").Change("1200");
        Button(page, "Add").Click();

        page.Find("input[type=range]").Change("40");
        // On a 1200 controller, 40 on the slider goes out as 480, which is 40% of 1200.
        var set = Button(page, "Apply").ClickAsync(new MouseEventArgs());
        Assert.Equal("/ng_ctrl_sys/aoto/webservice/setScreenBright?nBright=480", await Answer(listener, "{\"result\":1}"));
        await set;
        Assert.Equal("Done", page.Find("span.text-success").TextContent);

        page.Find("input[type=range]").Change("100");
        var refused = Button(page, "Apply").ClickAsync(new MouseEventArgs());
        // 100 on the slider sends the full 1200. A result given as the string "0" counts as a
        // refusal, where the numeric 1 above counted as success.
        Assert.EndsWith("nBright=1200", await Answer(listener, "{\"result\":\"0\"}"));
        await refused;
        Assert.Contains("rejected 'setScreenBright'", page.Find("span.text-danger").TextContent);
    }

    private static async Task<string> Answer(HttpListener listener, string json)
    {
        // Fails the test after 10 s without a request instead of hanging; each call answers
        // exactly one request.
        var ctx = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var bytes = Encoding.UTF8.GetBytes(json);
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
        return ctx.Request.RawUrl!;
    }
}
