/*
 * Renders a select whose value is the current culture and whose options come from the localization
 * service's culture list. A change sets the culture, stores the code in localStorage and updates
 * the page's lang and dir attributes through JS interop. The component also re-renders when the
 * culture is changed from anywhere else, through a subscription made in OnInitialized and removed
 * in Dispose.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Components.Shared;

/// <summary>
/// Header language switcher. Persists to localStorage and updates the document's
/// lang/dir attributes.
/// </summary>
public class LangSelector : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILocalization L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "select");
        builder.AddAttribute(1, "class", "lp-input lp-lang-select");
        builder.AddAttribute(2, "style", "max-width:160px;padding-top:7px;padding-bottom:7px");
        builder.AddAttribute(3, "value", L.CurrentCulture);
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnChange));
        builder.AddAttribute(5, "title", L.T("common.language"));
        // Each culture entry gives the option value (code) and its visible text, formed from the
        // flag and the name.
        foreach (var (code, name, flag) in L.AvailableCultures)
        {
            builder.OpenElement(6, "option");
            builder.AddAttribute(7, "value", code);
            builder.AddContent(8, flag);
            builder.AddContent(9, " ");
            builder.AddContent(10, name);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        L.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// The event can be raised off the renderer's dispatcher, so the re-render goes through
    /// InvokeAsync.
    /// </summary>
    private void OnCultureChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    private async Task OnChange(ChangeEventArgs e)
    {
        // A null value falls back to "tr".
        var code = e.Value?.ToString() ?? "tr";
        // The culture is changed before the JS calls, so it takes effect even if those calls fail.
        L.SetCulture(code);
        try
        {
            await JS.InvokeVoidAsync("localStorage.setItem", "lp-lang", code);
            // The code is serialized as a JSON string literal so it is quoted and escaped inside
            // the script; dir is "rtl" only for "ar".
            await JS.InvokeVoidAsync("eval",
                $"document.documentElement.setAttribute('lang',{JsonSerializer.Serialize(code)}); " +
                $"document.documentElement.setAttribute('dir','{(code == "ar" ? "rtl" : "ltr")}');");
        }
        catch { /* offline / no JS */ }
    }
}
