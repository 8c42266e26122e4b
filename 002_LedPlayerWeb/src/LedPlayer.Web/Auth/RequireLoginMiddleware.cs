using Microsoft.AspNetCore.Authentication.Cookies;

namespace LedPlayer.Web.Auth;

/// <summary>
/// Gate applied to every request. Allow-listed paths pass first, then the first-run redirect, then
/// the optional login requirement.
/// </summary>
public class RequireLoginMiddleware
{
    private readonly RequestDelegate _next;
    private readonly RuntimeAuth _auth;
    public RequireLoginMiddleware(RequestDelegate next, RuntimeAuth auth)
    { _next = next; _auth = auth; }

    /// <summary>
    /// Matched as case-insensitive prefixes. An entry without a trailing slash covers anything that
    /// begins with it, for example "/player" also covers "/player/2". Player, hub and asset paths
    /// must stay listed so LED output and headless rendering work without a session.
    /// </summary>
    private static readonly string[] AllowedPrefixes =
    {
        "/welcome", "/login", "/register", "/confirm-email", "/resend-confirm",
        "/logout", "/auth/", "/help",
        "/api/player", "/api/redundancy", "/api/pair", "/api/control", "/api/app", "/hubs/player",
        "/media/", "/_blazor", "/_framework", "/_content", "/css/", "/js/", "/lib/",
        "/bootstrap/", "/favicon", "/not-found", "/Error",
        // wwwroot files at the root (fingerprinted too), the LED output page and the pages headless Chromium renders
        "/app.", "/tailwind.", "/LedPlayer.Web.styles.", "/Components/Layout/", "/player",
        "/api/html/page/", "/api/graphic/page", "/api/fonts/"
    };

    public async Task Invoke(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "";
        // Checked before the setup test so /welcome itself stays reachable on first run; otherwise
        // every request would redirect in a loop.
        if (IsAllowed(path)) { await _next(ctx); return; }

        // First run: no account/setup yet → goto /welcome.
        if (!_auth.SetupCompleted)
        {
            ctx.Response.Redirect("/welcome");
            return;
        }
        // Password enforcement is off: no gate at all (pure local usage).
        if (!_auth.RequireLogin) { await _next(ctx); return; }

        // Login required: an authenticated session passes, otherwise go to /login.
        if (ctx.User?.Identity?.IsAuthenticated == true) { await _next(ctx); return; }

        // The query string is kept and the whole value is escaped. "/scenes?id=3" becomes
        // "%2Fscenes%3Fid%3D3", which login passes through SafeReturn before use.
        var dest = Uri.EscapeDataString(path + ctx.Request.QueryString.ToString());
        ctx.Response.Redirect("/login?return=" + dest);
    }

    private static bool IsAllowed(string path)
    {
        foreach (var p in AllowedPrefixes)
            if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}

// Mutable auth switches, loaded at startup and flipped by the setup endpoints.
public class RuntimeAuth
{
    // volatile: requests on worker threads read this while the first-run
    // setup endpoint (another thread) may flip it — without the barrier the
    // JIT may cache the field in a register.
    public volatile bool SetupCompleted;
    public volatile bool RequireLogin;
}
