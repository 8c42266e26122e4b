/*
 * Blazor page at /matches that lists match events, creates new ones, deletes them, and builds a
 * rotation for each match. It reads zones and matches from the database context into plain lists,
 * and renders everything from those lists, a form draft and an in-memory map of build results.
 * Load must run before ResetDraft, because the draft's default zone comes from the zone list.
 * After every save, build or delete, the page reloads from the database and re-renders. A change
 * of culture on the localizer triggers a re-render so that every L.T text is looked up again.
 */
using System.Globalization;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// The render tree is written by hand, so each sequence number must stay fixed for its place in the
/// code. Elements inside a loop reuse the same numbers on each pass, and Blazor's diffing matches
/// elements across renders by these numbers.
/// </summary>
[Route("/matches")]
public class Matches : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies every visible text through T(key) and raises CultureChanged. The page subscribes to
    /// that event in OnInitializedAsync and unsubscribes in Dispose.
    /// </summary>
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private SystemLogService SysLog { get; set; } = null!;
    /// <summary>
    /// Queried directly by Load, AddMatch and DeleteMatch, and passed to
    /// RotationBuilder.BuildAsync, so the builder works on the same context instance.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by each Load and sorted newest kickoff first. The list is read with
    /// AsNoTracking, so these instances are detached and are never saved back.
    /// </summary>
    private List<MatchEvent> matches = new();
    /// <summary>
    /// Sorted by Id in Load. When no zones exist, the page shows a warning, disables the add button
    /// and has AddMatch reject the save.
    /// </summary>
    private List<PerimeterConfig> zones = new();
    /// <summary>
    /// Last build result per match Id, held only in memory for this component instance. A match
    /// that has a PlaylistId but no entry here shows the "already built" note instead of the
    /// summary.
    /// </summary>
    private Dictionary<int, RotationResult> results = new();

    /// <summary>
    /// Form state for the next match. After AddMatch hands this instance to the context, ResetDraft
    /// replaces it with a new one rather than clearing it.
    /// </summary>
    private MatchEvent draft = new();
    /// <summary>
    /// Kept apart from the draft as a local DateTime, because the datetime-local input binds to
    /// DateTime. AddMatch converts it to the draft's DateTimeOffset only when saving.
    /// </summary>
    private DateTime draftKickoff = DateTime.Now;
    /// <summary>
    /// Set by the component reference capture at the end of BuildRenderTree. It is filled before
    /// any delete button can be clicked.
    /// </summary>
    private ConfirmDialog confirm = null!;
    /// <summary>
    /// Id of the match whose rotation is being built, or null when no build is running. Any
    /// non-null value disables every build button.
    /// </summary>
    private int? building;

    /// <summary>
    /// Produces the page from current state only: the header, a warning when there are no zones,
    /// the new-match form, one card per match with its optional build summary, and the confirm
    /// dialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.matches"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<SlaveLockOverlay>(4);
        builder.CloseComponent();
        builder.AddMarkupContent(5, "\r\n\r\n");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "flex flex-wrap items-center gap-sm mt-sm mb-xs");
        builder.OpenElement(8, "h1");
        builder.AddAttribute(9, "class", "lp-page-title");
        builder.AddContent(10, L.T("page.matches"));
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n    ");
        builder.OpenElement(12, "a");
        builder.AddAttribute(13, "class", "lp-btn lp-btn-ghost ms-auto");
        builder.AddAttribute(14, "href", "campaigns");
        builder.AddMarkupContent(15, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">campaign</span>");
        builder.AddContent(16, L.T("nav.campaigns"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\r\n");
        builder.OpenElement(18, "p");
        builder.AddAttribute(19, "class", "text-body-sm text-on-surface-variant mb-md");
        builder.AddContent(20, L.T("matches.intro"));
        builder.CloseElement();

        // Warns that matches cannot be added yet. The same zones.Count check disables the add
        // button further down.
        if (zones.Count == 0)
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "lp-card p-md mb-md text-body-sm text-error");
            builder.AddAttribute(23, "style", "border-color:rgb(var(--error) / .4)");
            builder.AddContent(24, L.T("matches.no_zones"));
            builder.CloseElement();
        }

        // New match form
        builder.OpenElement(25, "div");
        // Title spans two grid columns, and competition and kickoff take one each, which fills 4
        // columns. The zone selector adds a fifth, hence lg:grid-cols-5 when MultiRegion is on.
        builder.AddAttribute(26, "class", "lp-card p-md mb-lg");
        builder.OpenElement(27, "h2");
        builder.AddAttribute(28, "class", "lp-label mb-sm");
        builder.AddMarkupContent(29, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">stadium</span>");
        builder.AddContent(30, L.T("matches.new"));
        builder.CloseElement();
        builder.AddMarkupContent(31, "\r\n    ");
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "grid grid-cols-1 sm:grid-cols-2 " + (FeatureFlags.MultiRegion ? "lg:grid-cols-5" : "lg:grid-cols-4") + " gap-sm");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "lg:col-span-2");
        builder.OpenElement(36, "label");
        builder.AddAttribute(37, "class", "lp-label");
        builder.AddContent(38, L.T("matches.title"));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\r\n            ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "lp-input w-full");
        builder.AddAttribute(42, "placeholder", L.T("matches.title_ph"));
        // Two-way binding spelled out by hand: the value is formatted into the input, and the
        // onchange binder writes the parsed text back. The field therefore updates only when the
        // input fires change (on blur or Enter), not on each keystroke.
        builder.AddAttribute(43, "value", BindConverter.FormatValue(draft.Title, culture: null));
        builder.AddAttribute(44, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Title = value, draft.Title, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n        ");

        builder.OpenElement(46, "div");
        builder.OpenElement(47, "label");
        builder.AddAttribute(48, "class", "lp-label");
        builder.AddContent(49, L.T("matches.competition"));
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n            ");
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "class", "lp-input w-full");
        builder.AddAttribute(53, "placeholder", L.T("matches.competition_ph"));
        builder.AddAttribute(54, "value", BindConverter.FormatValue(draft.Competition, culture: null));
        builder.AddAttribute(55, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Competition = value, draft.Competition, culture: null));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\r\n        ");

        builder.OpenElement(57, "div");
        builder.OpenElement(58, "label");
        builder.AddAttribute(59, "class", "lp-label");
        builder.AddContent(60, L.T("matches.kickoff"));
        builder.CloseElement();
        builder.AddMarkupContent(61, "\r\n            ");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "type", "datetime-local");
        builder.AddAttribute(64, "class", "lp-input w-full");
        // The format string matches the value layout that a datetime-local input expects and
        // sends. The invariant culture keeps the digits and separators independent of the page
        // culture.
        builder.AddAttribute(65, "value", BindConverter.FormatValue(draftKickoff, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(66, "onchange", EventCallback.Factory.CreateBinder(this, value => draftKickoff = value, draftKickoff, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The zone picker appears only with MultiRegion. Without it, the draft keeps the default
        // zone chosen by ResetDraft.
        if (FeatureFlags.MultiRegion)
        {
            builder.OpenElement(67, "div");
            builder.OpenElement(68, "label");
            builder.AddAttribute(69, "class", "lp-label");
            builder.AddContent(70, L.T("matches.zone"));
            builder.CloseElement();
            builder.AddMarkupContent(71, "\r\n                ");
            builder.OpenElement(72, "select");
            builder.AddAttribute(73, "class", "lp-input w-full");
            builder.AddAttribute(74, "value", BindConverter.FormatValue(draft.PerimeterConfigId, culture: null));
            builder.AddAttribute(75, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.PerimeterConfigId = value, draft.PerimeterConfigId, culture: null));
            builder.SetUpdatesAttributeName("value");
            // Each option's value is the zone Id, and the binder parses the selected value back
            // into the int PerimeterConfigId.
            foreach (var zone in zones)
            {
                builder.OpenElement(76, "option");
                builder.AddAttribute(77, "value", zone.Id);
                builder.AddContent(78, zone.Name);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(79, "\r\n    ");

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "flex items-end gap-sm mt-sm");
        builder.OpenElement(82, "div");
        builder.AddAttribute(83, "style", "max-width:160px");
        builder.OpenElement(84, "label");
        builder.AddAttribute(85, "class", "lp-label");
        builder.AddContent(86, L.T("matches.slot_seconds"));
        builder.CloseElement();
        builder.AddMarkupContent(87, "\r\n            ");
        builder.OpenElement(88, "input");
        builder.AddAttribute(89, "type", "number");
        // The browser receives min and max as hints for the number input. The binder assigns
        // whatever integer it parses.
        builder.AddAttribute(90, "min", "1");
        builder.AddAttribute(91, "max", "120");
        builder.AddAttribute(92, "class", "lp-input w-full");
        builder.AddAttribute(93, "value", BindConverter.FormatValue(draft.SlotSeconds, CultureInfo.InvariantCulture));
        builder.AddAttribute(94, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.SlotSeconds = value, draft.SlotSeconds, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(95, "\r\n        ");
        builder.OpenElement(96, "button");
        builder.AddAttribute(97, "class", "lp-btn lp-btn-primary ms-auto");
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMatch));
        // Reflects the title as of the last change event, so a title still being typed does not
        // enable the button yet. AddMatch repeats both checks before it saves.
        builder.AddAttribute(99, "disabled", zones.Count == 0 || string.IsNullOrWhiteSpace(draft.Title));
        builder.AddMarkupContent(100, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">add</span>");
        builder.AddContent(101, L.T("btn.add"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (matches.Count == 0)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "lp-card p-lg text-center text-body-sm text-on-surface-variant");
            builder.AddContent(104, L.T("matches.empty"));
            builder.CloseElement();
        }

        // Each iteration declares a fresh match variable, so the Build and Delete lambdas below
        // each capture their own card's match.
        foreach (var match in matches)
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "lp-card p-md mb-md");
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "flex flex-wrap items-center gap-sm");
            builder.AddMarkupContent(109, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:22px\">sports_soccer</span>\r\n            ");
            builder.OpenElement(110, "span");
            builder.AddAttribute(111, "class", "font-headline-sm text-headline-sm font-bold text-on-surface");
            builder.AddContent(112, match.Title);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(match.Competition))
            {
                builder.OpenElement(113, "span");
                builder.AddAttribute(114, "class", "lp-chip lp-chip-neutral");
                builder.AddContent(115, match.Competition);
                builder.CloseElement();
            }
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "lp-chip lp-chip-cued");
            builder.AddMarkupContent(118, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">schedule</span>");
            // KickoffAt is stored with an offset and shown in the process's local time zone, for
            // example 17:00+00:00 shown as 20:00 where local time is UTC+3.
            builder.AddContent(119, match.KickoffAt.ToLocalTime().ToString("dd-MM-yyyy HH:mm"));
            builder.CloseElement();
            if (FeatureFlags.MultiRegion)
            {
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "class", "lp-chip lp-chip-neutral");
                builder.AddMarkupContent(122, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">stadium</span>");
                // Uses ZoneName, so a match whose zone no longer exists shows "#" and the Id
                // instead of failing.
                builder.AddContent(123, ZoneName(match.PerimeterConfigId));
                builder.CloseElement();
            }
            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "text-body-sm text-on-surface-variant");
            builder.AddContent(126, match.SlotSeconds);
            builder.AddContent(127, L.T("matches.sec_short"));
            builder.AddContent(128, "/slot");
            builder.CloseElement();
            builder.AddMarkupContent(129, "\r\n            ");

            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "ms-auto flex items-center gap-xs");
            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "lp-btn lp-btn-primary");
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Build(match)));
            // While any build is in progress, every card's build button is disabled, not just the
            // running one. This stops a second BuildAsync from starting on the same context.
            builder.AddAttribute(135, "disabled", building is not null);
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "class", "material-symbols-outlined");
            builder.AddAttribute(138, "style", "font-size:16px");
            // Only the card whose Id equals building shows the hourglass icon. The others keep the
            // normal icon while disabled.
            builder.AddContent(139, building == match.Id ? "hourglass_top" : "auto_awesome");
            builder.CloseElement();
            builder.AddMarkupContent(140, "\r\n                    ");
            // The label is chosen by whether the stored match already has a PlaylistId, not by
            // whether this page holds a result for it.
            builder.AddContent(141, match.PlaylistId is null ? L.T("matches.build") : L.T("matches.rebuild"));
            builder.CloseElement();
            builder.AddMarkupContent(142, "\r\n                ");
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "class", "lp-icon-btn hover:text-error");
            builder.AddAttribute(145, "title", L.T("btn.delete"));
            builder.AddAttribute(146, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteMatch(match)));
            builder.AddMarkupContent(147, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">delete</span>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // A summary appears only for matches built during this page's lifetime. After a reload
            // of the page, built matches fall through to the "already built" note below.
            if (results.TryGetValue(match.Id, out var result))
            {
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "mt-sm border-t border-outline-variant pt-sm");
                // "no_participants" replaces the whole summary with a single message. Any other
                // warning value still renders the full summary.
                if (result.Warning == "no_participants")
                {
                    builder.OpenElement(150, "div");
                    builder.AddAttribute(151, "class", "lp-card p-sm text-body-sm text-on-surface-variant");
                    builder.AddContent(152, L.T("matches.warn_no_participants"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(153, "div");
                    builder.AddAttribute(154, "class", "flex flex-wrap items-center gap-sm mb-sm");
                    builder.OpenElement(155, "span");
                    builder.AddAttribute(156, "class", "lp-chip lp-chip-live");
                    builder.AddMarkupContent(157, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">playlist_play</span>");
                    builder.AddContent(158, result.PlaylistName);
                    builder.CloseElement();
                    builder.AddMarkupContent(159, "\r\n                        ");
                    builder.OpenElement(160, "span");
                    builder.AddAttribute(161, "class", "text-body-sm text-on-surface-variant");
                    builder.AddContent(162, L.T("matches.total_slots"));
                    builder.AddContent(163, ": ");
                    builder.OpenElement(164, "strong");
                    builder.AddAttribute(165, "class", "text-on-surface font-data-md");
                    builder.AddContent(166, result.TotalSlots);
                    builder.CloseElement();
                    builder.AddMarkupContent(167, " · ");
                    builder.AddContent(168, L.T("matches.cycle"));
                    builder.AddContent(169, ": ");
                    builder.OpenElement(170, "strong");
                    builder.AddAttribute(171, "class", "text-on-surface font-data-md");
                    builder.AddContent(172, FormatDur(result.CycleSeconds));
                    builder.CloseElement();
                    builder.CloseElement();
                    // "some_empty_pools" is shown as an extra chip beside the totals, and the
                    // table and order still render.
                    if (result.Warning == "some_empty_pools")
                    {
                        builder.OpenElement(173, "span");
                        builder.AddAttribute(174, "class", "lp-chip lp-chip-qa");
                        builder.AddContent(175, L.T("matches.warn_some_empty"));
                        builder.CloseElement();
                    }
                    builder.OpenElement(176, "a");
                    builder.AddAttribute(177, "class", "lp-btn lp-btn-ghost ms-auto");
                    builder.AddAttribute(178, "href");
                    builder.AddMarkupContent(179, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">tv</span>");
                    builder.AddContent(180, L.T("matches.open_panel"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(181, "div");
                    builder.AddAttribute(182, "class", "flex items-start gap-xs text-[11px] text-on-surface-variant/80 mb-sm bg-surface-container-high rounded-lg p-xs");
                    builder.AddMarkupContent(183, "<span class=\"material-symbols-outlined shrink-0 text-secondary\" style=\"font-size:14px\">info</span>\r\n                        ");
                    builder.OpenElement(184, "span");
                    builder.AddContent(185, L.T("matches.airtime_note"));
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(186, "div");
                    builder.AddAttribute(187, "class", "overflow-x-auto mb-sm");
                    builder.OpenElement(188, "table");
                    builder.AddAttribute(189, "class", "w-full text-body-sm border border-outline-variant rounded-lg overflow-hidden");
                    builder.OpenElement(190, "thead");
                    builder.OpenElement(191, "tr");
                    builder.AddAttribute(192, "class", "bg-surface-container-high");
                    builder.OpenElement(193, "th");
                    builder.AddAttribute(194, "class", "p-sm text-start text-on-surface-variant font-label-caps");
                    builder.AddContent(195, L.T("matches.col_advertiser"));
                    builder.CloseElement();
                    builder.AddMarkupContent(196, "\r\n                                    ");
                    builder.OpenElement(197, "th");
                    builder.AddAttribute(198, "class", "p-sm text-start text-on-surface-variant font-label-caps");
                    builder.AddContent(199, L.T("matches.col_campaign"));
                    builder.CloseElement();
                    builder.AddMarkupContent(200, "\r\n                                    ");
                    builder.OpenElement(201, "th");
                    builder.AddAttribute(202, "class", "p-sm text-end text-on-surface-variant font-label-caps");
                    builder.AddContent(203, L.T("campaigns.clips"));
                    builder.CloseElement();
                    builder.AddMarkupContent(204, "\r\n                                    ");
                    builder.OpenElement(205, "th");
                    builder.AddAttribute(206, "class", "p-sm text-end text-on-surface-variant font-label-caps");
                    builder.AddContent(207, L.T("campaigns.delivered"));
                    builder.CloseElement();
                    builder.AddMarkupContent(208, "\r\n                                    ");
                    builder.OpenElement(209, "th");
                    builder.AddAttribute(210, "class", "p-sm text-end text-on-surface-variant font-label-caps");
                    builder.AddAttribute(211, "title", L.T("matches.weight_tip"));
                    builder.AddContent(212, L.T("matches.col_weight"));
                    builder.CloseElement();
                    builder.AddMarkupContent(213, "\r\n                                    ");
                    builder.OpenElement(214, "th");
                    builder.AddAttribute(215, "class", "p-sm text-end text-on-surface-variant font-label-caps");
                    builder.AddAttribute(216, "title", L.T("matches.slots_tip"));
                    builder.AddContent(217, L.T("matches.col_slots"));
                    builder.CloseElement();
                    builder.AddMarkupContent(218, "\r\n                                    ");
                    builder.OpenElement(219, "th");
                    builder.AddAttribute(220, "class", "p-sm text-end text-on-surface-variant font-label-caps");
                    builder.AddAttribute(221, "title", L.T("matches.col_airtime_tip"));
                    builder.AddContent(222, L.T("matches.col_airtime"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(223, "\r\n                            ");

                    builder.OpenElement(224, "tbody");
                    // Rows are sorted by slot count with the most first. Ties go alphabetically by
                    // advertiser, so the order stays stable across re-renders.
                    foreach (var participant in result.Participants.OrderByDescending(p => p.Slots).ThenBy(p => p.Advertiser))
                    {
                        builder.OpenElement(225, "tr");
                        builder.AddAttribute(226, "class", "border-t border-outline-variant");
                        builder.OpenElement(227, "td");
                        builder.AddAttribute(228, "class", "p-sm font-semibold text-on-surface");
                        builder.AddContent(229, participant.Advertiser);
                        builder.CloseElement();
                        builder.AddMarkupContent(230, "\r\n                                        ");
                        builder.OpenElement(231, "td");
                        builder.AddAttribute(232, "class", "p-sm text-on-surface-variant");
                        builder.AddContent(233, participant.Campaign);
                        builder.CloseElement();
                        builder.AddMarkupContent(234, "\r\n                                        ");
                        builder.OpenElement(235, "td");
                        builder.AddAttribute(236, "class", "p-sm text-end font-data-md text-data-md text-on-surface-variant");
                        builder.AddContent(237, participant.Clips);
                        builder.CloseElement();
                        builder.AddMarkupContent(238, "\r\n                                        ");
                        builder.OpenElement(239, "td");
                        builder.AddAttribute(240, "class", "p-sm text-end font-data-md text-data-md text-on-surface-variant whitespace-nowrap");
                        // A dash is shown when there is no quota or when the target is zero or
                        // negative. Otherwise ProgressPct is rounded to a whole number, for
                        // example 66.7 shows as "67%".
                        if (participant.QuotaKind == QuotaKind.None || participant.QuotaTarget <= 0)
                        {
                            builder.AddMarkupContent(241, "<span>—</span>");
                        }
                        else
                        {
                            builder.OpenElement(242, "span");
                            builder.AddContent(243, participant.ProgressPct.ToString("0"));
                            builder.AddContent(244, "%");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(245, "\r\n                                        ");
                        builder.OpenElement(246, "td");
                        builder.AddAttribute(247, "class", "p-sm text-end font-data-md text-data-md text-secondary");
                        builder.AddMarkupContent(248, "×");
                        builder.AddContent(249, participant.Weight);
                        builder.CloseElement();
                        builder.AddMarkupContent(250, "\r\n                                        ");
                        builder.OpenElement(251, "td");
                        builder.AddAttribute(252, "class", "p-sm text-end font-data-md text-data-md text-primary");
                        builder.AddContent(253, participant.Slots);
                        builder.CloseElement();
                        builder.AddMarkupContent(254, "\r\n                                        ");
                        builder.OpenElement(255, "td");
                        builder.AddAttribute(256, "class", "p-sm text-end font-data-md text-data-md text-tertiary whitespace-nowrap");
                        // Airtime is slots times the result's slot length, computed in double, for
                        // example 12 slots × 10 s = 120 s, which is then formatted by FormatDur.
                        builder.AddContent(257, FormatDur((double)participant.Slots * (double)result.SlotSeconds));
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(258, "details");
                    builder.AddAttribute(259, "class", "text-body-sm");
                    builder.OpenElement(260, "summary");
                    builder.AddAttribute(261, "class", "lp-label cursor-pointer");
                    builder.AddMarkupContent(262, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">reorder</span>");
                    builder.AddContent(263, L.T("matches.order_title"));
                    builder.AddContent(264, " (");
                    builder.AddContent(265, result.Order.Count);
                    builder.AddContent(266, ")");
                    builder.CloseElement();
                    builder.AddMarkupContent(267, "\r\n                        ");
                    builder.OpenElement(268, "div");
                    builder.AddAttribute(269, "class", "flex flex-wrap gap-xs mt-xs");
                    // Counts from 1, so the first chip reads 1. The count in the summary line
                    // above is result.Order.Count.
                    var index = 0;
                    foreach (var entry in result.Order)
                    {
                        index++;
                        builder.OpenElement(270, "span");
                        builder.AddAttribute(271, "class", "lp-chip lp-chip-neutral text-[11px]");
                        builder.OpenElement(272, "span");
                        builder.AddAttribute(273, "class", "opacity-60 me-1");
                        builder.AddContent(274, index);
                        builder.CloseElement();
                        builder.AddContent(275, entry);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (match.PlaylistId is not null)
            {
                // Shown when the stored match has a playlist but this page holds no result for it,
                // so no breakdown can be displayed.
                builder.OpenElement(276, "div");
                builder.AddAttribute(277, "class", "mt-xs text-[11px] text-on-surface-variant/70");
                builder.AddContent(278, L.T("matches.already_built"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenComponent<ConfirmDialog>(279);
        // Stores the rendered dialog instance in confirm so that DeleteMatch can await its
        // ShowAsync answer.
        builder.AddComponentReferenceCapture(280, value => confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes before loading so that a culture change during the first load also re-renders.
    /// ResetDraft runs after Load, because it picks the default zone from the loaded zones.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await Load();
        ResetDraft();
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's renderer context, whichever thread
    /// raises CultureChanged.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler so the localizer no longer calls StateHasChanged on this component after
    /// it is disposed.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    /// <summary>
    /// Clears the change tracker first, so entities that earlier saves left tracked (such as an
    /// added draft) are detached. It then reads both lists fresh without tracking.
    /// </summary>
    private async Task Load()
    {
        Db.ChangeTracker.Clear();
        zones = await Db.PerimeterConfigs.AsNoTracking().OrderBy(z => z.Id).ToListAsync();
        matches = await Db.MatchEvents.AsNoTracking().OrderByDescending(m => m.KickoffAt).ToListAsync();
    }

    private void ResetDraft()
    {
        // The default zone is the first zone of Kind Field, otherwise the first zone by Id,
        // otherwise 0 when none exist. For zones Id 1 (not Field) and Id 3 (Field), the default is
        // 3. Slot length starts at 10 seconds.
        draft = new MatchEvent
        {
            SlotSeconds = 10,
            PerimeterConfigId = zones.FirstOrDefault(z => z.Kind == PerimeterKind.Field)?.Id ?? zones.FirstOrDefault()?.Id ?? 0
        };
        // Resets the kickoff to the current local time on each reset, not only when the page first
        // opens.
        draftKickoff = DateTime.Now;
    }

    /// <summary>
    /// Falls back to "#" plus the Id, so a match whose zone no longer exists shows e.g. "#7".
    /// </summary>
    private string ZoneName(int id) => zones.FirstOrDefault(z => z.Id == id)?.Name ?? $"#{id}";

    private async Task AddMatch()
    {
        // Repeats the button's disabled checks here, because that state reflects only the last
        // render. A rejected save is logged with a message saying which check failed, and nothing
        // is written.
        if (string.IsNullOrWhiteSpace(draft.Title) || zones.Count == 0)
        {
            SysLog.Warn(SystemLogCategory.System, "log.save_rejected",
                zones.Count == 0 ? "Maç — tanımlı kat yok" : "Maç — başlık boş");
            return;
        }
        // The local wall-clock time becomes a DateTimeOffset carrying the offset the local zone
        // had at that moment. For example, 20:00 in a UTC+3 zone is stored as 20:00+03:00, which
        // is 17:00 UTC.
        draft.KickoffAt = new DateTimeOffset(draftKickoff, TimeZoneInfo.Local.GetUtcOffset(draftKickoff));
        draft.CreatedAt = DateTimeOffset.UtcNow;
        // The draft instance itself is added and saved. Its generated Id is then available for the
        // log line, and Load later clears it from the tracker.
        Db.MatchEvents.Add(draft);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.System, "log.match_created",
            $"#{draft.Id} \"{draft.Title}\" · {draft.KickoffAt.ToLocalTime():dd.MM.yyyy HH:mm} · kat {ZoneName(draft.PerimeterConfigId)}");
        // Reloads so the new match appears in kickoff order. Then a fresh draft replaces the saved
        // instance, which keeps its Id.
        await Load();
        ResetDraft();
    }

    /// <summary>
    /// Marks the match as building, builds its rotation through RotationBuilder with this page's
    /// context, caches any result and reloads the lists.
    /// </summary>
    private async Task Build(MatchEvent m)
    {
        building = m.Id;
        // Renders before the await, so the hourglass and the disabled buttons appear while
        // BuildAsync runs.
        StateHasChanged();
        var result = await RotationBuilder.BuildAsync(Db, m.Id);
        // A null result leaves any earlier cached result for this match in place rather than
        // removing it.
        if (result is not null) results[m.Id] = result;
        // The log line names the match and adds a suffix when no result was produced.
        SysLog.Warn(SystemLogCategory.System, "log.match_built",
            $"#{m.Id} \"{m.Title}\"" + (result is null ? " · üretilemedi" : ""));
        // Cleared before Load, so the re-render after this handler finishes enables the build
        // buttons again.
        building = null;
        await Load();
    }

    /// <summary>
    /// Asks for confirmation with the match title filled into the localized message. It then
    /// deletes the stored row, drops the cached result and reloads.
    /// </summary>
    private async Task DeleteMatch(MatchEvent m)
    {
        // The localized template receives the title as argument {0}. A negative answer returns
        // before any database work.
        if (!await confirm.ShowAsync(string.Format(L.T("matches.del_confirm"), m.Title))) return;
        // Looks up the row by Id, because the match passed in came from an untracked list and
        // cannot be removed directly. When the row no longer exists, the method returns without
        // logging.
        var e = await Db.MatchEvents.FindAsync(m.Id);
        if (e is null) return;
        SysLog.Warn(SystemLogCategory.System, "log.match_deleted", $"#{m.Id} \"{m.Title}\"");
        Db.MatchEvents.Remove(e);
        await Db.SaveChangesAsync();
        // Drops the cached build result as well, so it cannot reappear against a reused Id.
        results.Remove(m.Id);
        await Load();
    }

    /// <summary>
    /// Every duration on the page goes through DurationText.Format with the localizer and a dash
    /// argument.
    /// </summary>
    private string FormatDur(double sec) => DurationText.Format(sec, L, "—");
}
