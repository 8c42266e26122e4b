/*
 * Maps the form-post account endpoints under /auth, plus GET /confirm-email, and answers every
 * request with a redirect whose err, info or ok query code the pages read back. Handlers read the
 * posted form, call DemoAuthService for registration, login, password change and confirmation, and
 * on success issue a persistent cookie through SignInAsync. The first-run setup and security
 * handlers also persist the AppConfig row through SetSetupAsync and mirror it into the shared
 * RuntimeAuth flags that RequireLoginMiddleware reads on each request. Login and registration
 * check the math captcha before any account is touched.
 */
using System.Net;
using System.Security.Claims;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Auth;

/// <summary>
/// Demo account auth endpoints (login / register / logout).
/// Form posts — Blazor Server renders the pages, but login must be a normal POST
/// so cookies get set on the response (Blazor streaming can't carry Set-Cookie).
/// </summary>
public static class AuthEndpoints
{
    /// <summary>
    /// "Cookies" is the value of CookieAuthenticationDefaults.AuthenticationScheme, and it is used
    /// here for sign-in, sign-out and the identity's authentication type.
    /// </summary>
    public const string LoginScheme = "Cookies";

    public static void MapAuthEndpoints(this WebApplication app)
    {
        // Antiforgery validation is turned off for the whole group, so these form posts are
        // accepted without a token.
        var g = app.MapGroup("/auth").DisableAntiforgery();
        g.MapPost("/login", HandleLoginAsync);
        g.MapPost("/register", HandleRegisterAsync);
        g.MapPost("/logout", (Delegate)HandleLogoutAsync); // as a RequestDelegate its redirect result would be dropped
        g.MapPost("/resend", HandleResendAsync);
        g.MapPost("/setup-pass", HandleSetupPasswordAsync);
        g.MapPost("/setup-nopass", HandleSetupNoPasswordAsync);
        g.MapPost("/security/enable-password", HandleEnablePasswordAsync);
        g.MapPost("/security/disable-password", HandleDisablePasswordAsync);
        g.MapPost("/security/change-password", HandleChangePasswordAsync);
        app.MapGet("/confirm-email", HandleConfirmEmailAsync);   // the link in the registration mail
    }

    // First-run setup — create the org and/or enable a password login.
    private static async Task<IResult> HandleSetupPasswordAsync(
        HttpContext ctx, DemoAuthService auth, LedPlayerDbContext db, RuntimeAuth runtime,
        CancellationToken ct)
    {
        // Once setup is done, this endpoint only redirects home, so it cannot run setup a second
        // time.
        if (runtime.SetupCompleted) return Results.Redirect("/");
        if (!IsLocalRequest(ctx)) return Results.Redirect("/welcome?err=localonly");
        var form = await ctx.Request.ReadFormAsync(ct);
        string email = form["email"].ToString();
        string orgName = form["orgName"].ToString();
        // A blank organisation name falls back to "LedPlayMeter", so setup never fails for a
        // missing name.
        if (string.IsNullOrWhiteSpace(orgName)) orgName = "LedPlayMeter";
        string password = form["password"].ToString();

        var (result, user, _) = await auth.RegisterAsync(email, orgName, password, ct);
        // EmailNotSent still counts as success: the account exists and only the confirmation mail
        // failed, so setup goes on as long as a user came back.
        if ((result != RegisterResult.Ok && result != RegisterResult.EmailNotSent) || user == null)
        {
            // Any result other than the three listed, such as a MissingOrgName, becomes "unknown".
            var err = result switch
            {
                RegisterResult.InvalidEmail => "email",
                RegisterResult.WeakPassword => "password",
                RegisterResult.EmailTaken => "taken",
                _ => "unknown"
            };
            return Results.Redirect("/welcome?err=" + err);
        }

        // The config is saved before the cookie is issued, and both happen in this response, so
        // the redirect to "/" arrives signed in and passes the now active login gate.
        await SetSetupAsync(db, runtime, requirePassword: true, ct);
        await SignInAsync(ctx, user);
        return Results.Redirect("/");
    }

    private static async Task<IResult> HandleSetupNoPasswordAsync(
        HttpContext ctx, LedPlayerDbContext db, RuntimeAuth runtime, CancellationToken ct)
    {
        if (runtime.SetupCompleted) return Results.Redirect("/");
        var form = await ctx.Request.ReadFormAsync(ct);
        var accept = form["accept"].ToString();
        // A checkbox posts "on", and "true" or "1" are also accepted; a missing or other value
        // redirects back with err=accept.
        bool acknowledged = accept == "on" || accept == "true" || accept == "1";
        if (!acknowledged) return Results.Redirect("/welcome?err=accept");

        await SetSetupAsync(db, runtime, requirePassword: false, ct);
        return Results.Redirect("/");
    }

    private static async Task SetSetupAsync(
        LedPlayerDbContext db, RuntimeAuth runtime, bool requirePassword, CancellationToken ct)
    {
        // Only one config row is used: the first one found is updated, or a row with Id 1 is
        // created when the table is empty.
        var cfg = await db.AppConfigs.FirstOrDefaultAsync(ct);
        if (cfg == null) { cfg = new LedPlayer.Domain.AppConfig { Id = 1 }; db.AppConfigs.Add(cfg); }
        cfg.SetupCompleted = true;
        cfg.RequirePassword = requirePassword;
        // Saving before the runtime flags are flipped means a failed save throws and leaves the
        // in-memory switches unchanged.
        await db.SaveChangesAsync(ct);
        runtime.RequireLogin = requirePassword;
        runtime.SetupCompleted = true;
    }

    private static async Task<IResult> HandleEnablePasswordAsync(
        HttpContext ctx, DemoAuthService auth, LedPlayerDbContext db, RuntimeAuth runtime,
        CancellationToken ct)
    {
        // Once the requirement is active, changes go through the security page — never
        // this bare enable form.
        if (runtime.RequireLogin) return Results.Redirect("/security");
        // Allow enabling only from the server machine itself, so a LAN client who knows
        // the URL cannot create the owner account and lock the real owner out.
        if (!IsLocalRequest(ctx)) return Results.Redirect("/security?err=localonly");
        var form = await ctx.Request.ReadFormAsync(ct);
        string email = form["email"].ToString();
        string orgName = form["orgName"].ToString();
        if (string.IsNullOrWhiteSpace(orgName)) orgName = "LedPlayMeter";
        string password = form["password"].ToString();

        // This follows the same register-then-enable sequence as first-run setup, but errors are
        // sent back to the security page.
        var (result, user, _) = await auth.RegisterAsync(email, orgName, password, ct);
        if ((result != RegisterResult.Ok && result != RegisterResult.EmailNotSent) || user == null)
        {
            var err = result switch
            {
                RegisterResult.InvalidEmail => "email",
                RegisterResult.WeakPassword => "password",
                RegisterResult.EmailTaken => "taken",
                _ => "unknown"
            };
            return Results.Redirect("/security?err=" + err);
        }

        await SetSetupAsync(db, runtime, requirePassword: true, ct);
        await SignInAsync(ctx, user);
        return Results.Redirect("/");
    }

    private static async Task<IResult> HandleDisablePasswordAsync(
        HttpContext ctx, LedPlayerDbContext db, RuntimeAuth runtime,
        Microsoft.Extensions.Options.IOptions<LedPlayer.Infrastructure.Services.AuthOptions> authOpt,
        CancellationToken ct)
    {
        // When the startup options force login, the requirement cannot be turned off at runtime,
        // and err=forced is returned.
        if (authOpt.Value.RequireLogin)
            return Results.Redirect("/security?err=forced");   // startup-level
        // Only a signed-in user can turn off the password requirement.
        if (ctx.User?.Identity?.IsAuthenticated != true)
            return Results.Redirect("/login?return=%2Fsecurity");

        await SetSetupAsync(db, runtime, requirePassword: false, ct);
        // Once login is no longer required, the current session is ended too.
        await ctx.SignOutAsync(LoginScheme);                   // end the session
        return Results.Redirect("/");
    }

    private static async Task<IResult> HandleChangePasswordAsync(
        HttpContext ctx, DemoAuthService auth, CancellationToken ct)
    {
        if (ctx.User?.Identity?.IsAuthenticated != true)
            return Results.Redirect("/login?return=%2Fsecurity");

        // The email comes from the Email claim, then from the Name claim, then "". SignInAsync
        // sets both claims to user.Email.
        string email = ctx.User.FindFirst(ClaimTypes.Email)?.Value
                       ?? ctx.User.Identity?.Name ?? "";
        var form = await ctx.Request.ReadFormAsync(ct);
        string current = form["current"].ToString();
        string password = form["password"].ToString();

        var result = await auth.ChangePasswordAsync(email, current, password, ct);
        // Any result other than the three listed maps to err=unknown.
        return result switch
        {
            ChangePasswordResult.Ok         => Results.Redirect("/security?ok=changed"),
            ChangePasswordResult.BadCurrent => Results.Redirect("/security?err=current"),
            ChangePasswordResult.WeakPassword => Results.Redirect("/security?err=password"),
            _ => Results.Redirect("/security?err=unknown")
        };
    }

    // True when the request comes from the server machine itself. Uses the remote
    // IP (not the Host header, which a LAN client sets freely), with Kestrel listening on
    // 0.0.0.0 — so localhost access is the only credible "I run this machine" signal.
    private static bool IsLocalRequest(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return IPAddress.IsLoopback(ip);
    }

    private static async Task<IResult> HandleLoginAsync(
        HttpContext ctx, DemoAuthService auth, MathCaptcha captcha, CancellationToken ct)
    {
        var form = await ctx.Request.ReadFormAsync(ct);
        string email = form["email"].ToString();
        string password = form["password"].ToString();
        string captchaToken = form["captchaToken"].ToString();
        string captchaAnswer = form["captchaAnswer"].ToString();
        // The return target is cleaned once and then used for both the success redirect and the
        // retry redirects.
        string returnUrl = SafeReturn(form["return"].ToString());

        // A failed captcha returns before LoginAsync is called, so the credentials are never
        // checked.
        if (!captcha.Validate(captchaToken, captchaAnswer))
            return Results.Redirect($"/login?err=captcha&return={Uri.EscapeDataString(returnUrl)}");

        var (result, user) = await auth.LoginAsync(email, password, ct);
        switch (result)
        {
            case LoginResult.Ok:
                // This relies on LoginAsync returning a non-null user together with Ok.
                await SignInAsync(ctx, user!);
                return Results.Redirect(returnUrl);
            case LoginResult.NotConfirmed:
                // An unconfirmed login carries the email back, so the login page can offer a
                // resend, and the return target is dropped.
                return Results.Redirect($"/login?err=notconfirmed&email={Uri.EscapeDataString(email)}");
            default:
                // Every other login result is shown as the same generic err=bad.
                return Results.Redirect($"/login?err=bad&return={Uri.EscapeDataString(returnUrl)}");
        }
    }

    private static async Task<IResult> HandleRegisterAsync(
        HttpContext ctx, DemoAuthService auth, MathCaptcha captcha, CancellationToken ct)
    {
        var form = await ctx.Request.ReadFormAsync(ct);
        string email = form["email"].ToString();
        string orgName = form["orgName"].ToString();
        string password = form["password"].ToString();
        string captchaToken = form["captchaToken"].ToString();
        string captchaAnswer = form["captchaAnswer"].ToString();

        if (!captcha.Validate(captchaToken, captchaAnswer))
            return Results.Redirect("/register?err=captcha");

        // Registration does not sign the user in. The page only reports whether the confirmation
        // mail went out (registered or registered_nomail).
        var (result, _, _) = await auth.RegisterAsync(email, orgName, password, ct);
        return result switch
        {
            RegisterResult.Ok => Results.Redirect($"/login?info=registered&email={Uri.EscapeDataString(email)}"),
            RegisterResult.EmailNotSent => Results.Redirect($"/login?info=registered_nomail&email={Uri.EscapeDataString(email)}"),
            RegisterResult.EmailTaken => Results.Redirect("/register?err=taken"),
            RegisterResult.InvalidEmail => Results.Redirect("/register?err=email"),
            RegisterResult.WeakPassword => Results.Redirect("/register?err=password"),
            RegisterResult.MissingOrgName => Results.Redirect("/register?err=org"),
            _ => Results.Redirect("/register?err=unknown"),
        };
    }

    private static async Task<IResult> HandleLogoutAsync(HttpContext ctx)
    {
        await ctx.SignOutAsync(LoginScheme);
        return Results.Redirect("/login");
    }

    private static async Task<IResult> HandleResendAsync(
        HttpContext ctx, DemoAuthService auth, CancellationToken ct)
    {
        var form = await ctx.Request.ReadFormAsync(ct);
        string email = form["email"].ToString();
        // The outcome of the resend is not checked, and the same info=resent redirect is returned
        // for any address.
        await auth.ResendConfirmAsync(email, ct);
        return Results.Redirect($"/login?info=resent&email={Uri.EscapeDataString(email)}");
    }

    private static async Task<IResult> HandleConfirmEmailAsync(
        string? token, DemoAuthService auth, CancellationToken ct)
    {
        // A missing token is passed on as "", and any false result from the service shows
        // err=notconfirmed.
        return await auth.ConfirmEmailAsync(token ?? "", ct)
            ? Results.Redirect("/login?info=confirmed")
            : Results.Redirect("/login?err=notconfirmed");
    }

    private static async Task SignInAsync(HttpContext ctx, LedPlayer.Domain.DemoUser user)
    {
        // The user id, email (also used as Name) and a custom "org" claim are what later requests
        // read back from the cookie.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, user.Id.ToString()),
            new(ClaimTypes.Email, user.Email),
            new(ClaimTypes.Name, user.Email),
            new("org", user.OrgName)
        };
        var identity = new ClaimsIdentity(claims, LoginScheme);
        var principal = new ClaimsPrincipal(identity);
        // The cookie is persistent and expires 30 days after sign-in.
        await ctx.SignInAsync(LoginScheme, principal, new AuthenticationProperties
        {
            IsPersistent = true,
            ExpiresUtc = DateTimeOffset.UtcNow.AddDays(30)
        });
    }

    private static string SafeReturn(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "/";
        // Reject full URLs and protocol-relative; allow path-only.
        if (!raw.StartsWith('/') || raw.StartsWith("//") || raw.StartsWith("/\\")) return "/";
        return raw;
    }
}
