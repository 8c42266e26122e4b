/*
 * Renders the printable proof-of-play page for one campaign. On initialization it subscribes to
 * the localization service's culture event and loads a CampaignProof through CampaignProofBuilder
 * from the injected database context. The loading flag and the nullable proof field then choose
 * between a loading note, a not-found card and the full report. The render tree is built by hand:
 * BuildRenderTree emits the title, print stylesheet and toolbar, then RenderProof writes a header
 * and three tables through small helpers. Each helper takes a base sequence number and uses a
 * fixed run of numbers after it. Printing calls the browser's print function, and the export
 * buttons are plain download links to the report API.
 */
using System.Globalization;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages
{
    /// <summary>
    /// The int constraint means a non-numeric id segment does not match this page at all, so
    /// CampaignId is always a parsed integer here.
    /// </summary>
    [Route("/proof/{CampaignId:int}")]
    public class Proof : ComponentBase, IDisposable
    {
        /// <summary>
        /// When printing, everything on the page is hidden with visibility rather than display,
        /// because a descendant can turn visibility back on while its ancestors stay hidden. That
        /// lets #proof show alone, pinned to the top-left at full width. Elements marked no-print,
        /// such as the toolbar, are removed, and print-color-adjust keeps table header backgrounds
        /// on paper.
        /// </summary>
        private const string PrintStyle =
            "<style>@media print {\n        body * { visibility: hidden; }\n        #proof, #proof * { visibility: visible; }\n        #proof { position: absolute; left: 0; top: 0; width: 100%; border: 0; padding: 0; }\n        .no-print { display: none !important; }\n        .print-table th { background: #e8e8e8 !important; -webkit-print-color-adjust: exact; print-color-adjust: exact; }\n    }\n</style>\n\n";
        /// <summary>
        /// Holds HTML entities, so it must go through AddMarkupContent; AddContent would escape
        /// them and print the entity text literally.
        /// </summary>
        private const string InfoSeparator = " &nbsp;·&nbsp;\n                ";
        /// <summary>
        /// These whitespace runs are emitted as markup between sibling elements. Between inline
        /// content they render as a single space, which keeps the spacing of the header lines and
        /// cells.
        /// </summary>
        private const string SectionSpacing = "\n            ";
        private const string HeaderSpacing = "\n                            ";
        private const string BodySpacing = "\n                    ";
        private const string CellSpacing = "\n                                ";

        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private ILocalization L { get; set; } = default!;
        [Inject] private LedPlayerDbContext Db { get; set; } = default!;

        [Parameter] public int CampaignId { get; set; }

        /// <summary>
        /// Null both before loading finishes and when the builder finds no campaign; the loading
        /// flag tells the two cases apart.
        /// </summary>
        private CampaignProof? proof;
        private bool loading = true;

        protected override async Task OnInitializedAsync()
        {
            // Subscribing before the await means a culture switch during loading also re-renders.
            // Dispose removes the handler so the service's event no longer holds a reference to
            // this component.
            L.CultureChanged += OnCultureChanged;
            await Load();
        }

        /// <summary>
        /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the handler works
        /// whichever thread raises the event.
        /// </summary>
        private void OnCultureChanged() => InvokeAsync(StateHasChanged);
        public void Dispose() => L.CultureChanged -= OnCultureChanged;

        private async Task Load()
        {
            // Blazor renders once while OnInitializedAsync is still awaiting, so the loading
            // message is shown until BuildAsync returns and the next render replaces it.
            loading = true;
            proof = await CampaignProofBuilder.BuildAsync(Db, CampaignId);
            loading = false;
        }

        /// <summary>
        /// CampaignId is an int and the callers pass fixed format literals, so nothing here needs
        /// URL encoding.
        /// </summary>
        private string ExportUrl(string format)
            => $"/api/report/campaign?campaign={CampaignId}&format={format}";

        /// <summary>
        /// Calls window.print; the PrintStyle rules decide what ends up on paper.
        /// </summary>
        private Task Print() => JS.InvokeVoidAsync("print").AsTask();

        /// <summary>
        /// Each end is formatted independently after converting to the local time zone of the
        /// machine running the component. A missing start gives "… → dd-MM-yyyy", and only when
        /// both ends are missing is the localized all-range text used.
        /// </summary>
        private string PeriodLabel
        {
            get
            {
                if (proof is null) return "";
                var a = proof.StartsAt?.ToLocalTime().ToString("dd-MM-yyyy");
                var b = proof.EndsAt?.ToLocalTime().ToString("dd-MM-yyyy");
                if (a is null && b is null) return L.T("stats.range_all");
                return $"{a ?? "…"} → {b ?? "…"}";
            }
        }

        private string QuotaLabel
        {
            get
            {
                // A quota counts only when it has a kind other than None and a positive target;
                // the progress bar in RenderProof uses the same test.
                if (proof is null || proof.QuotaKind == LedPlayer.Domain.QuotaKind.None || proof.QuotaTarget <= 0)
                    return L.T("campaigns.no_quota");
                // Plays quotas are shown as counts, and every other kind is treated as a duration.
                // For example, Plays with DeliveredForQuota 1234.6, QuotaTarget 2000 and
                // ProgressPct 61.7 gives "1235 / 2000 (62%)", because the "0" format rounds to a
                // whole number.
                string delivered = proof.QuotaKind == LedPlayer.Domain.QuotaKind.Plays
                    ? proof.DeliveredForQuota.ToString("0") : FormatDur(proof.DeliveredForQuota);
                string target = proof.QuotaKind == LedPlayer.Domain.QuotaKind.Plays
                    ? proof.QuotaTarget.ToString() : FormatDur(proof.QuotaTarget);
                return $"{delivered} / {target} ({proof.ProgressPct:0}%)";
            }
        }

        /// <summary>
        /// Routes every duration on the page through the shared DurationText formatter with the
        /// current localization, so tables and quota text format alike.
        /// </summary>
        private string FormatDur(double sec) => DurationText.Format(sec, L, "—");

        /// <summary>
        /// Sequence numbers must be fixed literals per call site so the diff can match frames
        /// between renders. The toolbar uses 5 to 42 and the proof body starts at 44, and a helper
        /// call consumes its base number plus the offsets it adds.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.proof"))));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");
            builder.AddMarkupContent(4, PrintStyle);

            RenderToolbar(builder);
            builder.AddMarkupContent(43, "\n\n");

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "id", "proof");
            builder.AddAttribute(46, "class", "lp-card-lowest p-lg");
            // The loading check comes first, because proof is also null while loading and would
            // otherwise flash the not-found message.
            if (loading)
            {
                builder.OpenElement(47, "p");
                builder.AddAttribute(48, "class", "text-body-sm text-on-surface-variant");
                builder.AddContent(49, L.T("stats.loading"));
                builder.CloseElement();
            }
            else if (proof is null)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "lp-card p-md text-body-sm text-on-surface-variant");
                builder.AddContent(52, L.T("proof.not_found"));
                builder.CloseElement();
            }
            else
            {
                RenderProof(builder, proof);
            }
            builder.CloseElement();
        }

        /// <summary>
        /// The outer div carries no-print, so the whole bar, including the back link and export
        /// buttons, disappears from the printout.
        /// </summary>
        private void RenderToolbar(RenderTreeBuilder builder)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "flex flex-wrap items-center gap-sm mt-sm mb-md no-print");

            builder.OpenElement(7, "a");
            builder.AddAttribute(8, "class", "lp-btn lp-btn-ghost");
            builder.AddAttribute(9, "href", "campaigns");
            builder.AddMarkupContent(10, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">arrow_back</span>");
            builder.AddContent(11, L.T("nav.campaigns"));
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n    ");

            builder.OpenElement(13, "h1");
            builder.AddAttribute(14, "class", "lp-page-title");
            builder.AddContent(15, L.T("page.proof"));
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n    ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "ms-auto flex flex-wrap gap-sm");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "type", "button");
            builder.AddAttribute(21, "class", "lp-btn lp-btn-tertiary");
            // Creating the callback with this as receiver makes the component re-render after
            // Print completes.
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Print));
            builder.AddMarkupContent(23, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">print</span>");
            builder.AddContent(24, L.T("report.print"));
            builder.CloseElement();
            builder.AddMarkupContent(25, "\n        ");
            // Each export link consumes five sequence numbers, which is why the separator after
            // the CSV link starts at 31 and the Word link ends at 42.
            RenderExportLink(builder, 26, "csv", "table_view", "CSV");
            builder.AddMarkupContent(31, "\n        ");
            RenderExportLink(builder, 32, "xls", "grid_on", "Excel");
            builder.AddMarkupContent(37, "\n        ");
            RenderExportLink(builder, 38, "doc", "description", "Word");
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Uses seq through seq + 4. The download attribute is added without a value, so it renders
        /// as a bare boolean attribute. Icon and label are written as raw markup, which is why
        /// callers pass only fixed literals.
        /// </summary>
        private void RenderExportLink(RenderTreeBuilder builder, int seq, string format, string icon, string label)
        {
            builder.OpenElement(seq, "a");
            builder.AddAttribute(seq + 1, "class", "lp-btn lp-btn-outline");
            builder.AddAttribute(seq + 2, "href", ExportUrl(format));
            builder.AddAttribute(seq + 3, "download");
            builder.AddMarkupContent(seq + 4, $"<span class=\"material-symbols-outlined\" style=\"font-size:18px\">{icon}</span>{label}");
            builder.CloseElement();
        }

        /// <summary>
        /// Writes a header block with the campaign facts and an optional quota bar, then either an
        /// empty-state card or the three tables.
        /// </summary>
        private void RenderProof(RenderTreeBuilder builder, CampaignProof proof)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "mb-md pb-sm border-b border-outline-variant");
            builder.OpenElement(55, "h2");
            builder.AddAttribute(56, "class", "font-headline-lg text-headline-lg font-bold text-on-surface");
            builder.AddContent(57, L.T("proof.title"));
            builder.CloseElement();
            builder.AddMarkupContent(58, SectionSpacing);

            builder.OpenElement(59, "p");
            builder.AddAttribute(60, "class", "text-body-sm text-on-surface-variant mt-xs");
            RenderLabeledValue(builder, 61, "proof.advertiser", proof.AdvertiserName);
            builder.AddMarkupContent(66, InfoSeparator);
            RenderLabeledValue(builder, 67, "proof.campaign", proof.CampaignName);
            builder.AddMarkupContent(72, InfoSeparator);
            RenderLabeledValue(builder, 73, "proof.period", PeriodLabel);
            builder.CloseElement();
            builder.AddMarkupContent(78, SectionSpacing);

            builder.OpenElement(79, "p");
            builder.AddAttribute(80, "class", "text-body-sm text-on-surface-variant mt-xs");
            RenderLabeledValue(builder, 81, "proof.quota", QuotaLabel);
            builder.AddMarkupContent(86, InfoSeparator);
            builder.AddContent(87, L.T("report.generated"));
            builder.AddContent(88, ": ");
            // Generation time is stored in UTC and shown in the server's local time with minutes,
            // unlike the date-only period.
            builder.AddContent(89, proof.GeneratedAtUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm"));
            builder.AddMarkupContent(90, InfoSeparator);
            RenderLabeledValue(builder, 91, "proof.total_plays", proof.TotalRows);
            builder.CloseElement();

            // The bar appears only when QuotaLabel shows real progress rather than the no-quota
            // text.
            if (proof.QuotaKind != LedPlayer.Domain.QuotaKind.None && proof.QuotaTarget > 0)
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "mt-sm max-w-md");
                builder.OpenElement(98, "div");
                builder.AddAttribute(99, "class", "h-2 rounded-full bg-surface-container-highest overflow-hidden");
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "h-full rounded-full bg-primary");
                // Invariant culture forces a dot as the decimal separator, so a ProgressPct of
                // 61.66 becomes "width:61.7%". A culture with a comma separator would produce CSS
                // the browser ignores.
                builder.AddAttribute(102, "style", "width:" + proof.ProgressPct.ToString("0.#", CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            // Closes the header div opened at 53, so the empty card and the tables sit outside it.
            builder.CloseElement();

            // With no plays, the three tables are skipped entirely rather than rendered with empty
            // bodies.
            if (proof.TotalRows == 0)
            {
                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "lp-card p-md text-body-sm text-on-surface-variant");
                builder.AddContent(105, L.T("proof.empty"));
                builder.CloseElement();
                return;
            }

            RenderClipTable(builder, proof);
            RenderDisplayTable(builder, proof);
            RenderLogTable(builder, proof);
        }

        /// <summary>
        /// OpenTable leaves the wrapper, table, thead and header row open. The two CloseElement
        /// calls after the header cells end the row and thead, and CloseTable later ends tbody,
        /// table and wrapper.
        /// </summary>
        private void RenderClipTable(RenderTreeBuilder builder, CampaignProof proof)
        {
            RenderSectionTitle(builder, 106, "summarize", "proof.by_clip");
            builder.AddMarkupContent(110, SectionSpacing);
            OpenTable(builder, 111, "overflow-x-auto mb-lg");
            RenderHeaderCell(builder, 118, false, "report.col_content");
            builder.AddMarkupContent(121, HeaderSpacing);
            RenderHeaderCell(builder, 122, true, "report.col_plays");
            builder.AddMarkupContent(125, HeaderSpacing);
            RenderHeaderCell(builder, 126, true, "report.col_panels");
            builder.AddMarkupContent(129, HeaderSpacing);
            RenderHeaderCell(builder, 130, true, "report.col_screen_time");
            builder.AddMarkupContent(133, HeaderSpacing);
            RenderHeaderCell(builder, 134, true, "report.col_exposure");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(137, BodySpacing);

            builder.OpenElement(138, "tbody");
            // Every row reuses the same sequence numbers; rows carry no keys, so the diff matches
            // them by position.
            foreach (var row in proof.Clips)
            {
                builder.OpenElement(139, "tr");
                builder.AddAttribute(140, "class", "border-t border-outline-variant");
                RenderCell(builder, 141, "p-sm font-semibold text-on-surface", row.Media);
                builder.AddMarkupContent(144, CellSpacing);
                RenderCell(builder, 145, "p-sm text-end font-data-md text-data-md text-primary", row.Plays);
                builder.AddMarkupContent(148, CellSpacing);
                RenderCell(builder, 149, "p-sm text-end font-data-md text-data-md text-secondary", row.Reps);
                builder.AddMarkupContent(152, CellSpacing);
                RenderCell(builder, 153, "p-sm text-end font-data-md text-data-md text-on-surface-variant whitespace-nowrap", FormatDur(row.ScreenSec));
                builder.AddMarkupContent(156, CellSpacing);
                RenderCell(builder, 157, "p-sm text-end font-data-md text-data-md text-tertiary whitespace-nowrap", FormatDur(row.ExposureSec));
                builder.CloseElement();
            }
            CloseTable(builder);
        }

        /// <summary>
        /// Follows the same open, header, close-two, tbody, CloseTable pattern as the clip table,
        /// with three columns.
        /// </summary>
        private void RenderDisplayTable(RenderTreeBuilder builder, CampaignProof proof)
        {
            RenderSectionTitle(builder, 160, "tv", "proof.by_display");
            builder.AddMarkupContent(164, SectionSpacing);
            OpenTable(builder, 165, "overflow-x-auto mb-lg");
            RenderHeaderCell(builder, 172, false, "proof.display");
            builder.AddMarkupContent(175, HeaderSpacing);
            RenderHeaderCell(builder, 176, true, "report.col_plays");
            builder.AddMarkupContent(179, HeaderSpacing);
            RenderHeaderCell(builder, 180, true, "report.col_screen_time");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(183, BodySpacing);

            builder.OpenElement(184, "tbody");
            foreach (var row in proof.Displays)
            {
                builder.OpenElement(185, "tr");
                builder.AddAttribute(186, "class", "border-t border-outline-variant");
                RenderCell(builder, 187, "p-sm font-semibold text-on-surface", row.Display);
                builder.AddMarkupContent(190, CellSpacing);
                RenderCell(builder, 191, "p-sm text-end font-data-md text-data-md text-primary", row.Plays);
                builder.AddMarkupContent(194, CellSpacing);
                RenderCell(builder, 195, "p-sm text-end font-data-md text-data-md text-on-surface-variant whitespace-nowrap", FormatDur(row.ScreenSec));
                builder.CloseElement();
            }
            CloseTable(builder);
        }

        /// <summary>
        /// Without the mb-lg wrapper class used by the other tables, because this is the last block
        /// on the page.
        /// </summary>
        private void RenderLogTable(RenderTreeBuilder builder, CampaignProof proof)
        {
            RenderSectionTitle(builder, 198, "schedule", "proof.log_title");
            builder.AddMarkupContent(202, SectionSpacing);
            OpenTable(builder, 203, "overflow-x-auto");
            RenderHeaderCell(builder, 210, false, "report.col_date");
            builder.AddMarkupContent(213, HeaderSpacing);
            RenderHeaderCell(builder, 214, false, "report.col_time");
            builder.AddMarkupContent(217, HeaderSpacing);
            RenderHeaderCell(builder, 218, false, "report.col_content");
            builder.AddMarkupContent(221, HeaderSpacing);
            RenderHeaderCell(builder, 222, false, "proof.display");
            builder.AddMarkupContent(225, HeaderSpacing);
            RenderHeaderCell(builder, 226, true, "report.col_panels");
            builder.AddMarkupContent(229, HeaderSpacing);
            RenderHeaderCell(builder, 230, true, "report.col_duration");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(233, BodySpacing);

            builder.OpenElement(234, "tbody");
            foreach (var row in proof.Log)
            {
                // Converted once so the date and time cells come from the same local value.
                var local = row.TimestampUtc.ToLocalTime();
                builder.OpenElement(235, "tr");
                builder.AddAttribute(236, "class", "border-t border-outline-variant");
                RenderCell(builder, 237, "p-sm font-data-md text-data-md text-on-surface-variant whitespace-nowrap", local.ToString("dd-MM-yyyy"));
                builder.AddMarkupContent(240, CellSpacing);
                RenderCell(builder, 241, "p-sm font-data-md text-data-md text-primary whitespace-nowrap", local.ToString("HH:mm:ss"));
                builder.AddMarkupContent(244, CellSpacing);
                RenderCell(builder, 245, "p-sm font-semibold text-on-surface", row.Media);
                builder.AddMarkupContent(248, CellSpacing);
                RenderCell(builder, 249, "p-sm text-on-surface-variant", row.Display);
                builder.AddMarkupContent(252, CellSpacing);
                RenderCell(builder, 253, "p-sm text-end font-data-md text-data-md text-secondary", row.Repetitions);
                builder.AddMarkupContent(256, CellSpacing);
                RenderCell(builder, 257, "p-sm text-end font-data-md text-data-md text-on-surface-variant whitespace-nowrap", FormatDur(row.DurationSec));
                builder.CloseElement();
            }
            CloseTable(builder);
        }

        /// <summary>
        /// Uses seq through seq + 4. The value is passed as object, so numbers such as TotalRows
        /// are rendered through their string form, and text is escaped by AddContent.
        /// </summary>
        private void RenderLabeledValue(RenderTreeBuilder builder, int seq, string key, object? value)
        {
            builder.AddContent(seq, L.T(key));
            builder.AddContent(seq + 1, ": ");
            builder.OpenElement(seq + 2, "strong");
            builder.AddAttribute(seq + 3, "class", "text-on-surface");
            builder.AddContent(seq + 4, value);
            builder.CloseElement();
        }

        /// <summary>
        /// Uses seq through seq + 3; the icon name is written into raw markup, so it must be a
        /// fixed literal.
        /// </summary>
        private void RenderSectionTitle(RenderTreeBuilder builder, int seq, string icon, string key)
        {
            builder.OpenElement(seq, "h3");
            builder.AddAttribute(seq + 1, "class", "lp-label mb-sm");
            builder.AddMarkupContent(seq + 2, $"<span class=\"material-symbols-outlined\" style=\"font-size:16px\">{icon}</span>");
            builder.AddContent(seq + 3, L.T(key));
            builder.CloseElement();
        }

        /// <summary>
        /// Uses seq through seq + 6 and returns with four elements still open, ending on the header
        /// row, so the caller must add header cells next and then close the row and thead itself.
        /// </summary>
        private static void OpenTable(RenderTreeBuilder builder, int seq, string wrapperClass)
        {
            builder.OpenElement(seq, "div");
            builder.AddAttribute(seq + 1, "class", wrapperClass);
            builder.OpenElement(seq + 2, "table");
            builder.AddAttribute(seq + 3, "class", "print-table w-full text-body-sm border border-outline-variant rounded-lg overflow-hidden");
            builder.OpenElement(seq + 4, "thead");
            builder.OpenElement(seq + 5, "tr");
            builder.AddAttribute(seq + 6, "class", "bg-surface-container-high");
        }

        /// <summary>
        /// Assumes the caller has opened tbody after closing the header. The three closes end
        /// tbody, table and the wrapper div, in that order.
        /// </summary>
        private static void CloseTable(RenderTreeBuilder builder)
        {
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// alignEnd right-aligns the header to match the numeric columns below it, and text columns
        /// pass false.
        /// </summary>
        private void RenderHeaderCell(RenderTreeBuilder builder, int seq, bool alignEnd, string key)
        {
            builder.OpenElement(seq, "th");
            builder.AddAttribute(seq + 1, "class", alignEnd
                ? "p-sm text-end text-on-surface-variant font-label-caps"
                : "p-sm text-start text-on-surface-variant font-label-caps");
            builder.AddContent(seq + 2, L.T(key));
            builder.CloseElement();
        }

        /// <summary>
        /// Uses seq through seq + 2. Content is passed as object so both strings and numbers can be
        /// written, and it is escaped rather than parsed as markup.
        /// </summary>
        private static void RenderCell(RenderTreeBuilder builder, int seq, string cssClass, object? content)
        {
            builder.OpenElement(seq, "td");
            builder.AddAttribute(seq + 1, "class", cssClass);
            builder.AddContent(seq + 2, content);
            builder.CloseElement();
        }
    }
}
