/*
 * Renders the dialog shown while the app rejoins the server. It first emits a module script, then
 * a dialog with a fixed block of markup. That markup holds one message per state (first attempt,
 * repeated attempt, failed, paused and resume failed), each marked by its own class, plus retry
 * and resume buttons.
 */
using Microsoft.AspNetCore.Components;

namespace LedPlayer.Web.Components.Layout;

public class ReconnectModal : ComponentBase
{
    /// <summary>
    /// Sequence numbers 0 to 5 are fixed constants, so every render produces the same tree shape
    /// and only the script source can change.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "script");
        __builder.AddAttribute(1, "type", "module");
        // The Assets indexer maps the logical script path to the URL that ends up in src.
        __builder.AddAttribute(2, "src", Assets["Components/Layout/ReconnectModal.razor.js"]);
        // Valueless attribute, the same one carried by every element in the dialog markup below.
        __builder.AddAttribute(3, "b-clk5jwfc1j");
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        // The resume button has both the pause and resume-failed classes, so it belongs to either
        // state. The retry button belongs only to the failed state.
        __builder.AddMarkupContent(5, "<dialog id=\"components-reconnect-modal\" data-nosnippet b-clk5jwfc1j><div class=\"components-reconnect-container\" b-clk5jwfc1j><div class=\"components-rejoining-animation\" aria-hidden=\"true\" b-clk5jwfc1j><div b-clk5jwfc1j></div>\r\n            <div b-clk5jwfc1j></div></div>\r\n        <p class=\"components-reconnect-first-attempt-visible\" b-clk5jwfc1j>\r\n            Rejoining the server...\r\n        </p>\r\n        <p class=\"components-reconnect-repeated-attempt-visible\" b-clk5jwfc1j>\r\n            Rejoin failed... trying again in <span id=\"components-seconds-to-next-attempt\" b-clk5jwfc1j></span> seconds.\r\n        </p>\r\n        <p class=\"components-reconnect-failed-visible\" b-clk5jwfc1j>\r\n            Failed to rejoin.<br b-clk5jwfc1j>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-reconnect-button\" class=\"components-reconnect-failed-visible\" b-clk5jwfc1j>\r\n            Retry\r\n        </button>\r\n        <p class=\"components-pause-visible\" b-clk5jwfc1j>\r\n            The session has been paused by the server.\r\n        </p>\r\n        <p class=\"components-resume-failed-visible\" b-clk5jwfc1j>\r\n            Failed to resume the session.<br b-clk5jwfc1j>Please retry or reload the page.\r\n        </p>\r\n        <button id=\"components-resume-button\" class=\"components-pause-visible components-resume-failed-visible\" b-clk5jwfc1j>\r\n            Resume\r\n        </button></div></dialog>");
    }
}
