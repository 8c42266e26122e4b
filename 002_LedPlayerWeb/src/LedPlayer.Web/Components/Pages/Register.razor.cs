/*
 * Builds the account registration page as a plain HTML form that posts an organisation name,
 * email, password and a math captcha answer to /auth/register. When the component initializes, it
 * gets a captcha question and token from the injected MathCaptcha; the question is shown as text
 * and the token goes into a hidden field. An optional "err" query value picks a localized error
 * alert shown above the form. All visible text comes from the injected localization service. A
 * nested attribute sets the render mode to interactive server without prerendering.
 */
namespace LedPlayer.Web.Components.Pages;

using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

[Microsoft.AspNetCore.Components.Layout(typeof(LedPlayer.Web.Components.Layout.AuthLayout))]
[Route("/register")]
[Register.InteractiveServerNoPrerender]
public class Register : ComponentBase
{
    /// <summary>
    /// Bound from the "err" query parameter; a null or empty value means no alert is rendered.
    /// </summary>
    [SupplyParameterFromQuery(Name = "err")] public string? Err { get; set; }
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private MathCaptcha Captcha { get; set; } = default!;

    /// <summary>
    /// Token and question come from the same Issue call and must stay paired, because only the
    /// token travels back with the user's answer.
    /// </summary>
    private string _captchaToken = "";
    private string _question = "";

    protected override void OnInitialized()
    {
        (_captchaToken, _question) = Captcha.Issue();
    }

    /// <summary>
    /// Maps a known error code to its localization key, so "taken" gives register.err_taken. Any
    /// other value, such as "foo", falls back to register.err_unknown, so the raw query text is
    /// never displayed.
    /// </summary>
    private string ErrText(string err) => err switch
    {
        "captcha" => L.T("register.err_captcha"),
        "taken" => L.T("register.err_taken"),
        "email" => L.T("register.err_email"),
        "password" => L.T("register.err_password"),
        "org" => L.T("register.err_org"),
        _ => L.T("register.err_unknown"),
    };

    /// <summary>
    /// Sequence numbers are hard-coded literals that Blazor uses to diff renders. They must stay
    /// unique and increase in source order, including 16–18 inside the conditional alert, whether
    /// or not that block renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title fragment runs on its own builder, so its sequence 2 is local to that fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("register.title"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container");
        builder.AddAttribute(6, "style", "max-width:520px;margin:48px auto");

        // Header
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "text-center mb-4");
        builder.OpenElement(9, "h1");
        builder.AddAttribute(10, "class", "h3");
        builder.AddContent(11, L.T("register.title"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n        ");
        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "text-muted small");
        builder.AddContent(15, L.T("register.subtitle"));
        builder.CloseElement();
        builder.CloseElement();

        // The alert renders only when the query carried a non-empty error code.
        if (!string.IsNullOrEmpty(Err))
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "alert alert-danger small");
            builder.AddContent(18, ErrText(Err));
            builder.CloseElement();
        }

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "card");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "card-body");

        // This is a standard browser form post rather than a Blazor event handler, so each input's
        // name attribute is the key the /auth/register endpoint receives.
        builder.OpenElement(23, "form");
        builder.AddAttribute(24, "method", "post");
        builder.AddAttribute(25, "action", "/auth/register");

        // Organisation
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "mb-3");
        builder.OpenElement(28, "label");
        builder.AddAttribute(29, "class", "form-label");
        builder.AddContent(30, L.T("register.org"));
        builder.AddContent(31, " ");
        builder.AddMarkupContent(32, "<span class=\"text-danger\">*</span>");
        builder.CloseElement();
        // The required and maxlength="200" attributes are browser-side checks on the raw markup
        // input.
        builder.AddMarkupContent(33, "\n                    <input name=\"orgName\" type=\"text\" class=\"form-control\" required maxlength=\"200\" autocomplete=\"organization\">");
        builder.CloseElement();
        builder.AddMarkupContent(34, "\n                ");

        // E-mail
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "mb-3");
        builder.OpenElement(37, "label");
        builder.AddAttribute(38, "class", "form-label");
        builder.AddContent(39, L.T("register.email"));
        builder.AddContent(40, " ");
        builder.AddMarkupContent(41, "<span class=\"text-danger\">*</span>");
        builder.CloseElement();
        builder.AddMarkupContent(42, "\n                    <input name=\"email\" type=\"email\" class=\"form-control\" required autocomplete=\"email\">\n                    ");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "form-text small");
        builder.AddContent(45, L.T("register.email_hint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n                ");

        // Password
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "mb-3");
        builder.OpenElement(49, "label");
        builder.AddAttribute(50, "class", "form-label");
        builder.AddContent(51, L.T("register.password"));
        builder.AddContent(52, " ");
        builder.AddMarkupContent(53, "<span class=\"text-danger\">*</span>");
        builder.CloseElement();
        // The minlength="6" limit is enforced by the browser before submission.
        builder.AddMarkupContent(54, "\n                    <input name=\"password\" type=\"password\" class=\"form-control\" required minlength=\"6\" autocomplete=\"new-password\">\n                    ");
        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "form-text small");
        builder.AddContent(57, L.T("register.password_hint"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n\n                ");

        // Captcha
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "mb-3");
        builder.OpenElement(61, "label");
        builder.AddAttribute(62, "class", "form-label");
        builder.AddContent(63, L.T("register.captcha"));
        builder.AddContent(64, ": ");
        builder.OpenElement(65, "strong");
        // AddContent encodes the question as text, so it is never parsed as markup.
        builder.AddContent(66, _question);
        builder.CloseElement();
        builder.AddContent(67, " = ?");
        builder.CloseElement();
        // The pattern accepts an optional leading minus followed by digits, so negative answers
        // such as "-3" can be entered. An empty value is blocked by required, not by the pattern.
        builder.AddMarkupContent(68, "\n                    <input name=\"captchaAnswer\" type=\"text\" inputmode=\"numeric\" pattern=\"-?[0-9]*\" class=\"form-control\" required autocomplete=\"off\">\n                    ");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "type", "hidden");
        builder.AddAttribute(71, "name", "captchaToken");
        // The hidden field posts the token issued in OnInitialized, which pairs the submitted
        // answer with the question shown.
        builder.AddAttribute(72, "value", _captchaToken);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(73, "\n\n                ");

        builder.OpenElement(74, "button");
        builder.AddAttribute(75, "class", "btn btn-primary w-100");
        builder.AddAttribute(76, "type", "submit");
        builder.AddContent(77, L.T("register.submit"));
        builder.CloseElement();
        builder.CloseElement(); // form

        // The login link sits after the form closes, so it is not part of the posted content.
        builder.AddMarkupContent(78, "\n\n            <hr>\n            ");
        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "text-center small");
        builder.AddContent(81, L.T("register.have_account"));
        builder.AddContent(82, " ");
        builder.OpenElement(83, "a");
        builder.AddAttribute(84, "href", "/login");
        builder.AddContent(85, L.T("register.login_link"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // card-body
        builder.CloseElement(); // card
        builder.AddMarkupContent(86, "\n\n    ");

        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "text-center mt-3");
        builder.OpenElement(89, "a");
        builder.AddAttribute(90, "href", "/help");
        builder.AddAttribute(91, "class", "text-muted small");
        // The help link reuses the login.help_link key instead of a register-specific one.
        builder.AddContent(92, L.T("login.help_link"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement(); // container
    }

    /// <summary>
    /// Nested so it can be applied to the class as [Register.InteractiveServerNoPrerender]. Its
    /// Mode returns a server render mode with prerender set to false.
    /// </summary>
    private sealed class InteractiveServerNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
