/*
 * Manages teams, their logos and their player squads on one page, reading and writing them through
 * a single injected database context that lives as long as the component. OnInitializedAsync
 * checks the module licence and loads all teams with their players. Each handler changes tracked
 * entities, saves, and usually calls LoadAsync to rebuild the teams list that BuildRenderTree
 * draws. Logo uploads, whether single or bulk, go through StoreLogoAsync, which writes the file,
 * reads its pixel size and sets the logo fields; the caller then saves. The busy, pageError and
 * pageInfo fields are shared by all handlers and drive the disabled buttons and the notice cards.
 */
using System.Globalization;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Teams: one team at a time through the form, or many at once through a
/// multi-upload that names the teams after the logo file names. Each team
/// carries its own squad list.
/// </summary>
[Route("/teams")]
public class Teams : ComponentBase
{
    /// <summary>
    /// 8 × 1024 × 1024 = 8,388,608 bytes. It is passed to OpenReadStream, so a larger file throws
    /// while being read; the single upload shows that as pageError, and the bulk upload counts the
    /// file as failed.
    /// </summary>
    private const long MaxLogoBytes = 8 * 1024 * 1024;

    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private IEntitlementsService Entitlements { get; set; } = null!;
    [Inject] private SystemLogService SysLog { get; set; } = null!;
    [Inject] private FfmpegService Ffmpeg { get; set; } = null!;
    [Inject] private MediaStorageService Storage { get; set; } = null!;
    /// <summary>
    /// The context is used by every handler. Entities it loads stay tracked, so a change made to a
    /// Team or TeamPlayer from the teams list is written by the next SaveChangesAsync call,
    /// whichever handler makes it.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by LoadAsync, with Players included, so the counts and squad lists in
    /// the render need no further query.
    /// </summary>
    private List<Team> teams = new();
    /// <summary>
    /// Set by the reference capture at the end of BuildRenderTree, so it only exists after the
    /// first render; DeleteTeam and DeletePlayer await its ShowAsync result.
    /// </summary>
    private Components.Shared.ConfirmDialog confirm = null!;
    /// <summary>
    /// Id 0 means a new Team that is not yet in the context. Any other Id means the tracked
    /// instance from teams itself, so form edits show on that team's card before saving.
    /// </summary>
    private Team? draft;                                 // create / edit one
    /// <summary>
    /// 0 closes every squad; ToggleSquad sets it back to 0 when the open team is clicked again.
    /// </summary>
    private int openSquadId;                             // accordion: squad open for this team
    private bool busy;
    private string? pageError, pageInfo;
    private bool momLicensed = true;

    /// <summary>
    /// Logos are stored as team_{Id}{ext}, so a re-upload keeps the same URL; changing this query
    /// value makes the browser fetch the new image instead of a cached one.
    /// </summary>
    private string logoVersion = "0";                    // cache-buster for team logos
    private string newName = "", newPosition = "";       // inline add-player fields
    /// <summary>
    /// After each added player it moves to the next number, so a squad can be typed in jersey
    /// order.
    /// </summary>
    private int? newNumber;                              // nulls: blank = no number (jersey optional)

    /// <summary>
    /// Both file inputs start from this string and append their own colour classes, which is why it
    /// ends with a space.
    /// </summary>
    private const string FileInputBase =
        "block text-body-sm text-on-surface-variant file:me-sm file:px-md file:py-xs file:rounded-lg file:border-0 ";

    /// <summary>
    /// Sequence numbers are fixed per source location, and the team and player loops reuse the same
    /// numbers on every pass. The diff therefore matches elements by position, and no key is set.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.teams"))));
        b.CloseComponent();

        b.OpenComponent<Components.Shared.SlaveLockOverlay>(4);
        b.CloseComponent();

        // ------- header -------
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "flex items-end justify-between flex-wrap gap-sm mt-sm mb-md");
        b.OpenElement(8, "div");
        b.OpenElement(9, "h1");
        b.AddAttribute(10, "class", "lp-page-title");
        b.AddContent(11, L.T("page.teams"));
        b.CloseElement();
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "font-data-md text-data-md text-on-surface-variant mt-xs");
        // Count and player total come from the loaded list; Players is filled by LoadAsync's
        // Include.
        b.AddContent(15, teams.Count);
        b.AddContent(16, " ");
        b.AddContent(17, L.T("teams.teams_word"));
        b.AddMarkupContent(18, " · ");
        b.AddContent(19, teams.Sum(t => t.Players.Count));
        b.AddContent(20, " ");
        b.AddContent(21, L.T("teams.players_word"));
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "flex gap-sm flex-wrap");
        b.OpenElement(25, "button");
        b.AddAttribute(26, "class", "lp-btn lp-btn-primary");
        b.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNewTeam));
        b.AddMarkupContent(28, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">add</span>");
        b.AddContent(29, L.T("teams.add_team"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // ------- notices -------
        if (!momLicensed)
        {
            b.OpenElement(30, "div");
            b.AddAttribute(31, "class", "lp-card p-md mb-md text-body-sm text-secondary");
            b.AddAttribute(32, "style", "border-color:rgb(var(--secondary) / .4)");
            b.AddMarkupContent(33, "<span class=\"material-symbols-outlined align-middle me-xs\" style=\"font-size:16px\">lock</span>");
            b.AddContent(34, L.T("mom.not_licensed"));
            b.OpenElement(36, "a");
            b.AddAttribute(37, "href", "/license");
            b.AddAttribute(38, "class", "text-primary underline ms-xs");
            b.AddContent(39, L.T("nav.license"));
            b.CloseElement();
            b.CloseElement();
        }
        // pageError holds the message of the last exception caught by a handler; starting a new
        // team or editing one clears it.
        if (pageError != null)
        {
            b.OpenElement(40, "div");
            b.AddAttribute(41, "class", "lp-card p-md mb-md text-body-sm text-error");
            b.AddAttribute(42, "style", "border-color:rgb(var(--error) / .4)");
            b.AddContent(43, pageError);
            b.CloseElement();
        }
        if (pageInfo != null)
        {
            b.OpenElement(44, "div");
            b.AddAttribute(45, "class", "lp-card p-md mb-md text-body-sm text-primary");
            b.AddAttribute(46, "style", "border-color:rgb(var(--primary) / .4)");
            b.AddContent(47, pageInfo);
            b.CloseElement();
        }

        // ------- bulk logo upload -------
        b.OpenElement(48, "div");
        b.AddAttribute(49, "class", "lp-card p-md mb-md");
        b.OpenElement(50, "div");
        b.AddAttribute(51, "class", "lp-label mb-sm");
        b.AddMarkupContent(52, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">upload</span>");
        b.AddContent(53, L.T("teams.bulk_title"));
        b.CloseElement();
        b.OpenElement(55, "div");
        b.AddAttribute(56, "class", "lp-led border-2 border-dashed border-outline-variant rounded-xl p-lg flex flex-col items-center gap-xs text-center hover:border-primary transition-colors");
        b.AddMarkupContent(57, "<span class=\"material-symbols-outlined text-on-surface-variant\" style=\"font-size:32px\">image</span>\r\n        ");
        // The accept list only filters the browser's picker. OnBulkLogos checks each extension
        // again through IsLogoFile.
        b.OpenComponent<InputFile>(58);
        b.AddComponentParameter(59, "class", FileInputBase + "file:bg-primary file:text-on-primary file:font-label-caps file:text-label-caps file:cursor-pointer");
        b.AddComponentParameter(60, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnBulkLogos));
        b.AddComponentParameter(61, "multiple", true);
        b.AddComponentParameter(62, "accept", ".png,.jpg,.jpeg,.webp,.gif");
        // Disabled while busy so a second batch cannot start while the counters and the shared
        // context are still in use.
        b.AddComponentParameter(63, "disabled", busy);
        b.CloseComponent();
        b.CloseElement();
        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "text-body-sm text-on-surface-variant/80 mt-xs");
        b.AddContent(67, L.T("teams.bulk_help"));
        b.CloseElement();
        b.CloseElement();

        // ------- create / edit form -------
        if (draft is not null)
        {
            b.OpenElement(68, "div");
            b.AddAttribute(69, "class", "lp-card p-md mb-md");
            b.OpenElement(70, "div");
            b.AddAttribute(71, "class", "lp-label mb-sm");
            b.AddMarkupContent(72, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">shield</span>\r\n            ");
            // The same form serves creating and editing; Id 0 selects the add title.
            b.AddContent(73, draft.Id == 0 ? L.T("teams.add_team") : L.T("btn.edit") + ": " + draft.Name);
            b.CloseElement();

            b.OpenElement(75, "div");
            b.AddAttribute(76, "class", "grid grid-cols-1 md:grid-cols-12 gap-sm items-end");

            b.OpenElement(77, "div");
            b.AddAttribute(78, "class", "md:col-span-4");
            b.OpenElement(79, "label");
            b.AddAttribute(80, "class", "lp-label mb-xs");
            b.AddContent(81, L.T("common.name"));
            b.CloseElement();
            b.OpenElement(83, "input");
            b.AddAttribute(84, "class", "lp-input");
            b.AddAttribute(85, "dir", "auto");
            b.AddAttribute(86, "placeholder", L.T("teams.name_ph"));
            b.AddAttribute(87, "value", BindConverter.FormatValue(draft.Name, (CultureInfo?)null));
            // The binder writes straight into draft. For an existing team that is the tracked
            // entity, so the change is in memory until Save writes it or Cancel reloads it.
            b.AddAttribute(88, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => draft!.Name = v, draft.Name, (CultureInfo?)null));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(90, "div");
            b.AddAttribute(91, "class", "md:col-span-2");
            b.OpenElement(92, "label");
            b.AddAttribute(93, "class", "lp-label mb-xs");
            b.AddContent(94, L.T("teams.short_name"));
            b.CloseElement();
            b.OpenElement(96, "input");
            b.AddAttribute(97, "class", "lp-input");
            b.AddAttribute(98, "dir", "auto");
            // maxlength only limits typing in the browser; SaveTeam does not shorten the value.
            b.AddAttribute(99, "maxlength", "12");
            b.AddAttribute(100, "placeholder", L.T("teams.short_ph"));
            b.AddAttribute(101, "value", BindConverter.FormatValue(draft.ShortName, (CultureInfo?)null));
            b.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => draft!.ShortName = v, draft.ShortName!, (CultureInfo?)null));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(104, "div");
            b.AddAttribute(105, "class", "md:col-span-3");
            b.OpenElement(106, "label");
            b.AddAttribute(107, "class", "lp-label mb-xs");
            b.AddContent(108, L.T("teams.competition"));
            b.CloseElement();
            b.OpenElement(110, "input");
            b.AddAttribute(111, "class", "lp-input");
            b.AddAttribute(112, "placeholder", L.T("teams.competition_ph"));
            b.AddAttribute(113, "value", BindConverter.FormatValue(draft.Competition, (CultureInfo?)null));
            b.AddAttribute(114, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => draft!.Competition = v, draft.Competition!, (CultureInfo?)null));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(116, "div");
            b.AddAttribute(117, "class", "md:col-span-3 flex gap-sm");
            b.OpenElement(118, "div");
            b.AddAttribute(119, "class", "flex-1");
            b.OpenElement(120, "label");
            b.AddAttribute(121, "class", "lp-label mb-xs");
            b.AddContent(122, L.T("teams.primary_color"));
            b.CloseElement();
            b.OpenElement(124, "input");
            b.AddAttribute(125, "type", "color");
            b.AddAttribute(126, "class", "lp-input p-0 h-10");
            // Bound through DraftPrimary, so a missing or malformed stored colour shows as the
            // default and is written back only if the user picks a colour.
            b.AddAttribute(127, "value", BindConverter.FormatValue(DraftPrimary, (CultureInfo?)null));
            b.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => DraftPrimary = v, DraftPrimary, (CultureInfo?)null));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(130, "div");
            b.AddAttribute(131, "class", "flex-1");
            b.OpenElement(132, "label");
            b.AddAttribute(133, "class", "lp-label mb-xs");
            b.AddContent(134, L.T("teams.secondary_color"));
            b.CloseElement();
            b.OpenElement(136, "input");
            b.AddAttribute(137, "type", "color");
            b.AddAttribute(138, "class", "lp-input p-0 h-10");
            b.AddAttribute(139, "value", BindConverter.FormatValue(DraftSecondary, (CultureInfo?)null));
            b.AddAttribute(140, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => DraftSecondary = v, DraftSecondary, (CultureInfo?)null));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(142, "div");
            b.AddAttribute(143, "class", "grid grid-cols-1 md:grid-cols-12 gap-sm items-end mt-sm");
            b.OpenElement(144, "div");
            b.AddAttribute(145, "class", "md:col-span-6");
            b.OpenElement(146, "label");
            b.AddAttribute(147, "class", "lp-label mb-xs");
            b.AddContent(148, L.T("teams.logo"));
            b.CloseElement();
            b.OpenComponent<InputFile>(150);
            b.AddComponentParameter(151, "class", FileInputBase + "file:bg-surface-container-high file:text-on-surface file:cursor-pointer");
            b.AddComponentParameter(152, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnDraftLogo));
            b.AddComponentParameter(153, "accept", ".png,.jpg,.jpeg,.webp,.gif");
            // A logo needs the team's database Id for its file name, so the input stays disabled
            // until the new team has been saved; OnDraftLogo checks the same condition.
            b.AddComponentParameter(154, "disabled", draft.Id == 0 || busy);
            b.CloseComponent();
            if (draft.Id == 0)
            {
                b.OpenElement(155, "div");
                b.AddAttribute(156, "class", "text-body-sm text-on-surface-variant/80 mt-xs");
                b.AddContent(157, L.T("teams.logo_after_save"));
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(159, "div");
            b.AddAttribute(160, "class", "md:col-span-6 flex gap-xs justify-end");
            b.OpenElement(161, "button");
            b.AddAttribute(162, "class", "lp-btn lp-btn-ghost");
            // For a saved team, Reload re-reads the row and drops unsaved form edits on the
            // tracked entity. A new draft was never added to the context, so dropping the
            // reference is enough.
            b.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (draft is { Id: > 0 }) Db.Entry(draft).Reload(); draft = null; }));
            b.AddContent(164, L.T("btn.cancel"));
            b.CloseElement();
            b.OpenElement(166, "button");
            b.AddAttribute(167, "class", "lp-btn lp-btn-primary");
            b.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTeam));
            // A blank or whitespace-only name keeps Save disabled; SaveTeam itself does not check
            // the name.
            b.AddAttribute(169, "disabled", busy || string.IsNullOrWhiteSpace(draft.Name));
            b.AddContent(170, busy ? L.T("common.processing") : L.T("btn.save"));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        if (teams.Count == 0)
        {
            b.OpenElement(171, "div");
            b.AddAttribute(172, "class", "lp-card p-md text-body-sm text-on-surface-variant/70");
            b.AddContent(173, L.T("teams.empty"));
            b.CloseElement();
        }

        // ------- team cards -------
        b.OpenElement(174, "div");
        b.AddAttribute(175, "class", "grid grid-cols-1 lg:grid-cols-2 gap-md");
        // Each button lambda captures the loop's own t, so clicks act on the card they belong to.
        foreach (var t in teams)
        {
            b.OpenElement(176, "div");
            b.AddAttribute(177, "class", "lp-card p-md");
            b.OpenElement(178, "div");
            b.AddAttribute(179, "class", "flex items-start gap-md");

            b.OpenElement(180, "div");
            b.AddAttribute(181, "class", "lp-led rounded-lg shrink-0 flex items-center justify-center overflow-hidden");
            b.AddAttribute(182, "style", "width:72px;height:72px");
            if (!string.IsNullOrEmpty(t.LogoFileName))
            {
                b.OpenElement(183, "img");
                // Logo files are served from /media/, with logoVersion appended as the
                // cache-buster.
                b.AddAttribute(184, "src", "/media/" + t.LogoFileName + "?v=" + logoVersion);
                b.AddAttribute(185, "class", "max-w-full max-h-full object-contain");
                b.AddAttribute(186, "alt");
                b.CloseElement();
            }
            else
            {
                b.AddMarkupContent(187, "<span class=\"material-symbols-outlined text-on-surface-variant\" style=\"font-size:28px\">shield</span>");
            }
            b.CloseElement();

            b.OpenElement(189, "div");
            b.AddAttribute(190, "class", "min-w-0 flex-1");
            b.OpenElement(191, "div");
            b.AddAttribute(192, "class", "text-body-sm font-semibold text-on-surface truncate");
            b.AddContent(193, t.Name);
            b.CloseElement();
            b.OpenElement(195, "div");
            b.AddAttribute(196, "class", "font-data-md text-[11px] text-on-surface-variant truncate");
            b.AddContent(197, string.IsNullOrWhiteSpace(t.Competition) ? L.T("teams.no_competition") : t.Competition);
            // The size is shown only when the probe gave a positive width; a failed or empty probe
            // stores 0 and hides it.
            if (t.LogoWidthPx > 0)
            {
                b.OpenElement(198, "span");
                b.AddMarkupContent(199, " · ");
                b.AddContent(200, t.LogoWidthPx);
                b.AddMarkupContent(201, "×");
                b.AddContent(202, t.LogoHeightPx);
                b.CloseElement();
            }
            b.CloseElement();
            b.OpenElement(204, "div");
            b.AddAttribute(205, "class", "text-body-sm text-on-surface-variant mt-xs");
            b.AddMarkupContent(206, "<span class=\"material-symbols-outlined align-middle me-xs\" style=\"font-size:14px\">group</span>\r\n                        ");
            b.AddContent(207, t.Players.Count);
            b.AddContent(208, " ");
            b.AddContent(209, L.T("teams.players_word"));
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(211, "div");
            b.AddAttribute(212, "class", "flex gap-xs shrink-0");
            b.OpenElement(213, "button");
            b.AddAttribute(214, "class", "lp-btn lp-btn-outline");
            b.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleSquad(t.Id)));
            b.AddContent(216, openSquadId == t.Id ? L.T("teams.hide_squad") : L.T("teams.squad"));
            b.CloseElement();
            b.OpenElement(218, "button");
            b.AddAttribute(219, "class", "lp-btn lp-btn-outline");
            b.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditTeam(t)));
            b.AddContent(221, L.T("btn.edit"));
            b.CloseElement();
            b.OpenElement(223, "button");
            b.AddAttribute(224, "class", "lp-btn lp-btn-outline-danger");
            b.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteTeam(t)));
            b.AddContent(226, L.T("btn.delete"));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Only the team whose Id equals openSquadId gets the add-player row and list.
            if (openSquadId == t.Id)
                BuildSquad(b, t);

            b.CloseElement();
        }
        b.CloseElement();

        // Rendered once after all cards; the capture callback fills confirm for the delete
        // handlers.
        b.OpenComponent<Components.Shared.ConfirmDialog>(309);
        b.AddComponentReferenceCapture(310, v => confirm = (Components.Shared.ConfirmDialog)v);
        b.CloseComponent();
    }

    /// <summary>
    /// The add-player fields are page-wide fields rather than per team, which works because only
    /// one squad is open at a time and ToggleSquad clears them on every switch.
    /// </summary>
    private void BuildSquad(RenderTreeBuilder b, Team t)
    {
        b.OpenElement(227, "div");
        b.AddAttribute(228, "class", "mt-md pt-md border-t border-outline-variant");

        // add-player row
        b.OpenElement(229, "div");
        b.AddAttribute(230, "class", "grid grid-cols-12 gap-xs items-end mb-sm");
        b.OpenElement(231, "div");
        b.AddAttribute(232, "class", "col-span-2");
        b.OpenElement(233, "label");
        b.AddAttribute(234, "class", "lp-label mb-xs");
        b.AddContent(235, L.T("teams.number"));
        b.CloseElement();
        b.OpenElement(237, "input");
        b.AddAttribute(238, "class", "lp-input");
        b.AddAttribute(239, "type", "number");
        b.AddAttribute(240, "min", "0");
        b.AddAttribute(241, "max", "999");
        b.AddAttribute(242, "value", BindConverter.FormatValue(newNumber, CultureInfo.InvariantCulture));
        // Parsed with the invariant culture; a blank box binds to null, meaning no jersey number.
        // min and max limit only the browser's spinner.
        b.AddAttribute(243, "onchange", EventCallback.Factory.CreateBinder(this, (int? v) => newNumber = v, newNumber, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(245, "div");
        b.AddAttribute(246, "class", "col-span-5");
        b.OpenElement(247, "label");
        b.AddAttribute(248, "class", "lp-label mb-xs");
        b.AddContent(249, L.T("teams.player_name"));
        b.CloseElement();
        b.OpenElement(251, "input");
        b.AddAttribute(252, "class", "lp-input");
        b.AddAttribute(253, "dir", "auto");
        // Enter here calls AddPlayer for this team. The name binds on oninput, so newName already
        // holds the typed text when the keydown handler runs, and the Add button's disabled state
        // follows each keystroke.
        b.AddAttribute(254, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => OnSquadKey(e, t.Id)));
        b.AddAttribute(255, "placeholder", L.T("teams.player_ph"));
        b.AddAttribute(256, "value", BindConverter.FormatValue(newName, (CultureInfo?)null));
        b.AddAttribute(257, "oninput", EventCallback.Factory.CreateBinder(this, (string v) => newName = v, newName, (CultureInfo?)null));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(259, "div");
        b.AddAttribute(260, "class", "col-span-3");
        b.OpenElement(261, "label");
        b.AddAttribute(262, "class", "lp-label mb-xs");
        b.AddContent(263, L.T("teams.position"));
        b.CloseElement();
        b.OpenElement(265, "input");
        b.AddAttribute(266, "class", "lp-input");
        b.AddAttribute(267, "placeholder", L.T("teams.position_ph"));
        b.AddAttribute(268, "value", BindConverter.FormatValue(newPosition, (CultureInfo?)null));
        // Position binds on change, and AddPlayer keeps it after adding, so the same position can
        // be reused for several players in a row.
        b.AddAttribute(269, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => newPosition = v, newPosition, (CultureInfo?)null));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(271, "div");
        b.AddAttribute(272, "class", "col-span-2");
        b.OpenElement(273, "button");
        b.AddAttribute(274, "class", "lp-btn lp-btn-primary w-full");
        b.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddPlayer(t.Id)));
        b.AddAttribute(276, "disabled", busy || string.IsNullOrWhiteSpace(newName));
        b.AddContent(277, L.T("teams.add_player"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        // player list
        if (t.Players.Count == 0)
        {
            b.OpenElement(278, "div");
            b.AddAttribute(279, "class", "text-body-sm text-on-surface-variant/70");
            b.AddContent(280, L.T("teams.squad_empty"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(281, "div");
            b.AddAttribute(282, "class", "flex flex-col gap-xs");
            // Order comes first and Id breaks ties, so players with equal Order appear in the
            // order they were added.
            foreach (var p in t.Players.OrderBy(x => x.Order).ThenBy(x => x.Id))
            {
                b.OpenElement(283, "div");
                b.AddAttribute(284, "class", "flex items-center gap-sm px-sm py-xs rounded-lg bg-surface-container-high");
                b.OpenElement(285, "span");
                b.AddAttribute(286, "class", "font-data-md text-data-md text-tertiary");
                b.AddAttribute(287, "style", "min-width:34px");
                // A null number shows as a dash.
                b.AddContent(288, p.Number?.ToString() ?? "—");
                b.CloseElement();
                b.OpenElement(290, "span");
                // Inactive players stay in the list, greyed and struck through, until deleted.
                b.AddAttribute(291, "class", "flex-1 text-body-sm text-on-surface truncate " + (p.IsActive ? "" : "opacity-50 line-through"));
                b.AddContent(292, p.Name);
                b.CloseElement();
                b.OpenElement(294, "span");
                b.AddAttribute(295, "class", "text-body-sm text-on-surface-variant truncate");
                b.AddAttribute(296, "style", "min-width:70px");
                b.AddContent(297, p.Position);
                b.CloseElement();
                b.OpenElement(299, "button");
                b.AddAttribute(300, "class", "lp-btn lp-btn-ghost");
                b.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePlayer(p)));
                b.AddContent(302, p.IsActive ? L.T("teams.deactivate") : L.T("teams.activate"));
                b.CloseElement();
                b.OpenElement(304, "button");
                b.AddAttribute(305, "class", "lp-btn lp-btn-outline-danger");
                b.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeletePlayer(p)));
                b.AddContent(307, L.T("btn.delete"));
                b.CloseElement();
                b.CloseElement();
            }
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// momLicensed starts as true, so the first render, which happens while these awaits run, shows
    /// no licence notice.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var ent = await Entitlements.GetAsync();
        momLicensed = ent.HasModule("mom");
        await LoadAsync();
    }

    /// <summary>
    /// Teams are sorted by Order with Id breaking ties. Because the context is long-lived, rows it
    /// already tracks come back as the same instances, so draft stays the object shown in the list.
    /// </summary>
    private async Task LoadAsync()
    {
        teams = await Db.Teams
            .Include(t => t.Players)
            .OrderBy(t => t.Order).ThenBy(t => t.Id)
            .ToListAsync();
    }

    // Hex only (the <input type=color> always sends one, but never assume).
    private string DraftPrimary
    {
        // Falls back to the same default colours that StartNewTeam assigns.
        get => Normalize(draft?.PrimaryColor, "#b68a3c");
        set { if (draft is not null) draft.PrimaryColor = value; }
    }

    private string DraftSecondary
    {
        get => Normalize(draft?.SecondaryColor, "#111e2f");
        set { if (draft is not null) draft.SecondaryColor = value; }
    }

    /// <summary>
    /// Only the leading '#' and the length are checked: "#fff" and "#b68a3c" pass, while "red" or
    /// "#12345" (length 6) return the fallback. The characters after '#' are not checked.
    /// </summary>
    private static string Normalize(string? v, string fallback) =>
        string.IsNullOrWhiteSpace(v) || !v.StartsWith('#') ||
        (v.Length != 7 && v.Length != 4) ? fallback : v;

    // ------- team CRUD -------

    private void StartNewTeam()
    {
        // The new team is kept only in draft. SaveTeam adds it to the context, and until then the
        // list and the database are unchanged.
        draft = new Team { Name = "", PrimaryColor = "#b68a3c", SecondaryColor = "#111e2f" };
        pageError = pageInfo = null;
    }

    private void EditTeam(Team t)
    {
        // draft becomes the tracked list entity itself, not a copy, so Cancel has to reload it to
        // undo edits.
        draft = t;
        pageError = pageInfo = null;
    }

    private void ToggleSquad(int id)
    {
        // Clicking the open team closes it; any other team opens and replaces it. The add fields
        // are cleared so text typed for one team does not carry over to another.
        openSquadId = openSquadId == id ? 0 : id;
        newNumber = null; newName = ""; newPosition = "";
    }

    /// <summary>
    /// For a new team it assigns Order, adds the entity and saves, which gives it a database Id;
    /// the form stays open so a logo can now be uploaded. For an existing team the tracked edits
    /// are saved and the form closes. In both cases the list is reloaded.
    /// </summary>
    private async Task SaveTeam()
    {
        if (draft is null) return;
        busy = true; pageError = null;
        try
        {
            var isNew = draft.Id == 0;
            if (isNew)
            {
                // The team goes after the highest Order: Orders 0, 1 and 4 give 5; an empty list
                // gives 0.
                draft.Order = teams.Count == 0 ? 0 : teams.Max(t => t.Order) + 1;
                Db.Teams.Add(draft);
            }
            await Db.SaveChangesAsync();
            SysLog.Info(SystemLogCategory.Teams, isNew ? "log.team_created" : "log.team_updated",
                $"#{draft.Id} \"{draft.Name}\"");
            // Editing closes the form. A newly created team keeps it open, with the logo input now
            // enabled because Id is above 0.
            if (!isNew) draft = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            // The message is shown on the page and logged; busy is reset in finally whether or not
            // saving worked.
            pageError = ex.Message;
            SysLog.Error(SystemLogCategory.Teams, "log.save_failed", $"Takım — {ex.Message}");
        }
        finally { busy = false; }
    }

    /// <summary>
    /// The confirm text is formatted with the team name and its player count. Once confirmed, the
    /// logo file is deleted first, then the team row is removed, and the list is reloaded.
    /// </summary>
    private async Task DeleteTeam(Team t)
    {
        var ok = await confirm.ShowAsync(string.Format(L.T("teams.delete_confirm"), t.Name, t.Players.Count));
        if (!ok) return;
        busy = true; pageError = null;
        try
        {
            if (!string.IsNullOrEmpty(t.LogoFileName)) DeleteQuietly(Storage.MediaPath(t.LogoFileName));
            Db.Teams.Remove(t);
            await Db.SaveChangesAsync();
            SysLog.Info(SystemLogCategory.Teams, "log.team_deleted", $"#{t.Id} \"{t.Name}\"");
            // If the deleted team was open in the form, the form is closed so it does not keep
            // editing a removed entity.
            if (draft?.Id == t.Id) draft = null;
            await LoadAsync();
        }
        catch (Exception ex) { pageError = ex.Message; }
        finally { busy = false; }
    }

    // ------- squad -------

    // Enter in the name field adds; the form stays open for the next name.
    private async Task OnSquadKey(KeyboardEventArgs e, int teamId)
    {
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(newName))
            await AddPlayer(teamId);
    }

    /// <summary>
    /// The new player goes after the highest Order in that team's loaded squad, or gets 0 for an
    /// empty squad. Name and position are trimmed, and a blank position is stored as null. After
    /// saving, the number advances, the name is cleared, and the list is reloaded.
    /// </summary>
    private async Task AddPlayer(int teamId)
    {
        if (string.IsNullOrWhiteSpace(newName)) return;
        busy = true;
        try
        {
            var team = teams.FirstOrDefault(t => t.Id == teamId);
            var order = (team?.Players is { Count: > 0 }) ? team.Players.Max(p => p.Order) + 1 : 0;
            Db.TeamPlayers.Add(new TeamPlayer
            {
                TeamId = teamId,
                Name = newName.Trim(),
                Number = newNumber,
                Position = string.IsNullOrWhiteSpace(newPosition) ? null : newPosition.Trim(),
                Order = order
            });
            await Db.SaveChangesAsync();
            // Next jersey number is a hand-saver when lists are read out in order.
            newNumber = newNumber is < 999 and var n ? n + 1 : null;
            newName = "";
            await LoadAsync();
        }
        catch (Exception ex) { pageError = ex.Message; }
        finally { busy = false; }
    }

    /// <summary>
    /// Flips the flag on the tracked instance that is already rendered, so saving is enough and no
    /// reload is needed.
    /// </summary>
    private async Task TogglePlayer(TeamPlayer p)
    {
        p.IsActive = !p.IsActive;
        await Db.SaveChangesAsync();
    }

    /// <summary>
    /// Asks for confirmation with the player's name, then removes the tracked player, saves, and
    /// reloads so the squad list drops it.
    /// </summary>
    private async Task DeletePlayer(TeamPlayer p)
    {
        var ok = await confirm.ShowAsync(string.Format(L.T("teams.delete_player_confirm"), p.Name));
        if (!ok) return;
        Db.TeamPlayers.Remove(p);
        await Db.SaveChangesAsync();
        await LoadAsync();
    }

    // ------- logos -------

    private async Task OnDraftLogo(InputFileChangeEventArgs e)
    {
        if (draft is null || draft.Id == 0) return; // draft must be saved first
        busy = true; pageError = null;
        try
        {
            await StoreLogoAsync(draft, e.File);
            await Db.SaveChangesAsync();
            // Format "N" gives 32 hex digits without dashes; the first 8 are enough to change the
            // URL.
            logoVersion = Guid.NewGuid().ToString("N")[..8];
            await LoadAsync();
        }
        catch (Exception ex) { pageError = ex.Message; }
        finally { busy = false; }
    }

    // One click, N logos. Name = file name without extension; known names
    // just get the new logo, unknown ones become new teams.
    private async Task OnBulkLogos(InputFileChangeEventArgs e)
    {
        busy = true; pageError = null; pageInfo = null;
        var added = 0; var updated = 0; var failed = 0;
        try
        {
            foreach (var file in e.GetMultipleFiles(e.FileCount))
            {
                try
                {
                    // Example: "03_Blue-Lions.png" gives "03 Blue Lions", the leading number word
                    // is dropped, and the team name is "Blue Lions". A name that ends up empty, or
                    // an extension that is not allowed, counts as failed.
                    var name = CleanTeamName(Path.GetFileNameWithoutExtension(file.Name));
                    if (name.Length == 0 || !IsLogoFile(file.Name)) { failed++; continue; }

                    // Lookup is by exact Name as the database compares it. A new team's Order is
                    // the current team count, so 3 teams give Order 3.
                    var team = await Db.Teams.FirstOrDefaultAsync(t => t.Name == name);
                    if (team is null)
                    {
                        team = new Team
                        {
                            Name = name,
                            Order = await Db.Teams.CountAsync()
                        };
                        Db.Teams.Add(team);
                        await Db.SaveChangesAsync();   // Id for the logo file name
                        added++;
                    }
                    else updated++;

                    // A team created above stays even if storing its logo then throws; that file
                    // is then counted in both added and failed.
                    await StoreLogoAsync(team, file);
                    await Db.SaveChangesAsync();
                }
                catch { failed++; }
            }
            // A new version is set after the loop even when every file failed, and the summary
            // notice shows all three counts.
            logoVersion = Guid.NewGuid().ToString("N")[..8];
            pageInfo = string.Format(L.T("teams.bulk_done"), added, updated, failed);
            SysLog.Info(SystemLogCategory.Teams, "log.team_bulk_logos", $"eklendi {added}, güncellendi {updated}, hata {failed}");
            await LoadAsync();
        }
        finally { busy = false; }
    }

    /// <summary>
    /// The extension is compared in lower case, so "LOGO.PNG" passes and "logo.bmp" or a name
    /// without an extension does not.
    /// </summary>
    private static bool IsLogoFile(string fileName) =>
        Path.GetExtension(fileName).ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif";

    /// <summary>
    /// The caller must pass a team that already has a database Id and must save afterwards, because
    /// only the entity's fields are set here. The file is written first; an older logo with another
    /// name is deleted; the pixel size is probed; LogoFileName is set last.
    /// </summary>
    private async Task StoreLogoAsync(Team team, IBrowserFile file)
    {
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        // Checked again here because OnDraftLogo relies only on the browser's accept filter.
        if (!IsLogoFile(file.Name))
            throw new InvalidOperationException(L.T("teams.logo_bad_type"));

        // For example, team 5 with "Logo.PNG" is stored as "team_5.png"; uploading again with the
        // same extension overwrites that file.
        var stored = $"team_{team.Id}{ext}";
        var abs = Storage.MediaPath(stored);
        // File.Create truncates an existing file. A file over MaxLogoBytes throws during the copy,
        // after the target has been created.
        await using (var input = file.OpenReadStream(MaxLogoBytes))
        await using (var output = File.Create(abs))
            await input.CopyToAsync(output);

        // Only a different name is deleted: going from team_5.png to team_5.webp removes the .png,
        // while the same name was just overwritten and must stay.
        if (!string.IsNullOrEmpty(team.LogoFileName) && team.LogoFileName != stored)
            DeleteQuietly(Storage.MediaPath(team.LogoFileName));

        // Pixel size of the logo, shown on the team card.
        try
        {
            var probe = await Ffmpeg.ProbeAsync(abs);
            // Values of zero or below are stored as 0, which hides the size on the card.
            team.LogoWidthPx = probe.Width > 0 ? probe.Width : 0;
            team.LogoHeightPx = probe.Height > 0 ? probe.Height : 0;
        }
        catch (Exception ex)
        {
            SysLog.Warn(SystemLogCategory.Teams, "log.team_logo_probe_failed", $"{team.Name} — {ex.Message}");
            team.LogoWidthPx = team.LogoHeightPx = 0; // never fail the upload over dimensions
        }

        team.LogoFileName = stored;
    }

    /// <summary>
    /// Underscores and hyphens become spaces, runs of spaces collapse, and a leading all-digit word
    /// is removed only when another word follows, so "42" stays "42". The result is cut to 160
    /// characters, and empty input returns an empty string.
    /// </summary>
    private static string CleanTeamName(string raw)
    {
        // "Fenerbahce_SK" / "Fenerbahce-SK" -> "Fenerbahce SK".
        var s = raw.Replace('_', ' ').Replace('-', ' ').Trim();
        // A leading all-digit word is dropped; the name is what follows.
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > 1 && parts[0].All(char.IsDigit))
            parts = parts[1..];
        s = string.Join(' ', parts);
        return s.Length > 160 ? s[..160] : s;
    }

    /// <summary>
    /// Only IOException is swallowed; other exceptions from File.Delete, such as a permission
    /// error, reach the caller's catch.
    /// </summary>
    private static void DeleteQuietly(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* still in use */ }
    }
}
