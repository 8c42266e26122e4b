/*
 * Renders the sign-in shell: a branded side panel with a localized tagline and three pitch
 * bullets, and a main column with a language picker above the routed page Body, all styled by an
 * inline stylesheet. The text comes from the injected localization service's T lookups. For that
 * reason the layout subscribes to its CultureChanged event on init and re-renders on each change.
 * After the first render it restores a language saved in browser localStorage and copies the
 * active culture onto the html element's lang and dir attributes. Dispose removes the event
 * subscription.
 */
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Layout;

public class AuthLayout : LayoutComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;

    /// <summary>
    /// Each sequence number is fixed to one markup position and must stay unique and constant,
    /// because the renderer diffs trees by these numbers. When adding or removing elements, tie
    /// each number to its position rather than reusing one for different content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "auth-shell");

// The aside is hidden by default and appears as the left grid column only at viewport widths of
// 900px and above, through the media query at the end of the stylesheet.
__builder.OpenElement(2, "aside");
__builder.AddAttribute(3, "class", "auth-aside");

__builder.OpenElement(4, "div");
__builder.AddAttribute(5, "class", "auth-brand");
__builder.AddMarkupContent(6, "<span class=\"auth-brand-mark\" aria-hidden=\"true\"><svg viewBox=\"0 0 24 24\" fill=\"none\" xmlns=\"http://www.w3.org/2000/svg\"><path d=\"M5 6h14v12H5z\" fill=\"rgba(255,255,255,.16)\"></path>\n                    <path d=\"M10 8.5v7l6-3.5-6-3.5z\" fill=\"#fff\"></path></svg></span>\n            ");
__builder.OpenElement(7, "div");
__builder.AddMarkupContent(8, "<div class=\"auth-brand-name\">LedPlayMeter</div>\n                ");
__builder.OpenElement(9, "div");
__builder.AddAttribute(10, "class", "auth-brand-tag");
// Localized text goes in through AddContent, which HTML-encodes it, while the fixed brand markup
// is inserted as raw HTML through AddMarkupContent.
__builder.AddContent(11, L.T("auth.tagline"));

__builder.CloseElement();

__builder.CloseElement();

__builder.CloseElement();

__builder.AddMarkupContent(12, "\n\n        ");
__builder.OpenElement(13, "div");
__builder.AddAttribute(14, "class", "auth-pitch");
__builder.OpenElement(15, "h2");
__builder.AddContent(16, L.T("auth.pitch_title"));

__builder.CloseElement();
__builder.AddMarkupContent(17, "\n            ");
__builder.OpenElement(18, "ul");
__builder.OpenElement(19, "li");
__builder.AddMarkupContent(20, "<span>·</span> ");
__builder.AddContent(21, L.T("auth.pitch_1"));

__builder.CloseElement();
__builder.AddMarkupContent(22, "\n                ");
__builder.OpenElement(23, "li");
__builder.AddMarkupContent(24, "<span>·</span> ");
__builder.AddContent(25, L.T("auth.pitch_2"));

__builder.CloseElement();
__builder.AddMarkupContent(26, "\n                ");
__builder.OpenElement(27, "li");
__builder.AddMarkupContent(28, "<span>·</span> ");
__builder.AddContent(29, L.T("auth.pitch_3"));

__builder.CloseElement();

__builder.CloseElement();

__builder.CloseElement();

__builder.AddMarkupContent(30, "\n\n        ");
__builder.AddMarkupContent(31, "<div class=\"auth-foot\"><span>© LedPlayMeter</span></div>");

__builder.CloseElement();

__builder.AddMarkupContent(32, "\n\n    ");
__builder.OpenElement(33, "main");
__builder.AddAttribute(34, "class", "auth-main");

__builder.OpenElement(35, "div");
__builder.AddAttribute(36, "class", "auth-top");
// The language picker sits in a right-aligned top bar above the page content.
__builder.OpenComponent<LangSelector>(37);
__builder.CloseComponent();

__builder.CloseElement();

__builder.AddMarkupContent(38, "\n        ");
__builder.OpenElement(39, "div");
__builder.AddAttribute(40, "class", "auth-content");
// Body is the routed page. The stylesheet centres it, resets the margin of any .container inside
// it so it is not pushed off centre, and gives .card elements a border, shadow and rounded
// corners.
__builder.AddContent(41, Body);

__builder.CloseElement();

__builder.CloseElement();

__builder.CloseElement();

__builder.AddMarkupContent(42, "\n\n");
// The style element is part of this layout's render output, so its rules apply only while the
// layout is on screen. At 900px and wider the aside column is minmax(380px, 42%): on a 1200px
// viewport it is 504px wide, while at 900px 42% is 378px, so the 380px floor applies.
__builder.AddMarkupContent(43, @"<style>
    html, body { background: var(--lp-bg, #f5f7fa); }

    .auth-shell {
        min-height: 100vh;
        display: grid;
        grid-template-columns: 1fr;
    }

    .auth-aside {
        display: none;
        background: linear-gradient(160deg, #0b1220 0%, #0e1e3a 55%, #0b3a44 100%);
        color: #cbd5e1;
        padding: 2.2rem 2.4rem;
        position: relative;
        overflow: hidden;
    }
    .auth-aside::before {
        content: """";
        position: absolute;
        inset: 0;
        background:
            radial-gradient(700px 380px at 80% 110%, rgba(14,165,183,.22), transparent 60%),
            radial-gradient(500px 280px at -10% -10%, rgba(34,211,238,.18), transparent 65%);
        pointer-events: none;
    }

    .auth-brand {
        display: flex;
        align-items: center;
        gap: .75rem;
        position: relative;
        z-index: 1;
    }
    .auth-brand-mark {
        width: 38px; height: 38px;
        border-radius: 9px;
        background: linear-gradient(135deg, #0ea5b7, #22d3ee);
        display: inline-flex;
        align-items: center;
        justify-content: center;
        box-shadow: 0 0 0 1px rgba(255,255,255,.08), 0 8px 22px -4px rgba(14,165,183,.5);
    }
    .auth-brand-mark svg { width: 22px; height: 22px; }
    .auth-brand-name {
        color: #fff;
        font-weight: 600;
        font-size: 1.1rem;
        letter-spacing: -.01em;
    }
    .auth-brand-tag {
        color: rgba(255,255,255,.55);
        font-size: .78rem;
        letter-spacing: .04em;
        text-transform: uppercase;
    }

    .auth-pitch {
        position: relative;
        z-index: 1;
        margin-top: auto;
        padding-bottom: 1rem;
    }
    .auth-pitch h2 {
        color: #fff;
        font-size: 1.55rem;
        line-height: 1.25;
        font-weight: 600;
        margin: 0 0 1rem;
    }
    .auth-pitch ul {
        list-style: none;
        padding: 0;
        margin: 0;
        color: rgba(255,255,255,.72);
        font-size: .92rem;
    }
    .auth-pitch li {
        padding: .25rem 0;
        display: flex;
        gap: .55rem;
    }
    .auth-pitch li span {
        color: #22d3ee;
        font-weight: 700;
    }

    .auth-foot {
        position: relative;
        z-index: 1;
        margin-top: auto;
        color: rgba(255,255,255,.4);
        font-size: .8rem;
    }

    .auth-main {
        display: flex;
        flex-direction: column;
        min-height: 100vh;
        background: var(--lp-bg, #f5f7fa);
    }
    .auth-top {
        display: flex;
        justify-content: flex-end;
        padding: 1rem 1.5rem 0;
    }
    .auth-content {
        flex: 1;
        display: flex;
        align-items: center;
        justify-content: center;
        padding: 1.5rem;
    }

    /* Sayfanın .container'ını dikey hizalama içine alıyoruz */
    .auth-content .card {
        border: 1px solid var(--lp-border, #e2e8f0);
        box-shadow: 0 10px 25px -10px rgba(15, 23, 42, .12), 0 2px 4px rgba(15, 23, 42, .03);
        border-radius: 14px;
    }
    .auth-content .container {
        margin: 0 !important;
    }

    @media (min-width: 900px) {
        .auth-shell {
            grid-template-columns: minmax(380px, 42%) 1fr;
        }
        .auth-aside {
            display: flex;
            flex-direction: column;
            min-height: 100vh;
        }
    }
</style>");
    }
    /// <summary>
    /// This subscription pairs with the unsubscribe in Dispose. The handler re-renders so every L.T
    /// string shows the new culture.
    /// </summary>
    protected override void OnInitialized()
    {
        L.CultureChanged += OnCultureChanged;
    }
    /// <summary>
    /// JS interop runs only after the first render. Later renders return early, so the stored
    /// language is read once per layout instance.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        // Any interop failure, for example during prerendering or after the connection drops,
        // silently skips the remaining steps so the page still renders.
        try
        {
            var ls = await JS.InvokeAsync<string?>("localStorage.getItem", "lp-lang");
            // A missing or empty stored value, or one equal to the current culture, leaves the
            // culture unchanged. For example, stored "de" with current "en" calls SetCulture("de")
            // before the attributes are written.
            if (!string.IsNullOrEmpty(ls) && ls != L.CurrentCulture)
                L.SetCulture(ls);
            await JS.InvokeVoidAsync("document.documentElement.setAttribute", "lang", L.CurrentCulture);
            // dir follows L.IsRtl, so a right-to-left culture flips the direction of the whole
            // document, not only this layout.
            await JS.InvokeVoidAsync("document.documentElement.setAttribute", "dir", L.IsRtl ? "rtl" : "ltr");
        }
        catch { }
    }
    /// <summary>
    /// The event may be raised outside this component's render context, so InvokeAsync dispatches
    /// StateHasChanged onto it. The returned task is discarded.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Without this unsubscribe, the localization service would keep a reference to the disposed
    /// layout and call into it on later culture changes.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;
}
