/*
 * Renders the playback report page: a toolbar with a local date-time range, a media filter, an
 * apply button, print and export links, then a report card. Initialisation sets the range from
 * today's midnight to now and loads the filter's media list. No report exists until Apply runs
 * Load, which converts the range to UTC and asks SponsorReportBuilder for the data. The filter
 * only narrows the loaded report through VisibleSummary and VisibleRows, with no new query, while
 * the export links rebuild an API URL from the current inputs. A culture-change subscription
 * re-renders the page and is removed on dispose.
 */
using System.Globalization;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

[Route("/playback-report")]
public class PlaybackReport : ComponentBase, IDisposable
{
    private DateTime? fromLocal, toLocal;   // rapor aralığı (yerel)
    private DateTime? reportFromLocal, reportToLocal;   // yüklenen raporun aralığı (yerel)
    /// <summary>
    /// Null until the first Load finishes; BuildRenderTree uses null to show the hint that asks for
    /// a range.
    /// </summary>
    private SponsorReport? report;
    /// <summary>
    /// True while the media list or a report is being fetched. It swaps the card body for the
    /// loading message, and Load checks it so a second click does nothing while a query is running.
    /// </summary>
    private bool loading;

    // Kampanya filtresi: null = tüm medyalar; aksi halde tek medyanın özeti + günlük logu.
    private int? selectedMediaId;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    // Filtre listesi: tüm medyalar (etkinliğinden bağımsız).
    private record MediaOption(int Id, string Name);
    /// <summary>
    /// Filled once in OnInitializedAsync, ordered by file name. SelectedMediaName looks up the
    /// chosen id here, so an id not in this list gives no name.
    /// </summary>
    private List<MediaOption> mediaOptions = new();

    /// <summary>
    /// Matches the seconds-precision value of a datetime-local input, so formatting and parsing in
    /// AddDateField round-trip.
    /// </summary>
    private const string DateTimeInputFormat = "yyyy-MM-ddTHH:mm:ss";
    private const string ThStart = "p-sm text-start text-on-surface-variant font-label-caps";
    private const string ThEnd = "p-sm text-end text-on-surface-variant font-label-caps";
    private const string TableClass = "print-table w-full text-body-sm border border-outline-variant rounded-lg overflow-hidden";
    private const string NumCell = "p-sm text-end font-data-md text-data-md text-on-surface-variant whitespace-nowrap";
    /// <summary>
    /// Whitespace-only markup placed between body cells. Each use takes its own sequence slot, such
    /// as 172 and 176.
    /// </summary>
    private const string CellSep = "\n                            ";
    /// <summary>
    /// Same role as CellSep, but between header cells.
    /// </summary>
    private const string HeadSep = "\n                        ";

    // Yazdırma/PDF: uygulama kabuğunu gizle, yalnız raporu bas.
    private const string PrintStyle =
        "<style>\n    /* Yazdırma/PDF: uygulama kabuğunu gizle, yalnız raporu bas. */\n    @media print {\n        body * { visibility: hidden; }\n        .no-print { display: none !important; }\n        #playback-report, #playback-report * { visibility: visible; }\n        #playback-report { position: absolute; left: 0; top: 0; width: 100%; border: 0; padding: 0; }\n        .print-table th { background: #e8e8e8 !important; -webkit-print-color-adjust: exact; print-color-adjust: exact; }\n    }\n</style>\n\n";

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match frames between
    /// renders. Helpers take a base number and use a fixed span, so hard-coded numbers resume after
    /// it: AddDateField uses 13 slots (10 to 22, then 23 to 35, next 36) and AddExportLink uses 6
    /// (72 to 77, 78 to 83, 84 to 89, next 90).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.playback_report"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        // The print CSS first hides every element, then makes only the element with id
        // playback-report visible and pins it to the page's top-left. It depends on the id set on
        // the report card below.
        builder.AddMarkupContent(4, PrintStyle);

        // Araç çubuğu: aralık, filtre, uygula, yazdır, dışa aktar.
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "flex flex-wrap items-end gap-sm mt-sm mb-md no-print");
        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "lp-page-title w-full");
        builder.AddContent(9, L.T("page.playback_report"));
        builder.CloseElement();

        AddDateField(builder, 10, "report.from", fromLocal, v => fromLocal = v);
        // Each setter lambda writes straight to the field. Changing a date updates the export URLs
        // at once but does not reload the report.
        AddDateField(builder, 23, "report.to", toLocal, v => toLocal = v);

        builder.AddMarkupContent(36, "\n    ");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "flex flex-col gap-xs");
        builder.OpenElement(39, "label");
        builder.AddAttribute(40, "class", "lp-label");
        builder.AddMarkupContent(41, Icon("filter_alt", 16));
        builder.AddContent(42, L.T("report.filter_clip"));
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");
        builder.OpenElement(44, "select");
        builder.AddAttribute(45, "class", "lp-input");
        builder.AddAttribute(46, "style", "max-width:240px");
        // A null filter renders as an empty value, which selects the "all" option. Its value, like
        // the per-media ids, is parsed back in OnMediaFilterChanged.
        builder.AddAttribute(47, "value", selectedMediaId?.ToString() ?? "");
        builder.AddAttribute(48, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMediaFilterChanged));
        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value");
        builder.AddContent(51, L.T("report.filter_all"));
        builder.CloseElement();
        foreach (var option in mediaOptions)
        {
            builder.OpenElement(52, "option");
            // The media id is written as the option value, and OnMediaFilterChanged turns it back
            // into an int.
            builder.AddAttribute(53, "value", option.Id);
            builder.AddContent(54, option.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(55, "\n    ");
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "type", "button");
        builder.AddAttribute(58, "class", "lp-btn lp-btn-primary");
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Load));
        builder.AddMarkupContent(60, Icon("search", 18));
        builder.AddContent(61, L.T("report.apply"));
        builder.CloseElement();

        builder.AddMarkupContent(62, "\n    ");
        builder.OpenElement(63, "div");
        builder.AddAttribute(64, "class", "ms-auto flex flex-wrap gap-sm");
        builder.OpenElement(65, "button");
        builder.AddAttribute(66, "type", "button");
        builder.AddAttribute(67, "class", "lp-btn lp-btn-tertiary");
        builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
        // Uses the unfiltered report.TotalDisplays, so printing stays enabled even when the media
        // filter hides every row. Blazor leaves out a disabled attribute whose value is false.
        builder.AddAttribute(69, "disabled", report is null || report.TotalDisplays == 0);
        builder.AddMarkupContent(70, Icon("print", 18));
        builder.AddContent(71, L.T("report.print"));
        builder.CloseElement();
        AddExportLink(builder, 72, "csv", "table_view", "CSV");
        AddExportLink(builder, 78, "xls", "grid_on", "Excel");
        AddExportLink(builder, 84, "doc", "description", "Word");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(90, "\n\n");

        // Rapor kartı (yazdırılan alan).
        builder.OpenElement(91, "div");
        // The print stylesheet in PrintStyle targets this id.
        builder.AddAttribute(92, "id", "playback-report");
        builder.AddAttribute(93, "class", "lp-card-lowest p-lg");
        // Precedence: loading message, then the no-report hint, then the empty-report notice, and
        // only then the header and both tables.
        if (loading)
        {
            builder.OpenElement(94, "p");
            builder.AddAttribute(95, "class", "text-body-sm text-on-surface-variant");
            builder.AddContent(96, L.T("stats.loading"));
            builder.CloseElement();
        }
        else if (report is null)
        {
            builder.OpenElement(97, "div");
            builder.AddAttribute(98, "class", "lp-card p-md text-body-sm text-on-surface-variant");
            builder.AddContent(99, L.T("report.rangesec_hint"));
            builder.CloseElement();
        }
        else if (report.TotalDisplays == 0)
        {
            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "lp-card p-md text-body-sm text-on-surface-variant");
            builder.AddContent(102, L.T("report.empty"));
            builder.CloseElement();
        }
        else
        {
            BuildReportHeader(builder);
            BuildSummaryTable(builder);
            BuildLogTable(builder);
        }
        builder.CloseElement();
    }

    private void BuildReportHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "mb-md pb-sm border-b border-outline-variant");
        builder.OpenElement(105, "h2");
        builder.AddAttribute(106, "class", "font-headline-lg text-headline-lg font-bold text-on-surface");
        builder.AddContent(107, L.T("page.playback_report"));
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n            ");
        builder.OpenElement(109, "p");
        builder.AddAttribute(110, "class", "text-body-sm text-on-surface-variant mt-xs");
        builder.AddContent(111, L.T("report.range"));
        builder.AddContent(112, ": ");
        builder.OpenElement(113, "strong");
        builder.AddAttribute(114, "class", "text-on-surface");
        // Shows the range captured by the last Load, not the current inputs. After editing the
        // dates without applying, the label still matches the data shown.
        builder.AddContent(115, RangeWindowLabel);
        builder.CloseElement();
        builder.AddMarkupContent(116, " &nbsp;·&nbsp;\n");
        if (SelectedMediaName != null)
        {
            builder.OpenElement(117, "span");
            builder.AddContent(118, L.T("report.filter_clip"));
            builder.AddContent(119, ": ");
            builder.OpenElement(120, "strong");
            builder.AddAttribute(121, "class", "text-on-surface");
            builder.AddContent(122, SelectedMediaName);
            builder.CloseElement();
            builder.AddMarkupContent(123, " &nbsp;·&nbsp;");
            builder.CloseElement();
        }
        builder.AddContent(124, L.T("report.generated"));
        builder.AddContent(125, ": ");
        // Evaluated on every render, so the generated time moves forward each time the page
        // re-renders.
        builder.AddContent(126, LocalNow);
        builder.AddMarkupContent(127, " &nbsp;·&nbsp;\n                ");
        builder.AddContent(128, L.T("report.total_displays"));
        builder.AddContent(129, ": ");
        builder.OpenElement(130, "strong");
        builder.AddAttribute(131, "class", "text-on-surface");
        // Counts the filtered rows, so this total follows the media filter, unlike the
        // TotalDisplays checks used for the empty notice and the print button.
        builder.AddContent(132, VisibleRows.Count());
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildSummaryTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(133, "h3");
        builder.AddAttribute(134, "class", "lp-label mb-sm");
        builder.AddMarkupContent(135, Icon("summarize", 16));
        builder.AddContent(136, L.T("report.summary_title"));
        builder.CloseElement();
        builder.AddMarkupContent(137, "\n        ");
        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "overflow-x-auto mb-lg");
        builder.OpenElement(140, "table");
        builder.AddAttribute(141, "class", TableClass);
        builder.OpenElement(142, "thead");
        builder.OpenElement(143, "tr");
        builder.AddAttribute(144, "class", "bg-surface-container-high");
        AddHeaderCell(builder, 145, ThStart, L.T("report.col_content"));
        builder.AddMarkupContent(148, HeadSep);
        AddHeaderCell(builder, 149, ThStart, L.T("report.col_type"));
        builder.AddMarkupContent(152, HeadSep);
        builder.OpenElement(153, "th");
        builder.AddAttribute(154, "class", ThEnd);
        builder.AddAttribute(155, "title", L.T("report.col_plays_tip"));
        builder.AddContent(156, L.T("report.col_plays"));
        builder.CloseElement();
        builder.AddMarkupContent(157, HeadSep);
        AddHeaderCell(builder, 158, ThEnd, L.T("report.col_per_play"));
        builder.AddMarkupContent(161, HeadSep);
        AddHeaderCell(builder, 162, ThEnd, L.T("report.col_screen_time"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n                ");
        builder.OpenElement(166, "tbody");
        // VisibleSummary already applies the media filter, so only the selected medium's row
        // appears when a filter is set.
        foreach (var row in VisibleSummary)
        {
            builder.OpenElement(167, "tr");
            builder.AddAttribute(168, "class", "border-t border-outline-variant");
            AddCell(builder, 169, "p-sm font-semibold text-on-surface", row.Media);
            builder.AddMarkupContent(172, CellSep);
            AddCell(builder, 173, "p-sm text-on-surface-variant", row.Kind);
            builder.AddMarkupContent(176, CellSep);
            AddCell(builder, 177, "p-sm text-end font-data-md text-data-md text-primary", row.Plays);
            builder.AddMarkupContent(180, CellSep);
            // Secs shows "—" for a zero or negative average, so media with no measured duration
            // show a dash rather than "0s".
            AddCell(builder, 181, NumCell, Secs(row.AvgDurSec));
            builder.AddMarkupContent(184, CellSep);
            AddCell(builder, 185, NumCell, FormatDur(row.TotalSec));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildLogTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(188, "h3");
        builder.AddAttribute(189, "class", "lp-label mb-sm");
        builder.AddMarkupContent(190, Icon("schedule", 16));
        builder.AddContent(191, L.T("report.log_title"));
        builder.CloseElement();
        builder.AddMarkupContent(192, "\n        ");
        builder.OpenElement(193, "div");
        builder.AddAttribute(194, "class", "overflow-x-auto");
        builder.OpenElement(195, "table");
        builder.AddAttribute(196, "class", TableClass);
        builder.OpenElement(197, "thead");
        builder.OpenElement(198, "tr");
        builder.AddAttribute(199, "class", "bg-surface-container-high");
        AddHeaderCell(builder, 200, ThStart, L.T("report.col_date"));
        builder.AddMarkupContent(203, HeadSep);
        AddHeaderCell(builder, 204, ThStart, L.T("report.col_time"));
        builder.AddMarkupContent(207, HeadSep);
        AddHeaderCell(builder, 208, ThStart, L.T("report.col_content"));
        builder.AddMarkupContent(211, HeadSep);
        AddHeaderCell(builder, 212, ThStart, L.T("report.col_scene"));
        builder.AddMarkupContent(215, HeadSep);
        AddHeaderCell(builder, 216, ThEnd, L.T("report.col_duration"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(219, "\n                ");
        builder.OpenElement(220, "tbody");
        foreach (var row in VisibleRows)
        {
            // Each timestamp is converted to the local time of the process before being split into
            // separate date and time columns.
            var local = row.TimestampUtc.ToLocalTime();
            builder.OpenElement(221, "tr");
            builder.AddAttribute(222, "class", "border-t border-outline-variant");
            AddCell(builder, 223, "p-sm font-data-md text-data-md text-on-surface-variant whitespace-nowrap", local.ToString("dd-MM-yyyy"));
            builder.AddMarkupContent(226, CellSep);
            AddCell(builder, 227, "p-sm font-data-md text-data-md text-primary whitespace-nowrap", local.ToString("HH:mm:ss"));
            builder.AddMarkupContent(230, CellSep);
            AddCell(builder, 231, "p-sm font-semibold text-on-surface", row.Media);
            builder.AddMarkupContent(234, CellSep);
            AddCell(builder, 235, "p-sm text-on-surface-variant", row.Scene);
            builder.AddMarkupContent(238, CellSep);
            AddCell(builder, 239, NumCell, FormatDur(row.DurationSec));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits a labelled datetime-local input bound two-way to a nullable DateTime. It uses sequence
    /// numbers seq to seq+12, so callers must leave a gap of at least 13 before the next number.
    /// </summary>
    private void AddDateField(RenderTreeBuilder builder, int seq, string labelKey, DateTime? value, Action<DateTime?> setValue)
    {
        builder.AddMarkupContent(seq, "\n    ");
        builder.OpenElement(seq + 1, "div");
        builder.AddAttribute(seq + 2, "class", "flex flex-col gap-xs");
        builder.OpenElement(seq + 3, "label");
        builder.AddAttribute(seq + 4, "class", "lp-label");
        builder.AddMarkupContent(seq + 5, Icon("schedule", 16));
        builder.AddContent(seq + 6, L.T(labelKey));
        builder.CloseElement();
        builder.AddMarkupContent(seq + 7, "\n        ");
        builder.OpenElement(seq + 8, "input");
        builder.AddAttribute(seq + 9, "type", "datetime-local");
        builder.AddAttribute(seq + 10, "class", "lp-input");
        // Formats with the invariant culture and a fixed pattern, so the input gets the
        // machine-readable value it expects whatever the UI culture is.
        builder.AddAttribute(seq + 11, "value", BindConverter.FormatValue(value, DateTimeInputFormat, CultureInfo.InvariantCulture));
        // The binder parses the input's string with the same format and culture and passes the
        // result to setValue, so the field updates on change.
        builder.AddAttribute(seq + 12, "onchange", EventCallback.Factory.CreateBinder(this, setValue, value, DateTimeInputFormat, CultureInfo.InvariantCulture));
        // Tells the renderer that this onchange handler updates the value attribute, so later
        // diffs keep the DOM value and the field in sync.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders an anchor with the download attribute pointing at ExportUrl for the given format,
    /// with an icon and a label. It uses sequence numbers seq to seq+5.
    /// </summary>
    private void AddExportLink(RenderTreeBuilder builder, int seq, string format, string icon, string label)
    {
        builder.AddMarkupContent(seq, "\n        ");
        builder.OpenElement(seq + 1, "a");
        builder.AddAttribute(seq + 2, "class", "lp-btn lp-btn-outline");
        builder.AddAttribute(seq + 3, "href", ExportUrl(format));
        builder.AddAttribute(seq + 4, "download");
        // Markup content, not text content, so the icon's span HTML is inserted as-is with the
        // label after it.
        builder.AddMarkupContent(seq + 5, Icon(icon, 18) + label);
        builder.CloseElement();
    }

    /// <summary>
    /// Uses sequence numbers seq to seq+2, so the next hard-coded number follows at seq+3, for
    /// example 145 then 148.
    /// </summary>
    private static void AddHeaderCell(RenderTreeBuilder builder, int seq, string cssClass, string text)
    {
        builder.OpenElement(seq, "th");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddContent(seq + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Content is typed as object so numbers such as Plays render without formatting. It uses
    /// sequence numbers seq to seq+2.
    /// </summary>
    private static void AddCell(RenderTreeBuilder builder, int seq, string cssClass, object? content)
    {
        builder.OpenElement(seq, "td");
        builder.AddAttribute(seq + 1, "class", cssClass);
        builder.AddContent(seq + 2, content);
        builder.CloseElement();
    }

    /// <summary>
    /// Returns raw HTML for a symbol-font icon. The name becomes the span's text, which the font
    /// draws as the icon.
    /// </summary>
    private static string Icon(string name, int size)
        => $"<span class=\"material-symbols-outlined\" style=\"font-size:{size}px\">{name}</span>";

    /// <summary>
    /// The defaults are set before the await, so the first render already shows today's range and
    /// the loading message while the media list is fetched. Media are read with AsNoTracking
    /// because the list is display-only.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribed here and removed in Dispose.
        L.CultureChanged += OnCultureChanged;
        var today = DateTime.Now;
        fromLocal = today.Date;
        toLocal = today;
        loading = true;
        mediaOptions = await Db.MediaAssets.AsNoTracking()
            .OrderBy(m => m.OriginalFileName)
            .Select(m => new MediaOption(m.Id, m.OriginalFileName))
            .ToListAsync();
        loading = false;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged through the component's dispatcher, so the re-render is
    /// correct even if the event is raised on another thread.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    /// <summary>
    /// The "all" option's empty value fails int.TryParse and gives null, which clears the filter.
    /// Any numeric option value becomes the selected id. The loaded report is not refetched.
    /// </summary>
    private void OnMediaFilterChanged(ChangeEventArgs e)
        => selectedMediaId = int.TryParse(e.Value?.ToString(), out var id) ? id : null;

    /// <summary>
    /// Re-entry is blocked by the loading flag. The first StateHasChanged shows the loading message
    /// before the await, and the second shows the result after.
    /// </summary>
    private async Task Load()
    {
        if (loading) return;
        loading = true; StateHasChanged();
        // The range is captured before the await, so reportFromLocal and reportToLocal describe
        // exactly the range sent to the builder even if the inputs change while it runs.
        var from = fromLocal; var to = toLocal;
        // Özel aralık: yerel girdiyi UTC'ye çevirip hesapla.
        report = await SponsorReportBuilder.BuildAsync(Db, "custom", ToUtc(from), ToUtc(to));
        reportFromLocal = from; reportToLocal = to;
        loading = false; StateHasChanged();
    }

    /// <summary>
    /// Marks the picker value as local time, then converts it to UTC. For example, 14:00 in a UTC+3
    /// zone becomes 11:00 with a zero offset. A missing bound stays null.
    /// </summary>
    private static DateTimeOffset? ToUtc(DateTime? local) => local.HasValue
        ? new DateTimeOffset(DateTime.SpecifyKind(local.Value, DateTimeKind.Local)).ToUniversalTime()
        : null;

    /// <summary>
    /// Null when no filter is set or the id is not in mediaOptions. In both cases the header leaves
    /// out the filter segment.
    /// </summary>
    private string? SelectedMediaName
        => selectedMediaId is int id ? mediaOptions.FirstOrDefault(m => m.Id == id)?.Name : null;

    /// <summary>
    /// Filters the loaded summary by MediaId in memory. With no report it yields an empty sequence,
    /// so callers need no null check.
    /// </summary>
    private IEnumerable<MediaSummaryRow> VisibleSummary
        => report is null ? Enumerable.Empty<MediaSummaryRow>()
           : selectedMediaId is int id ? report.Summary.Where(s => s.MediaId == id)
           : report.Summary;

    /// <summary>
    /// Same in-memory filtering for the per-play log rows. The header's total display count is
    /// taken from this sequence.
    /// </summary>
    private IEnumerable<MediaDisplayRow> VisibleRows
        => report is null ? Enumerable.Empty<MediaDisplayRow>()
           : selectedMediaId is int id ? report.Rows.Where(r => r.MediaId == id)
           : report.Rows;

    /// <summary>
    /// Either end of the loaded range shows "…" when that bound was empty at load time.
    /// </summary>
    private string RangeWindowLabel => $"{reportFromLocal?.ToString("dd-MM-yyyy HH:mm") ?? "…"} → {reportToLocal?.ToString("dd-MM-yyyy HH:mm") ?? "…"}";
    private string LocalNow => DateTimeOffset.UtcNow.ToLocalTime().ToString("dd-MM-yyyy HH:mm");

    // CSV/Excel/Word indirme bağlantısı — yerel tarihler UTC olarak gönderilir.
    private string ExportUrl(string format)
    {
        // The export request always uses the custom range with the chosen format. Dates and media
        // are appended only when set, so an empty picker leaves out that parameter.
        var url = "/api/report/sponsors?range=custom&format=" + format;
        // ISO 8601 round-trip form. EscapeDataString encodes the offset's plus sign and colons so
        // they reach the server unchanged in the query string.
        if (ToUtc(fromLocal) is DateTimeOffset f) url += "&from=" + Uri.EscapeDataString(f.ToString("o"));
        if (ToUtc(toLocal) is DateTimeOffset t) url += "&to=" + Uri.EscapeDataString(t.ToString("o"));
        // Uses the current filter and inputs, not the range of the loaded report, so an export can
        // differ from what the card shows until Apply is pressed again.
        if (selectedMediaId is int m) url += $"&media={m}";
        return url;
    }

    // Yazdırma: tarayıcı diyaloğu, print CSS'i rapor kartını tam ekran basar.
    private Task Print() => JS.InvokeVoidAsync("print").AsTask();

    /// <summary>
    /// One decimal place at most, with trailing zeros dropped: 12.0 shows as "12s" and 4.56 as
    /// "4.6s". Zero or negative values show "—".
    /// </summary>
    private static string Secs(double sec) => sec <= 0 ? "—" : $"{sec:0.#}s";

    /// <summary>
    /// Delegates to DurationText.Format with the localization service and "—" as the placeholder
    /// text.
    /// </summary>
    private string FormatDur(double sec) => DurationText.Format(sec, L, "—");
}
