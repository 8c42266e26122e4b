/*
 * Renders a server-interactive page that lists system log entries newest first. It offers filters
 * for category, level, time range and free text, a row limit, auto refresh, CSV and Excel export
 * links and a delete-all action. Filter state lives in private fields: BuildRenderTree draws the
 * controls from them, and every reload goes through Load, which passes the fields to
 * SystemLogApi.BuildQuery and replaces rows. The category, level and limit selects reload at once,
 * while the date and search inputs only update their fields until Apply is pressed. A five-second
 * timer, started after the first load, re-runs Load while auto refresh is on, and Dispose stops it
 * along with the culture subscription.
 */
using System.Globalization;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Api;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// The nested attribute at the end of the class turns prerendering off, so the query and the timer
/// start only in the interactive server session, not during a static prerender pass.
/// </summary>
[Route("/systemlog")]
[SystemLogPage.InteractiveServerMode]
public class SystemLogPage : ComponentBase, IDisposable
{
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    /// <summary>
    /// The context is used directly for the list query and for the bulk delete in ClearLog.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    /// <summary>
    /// Filled by the component reference capture at the end of BuildRenderTree, so ClearLog can
    /// only use it after the first render.
    /// </summary>
    private ConfirmDialog confirm = default!;
    /// <summary>
    /// Current page of entries, newest first; Load replaces the whole list rather than merging new
    /// rows into it.
    /// </summary>
    private List<SystemLog> rows = new();
    private System.Threading.Timer? timer;
    /// <summary>
    /// Requested row count, picked from 200, 500 or 2000 in the list footer; Load clamps it to
    /// 50..5000 and ExportUrl raises it to at least 1000.
    /// </summary>
    private int limit = 200;
    /// <summary>
    /// loading starts true so the first render shows the loading text instead of the empty message
    /// before any query has run.
    /// </summary>
    private bool autoRefresh = true, loading = true;
    /// <summary>
    /// Null means no filter; otherwise the field holds the raw integer from the select option and
    /// is handed to BuildQuery unchanged.
    /// </summary>
    private int? catFilter, levelFilter;
    private string? search;
    /// <summary>
    /// Values from the datetime-local inputs, taken as the server's local time and turned into UTC
    /// strings by ToUtcIso before querying or exporting.
    /// </summary>
    private DateTime? fromLocal, toLocal;
    /// <summary>
    /// Set when more rows matched than the clamped limit, which adds the truncated note next to the
    /// row count.
    /// </summary>
    private bool truncated;
    /// <summary>
    /// Holds error text from a failed Load or a notice; it is shown in a card above the list while
    /// it is not null.
    /// </summary>
    private string? msg;

    /// <summary>
    /// Matches the value format of an HTML datetime-local input with seconds; using the invariant
    /// culture keeps digits and separators fixed whatever the current UI culture is.
    /// </summary>
    private const string DateTimeLocalFormat = "yyyy-MM-ddTHH:mm:ss";

    /// <summary>
    /// The render tree is hand-built with a fixed sequence number per source position; the option
    /// and row loops reuse the same numbers on each pass, which is how the diffing identifies
    /// repeated content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<PageTitle>(0);
        b.AddAttribute(1, "ChildContent", (RenderFragment)(t => t.AddContent(2, L.T("page.systemlog"))));
        b.CloseComponent();
        b.AddMarkupContent(3, "\n\n");

        // header
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "flex flex-wrap items-center gap-sm mt-sm mb-xs");
        b.OpenElement(6, "h1");
        b.AddAttribute(7, "class", "lp-page-title");
        b.AddContent(8, L.T("page.systemlog"));
        b.CloseElement();
        b.AddMarkupContent(9, "\n    ");
        b.OpenElement(10, "a");
        b.AddAttribute(11, "class", "lp-btn lp-btn-ghost ms-auto");
        b.AddAttribute(12, "href", "redundancy");
        b.AddMarkupContent(13, Icon("swap_horiz", 18));
        b.AddContent(14, L.T("nav.redundancy"));
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(15, "\n");
        b.OpenElement(16, "p");
        b.AddAttribute(17, "class", "text-body-sm text-on-surface-variant mb-md");
        b.AddContent(18, L.T("log.intro"));
        b.CloseElement();
        b.AddMarkupContent(19, "\n\n");

        // filter card
        b.OpenElement(20, "div");
        b.AddAttribute(21, "class", "lp-card p-md mb-md");
        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "flex flex-wrap items-end gap-sm");

        // category
        b.OpenElement(24, "div");
        b.AddAttribute(25, "class", "flex flex-col gap-xs");
        b.OpenElement(26, "label");
        b.AddAttribute(27, "class", "lp-label");
        b.AddMarkupContent(28, Icon("category", 16));
        b.AddContent(29, L.T("log.col_category"));
        b.CloseElement();
        b.AddMarkupContent(30, "\n            ");
        b.OpenElement(31, "select");
        b.AddAttribute(32, "class", "lp-input");
        // An empty string selects the All option, and OnCatChanged turns that empty value back
        // into null because it fails to parse.
        b.AddAttribute(33, "value", catFilter?.ToString() ?? "");
        b.AddAttribute(34, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnCatChanged));
        b.OpenElement(35, "option");
        b.AddAttribute(36, "value");
        b.AddContent(37, L.T("log.filter_all"));
        b.CloseElement();
        // Each enum member becomes an option whose value is its integer, which is exactly what
        // OnCatChanged parses back.
        foreach (var cat in Enum.GetValues<SystemLogCategory>())
        {
            b.OpenElement(38, "option");
            b.AddAttribute(39, "value", (int)cat);
            b.AddContent(40, L.T(SystemLogApi.CategoryKey(cat)));
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(41, "\n        ");

        // level
        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "flex flex-col gap-xs");
        b.OpenElement(44, "label");
        b.AddAttribute(45, "class", "lp-label");
        b.AddMarkupContent(46, Icon("priority_high", 16));
        b.AddContent(47, L.T("log.col_level"));
        b.CloseElement();
        b.AddMarkupContent(48, "\n            ");
        b.OpenElement(49, "select");
        b.AddAttribute(50, "class", "lp-input");
        b.AddAttribute(51, "value", levelFilter?.ToString() ?? "");
        b.AddAttribute(52, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLevelChanged));
        b.OpenElement(53, "option");
        b.AddAttribute(54, "value");
        b.AddContent(55, L.T("log.filter_all"));
        b.CloseElement();
        b.AddMarkupContent(56, "\n                ");
        // These option values are stored in levelFilter as they are; how they narrow the list is
        // decided by SystemLogApi.BuildQuery.
        b.OpenElement(57, "option");
        b.AddAttribute(58, "value", "1");
        b.AddContent(59, L.T("log.level_warn_plus"));
        b.CloseElement();
        b.AddMarkupContent(60, "\n                ");
        b.OpenElement(61, "option");
        b.AddAttribute(62, "value", "2");
        b.AddContent(63, L.T("log.level_error"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(64, "\n        ");

        // from
        b.OpenElement(65, "div");
        b.AddAttribute(66, "class", "flex flex-col gap-xs");
        b.OpenElement(67, "label");
        b.AddAttribute(68, "class", "lp-label");
        b.AddMarkupContent(69, Icon("schedule", 16));
        b.AddContent(70, L.T("report.from"));
        b.CloseElement();
        b.AddMarkupContent(71, "\n            ");
        b.OpenElement(72, "input");
        b.AddAttribute(73, "type", "datetime-local");
        b.AddAttribute(74, "class", "lp-input");
        b.AddAttribute(75, "value", BindConverter.FormatValue(fromLocal, DateTimeLocalFormat, CultureInfo.InvariantCulture));
        // The binder only assigns fromLocal; nothing reloads until Apply calls Load.
        b.AddAttribute(76, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => fromLocal = v, fromLocal, DateTimeLocalFormat, CultureInfo.InvariantCulture));
        // Marks the onchange binder as the updater of the value attribute, so browser edits and
        // the rendered value stay in step during diffing.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(77, "\n        ");

        // to
        b.OpenElement(78, "div");
        b.AddAttribute(79, "class", "flex flex-col gap-xs");
        b.OpenElement(80, "label");
        b.AddAttribute(81, "class", "lp-label");
        b.AddMarkupContent(82, Icon("schedule", 16));
        b.AddContent(83, L.T("report.to"));
        b.CloseElement();
        b.AddMarkupContent(84, "\n            ");
        b.OpenElement(85, "input");
        b.AddAttribute(86, "type", "datetime-local");
        b.AddAttribute(87, "class", "lp-input");
        b.AddAttribute(88, "value", BindConverter.FormatValue(toLocal, DateTimeLocalFormat, CultureInfo.InvariantCulture));
        b.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime? v) => toLocal = v, toLocal, DateTimeLocalFormat, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(90, "\n        ");

        // search
        b.OpenElement(91, "div");
        b.AddAttribute(92, "class", "flex flex-col gap-xs");
        b.OpenElement(93, "label");
        b.AddAttribute(94, "class", "lp-label");
        b.AddMarkupContent(95, Icon("search", 16));
        b.AddContent(96, L.T("log.search"));
        b.CloseElement();
        b.AddMarkupContent(97, "\n            ");
        b.OpenElement(98, "input");
        b.AddAttribute(99, "class", "lp-input");
        b.AddAttribute(100, "placeholder", L.T("log.search_ph"));
        b.AddAttribute(101, "value", BindConverter.FormatValue(search));
        // Like the date inputs, search only changes the field here; the query sees it on the next
        // Load.
        b.AddAttribute(102, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => search = v, search));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.AddMarkupContent(103, "\n        ");

        // apply / clear filters
        b.OpenElement(104, "button");
        b.AddAttribute(105, "class", "lp-btn lp-btn-primary");
        // Apply simply re-runs Load with whatever the fields hold now, which picks up pending date
        // and search edits.
        b.AddAttribute(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        b.AddMarkupContent(107, Icon("search", 18));
        b.AddContent(108, L.T("report.apply"));
        b.CloseElement();
        b.AddMarkupContent(109, "\n        ");
        b.OpenElement(110, "button");
        b.AddAttribute(111, "class", "lp-btn lp-btn-tertiary");
        b.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilters));
        b.AddMarkupContent(113, Icon("filter_alt_off", 18));
        b.AddContent(114, L.T("log.filter_clear"));
        b.CloseElement();
        b.AddMarkupContent(115, "\n\n        ");

        // auto refresh, export, clear
        b.OpenElement(116, "div");
        b.AddAttribute(117, "class", "ms-auto flex flex-wrap items-center gap-sm");
        b.OpenElement(118, "label");
        b.AddAttribute(119, "class", "flex items-center gap-xs text-body-sm text-on-surface-variant");
        b.OpenElement(120, "input");
        b.AddAttribute(121, "type", "checkbox");
        b.AddAttribute(122, "checked", autoRefresh);
        // Only flips the flag; the next timer tick checks it to decide whether to reload.
        b.AddAttribute(123, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAuto));
        b.CloseElement();
        b.AddMarkupContent(124, "\n                ");
        b.AddContent(125, L.T("log.auto_refresh"));
        b.CloseElement();
        b.AddMarkupContent(126, "\n            ");
        b.OpenElement(127, "a");
        b.AddAttribute(128, "class", "lp-btn lp-btn-outline");
        // Export links are rebuilt on every render, so they carry the current field values,
        // including date and search edits not yet applied to the list.
        b.AddAttribute(129, "href", ExportUrl("csv"));
        b.AddAttribute(130, "download");
        b.AddMarkupContent(131, Icon("table_view", 18) + "CSV\n            ");
        b.CloseElement();
        b.AddMarkupContent(132, "\n            ");
        b.OpenElement(133, "a");
        b.AddAttribute(134, "class", "lp-btn lp-btn-outline");
        b.AddAttribute(135, "href", ExportUrl("xls"));
        b.AddAttribute(136, "download");
        b.AddMarkupContent(137, Icon("grid_on", 18) + "Excel\n            ");
        b.CloseElement();
        b.AddMarkupContent(138, "\n            ");
        b.OpenElement(139, "button");
        b.AddAttribute(140, "class", "lp-btn lp-btn-outline");
        b.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLog));
        // Disabled while nothing is listed, although the delete in ClearLog is not limited to the
        // listed rows.
        b.AddAttribute(142, "disabled", rows.Count == 0);
        b.AddMarkupContent(143, Icon("delete_sweep", 18));
        b.AddContent(144, L.T("log.clear"));
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        if (msg != null)
        {
            b.OpenElement(145, "div");
            b.AddAttribute(146, "class", "lp-card p-sm mb-md text-body-sm text-on-surface-variant");
            b.AddContent(147, msg);
            b.CloseElement();
        }

        // log list
        b.OpenElement(148, "div");
        b.AddAttribute(149, "class", "lp-card-lowest p-md");
        // loading is true only for a load that began with an empty list, so background refreshes
        // keep the old table on screen.
        if (loading)
        {
            b.OpenElement(150, "p");
            b.AddAttribute(151, "class", "text-body-sm text-on-surface-variant");
            b.AddContent(152, L.T("stats.loading"));
            b.CloseElement();
        }
        else if (rows.Count == 0)
        {
            b.OpenElement(153, "p");
            b.AddAttribute(154, "class", "text-body-sm text-on-surface-variant");
            b.AddContent(155, L.T("log.empty"));
            b.CloseElement();
        }
        else
        {
            b.OpenElement(156, "div");
            b.AddAttribute(157, "class", "flex flex-wrap items-center gap-sm mb-sm");
            b.OpenElement(158, "span");
            b.AddAttribute(159, "class", "text-body-sm text-on-surface-variant");
            b.AddContent(160, L.T("log.showing"));
            b.AddContent(161, ": ");
            b.OpenElement(162, "strong");
            b.AddAttribute(163, "class", "text-on-surface");
            b.AddContent(164, rows.Count);
            b.CloseElement();
            if (truncated)
            {
                b.OpenElement(165, "span");
                b.AddMarkupContent(166, " · ");
                b.AddContent(167, L.T("log.truncated"));
                b.CloseElement();
            }
            b.CloseElement();
            b.AddMarkupContent(168, "\n            ");
            b.OpenElement(169, "select");
            b.AddAttribute(170, "class", "lp-input ms-auto");
            b.AddAttribute(171, "style", "max-width:140px");
            // The current limit selects the matching option; values outside the three options
            // select none of them.
            b.AddAttribute(172, "value", limit);
            b.AddAttribute(173, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnLimitChanged));
            b.OpenElement(174, "option");
            b.AddAttribute(175, "value", "200");
            b.AddContent(176, "200");
            b.CloseElement();
            b.AddMarkupContent(177, "\n                ");
            b.OpenElement(178, "option");
            b.AddAttribute(179, "value", "500");
            b.AddContent(180, "500");
            b.CloseElement();
            b.AddMarkupContent(181, "\n                ");
            b.OpenElement(182, "option");
            b.AddAttribute(183, "value", "2000");
            b.AddContent(184, "2000");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(185, "div");
            b.AddAttribute(186, "class", "overflow-x-auto");
            b.OpenElement(187, "table");
            b.AddAttribute(188, "class", "w-full text-body-sm");
            b.OpenElement(189, "thead");
            b.OpenElement(190, "tr");
            b.AddAttribute(191, "class", "bg-surface-container-high text-on-surface-variant");
            b.OpenElement(192, "th");
            b.AddAttribute(193, "class", "text-start p-sm whitespace-nowrap");
            b.AddContent(194, L.T("log.col_time"));
            b.CloseElement();
            b.AddMarkupContent(195, "\n                        ");
            b.OpenElement(196, "th");
            b.AddAttribute(197, "class", "text-start p-sm whitespace-nowrap");
            b.AddContent(198, L.T("log.col_level"));
            b.CloseElement();
            b.AddMarkupContent(199, "\n                        ");
            b.OpenElement(200, "th");
            b.AddAttribute(201, "class", "text-start p-sm whitespace-nowrap");
            b.AddContent(202, L.T("log.col_category"));
            b.CloseElement();
            b.AddMarkupContent(203, "\n                        ");
            b.OpenElement(204, "th");
            b.AddAttribute(205, "class", "text-start p-sm");
            b.AddContent(206, L.T("log.col_event"));
            b.CloseElement();
            b.AddMarkupContent(207, "\n                        ");
            b.OpenElement(208, "th");
            b.AddAttribute(209, "class", "text-start p-sm whitespace-nowrap");
            b.AddContent(210, L.T("log.col_machine"));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
            b.AddMarkupContent(211, "\n                ");
            b.OpenElement(212, "tbody");
            // Every row reuses the same sequence numbers, so rows are matched by position when a
            // refreshed list is diffed.
            foreach (var row in rows)
            {
                b.OpenElement(213, "tr");
                b.AddAttribute(214, "class", "border-t border-outline-variant align-top");

                b.OpenElement(215, "td");
                b.AddAttribute(216, "class", "p-sm whitespace-nowrap font-mono text-on-surface-variant");
                // ToLocalTime runs on the server here, so times appear in the server's time zone;
                // a DateTime of unspecified kind is treated as UTC by that call.
                b.AddContent(217, row.At.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"));
                b.CloseElement();
                b.AddMarkupContent(218, "\n                            ");

                b.OpenElement(219, "td");
                b.AddAttribute(220, "class", "p-sm");
                b.OpenElement(221, "span");
                b.AddAttribute(222, "class", "lp-chip " + LevelChip(row.Level));
                b.AddContent(223, L.T(SystemLogApi.LevelKey(row.Level)));
                b.CloseElement();
                b.CloseElement();
                b.AddMarkupContent(224, "\n                            ");

                b.OpenElement(225, "td");
                b.AddAttribute(226, "class", "p-sm whitespace-nowrap text-on-surface-variant");
                b.AddContent(227, L.T(SystemLogApi.CategoryKey(row.Category)));
                b.CloseElement();
                b.AddMarkupContent(228, "\n                            ");

                b.OpenElement(229, "td");
                b.AddAttribute(230, "class", "p-sm");
                b.OpenElement(231, "div");
                b.AddAttribute(232, "class", "text-on-surface");
                // The event code is itself a localization key, so the shown text follows the
                // current culture.
                b.AddContent(233, L.T(row.Code));
                b.CloseElement();
                // The detail line is left out when the detail is null, empty or only whitespace.
                if (!string.IsNullOrWhiteSpace(row.Detail))
                {
                    b.OpenElement(234, "div");
                    b.AddAttribute(235, "class", "text-on-surface-variant opacity-80");
                    b.AddContent(236, row.Detail);
                    b.CloseElement();
                }
                b.CloseElement();
                b.AddMarkupContent(237, "\n                            ");

                b.OpenElement(238, "td");
                b.AddAttribute(239, "class", "p-sm whitespace-nowrap text-on-surface-variant");
                b.AddContent(240, row.Machine);
                b.AddMarkupContent(241, "\n                                ");
                b.OpenElement(242, "span");
                b.AddAttribute(243, "class", "opacity-70");
                b.AddMarkupContent(244, "· ");
                b.AddContent(245, RoleLabel(row.Role));
                b.CloseElement();
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
        b.AddMarkupContent(246, "\n\n");

        b.OpenComponent<ConfirmDialog>(247);
        // Stores the rendered dialog instance in confirm so that ClearLog can call ShowAsync on
        // it.
        b.AddComponentReferenceCapture(248, r => confirm = (ConfirmDialog)r);
        b.CloseComponent();
    }

    /// <summary>
    /// Subscribes before the first load so a culture switch during the query still rerenders; the
    /// timer is created only after that load finishes, with a 5000 ms first delay and period.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await Load();
        // The callback runs on a thread-pool thread, so InvokeAsync moves Load onto the
        // component's dispatcher; the returned task is discarded, leaving errors to Load's own
        // catch.
        timer = new System.Threading.Timer(_ => { if (autoRefresh) _ = InvokeAsync(Load); }, null, 5000, 5000);
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, hence InvokeAsync before
    /// StateHasChanged.
    /// </summary>
    private void OnCultureChanged() => _ = InvokeAsync(StateHasChanged);
    /// <summary>
    /// Unhooking the handler stops the localization service from keeping this page alive after it
    /// closes; disposing the timer ends further ticks.
    /// </summary>
    public void Dispose() { L.CultureChanged -= OnCultureChanged; timer?.Dispose(); }

    private async Task Load()
    {
        // Any exception from building or running the query becomes the message shown above the
        // list; finally always clears loading and requests a render, on success and failure alike.
        try
        {
            // Only the very first load, or a load after an empty result, shows the loading text.
            loading = rows.Count == 0;
            var q = SystemLogApi.BuildQuery(Db, catFilter, levelFilter, search, ToUtcIso(fromLocal), ToUtcIso(toLocal));
            // Example: a limit of 2000 stays 2000, 20 would become 50, and 10000 would become
            // 5000.
            var take = Math.Clamp(limit, 50, 5000);
            // One extra row is fetched to tell whether more matched. With take 200, getting back
            // 201 rows sets truncated, and the 201st row, the oldest, is dropped. Id breaks ties
            // between entries with the same At, so the order is stable across refreshes.
            rows = await q.OrderByDescending(l => l.At).ThenByDescending(l => l.Id).Take(take + 1).ToListAsync();
            truncated = rows.Count > take;
            if (truncated) rows.RemoveAt(rows.Count - 1);
            // A successful load clears any earlier message or error.
            msg = null;
        }
        catch (Exception ex) { msg = ex.Message; }
        finally { loading = false; StateHasChanged(); }
    }

    /// <summary>
    /// The All option sends an empty value, which fails TryParse and resets the filter to null; any
    /// change reloads at once.
    /// </summary>
    private async Task OnCatChanged(ChangeEventArgs e)
    { catFilter = int.TryParse(e.Value?.ToString(), out var v) ? v : null; await Load(); }
    private async Task OnLevelChanged(ChangeEventArgs e)
    { levelFilter = int.TryParse(e.Value?.ToString(), out var v) ? v : null; await Load(); }
    /// <summary>
    /// A value that is not a number falls back to 200, the first option.
    /// </summary>
    private async Task OnLimitChanged(ChangeEventArgs e)
    { limit = int.TryParse(e.Value?.ToString(), out var v) ? v : 200; await Load(); }
    /// <summary>
    /// The checkbox's change value is a bool; anything else counts as off.
    /// </summary>
    private void ToggleAuto(ChangeEventArgs e) => autoRefresh = e.Value is bool b && b;

    /// <summary>
    /// limit and autoRefresh are kept; only the filter fields are reset before reloading.
    /// </summary>
    private async Task ClearFilters()
    {
        catFilter = levelFilter = null; search = null; fromLocal = toLocal = null;
        await Load();
    }

    /// <summary>
    /// Returns without touching data if the confirmation is cancelled. ExecuteDeleteAsync removes
    /// every row in SystemLogs in one statement, ignoring the current filters and without loading
    /// any entities.
    /// </summary>
    private async Task ClearLog()
    {
        var ok = await confirm.ShowAsync(L.T("log.clear_confirm"), danger: true);
        if (!ok) return;
        await Db.SystemLogs.ExecuteDeleteAsync();
        // After the delete, SysLog.Warn is called with the System category and code log.cleared.
        SysLog.Warn(SystemLogCategory.System, "log.cleared");
        msg = L.T("log.cleared_msg");
        await Load();
    }

    // ----- view helpers -----
    private static string Icon(string name, int size) =>
        $"<span class=\"material-symbols-outlined\" style=\"font-size:{size}px\">{name}</span>";

    /// <summary>
    /// Warning and Error get their own chip classes; every other level, including values outside
    /// the named members, falls back to the neutral chip.
    /// </summary>
    private static string LevelChip(SystemLogLevel l) => l switch
    {
        SystemLogLevel.Warning => "lp-chip-paused",
        SystemLogLevel.Error => "lp-chip-qa",
        _ => "lp-chip-neutral",
    };

    /// <summary>
    /// Master and Slave have their own labels; any other role value is shown as standalone.
    /// </summary>
    private string RoleLabel(RedundancyRole r) => r switch
    {
        RedundancyRole.Master => L.T("red.role_master"),
        RedundancyRole.Slave => L.T("red.role_slave"),
        _ => L.T("red.role_standalone"),
    };

    /// <summary>
    /// The local value is paired with the server zone's offset at that moment, converted to UTC and
    /// written in round-trip O format. Example: 10:00 local in a zone at +02:00 becomes 08:00 with
    /// a +00:00 offset.
    /// </summary>
    private static string? ToUtcIso(DateTime? local) =>
        local is null ? null
        : new DateTimeOffset(local.Value, TimeZoneInfo.Local.GetUtcOffset(local.Value)).ToUniversalTime().ToString("O");

    /// <summary>
    /// Builds the export query string from the current fields. The limit is raised to at least
    /// 1000, so the default 200 sends limit=1000 while 2000 stays 2000. Category and level are
    /// added only when set, and search and the dates are escaped because the ISO strings contain
    /// ':' and '+'.
    /// </summary>
    private string ExportUrl(string format)
    {
        var p = new List<string> { "format=" + format, "lang=" + L.CurrentCulture, $"limit={Math.Max(limit, 1000)}" };
        if (catFilter is int c) p.Add($"cat={c}");
        if (levelFilter is int lv) p.Add($"level={lv}");
        if (!string.IsNullOrWhiteSpace(search)) p.Add("q=" + Uri.EscapeDataString(search));
        var f = ToUtcIso(fromLocal); if (f != null) p.Add("from=" + Uri.EscapeDataString(f));
        var t = ToUtcIso(toLocal); if (t != null) p.Add("to=" + Uri.EscapeDataString(t));
        return "/api/systemlog/export?" + string.Join("&", p);
    }

    /// <summary>
    /// Nested so the page can declare its render mode with an attribute; the false argument turns
    /// prerendering off.
    /// </summary>
    private sealed class InteractiveServerModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(false);
    }
}
