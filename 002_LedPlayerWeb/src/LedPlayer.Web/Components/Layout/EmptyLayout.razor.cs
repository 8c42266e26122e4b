/*
 * Wraps the routed page in a full-viewport black box with white text and hidden overflow, with no
 * navigation or other chrome around it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace LedPlayer.Web.Components.Layout;

public class EmptyLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "style", "background:#000;color:#fff;width:100vw;height:100vh;overflow:hidden;margin:0;padding:0");
__builder.AddContent(2, Body);

__builder.CloseElement();

    }
}
