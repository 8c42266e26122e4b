/*
 * Sets up routing for the app. The Router finds routable components in the assembly that contains
 * Program and renders the NotFound page when no route matches. On a match it renders the page
 * through RouteView, using MainLayout unless the page declares its own layout.
 */
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System.Runtime.CompilerServices;

namespace LedPlayer.Web.Components
{
    public class Routes : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(0);
            __builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
            __builder.AddComponentParameter(2, "NotFoundPage", typeof(LedPlayer.Web.Components.Pages.NotFound));
            // Invoked with the matched route data on each navigation. The same routeData drives
            // both the page view and the focus handling.
            __builder.AddAttribute(3, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((Microsoft.AspNetCore.Components.RouteData routeData) => (__builder2) => {
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(4);
                __builder2.AddComponentParameter(5, "RouteData", routeData);
                __builder2.AddComponentParameter(6, "DefaultLayout", typeof(LedPlayer.Web.Components.Layout.MainLayout));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(7, "\r\n        ");
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.FocusOnNavigate>(8);
                __builder2.AddComponentParameter(9, "RouteData", routeData);
                // After navigation, focus moves to the first element matching h1, so the page
                // heading becomes the focused element.
                __builder2.AddComponentParameter(10, "Selector", "h1");
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
