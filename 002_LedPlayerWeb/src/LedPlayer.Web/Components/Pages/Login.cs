/*
 * Renders the login page as a Blazor component whose markup is built by hand with
 * RenderTreeBuilder, and runs interactively on the server without prerendering. Query parameters
 * supply the return path, an error or info code and a prefilled email, and the codes are mapped to
 * localized messages. OnInitialized issues a math captcha, and its question and token are written
 * into the form that posts to /auth/login together with the typed answer. BuildRenderTree lays out
 * the header, the alerts, a card holding the login form and an optional resend form, and then the
 * help link.
 */
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace LedPlayer.Web.Components.Pages;

[Layout(typeof(LedPlayer.Web.Components.Layout.AuthLayout))]
[Route("/login")]
[Login.InteractiveServerNoPrerender]
public class Login : ComponentBase {
    /// <summary>
    /// Echoed into the form's hidden "return" field. When the parameter is absent it becomes "/",
    /// but an empty value stays empty.
    /// </summary>
    [SupplyParameterFromQuery(Name = "return")] public string? Return { get; set; }
    /// <summary>
    /// Any non-empty code that ErrText does not recognize still shows an alert with the generic
    /// unknown-error text.
    /// </summary>
    [SupplyParameterFromQuery(Name = "err")]    public string? Err    { get; set; }
    /// <summary>
    /// An unrecognized code still opens the success alert, because InfoText returns an empty string
    /// rather than suppressing the box.
    /// </summary>
    [SupplyParameterFromQuery(Name = "info")]   public string? Info   { get; set; }
    /// <summary>
    /// Prefills the email input, is shown under some info messages, and is needed for the resend
    /// form to appear.
    /// </summary>
    [SupplyParameterFromQuery(Name = "email")]  public string? Email  { get; set; }

    [Inject] ILocalization L { get; set; } = default!;
    [Inject] MathCaptcha   Captcha { get; set; } = default!;

    /// <summary>
    /// Both stay empty until OnInitialized stores the pair from Captcha.Issue. The token is posted
    /// back hidden and the question is displayed.
    /// </summary>
    private string _captchaToken = "";
    private string _question = "";

    protected override void OnInitialized()
    {
        var (token, question) = Captcha.Issue();
        _captchaToken = token;
        _question     = question;
    }

    /// <summary>
    /// Maps an error code to a localization key. For example, "bad" shows login.err_bad, and "xyz"
    /// falls through to login.err_unknown.
    /// </summary>
    private string ErrText(string err) => err switch {
        "captcha"      => L.T("login.err_captcha"),
        "bad"          => L.T("login.err_bad"),
        "notconfirmed" => L.T("login.err_notconfirmed"),
        _              => L.T("login.err_unknown"),
    };

    /// <summary>
    /// Maps an info code to a localization key. Unknown codes yield "" instead of a fallback
    /// message.
    /// </summary>
    private string InfoText(string info) => info switch {
        "registered"       => L.T("login.info_registered"),
        "registered_nomail"=> L.T("login.info_registered_nomail"),
        "resent"           => L.T("login.info_resent"),
        "confirmed"        => L.T("login.info_confirmed"),
        _                  => "",
    };

    /// <summary>
    /// Each call site has its own constant sequence number, which Blazor uses to diff renders. The
    /// helpers use ranges that increase in output order: 9–17, 18–27, 28–31, then 32–79 inside the
    /// card, 80–87, 88–101 and 102–108. New elements need unused numbers that keep this order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title fragment joins the site title and the page name with a dash.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(2, L.T("login.title"));
            title.AddMarkupContent(3, " — ");
            title.AddContent(4, L.T("page.login"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\n\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "container");
        builder.AddAttribute(8, "style", "max-width:460px;margin:48px auto");

        RenderHeader(builder);
        RenderMessages(builder);
        RenderCard(builder);
        RenderHelpLink(builder);

        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "text-center mb-4");

        builder.OpenElement(11, "h1");
        builder.AddAttribute(12, "class", "h3");
        builder.AddContent(13, L.T("login.title"));
        builder.CloseElement();

        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "p");
        builder.AddAttribute(16, "class", "text-muted small");
        builder.AddContent(17, L.T("login.subtitle"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderMessages(RenderTreeBuilder builder)
    {
        // The error alert renders only for a non-empty code, so "?err=" shows nothing.
        if (!string.IsNullOrEmpty(Err))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "alert alert-danger small");
            builder.AddContent(20, ErrText(Err));
            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(Info))
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "alert alert-success small");
            builder.AddContent(23, InfoText(Info));

            var showsEmail = Info is "registered" or "registered_nomail" or "resent";
            if (showsEmail && !string.IsNullOrEmpty(Email))
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "mt-2");
                builder.OpenElement(26, "strong");
                builder.AddContent(27, Email);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    private void RenderCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card");
        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "card-body");

        // The login form uses numbers 32–79, so they fall between this card's 31 and the 80 that
        // follows.
        RenderLoginForm(builder);

        builder.AddMarkupContent(80, "\n\n            <hr>\n            ");

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "text-center small");
        builder.AddContent(83, L.T("login.no_account"));
        builder.AddContent(84, " ");
        builder.OpenElement(85, "a");
        builder.AddAttribute(86, "href", "/register");
        builder.AddContent(87, L.T("login.register_link"));
        builder.CloseElement();
        builder.CloseElement();

        // The resend form appears only when the error is "notconfirmed" and the query carried an
        // email, because that email is the only value it posts.
        if (Err == "notconfirmed" && !string.IsNullOrEmpty(Email))
        {
            RenderResendForm(builder);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderLoginForm(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "form");
        builder.AddAttribute(33, "method", "post");
        builder.AddAttribute(34, "action", "/auth/login");

        builder.OpenElement(35, "input");
        builder.AddAttribute(36, "type", "hidden");
        builder.AddAttribute(37, "name", "return");
        // Carries the return path through the POST.
        builder.AddAttribute(38, "value", Return ?? "/");
        builder.CloseElement();

        builder.AddMarkupContent(39, "\n\n                ");

        // Email
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "mb-3");
        builder.OpenElement(42, "label");
        builder.AddAttribute(43, "class", "form-label");
        builder.AddContent(44, L.T("login.email"));
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                    ");
        builder.OpenElement(46, "input");
        builder.AddAttribute(47, "name", "email");
        builder.AddAttribute(48, "type", "email");
        builder.AddAttribute(49, "class", "form-control");
        // A name-only AddAttribute sets a boolean attribute, so it renders as a bare "required".
        builder.AddAttribute(50, "required");
        builder.AddAttribute(51, "autocomplete", "email");
        builder.AddAttribute(52, "value", Email);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(53, "\n                ");

        // Password
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "class", "mb-3");
        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "form-label");
        builder.AddContent(58, L.T("login.password"));
        builder.CloseElement();
        // The password input is emitted as static markup with no value, so it is never prefilled,
        // even when the page is reloaded with an error.
        builder.AddMarkupContent(59, "\n                    <input name=\"password\" type=\"password\" class=\"form-control\" required autocomplete=\"current-password\">");
        builder.CloseElement();

        builder.AddMarkupContent(60, "\n\n                ");

        // Captcha
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "mb-3");
        builder.OpenElement(63, "label");
        builder.AddAttribute(64, "class", "form-label");
        builder.AddContent(65, L.T("login.captcha"));
        builder.AddContent(66, ": ");
        builder.OpenElement(67, "strong");
        builder.AddContent(68, _question);
        builder.CloseElement();
        builder.AddContent(69, " = ?");
        builder.CloseElement();
        // The pattern accepts an optional minus sign followed by digits, so negative answers pass
        // browser validation. The hidden token emitted next identifies which issued captcha this
        // answer belongs to.
        builder.AddMarkupContent(70, "\n                    <input name=\"captchaAnswer\" type=\"text\" inputmode=\"numeric\" pattern=\"-?[0-9]*\" class=\"form-control\" required autocomplete=\"off\">\n                    ");
        builder.OpenElement(71, "input");
        builder.AddAttribute(72, "type", "hidden");
        builder.AddAttribute(73, "name", "captchaToken");
        builder.AddAttribute(74, "value", _captchaToken);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(75, "\n\n                ");

        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-primary w-100");
        builder.AddAttribute(78, "type", "submit");
        builder.AddContent(79, L.T("login.submit"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderResendForm(RenderTreeBuilder builder)
    {
        // This separator sits inside the card, below the register link.
        builder.AddMarkupContent(88, "<hr>\n                ");
        builder.OpenElement(89, "form");
        builder.AddAttribute(90, "method", "post");
        builder.AddAttribute(91, "action", "/auth/resend");
        builder.AddAttribute(92, "class", "d-grid");

        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "type", "hidden");
        builder.AddAttribute(95, "name", "email");
        // Reposts the email from the query string, since the user has no field to edit it here.
        builder.AddAttribute(96, "value", Email);
        builder.CloseElement();

        builder.AddMarkupContent(97, "\n                    ");

        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(100, "type", "submit");
        builder.AddContent(101, L.T("login.resend_btn"));
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderHelpLink(RenderTreeBuilder builder)
    {
        // The help link sits outside the card but inside the container.
        builder.AddMarkupContent(102, "\n\n    ");
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "text-center mt-3");
        builder.OpenElement(105, "a");
        builder.AddAttribute(106, "href", "/help");
        builder.AddAttribute(107, "class", "text-muted small");
        builder.AddContent(108, L.T("login.help_link"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Supplies the render mode used by the class attribute. Mode builds a new
    /// InteractiveServerRenderMode with prerender set to false on each access.
    /// </summary>
    private sealed class InteractiveServerNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(prerender: false);
    }
}
