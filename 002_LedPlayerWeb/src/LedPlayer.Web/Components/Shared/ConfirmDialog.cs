/*
 * Renders the modal confirmation or alert box from the state that ShowAsync sets in the partial
 * class. While _visible is false nothing is emitted; when it is true, a full-viewport overlay
 * holds the optional title, the message and one or two buttons. The buttons call Confirm or
 * Cancel, which hide the dialog and complete the pending task with true or false, then re-render.
 */
using Microsoft.AspNetCore.Components;
using System.Runtime.CompilerServices;

namespace LedPlayer.Web.Components.Shared
{
    public partial class ConfirmDialog : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // A hidden dialog leaves no overlay in the DOM, so a closed dialog cannot intercept
            // clicks.
            if (_visible)
            {
                __builder.OpenElement(0, "div");
                // The backdrop covers the whole viewport, so the page behind cannot be clicked
                // while a decision is pending.
                __builder.AddAttribute(1, "class", "fixed inset-0 z-[210] flex items-center justify-center p-md");
                __builder.AddAttribute(2, "style", "background:rgba(6,9,13,.72)");
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "lp-card w-full max-w-md p-lg");
                __builder.AddAttribute(5, "style", "box-shadow:0 24px 64px rgba(0,0,0,.55)");
                // A null or empty title drops the heading entirely, including the danger icon.
                if (!string.IsNullOrEmpty(_title))
                {
                    __builder.OpenElement(6, "h2");
                    __builder.AddAttribute(7, "class", "font-headline-sm text-headline-sm font-bold text-on-surface mb-sm flex items-center gap-sm");
                    if (_danger)
                    {
                        __builder.AddMarkupContent(8, "<span class=\"material-symbols-outlined\" style=\"color:rgb(var(--error))\">warning</span>");
                    }
                    __builder.AddContent(9, _title);
                    __builder.CloseElement();
                }
                __builder.OpenElement(10, "p");
                __builder.AddAttribute(11, "class", "text-body-md text-on-surface-variant mb-lg");
                // pre-line turns newline characters in the message into visible line breaks, so
                // "a\nb" shows on two lines.
                __builder.AddAttribute(12, "style", "white-space:pre-line");
                __builder.AddContent(13, _message);
                __builder.CloseElement();
                __builder.AddMarkupContent(14, "\n            ");
                __builder.OpenElement(15, "div");
                __builder.AddAttribute(16, "class", "flex gap-sm justify-end flex-wrap");
                // In alert mode only the confirm button is rendered, so a click can only complete
                // the task with true.
                if (!_alert)
                {
                    __builder.OpenElement(17, "button");
                    __builder.AddAttribute(18, "type", "button");
                    __builder.AddAttribute(19, "class", "lp-btn lp-btn-lg lp-btn-ghost");
                    __builder.AddAttribute(20, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Cancel));
                    // Only a null cancel text falls back to the localized btn.cancel string. An
                    // empty string is shown as is, which gives a blank button.
                    __builder.AddContent(21, _cancelText ?? L.T("btn.cancel"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(22, "button");
                __builder.AddAttribute(23, "type", "button");
                // The danger flag swaps the primary style for the danger style, matching the
                // warning icon in the title.
                __builder.AddAttribute(24, "class", "lp-btn lp-btn-lg " + (_danger ? "lp-btn-danger" : "lp-btn-primary"));
                __builder.AddAttribute(25, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, Confirm));
                __builder.AddContent(26, _okText ?? L.T("btn.confirm"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }
}
