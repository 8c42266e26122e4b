/*
 * Renders the app's navigation chrome by hand through a RenderTreeBuilder: a fixed top header, a
 * bottom bar shown only below the md breakpoint, and, while _menuOpen is true, a backdrop plus a
 * right-hand drawer with more page links and the signed-in account block. Both Settings buttons
 * flip _menuOpen. The backdrop, the drawer's close button and any click inside its link list reset
 * it, and each of these triggers a re-render. OnInitializedAsync resolves the user's email and
 * admin flag once and subscribes to culture changes, and Dispose removes that subscription. The
 * three link helpers wrap NavLink in a region so each can number its own frames from zero.
 */
using System.Reflection;
using LedPlayer.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Components.Layout;

/// <summary>
/// Navbar: brand + 5-link top bar (Dashboard, Media, Scenes, Playlists, Setup)
/// with theme toggle, language selector and Settings button, a bottom bar for
/// phones, and a right-side settings drawer with the remaining pages.
/// </summary>
public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to every element and inline markup span this component emits,
    /// so the component's scoped stylesheet rules, which are keyed on this attribute, match the
    /// rendered nodes.
    /// </summary>
    private const string Scope = "b-dxj7rqxr52";

    [Inject] private IOptions<AuthOptions> AuthOpt { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;

    /// <summary>
    /// For anonymous users _email stays null, which hides the account block and logout form in the
    /// drawer. _isAdmin stays false, which hides the users link.
    /// </summary>
    private string? _email;
    private bool _isAdmin;

    private bool _menuOpen;
    private static readonly string _version = typeof(NavMenu).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}" : "1.0.0.0";
    /// <summary>
    /// Used by both Settings buttons. Because they are wired through EventCallback, Blazor
    /// re-renders after the toggle, which adds or removes the whole drawer block.
    /// </summary>
    private void ToggleMenu() => _menuOpen = !_menuOpen;
    private void CloseMenu() => _menuOpen = false;

    protected override async Task OnInitializedAsync()
    {
        // Subscribes before the await, so a language switch raised while the authentication state
        // is loading still triggers a refresh.
        L.CultureChanged += Refresh;
        var st = await AuthState.GetAuthenticationStateAsync();
        if (st.User?.Identity?.IsAuthenticated == true)
        {
            // Prefers the standard email-address claim and falls back to the identity name when
            // that claim is absent. The admin check then runs against whichever value was found,
            // which is null if neither exists.
            _email = st.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                     ?? st.User.Identity.Name;
            _isAdmin = AuthOpt.Value.IsAdmin(_email);
        }
    }
    /// <summary>
    /// CultureChanged may be raised outside the renderer's synchronization context, so the
    /// re-render is marshalled through InvokeAsync. Every L.T lookup in the tree is then
    /// re-evaluated with the new culture.
    /// </summary>
    private void Refresh() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Sequence numbers are fixed literals tied to source positions so the diff can pair frames
    /// between renders. They stay constant and increasing through this method, and a conditional
    /// block keeps its numbers whether or not it renders this time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Top navbar
        __builder.OpenElement(0, "header");
        __builder.AddAttribute(1, "class", "fixed top-0 inset-x-0 z-40 h-16 flex items-center gap-md px-gutter bg-surface-container border-b border-outline-variant");
        __builder.AddAttribute(2, Scope);
        // Brand link with an empty href, which resolves to the app's base path. The Scope
        // attribute is written into the raw markup string because AddMarkupContent does not go
        // through AddAttribute.
        __builder.AddMarkupContent(3, $"<a href class=\"flex items-center gap-xs shrink-0 no-underline\" {Scope}><span class=\"material-symbols-outlined text-primary\" style=\"font-size:26px\" {Scope}>signal_cellular_alt</span>\n        <span class=\"font-headline-lg text-headline-lg font-bold text-primary\" {Scope}>LedPlayMeter</span></a>\n\n    ");
        __builder.OpenElement(4, "nav");
        __builder.AddAttribute(5, "class", "hidden md:flex items-center gap-xs lg:gap-base ms-md lg:ms-lg shrink-0");
        __builder.AddAttribute(6, Scope);
        // Dashboard passes matchAll because its empty href would otherwise count as active on
        // every page under NavLink's default prefix matching.
        AddTopLink(__builder, 7, "", "dashboard", "nav.dashboard", matchAll: true);
        AddTopLink(__builder, 8, "media", "perm_media", "nav.media");
        AddTopLink(__builder, 9, "scenes", "layers", "nav.scenes");
        AddTopLink(__builder, 10, "playlists", "playlist_play", "nav.playlists");
        // Setup also appears in the drawer, so it stays reachable on phones, where this nav is
        // hidden.
        AddTopLink(__builder, 11, "setup", "stadium", "nav.setup");
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\n\n    ");
        __builder.OpenElement(13, "div");
        __builder.AddAttribute(14, "class", "flex items-center gap-xs ms-auto shrink-0");
        __builder.AddAttribute(15, Scope);
        __builder.OpenComponent<ThemeToggle>(16);
        __builder.CloseComponent();
        __builder.OpenElement(17, "div");
        // The header's language selector is hidden below the sm breakpoint, and the drawer footer
        // carries a second one for those widths.
        __builder.AddAttribute(18, "class", "hidden sm:block");
        __builder.AddAttribute(19, Scope);
        __builder.OpenComponent<LangSelector>(20);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.OpenElement(21, "button");
        __builder.AddAttribute(22, "type", "button");
        __builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        __builder.AddAttribute(24, "class", "flex items-center gap-xs px-md h-9 rounded-lg bg-surface-container-high border border-outline-variant text-on-surface-variant hover:text-on-surface transition-colors active:scale-95");
        // The title gives a tooltip on narrower widths, where the text label beside the icon is
        // hidden.
        __builder.AddAttribute(25, "title", L.T("nav.settings"));
        __builder.AddAttribute(26, Scope);
        __builder.OpenElement(27, "span");
        __builder.AddAttribute(28, "class", "material-symbols-outlined");
        __builder.AddAttribute(29, "style", "font-size:20px");
        __builder.AddAttribute(30, Scope);
        // The same button shows a close glyph while the drawer is open and a menu glyph otherwise.
        __builder.AddContent(31, _menuOpen ? "close" : "menu");
        __builder.CloseElement();
        __builder.OpenElement(32, "span");
        __builder.AddAttribute(33, "class", "hidden md:inline font-label-caps text-label-caps");
        __builder.AddAttribute(34, Scope);
        __builder.AddContent(35, L.T("nav.settings"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\n\n");

        // Bottom navbar (phones)
        __builder.OpenElement(37, "nav");
        __builder.AddAttribute(38, "class", "md:hidden fixed bottom-0 inset-x-0 z-40 h-20 pb-safe flex justify-around items-center px-xs bg-surface-container-lowest border-t border-outline-variant");
        __builder.AddAttribute(39, Scope);
        AddBottomLink(__builder, 40, "", "dashboard", "nav.dashboard", matchAll: true);
        AddBottomLink(__builder, 41, "media", "perm_media", "nav.media");
        AddBottomLink(__builder, 42, "scenes", "layers", "nav.scenes");
        AddBottomLink(__builder, 43, "playlists", "playlist_play", "nav.playlists");
        __builder.OpenElement(44, "button");
        __builder.AddAttribute(45, "type", "button");
        __builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        // Gets the active class while the drawer is open, so the Settings entry is highlighted
        // like the NavLink items beside it.
        __builder.AddAttribute(47, "class", "lp-bottom-link " + (_menuOpen ? "active" : ""));
        __builder.AddAttribute(48, Scope);
        __builder.OpenElement(49, "span");
        __builder.AddAttribute(50, "class", "material-symbols-outlined");
        __builder.AddAttribute(51, Scope);
        __builder.AddContent(52, _menuOpen ? "close" : "menu");
        __builder.CloseElement();
        __builder.AddMarkupContent(53, "\n        ");
        __builder.OpenElement(54, "span");
        __builder.AddAttribute(55, "class", "font-label-caps text-[10px]");
        __builder.AddAttribute(56, Scope);
        __builder.AddContent(57, L.T("nav.settings"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Right settings drawer
        if (_menuOpen)
        {
            __builder.OpenElement(58, "div");
            __builder.AddAttribute(59, "class", "fixed inset-0 z-50 bg-black/60");
            // Clicking the dimmed backdrop outside the drawer closes it.
            __builder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.AddAttribute(61, Scope);
            __builder.CloseElement();
            __builder.OpenElement(62, "aside");
            __builder.AddAttribute(63, "class", "fixed top-0 bottom-0 end-0 z-50 w-[88vw] max-w-sm bg-surface-container-low border-s border-outline-variant flex flex-col shadow-2xl");
            __builder.AddAttribute(64, Scope);

            __builder.OpenElement(65, "div");
            __builder.AddAttribute(66, "class", "h-16 flex items-center justify-between px-md border-b border-outline-variant shrink-0");
            __builder.AddAttribute(67, Scope);
            __builder.OpenElement(68, "span");
            __builder.AddAttribute(69, "class", "font-headline-sm text-headline-sm");
            __builder.AddAttribute(70, Scope);
            __builder.AddContent(71, L.T("nav.settings"));
            __builder.CloseElement();
            __builder.OpenElement(72, "button");
            __builder.AddAttribute(73, "type", "button");
            __builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.AddAttribute(75, "class", "w-9 h-9 flex items-center justify-center rounded-lg text-on-surface-variant hover:bg-surface-container-high transition-colors");
            __builder.AddAttribute(76, Scope);
            // Built through IconMarkup so the raw span still carries the Scope attribute.
            __builder.AddMarkupContent(77, IconMarkup("close"));
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(78, "div");
            __builder.AddAttribute(79, "class", "flex-1 overflow-y-auto p-md flex flex-col gap-base");
            // Clicks on any link inside this list bubble up to this handler, so the drawer closes
            // as the user navigates away.
            __builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            __builder.AddAttribute(81, Scope);
            AddDrawerLink(__builder, 82, "setup", "stadium", "nav.setup");
            AddDrawerLink(__builder, 83, "locks", "lock", "nav.locks");
            AddDrawerLink(__builder, 84, "html", "code", "nav.html");
            AddDrawerLink(__builder, 85, "graphics", "wallpaper", "nav.graphics");
            AddDrawerLink(__builder, 86, "teams", "shield", "nav.teams");
            AddDrawerLink(__builder, 87, "stats", "bar_chart", "nav.stats");
            AddDrawerLink(__builder, 88, "campaigns", "campaign", "nav.campaigns");
            AddDrawerLink(__builder, 89, "matches", "sports_soccer", "nav.matches");
            AddDrawerLink(__builder, 90, "schedule", "schedule", "nav.schedule");
            AddDrawerLink(__builder, 91, "report", "receipt_long", "nav.report");
            AddDrawerLink(__builder, 92, "playback-report", "history", "nav.playback_report");
            AddDrawerLink(__builder, 93, "backup", "save", "nav.backup");
            AddDrawerLink(__builder, 94, "help", "help", "nav.help");

            __builder.OpenElement(95, "div");
            __builder.AddAttribute(96, "class", "px-md pt-md pb-1");
            __builder.AddAttribute(97, Scope);
            __builder.OpenElement(98, "span");
            __builder.AddAttribute(99, "class", "font-label-caps text-label-caps text-on-surface-variant uppercase");
            __builder.AddAttribute(100, Scope);
            __builder.AddContent(101, L.T("nav.settings"));
            __builder.CloseElement();
            __builder.CloseElement();
            AddDrawerLink(__builder, 102, "devices", "dvr", "nav.devices");
            AddDrawerLink(__builder, 103, "fonts", "text_fields", "nav.fonts");
            AddDrawerLink(__builder, 104, "license", "verified_user", "nav.license");
            AddDrawerLink(__builder, 105, "pricing", "sell", "nav.pricing");
            AddDrawerLink(__builder, 106, "security", "shield", "nav.security");
            AddDrawerLink(__builder, 107, "redundancy", "swap_horiz", "nav.redundancy");
            AddDrawerLink(__builder, 108, "systemlog", "description", "nav.systemlog");
            AddDrawerLink(__builder, 109, "mobile", "tablet_android", "nav.mobile");
            // Only users whose email passed the admin check in OnInitializedAsync see the users
            // link. The check is not repeated on later renders.
            if (_isAdmin)
            {
                AddDrawerLink(__builder, 110, "users", "group", "nav.users");
            }
            __builder.CloseElement();

            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "border-t border-outline-variant p-md flex flex-col gap-sm shrink-0");
            __builder.AddAttribute(113, Scope);
            __builder.OpenElement(114, "div");
            // Theme and language controls repeated for widths below sm, where the header's
            // language selector is hidden.
            __builder.AddAttribute(115, "class", "flex items-center gap-sm sm:hidden");
            __builder.AddAttribute(116, Scope);
            __builder.OpenComponent<ThemeToggle>(117);
            __builder.CloseComponent();
            __builder.OpenComponent<LangSelector>(118);
            __builder.CloseComponent();
            __builder.CloseElement();
            // Shown only when an email or identity name was resolved. Logout is a plain form post
            // to the auth endpoint, not a client-side call.
            if (_email is not null)
            {
                __builder.OpenElement(119, "div");
                __builder.AddAttribute(120, "class", "flex items-center gap-sm");
                __builder.AddAttribute(121, Scope);
                __builder.OpenElement(122, "span");
                __builder.AddAttribute(123, "class", "w-9 h-9 rounded-full bg-primary-container text-on-primary-container flex items-center justify-center font-bold shrink-0");
                __builder.AddAttribute(124, Scope);
                __builder.AddContent(125, Initial(_email));
                __builder.CloseElement();
                __builder.OpenElement(126, "span");
                __builder.AddAttribute(127, "class", "text-body-sm text-on-surface-variant truncate flex-1");
                // The full address stays in the title attribute while the visible text is
                // shortened by TruncateEmail.
                __builder.AddAttribute(128, "title", _email);
                __builder.AddAttribute(129, Scope);
                __builder.AddContent(130, TruncateEmail(_email));
                __builder.CloseElement();
                __builder.OpenElement(131, "form");
                __builder.AddAttribute(132, "method", "post");
                __builder.AddAttribute(133, "action", "/auth/logout");
                __builder.AddAttribute(134, Scope);
                __builder.OpenElement(135, "button");
                __builder.AddAttribute(136, "class", "px-md py-xs rounded-lg border border-outline-variant text-label-caps font-label-caps text-on-surface-variant hover:bg-surface-container-high transition-colors");
                __builder.AddAttribute(137, "type", "submit");
                __builder.AddAttribute(138, Scope);
                __builder.AddContent(139, L.T("nav.logout"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(140, "div");
            __builder.AddAttribute(141, "class", "text-center font-data-md text-[11px] text-on-surface-variant opacity-60");
            __builder.AddAttribute(142, Scope);
            __builder.AddContent(143, "v");
            __builder.AddContent(144, _version);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
    }

    /// <summary>
    /// Builds an icon span for raw markup with the Scope attribute included. The icon name is
    /// inserted as-is, so it should be a plain glyph name like the ones passed in this file.
    /// </summary>
    private static string IconMarkup(string icon) =>
        $"<span class=\"material-symbols-outlined\" {Scope}>{icon}</span>";

    /// <summary>
    /// Wraps the NavLink in a region at the caller's sequence number. This lets the inner frames
    /// restart at 0 and be shared by all five calls without colliding in the diff. The label is
    /// hidden below xl, so the same localized text is also passed as the title to act as a tooltip.
    /// </summary>
    private void AddTopLink(RenderTreeBuilder builder, int sequence, string href, string icon, string key, bool matchAll = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "lp-top-link whitespace-nowrap");
        builder.AddComponentParameter(2, "href", href);
        if (matchAll)
        {
            // Match is added only when requested. Without it NavLink uses prefix matching, so
            // "media" stays active on deeper media paths too.
            builder.AddComponentParameter(3, "Match", NavLinkMatch.All);
        }
        builder.AddComponentParameter(4, "title", L.T(key));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(child =>
        {
            child.AddMarkupContent(0, $"<span class=\"material-symbols-outlined\" style=\"font-size:20px\" {Scope}>{icon}</span>");
            child.OpenElement(1, "span");
            child.AddAttribute(2, "class", "hidden xl:inline");
            child.AddAttribute(3, Scope);
            child.AddContent(4, L.T(key));
            child.CloseElement();
        }));
        // CloseComponent must come before CloseRegion, mirroring the order in which they were
        // opened.
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses the same region scheme as AddTopLink but always shows the small label under the icon
    /// and passes no title.
    /// </summary>
    private void AddBottomLink(RenderTreeBuilder builder, int sequence, string href, string icon, string key, bool matchAll = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "lp-bottom-link");
        builder.AddComponentParameter(2, "href", href);
        if (matchAll)
        {
            builder.AddComponentParameter(3, "Match", NavLinkMatch.All);
        }
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(child =>
        {
            child.AddMarkupContent(0, IconMarkup(icon) + "\n        ");
            child.OpenElement(1, "span");
            child.AddAttribute(2, "class", "font-label-caps text-[10px]");
            child.AddAttribute(3, Scope);
            child.AddContent(4, L.T(key));
            child.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Drawer variant with no Match option, so every entry uses prefix matching. The label is added
    /// as plain text after the icon.
    /// </summary>
    private void AddDrawerLink(RenderTreeBuilder builder, int sequence, string href, string icon, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<NavLink>(0);
        builder.AddComponentParameter(1, "class", "lp-drawer-link");
        builder.AddComponentParameter(2, "href", href);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(child =>
        {
            child.AddMarkupContent(0, IconMarkup(icon));
            child.AddContent(1, L.T(key));
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Addresses longer than 28 characters are cut to 25 plus "...", which keeps the result at 28.
    /// A 30-character address becomes its first 25 characters with the ellipsis, and one of exactly
    /// 28 is left whole.
    /// </summary>
    private static string TruncateEmail(string e) => e.Length > 28 ? e[..25] + "..." : e;
    /// <summary>
    /// Returns the upper-cased first character for the avatar circle, or a middle dot when the
    /// string is empty or whitespace. For example, "user@host" gives "U".
    /// </summary>
    private static string Initial(string e) => string.IsNullOrWhiteSpace(e) ? "·" : e.Substring(0, 1).ToUpperInvariant();
    /// <summary>
    /// Detaches the culture handler so the localization service no longer holds or refreshes this
    /// component after it leaves the page.
    /// </summary>
    public void Dispose() => L.CultureChanged -= Refresh;
}
