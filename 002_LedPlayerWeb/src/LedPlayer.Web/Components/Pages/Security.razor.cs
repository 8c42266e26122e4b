/*
 * Renders the security settings page, where an operator can turn password protection on or off or
 * change the password. Two flags decide which controls appear, and both are read once in
 * OnInitialized: the live login requirement from RuntimeAuth and the configured one from
 * AuthOptions. The page does no authentication work itself. Each action is a plain HTML form that
 * posts to an /auth/security endpoint. Outcome codes are read from the Ok and Err query parameters
 * and mapped to localized messages. A CultureChanged subscription re-renders the text when the
 * language changes and is removed in Dispose.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Auth;
using LedPlayer.Web.Services;
using Microsoft.Extensions.Options;

namespace LedPlayer.Web.Components.Pages
{
    /// <summary>
    /// Served at /security. The nested attribute below makes it render interactively on the server
    /// with prerendering turned off.
    /// </summary>
    [Route("/security")]
    [InteractiveServerMode]
    public class Security : ComponentBase, IDisposable
    {
        [Inject] private ILocalization L { get; set; } = default!;
        [Inject] private IOptions<AuthOptions> AuthOpt { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
        /// <summary>
        /// Source of the live login requirement, read only once, at initialization.
        /// </summary>
        [Inject] private RuntimeAuth Runtime { get; set; } = default!;

        /// <summary>
        /// True when login is currently required. It chooses between the change/disable cards and
        /// the enable card, and it sets the style and icon of the status banner.
        /// </summary>
        private bool _requireLogin;
        /// <summary>
        /// Copy of the configured AuthOptions.RequireLogin. When it is true, the disable form is
        /// replaced by a note.
        /// </summary>
        private bool _forced;

        /// <summary>
        /// Outcome code taken from the query string. Only "changed" has a specific message; any
        /// other non-empty value gets a generic one.
        /// </summary>
        [SupplyParameterFromQuery] public string? Ok { get; set; }
        /// <summary>
        /// Error code taken from the query string. ErrText turns it into a message.
        /// </summary>
        [SupplyParameterFromQuery] public string? Err { get; set; }

        /// <summary>
        /// Builds the markup by hand. Sequence numbers are fixed per source position and unique.
        /// The two branches of the login check use separate ranges (27–80 and 81–126), so the
        /// renderer can diff the tree correctly when _requireLogin differs between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            // The title text is built by its own fragment builder, so sequence 2 belongs to that
            // inner tree, not the outer one.
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.security"))));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "container");
            builder.AddAttribute(6, "style", "max-width:760px");

            builder.OpenElement(7, "h1");
            builder.AddAttribute(8, "class", "h4 mb-1");
            builder.AddContent(9, L.T("page.security"));
            builder.CloseElement();
            builder.AddMarkupContent(10, "\n    ");
            builder.OpenElement(11, "p");
            builder.AddAttribute(12, "class", "text-muted small");
            builder.AddContent(13, L.T("security.intro"));
            builder.CloseElement();

            // Null and empty both skip the banner, so OkText and ErrText never receive an empty
            // code.
            if (!string.IsNullOrEmpty(Ok))
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "alert alert-success small");
                builder.AddContent(16, OkText(Ok));
                builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(Err))
            {
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "alert alert-danger small");
                builder.AddContent(19, ErrText(Err));
                builder.CloseElement();
            }

            builder.OpenElement(20, "div");
            // Picks the banner style from the mode. For example, when _requireLogin is true the
            // class becomes "alert alert-info small d-flex align-items-center gap-2"; when it is
            // false, alert-warning is used instead.
            builder.AddAttribute(21, "class", "alert " + (_requireLogin ? "alert-info" : "alert-warning") + " small d-flex align-items-center gap-2");
            builder.OpenElement(22, "span");
            builder.AddContent(23, _requireLogin ? "🔒" : "🔓");
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n        ");
            builder.OpenElement(25, "span");
            builder.AddContent(26, _requireLogin ? L.T("security.mode_password") : L.T("security.mode_nopassword"));
            builder.CloseElement();
            builder.CloseElement();

            // Login currently required: offer a password change and, unless configuration forces
            // login, a way to switch it off.
            if (_requireLogin)
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "card mb-3");
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "card-header");
                builder.OpenElement(31, "strong");
                builder.AddContent(32, L.T("security.change_title"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(33, "\n            ");
                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "card-body");
                // A plain form post rather than a Blazor event handler, so the browser sends the
                // fields named current and password directly to the endpoint.
                builder.OpenElement(36, "form");
                builder.AddAttribute(37, "method", "post");
                builder.AddAttribute(38, "action", "/auth/security/change-password");
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "mb-2");
                builder.OpenElement(41, "label");
                builder.AddAttribute(42, "class", "form-label small");
                builder.AddContent(43, L.T("security.current"));
                builder.CloseElement();
                // The inputs are emitted as raw markup strings. Their name attributes are the
                // field names the endpoint receives.
                builder.AddMarkupContent(44, "\n                        <input class=\"form-control\" type=\"password\" name=\"current\" required autocomplete=\"current-password\">");
                builder.CloseElement();
                builder.AddMarkupContent(45, "\n                    ");
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "mb-3");
                builder.OpenElement(48, "label");
                builder.AddAttribute(49, "class", "form-label small");
                builder.AddContent(50, L.T("security.new"));
                builder.CloseElement();
                // minlength 6 and required are checked by the browser only.
                builder.AddMarkupContent(51, "\n                        <input class=\"form-control\" type=\"password\" name=\"password\" minlength=\"6\" required autocomplete=\"new-password\">");
                builder.CloseElement();
                builder.AddMarkupContent(52, "\n                    ");
                builder.OpenElement(53, "button");
                builder.AddAttribute(54, "class", "btn btn-primary");
                builder.AddAttribute(55, "type", "submit");
                builder.AddContent(56, L.T("security.change_btn"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "card border-warning");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "card-header bg-warning-subtle");
                builder.OpenElement(61, "strong");
                builder.AddMarkupContent(62, "🔓 ");
                builder.AddContent(63, L.T("security.disable_title"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(64, "\n            ");
                builder.OpenElement(65, "div");
                builder.AddAttribute(66, "class", "card-body");
                builder.OpenElement(67, "p");
                builder.AddAttribute(68, "class", "small text-muted mb-3");
                builder.AddContent(69, L.T("security.disable_help"));
                builder.CloseElement();
                // When configuration forces login, only a note is shown and no disable form is
                // rendered.
                if (_forced)
                {
                    builder.OpenElement(70, "div");
                    builder.AddAttribute(71, "class", "alert alert-secondary small mb-0");
                    builder.AddContent(72, L.T("security.forced_note"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(73, "form");
                    builder.AddAttribute(74, "method", "post");
                    builder.AddAttribute(75, "action", "/auth/security/disable-password");
                    // The localized prompt is JavaScript-encoded, so quotes in the translation
                    // cannot break the single-quoted string literal. Returning false from confirm,
                    // when the user cancels, stops the form from submitting.
                    builder.AddAttribute(76, "onsubmit", "return confirm('" + System.Text.Encodings.Web.JavaScriptEncoder.Default.Encode(L.T("security.disable_confirm")) + "')");
                    builder.OpenElement(77, "button");
                    builder.AddAttribute(78, "class", "btn btn-warning");
                    builder.AddAttribute(79, "type", "submit");
                    builder.AddContent(80, L.T("security.disable_btn"));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Login not required: offer to enable it with an email address, an organisation
                // name and a password.
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "card border-primary");
                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "card-header");
                builder.OpenElement(85, "strong");
                builder.AddMarkupContent(86, "🔒 ");
                builder.AddContent(87, L.T("security.enable_title"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n            ");
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "card-body");
                builder.OpenElement(91, "p");
                builder.AddAttribute(92, "class", "small text-muted");
                builder.AddContent(93, L.T("security.enable_help"));
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                ");
                builder.OpenElement(95, "div");
                builder.AddAttribute(96, "class", "alert alert-info small");
                builder.AddContent(97, L.T("security.enable_localonly_note"));
                builder.CloseElement();
                builder.AddMarkupContent(98, "\n                ");
                builder.OpenElement(99, "form");
                builder.AddAttribute(100, "method", "post");
                builder.AddAttribute(101, "action", "/auth/security/enable-password");
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "mb-2");
                builder.OpenElement(104, "label");
                builder.AddAttribute(105, "class", "form-label small");
                builder.AddContent(106, L.T("security.email"));
                builder.CloseElement();
                builder.AddMarkupContent(107, "\n                        <input class=\"form-control\" type=\"email\" name=\"email\" required autocomplete=\"username\">");
                builder.CloseElement();
                builder.AddMarkupContent(108, "\n                    ");
                builder.OpenElement(109, "div");
                builder.AddAttribute(110, "class", "mb-2");
                builder.OpenElement(111, "label");
                builder.AddAttribute(112, "class", "form-label small");
                builder.AddContent(113, L.T("security.org"));
                builder.CloseElement();
                // orgName has no required attribute, so the browser lets the form submit with it
                // left empty.
                builder.AddMarkupContent(114, "\n                        <input class=\"form-control\" name=\"orgName\">");
                builder.CloseElement();
                builder.AddMarkupContent(115, "\n                    ");
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "mb-3");
                builder.OpenElement(118, "label");
                builder.AddAttribute(119, "class", "form-label small");
                builder.AddContent(120, L.T("security.password"));
                builder.CloseElement();
                builder.AddMarkupContent(121, "\n                        <input class=\"form-control\" type=\"password\" name=\"password\" minlength=\"6\" required autocomplete=\"new-password\">");
                builder.CloseElement();
                builder.AddMarkupContent(122, "\n                    ");
                builder.OpenElement(123, "button");
                builder.AddAttribute(124, "class", "btn btn-primary");
                builder.AddAttribute(125, "type", "submit");
                builder.AddContent(126, L.T("security.enable_btn"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Both flags are captured only here and are not re-read on later renders. The page
        /// therefore shows the mode as it was when this component instance was initialized.
        /// </summary>
        protected override void OnInitialized()
        {
            L.CultureChanged += OnCultureChanged;
            _requireLogin = Runtime.RequireLogin;
            _forced = AuthOpt.Value.RequireLogin;
        }
        /// <summary>
        /// The culture event may be raised outside the renderer's synchronization context, so
        /// StateHasChanged is routed through InvokeAsync.
        /// </summary>
        private void OnCultureChanged() => InvokeAsync(StateHasChanged);
        /// <summary>
        /// Unsubscribing stops the localization service from keeping a reference to this component
        /// and re-rendering it after disposal.
        /// </summary>
        public void Dispose() => L.CultureChanged -= OnCultureChanged;

        /// <summary>
        /// Exact match on "changed". Any other code, for example "saved", falls back to the generic
        /// success text.
        /// </summary>
        private string OkText(string o) => o == "changed" ? L.T("security.ok_changed") : L.T("security.ok_unknown");
        /// <summary>
        /// Maps the six known error codes to their messages. The match is exact and case-sensitive,
        /// so anything else gets the generic error text, including a differently cased code such as
        /// "Taken".
        /// </summary>
        private string ErrText(string e) => e switch
        {
            "current" => L.T("security.err_current"),
            "password" => L.T("security.err_password"),
            "email" => L.T("security.err_email"),
            "taken" => L.T("security.err_taken"),
            "localonly" => L.T("security.err_localonly"),
            "forced" => L.T("security.err_forced"),
            _ => L.T("security.err_unknown")
        };

        /// <summary>
        /// Private render-mode attribute applied to this page. The false argument turns off
        /// prerendering, so the page renders only once the interactive server connection is
        /// running.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => new InteractiveServerRenderMode(false);
        }
    }
}
