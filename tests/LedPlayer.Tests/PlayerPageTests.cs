using System.Text.Json;
using Bunit;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

public class PlayerPageTests
{
    /// <summary>/player as the README opens it fits the stage to the window and shows the status overlay;
    /// ?fit=false (1:1 pixels for the LED processor) turns fitting off.</summary>
    [Theory]
    [InlineData("/player", "\"fit\":true,\"status\":true")]
    [InlineData("/player?fit=false&display=2", "\"fit\":false,\"status\":true,\"playlistId\":null,\"display\":2")]
    public void PlayerScriptStartsWithTheQuerysOptions(string url, string options)
    {
        using var ctx = new BunitContext();
        // Any import whose path starts with /player/player.js matches, whatever follows it.
        var module = ctx.JSInterop.SetupModule(i => i.Arguments[0] is string s && s.StartsWith("/player/player.js"));
        // Loose mode answers calls that have no setup, so only startPlayer is checked.
        module.Mode = JSRuntimeMode.Loose;
        ctx.Services.GetRequiredService<NavigationManager>().NavigateTo(url);

        ctx.Render<Player>();

        // The options are matched as serialized JSON text, so property order counts. The first
        // case checks only the two leading properties.
        Assert.Contains(options, JsonSerializer.Serialize(module.VerifyInvoke("startPlayer").Arguments[0]));
    }
}
