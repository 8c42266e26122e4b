/*
 * Covers the whole screen with a lock panel while the node is a slave with no mirror override, and
 * renders nothing otherwise. The panel explains the lock and offers a take-over button plus links
 * to the home and redundancy pages. The component subscribes to the redundancy runtime's Changed
 * event, so the overlay appears or disappears as soon as that state changes. A take-over calls the
 * take-over service and then shows a confirmation chip.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using LedPlayer.Web.Services.Redundancy;

namespace LedPlayer.Web.Components.Shared;

/// <summary>
/// Full-screen lock for the UI of a mirror/slave node while it is following its master.
/// The operator surface is withheld until a take-over.
/// </summary>
public class SlaveLockOverlay : ComponentBase, IDisposable
{
    /// <summary>
    /// This is evaluated on every render, so it always reflects the runtime's current flags instead
    /// of a cached value.
    /// </summary>
    private bool Locked => Redundancy.IsSlave && !Redundancy.MirrorOverride;
    private string? message;

    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private TakeoverService Takeover { get; set; } = null!;
    [Inject] private RedundancyRuntime Redundancy { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When the node is not locked, the component renders an empty tree.
        if (!Locked) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fixed inset-0 z-[240] flex items-center justify-center p-md");
        builder.AddAttribute(2, "style", "background:rgba(6,9,13,.92);backdrop-filter:blur(3px)");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "lp-card w-full max-w-lg p-lg text-center");
        builder.AddAttribute(5, "style", "border-color:rgb(var(--secondary) / .55)");
        builder.AddMarkupContent(6, "<div class=\"flex items-center justify-center w-16 h-16 mx-auto mb-md rounded-full\" style=\"background:rgb(var(--secondary-container))\"><span class=\"material-symbols-outlined\" style=\"font-size:36px;color:rgb(var(--on-secondary-container))\">lock</span></div>\n            ");
        builder.OpenElement(7, "h2");
        builder.AddAttribute(8, "class", "font-headline-lg text-headline-lg font-bold text-on-surface mb-xs");
        builder.AddContent(9, L.T("red.slave_locked_title"));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n            ");
        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-body-md text-on-surface-variant mb-sm");
        builder.AddContent(13, L.T("red.slave_locked_body"));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n            ");
        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "text-body-sm text-on-surface-variant/80 mb-lg");
        builder.AddContent(17, L.T("red.slave_locked_why"));
        builder.CloseElement();
        // The chip appears only after a take-over started from this instance has completed.
        if (message is not null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "lp-chip lp-chip-live mb-md");
            builder.AddContent(20, message);
            builder.CloseElement();
        }
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "flex flex-col sm:flex-row gap-sm justify-center");
        builder.OpenElement(23, "button");
        builder.AddAttribute(24, "class", "lp-btn lp-btn-lg lp-btn-primary");
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TakeOver));
        builder.AddMarkupContent(26, "<span class=\"material-symbols-outlined\" style=\"font-size:20px\">pan_tool</span>");
        builder.AddContent(27, L.T("red.takeover"));
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n                ");
        builder.OpenElement(29, "a");
        builder.AddAttribute(30, "class", "lp-btn lp-btn-lg lp-btn-ghost");
        builder.AddAttribute(31, "href", "/");
        builder.AddContent(32, L.T("red.slave_locked_back"));
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n                ");
        builder.OpenElement(34, "a");
        builder.AddAttribute(35, "class", "lp-btn lp-btn-lg lp-btn-ghost");
        builder.AddAttribute(36, "href", "/redundancy");
        builder.AddContent(37, L.T("nav.redundancy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n            ");
        builder.OpenElement(39, "p");
        builder.AddAttribute(40, "class", "text-body-sm text-on-surface-variant/70 mt-md");
        builder.AddContent(41, L.T("red.takeover_tip"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The handler stays subscribed for the component's lifetime and is removed in Dispose, so the
    /// runtime does not keep a disposed component alive.
    /// </summary>
    protected override void OnInitialized() => Redundancy.Changed += OnChanged;

    /// <summary>
    /// Changed can fire from outside the renderer's dispatcher, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnChanged() => _ = InvokeAsync(StateHasChanged);

    public void Dispose() => Redundancy.Changed -= OnChanged;

    private async Task TakeOver()
    {
        // message is set only if TakeOverAsync completes without throwing. If the redundancy state
        // then stops reporting a lock, the next render drops the whole overlay, chip included.
        await Takeover.TakeOverAsync();
        message = L.T("red.takeover_done");
        StateHasChanged();
    }
}
