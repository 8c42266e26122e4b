/*
 * Frames pages with the navigation menu, a padded main column holding Body, and the error banner
 * that Blazor shows on unhandled failures. Every page visit is written to the system log, once at
 * init and then on each LocationChanged. Like AuthLayout, it re-renders on culture changes,
 * restores the stored language after the first render, and sets the html lang and dir attributes.
 * Dispose detaches both event handlers.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
__builder.OpenElement(0, "div");
__builder.AddAttribute(1, "class", "lp-app min-h-screen bg-background text-on-surface font-body-md");
__builder.AddAttribute(2, "b-ahuacuhsih");
__builder.OpenComponent<NavMenu>(3);
__builder.CloseComponent();

__builder.AddMarkupContent(4, "\r\n\r\n    ");
__builder.OpenElement(5, "main");
__builder.AddAttribute(6, "class", "pt-16 pb-28 md:pb-10 px-margin-mobile md:px-margin-desktop mx-auto w-full max-w-[1680px]");
__builder.AddAttribute(7, "b-ahuacuhsih");
__builder.AddContent(8, Body);

__builder.CloseElement();

__builder.CloseElement();

__builder.AddMarkupContent(9, "\r\n\r\n");
__builder.AddMarkupContent(10, "<div id=\"blazor-error-ui\" data-nosnippet b-ahuacuhsih>\r\n    Beklenmeyen bir hata oluştu.\r\n    <a href=\".\" class=\"reload\" b-ahuacuhsih>Yeniden yükle</a>\r\n    <span class=\"dismiss\" b-ahuacuhsih>🗙</span></div>");
    }
    protected override void OnInitialized()
    {
        L.CultureChanged += OnCultureChanged;
        Nav.LocationChanged += OnLocationChanged;
        // Init logs the starting URI directly, because LocationChanged fires only on later
        // navigations.
        LogPage(Nav.Uri);
    }
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => LogPage(e.Location);
    private void LogPage(string uri)
    {
        try
        {
            var path = "/" + Nav.ToBaseRelativePath(uri).TrimStart('/');
            SysLog.Log(SystemLogCategory.Action, SystemLogLevel.Info, "log.nav_page",
                path == "/" ? "/ (kontrol paneli)" : path, TimeSpan.FromSeconds(5));
        }
        catch { }
    }
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            var ls = await JS.InvokeAsync<string?>("localStorage.getItem", "lp-lang");
            if (!string.IsNullOrEmpty(ls) && ls != L.CurrentCulture)
                L.SetCulture(ls);
            await JS.InvokeVoidAsync("document.documentElement.setAttribute", "lang", L.CurrentCulture);
            await JS.InvokeVoidAsync("document.documentElement.setAttribute", "dir", L.IsRtl ? "rtl" : "ltr");
        }
        catch { }
    }
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Both handlers must be removed, or NavigationManager and the localization service would keep
    /// calling into this disposed layout.
    /// </summary>
    public void Dispose()
    {
        L.CultureChanged -= OnCultureChanged;
        Nav.LocationChanged -= OnLocationChanged;
    }
}
