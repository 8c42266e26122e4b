/*
 * Renders the root HTML document for each request: a head with meta tags, an inline theme script,
 * stylesheets, the import map and the head outlet, then a body that hosts the router, the
 * reconnect modal and the scripts. The router's render mode is chosen per request from the
 * HttpContext, so one shell serves both interactive-server pages and static pages. Stylesheet and
 * framework script URLs are resolved through Assets rather than written as literal paths.
 */
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.AspNetCore.Components.Web;
using System.Runtime.CompilerServices;

namespace LedPlayer.Web.Components
{
    public class App : Microsoft.AspNetCore.Components.ComponentBase
    {
        /// <summary>
        /// The render-mode choice for the router reads this value, so App depends on being rendered
        /// inside an HTTP request, where the context is cascaded to it.
        /// </summary>
        [Microsoft.AspNetCore.Components.CascadingParameter] private Microsoft.AspNetCore.Http.HttpContext HttpContext { get; set; } = default!;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The integer arguments are sequence numbers that the renderer uses to match frames
            // between renders. Each call site keeps its own fixed number, so new markup needs new
            // numbers rather than renumbering by position.
            __builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
            __builder.OpenElement(1, "html");
            __builder.AddAttribute(2, "lang", "en");
            __builder.AddAttribute(3, "translate", "no");
            __builder.OpenElement(4, "head");
            __builder.AddMarkupContent(5, "<meta charset=\"utf-8\">\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\n    <meta name=\"google\" content=\"notranslate\">\n    <meta name=\"robots\" content=\"noindex, nofollow\">\n    <base href=\"/\">\n    ");
            // The script runs synchronously in the head before the body paints, so the stored
            // theme applies without a flash of the wrong theme. A missing value, or any 'lp-theme'
            // value other than 'dark' or 'light', falls back to 'dark'. If localStorage throws,
            // the attribute stays unset, and lpGetTheme then reports 'light'. lpToggleTheme flips
            // the attribute, tries to save the new value and returns it, so 'dark' becomes
            // 'light'.
            __builder.AddMarkupContent(6, "<script>\n        // Temayı ilk boyamadan ÖNCE uygula (FOUC engeli) + toggle yardımcıları.\n        (function () {\n            try {\n                var t = localStorage.getItem('lp-theme');\n                if (t !== 'dark' && t !== 'light') t = 'dark';\n                document.documentElement.setAttribute('data-theme', t);\n            } catch (e) { }\n            window.lpGetTheme = function () {\n                return document.documentElement.getAttribute('data-theme') === 'dark' ? 'dark' : 'light';\n            };\n            window.lpToggleTheme = function () {\n                var next = window.lpGetTheme() === 'dark' ? 'light' : 'dark';\n                document.documentElement.setAttribute('data-theme', next);\n                try { localStorage.setItem('lp-theme', next); } catch (e) { }\n                return next;\n            };\n        })();\n    </script>\n    ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.ResourcePreloader>(7);
            __builder.CloseComponent();
            __builder.AddMarkupContent(8, "\n    ");
            __builder.OpenElement(9, "link");
            __builder.AddAttribute(10, "rel", "stylesheet");
            // Assets maps a logical asset path to its published URL, so each stylesheet is
            // referenced by name.
            __builder.AddAttribute(11, "href", Assets["lib/bootstrap/dist/css/bootstrap.min.css"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(12, "\n    ");
            __builder.OpenElement(13, "link");
            __builder.AddAttribute(14, "rel", "stylesheet");
            __builder.AddAttribute(15, "href", Assets["app.css"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n    ");
            __builder.OpenElement(17, "link");
            __builder.AddAttribute(18, "rel", "stylesheet");
            __builder.AddAttribute(19, "href", Assets["tailwind.css"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n    ");
            __builder.OpenElement(21, "link");
            __builder.AddAttribute(22, "rel", "stylesheet");
            __builder.AddAttribute(23, "href", Assets["LedPlayer.Web.styles.css"]);
            __builder.CloseElement();
            // The fonts stylesheet does not go through Assets, so its URL is used exactly as
            // written.
            __builder.AddMarkupContent(24, "\n    <link rel=\"stylesheet\" href=\"/api/fonts/fonts.css\">\n    ");
            __builder.OpenComponent<Microsoft.AspNetCore.Components.ImportMap>(25);
            __builder.CloseComponent();
            __builder.AddMarkupContent(26, "\n    <link rel=\"icon\" type=\"image/png\" href=\"favicon.png\">\n\n\n    ");
            // Title and head content declared by individual pages is rendered at this point.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.HeadOutlet>(27);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n\n");
            __builder.OpenElement(29, "body");
            // Only Routes receives a render mode, so the head and the rest of this shell stay as
            // static output.
            __builder.OpenComponent<LedPlayer.Web.Components.Routes>(30);
            // Pages marked [ExcludeFromInteractiveRouting] (the /Error page) render as static SSR.
            Microsoft.AspNetCore.Components.IComponentRenderMode? __renderMode_0 = HttpContext.AcceptsInteractiveRouting() ? Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer : null;
            // A null mode renders the routed page as static server output. InteractiveServer runs
            // the whole routed tree over a server circuit.
            __builder.AddComponentRenderMode(__renderMode_0);
            __builder.CloseComponent();
            __builder.AddMarkupContent(31, "\n    ");
            __builder.OpenComponent<LedPlayer.Web.Components.Layout.ReconnectModal>(32);
            __builder.CloseComponent();
            // Plain script tags run in document order, so the SignalR client and app.js have
            // executed before blazor.web.js starts.
            __builder.AddMarkupContent(33, "\n    <script src=\"lib/signalr/signalr.min.js\"></script>\n    <script src=\"js/app.js\"></script>\n    ");
            __builder.OpenElement(34, "script");
            __builder.AddAttribute(35, "src", Assets["_framework/blazor.web.js"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }
}
