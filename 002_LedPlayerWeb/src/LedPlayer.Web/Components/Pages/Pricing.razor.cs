/*
 * Estimates a perpetual license price for an LED screen from cabinet pixel size, panel count,
 * pixel pitch and an optional backup PC. On init it subscribes to culture changes and loads saved
 * perimeter configurations into DisplayRow snapshots. Those snapshots fill an optional picker
 * whose choice overwrites the four input fields. Each access to quote runs PricingCalculator.Quote
 * on the current fields and the default plan, so bound inputs update the totals, package highlight
 * and quote lines on the next render without a separate recalculation step. The quote can be
 * copied to the clipboard as plain text, and Dispose removes the culture handler that init
 * attached.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// The class builds its markup directly in BuildRenderTree; the Route attribute registers it with
/// the router at /pricing.
/// </summary>
[Route("/pricing")]
public class Pricing : ComponentBase, IDisposable
{
	/// <summary>
	/// Supplies every visible label through T(key) and raises CultureChanged, which this page
	/// listens to so the texts are rendered again in the new language.
	/// </summary>
	[Inject] private ILocalization L { get; set; } = default!;
	[Inject] private IJSRuntime JS { get; set; } = default!;
	/// <summary>
	/// Used only by LoadDisplays, which reads with AsNoTracking because the page never writes back.
	/// </summary>
	[Inject] private LedPlayerDbContext Db { get; set; } = default!;

	// Screen data — pre-filled from a saved display below (standalone otherwise).
	private List<DisplayRow> displays = new();
	/// <summary>
	/// The defaults give 128 × 96 × 80 = 983,040 pixels before any display is picked. The number
	/// inputs' binders and OnPickDisplay overwrite these values.
	/// </summary>
	private int cabinetW = 128, cabinetH = 96, panelCount = 80;
	/// <summary>
	/// Millimetres, passed straight to the calculator; the input's min of 0.5 is only a browser
	/// hint, so this value is not clamped here.
	/// </summary>
	private double pitchMm = 10;
	private bool backupPc;
	/// <summary>
	/// Switches the copy button's label; CopySummary clears it after two seconds and OnPickDisplay
	/// clears it on any picker change.
	/// </summary>
	private bool copied;

	/// <summary>
	/// Numbers are formatted and bound with the invariant culture, so separators stay "," and "."
	/// whatever the UI language; only the labels are translated.
	/// </summary>
	private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
	/// <summary>
	/// Static, so the package tiers and the quote always come from the same default plan.
	/// </summary>
	private static PricingPlan Plan => PricingPlan.Default;

	/// <summary>
	/// Negative field values count as zero. Casting the first factor to long makes the whole
	/// product long, so large screens such as 1000 × 1000 × 5000 = 5,000,000,000 do not overflow
	/// int.
	/// </summary>
	private long TotalPixels => (long)Math.Max(0, cabinetW) * Math.Max(0, cabinetH) * Math.Max(0, panelCount);
	/// <summary>
	/// Builds a new input snapshot on each access from the current field values.
	/// </summary>
	private PricingInput CurrentInput => new()
	{
		TotalPixels = TotalPixels,
		PixelPitchMm = pitchMm,
		BackupPc = backupPc,
	};
	/// <summary>
	/// Not cached: each use in BuildRenderTree calls Quote again with the same input, so one render
	/// can compute it several times.
	/// </summary>
	private PricingQuote quote => PricingCalculator.Quote(CurrentInput, Plan);
	/// <summary>
	/// A null LicensedMegapixels means the tier has no cap and shows the translated "unlimited"
	/// text. Otherwise "0.#" drops a zero decimal, so 12.0 becomes "≤ 12 MP".
	/// </summary>
	private string LicensedText => quote.LicensedMegapixels is double mp ? "≤ " + mp.ToString("0.#", Inv) + " MP" : L.T("pricing.cap_unlimited");
	/// <summary>
	/// Same format as LicensedText, applied to a tier's own cap in the packages grid.
	/// </summary>
	private string Cap(PricingTier t) => t.MaxMegapixels is double mp ? "≤ " + mp.ToString("0.#", Inv) + " MP" : L.T("pricing.cap_unlimited");

	/// <summary>
	/// Sequence numbers are fixed per source position so the renderer can diff frames; loop bodies
	/// reuse the same numbers for every item. The layout is a two-thirds column holding the screen
	/// and packages cards, next to the quote card.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		// Sets the browser tab title to the same translated text as the page heading.
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.pricing"))));
		builder.CloseComponent();
		builder.AddMarkupContent(3, "\n\n");

		builder.OpenElement(4, "div");
		builder.AddAttribute(5, "class", "mt-sm mb-md");
		builder.OpenElement(6, "h1");
		builder.AddAttribute(7, "class", "lp-page-title");
		builder.AddContent(8, L.T("page.pricing"));
		builder.CloseElement();
		builder.AddMarkupContent(9, "\n    ");
		builder.OpenElement(10, "p");
		builder.AddAttribute(11, "class", "text-body-sm text-on-surface-variant mt-xs max-w-3xl");
		builder.AddContent(12, L.T("pricing.intro"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(13, "\n\n");

		builder.OpenElement(14, "div");
		builder.AddAttribute(15, "class", "grid grid-cols-1 lg:grid-cols-3 gap-md items-start");
		builder.OpenElement(16, "div");
		builder.AddAttribute(17, "class", "lg:col-span-2 flex flex-col gap-md");

		// Screen card
		builder.OpenElement(18, "div");
		builder.AddAttribute(19, "class", "lp-card p-md");
		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "lp-label mb-sm");
		builder.AddMarkupContent(22, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">aspect_ratio</span>");
		builder.AddContent(23, L.T("pricing.screen"));
		builder.CloseElement();

		// The picker appears only once LoadDisplays has found at least one saved configuration.
		// The first render can happen while the load is still awaited, and then the list is empty.
		if (displays.Count > 0)
		{
			builder.OpenElement(24, "div");
			builder.AddAttribute(25, "class", "mb-md");
			builder.OpenElement(26, "label");
			builder.AddAttribute(27, "class", "lp-label mb-xs");
			builder.AddContent(28, L.T("pricing.load_profile"));
			builder.CloseElement();
			builder.AddMarkupContent(29, "\n                    ");
			builder.OpenElement(30, "select");
			builder.AddAttribute(31, "class", "lp-input");
			// Handled by OnPickDisplay rather than bound. The select is not reset when the user
			// later edits the fields by hand.
			builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPickDisplay));
			builder.OpenElement(33, "option");
			// The manual option has an empty value, which fails int.TryParse in OnPickDisplay, so
			// picking it keeps the current field values.
			builder.AddAttribute(34, "value");
			builder.AddContent(35, L.T("pricing.manual"));
			builder.CloseElement();
			foreach (var row in displays)
			{
				builder.OpenElement(36, "option");
				// The option value is the configuration Id, which OnPickDisplay parses back to
				// find the row.
				builder.AddAttribute(37, "value", row.Id);
				builder.AddContent(38, row.Name);
				builder.AddContent(39, " (");
				builder.AddContent(40, row.Kind);
				builder.AddContent(41, ")");
				builder.CloseElement();
			}
			builder.CloseElement();
			builder.CloseElement();
		}

		builder.OpenElement(42, "div");
		builder.AddAttribute(43, "class", "grid grid-cols-2 md:grid-cols-4 gap-sm");

		builder.OpenElement(44, "div");
		builder.OpenElement(45, "label");
		builder.AddAttribute(46, "class", "lp-label mb-xs");
		builder.AddContent(47, L.T("pricing.cabinet_w"));
		builder.CloseElement();
		builder.AddMarkupContent(48, "\n                    ");
		builder.OpenElement(49, "input");
		builder.AddAttribute(50, "type", "number");
		builder.AddAttribute(51, "min", "1");
		builder.AddAttribute(52, "class", "lp-input lp-input-mono");
		// Formatting and parsing both use Inv. oninput updates the field on every keystroke, and
		// SetUpdatesAttributeName tells the renderer that the browser also changes value, so the
		// totals follow live typing.
		builder.AddAttribute(53, "value", BindConverter.FormatValue(cabinetW, Inv));
		builder.AddAttribute(54, "oninput", EventCallback.Factory.CreateBinder(this, v => cabinetW = v, cabinetW, Inv));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(55, "\n                ");

		builder.OpenElement(56, "div");
		builder.OpenElement(57, "label");
		builder.AddAttribute(58, "class", "lp-label mb-xs");
		builder.AddContent(59, L.T("pricing.cabinet_h"));
		builder.CloseElement();
		builder.AddMarkupContent(60, "\n                    ");
		builder.OpenElement(61, "input");
		builder.AddAttribute(62, "type", "number");
		builder.AddAttribute(63, "min", "1");
		builder.AddAttribute(64, "class", "lp-input lp-input-mono");
		builder.AddAttribute(65, "value", BindConverter.FormatValue(cabinetH, Inv));
		builder.AddAttribute(66, "oninput", EventCallback.Factory.CreateBinder(this, v => cabinetH = v, cabinetH, Inv));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(67, "\n                ");

		builder.OpenElement(68, "div");
		builder.OpenElement(69, "label");
		builder.AddAttribute(70, "class", "lp-label mb-xs");
		builder.AddContent(71, L.T("pricing.panel_count"));
		builder.CloseElement();
		builder.AddMarkupContent(72, "\n                    ");
		builder.OpenElement(73, "input");
		builder.AddAttribute(74, "type", "number");
		builder.AddAttribute(75, "min", "1");
		builder.AddAttribute(76, "class", "lp-input lp-input-mono");
		builder.AddAttribute(77, "value", BindConverter.FormatValue(panelCount, Inv));
		builder.AddAttribute(78, "oninput", EventCallback.Factory.CreateBinder(this, v => panelCount = v, panelCount, Inv));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(79, "\n                ");

		builder.OpenElement(80, "div");
		builder.OpenElement(81, "label");
		builder.AddAttribute(82, "class", "lp-label mb-xs");
		builder.AddContent(83, L.T("pricing.pitch"));
		builder.CloseElement();
		builder.AddMarkupContent(84, "\n                    ");
		builder.OpenElement(85, "input");
		builder.AddAttribute(86, "type", "number");
		// min and step only guide the browser spinner; typed values outside them still reach
		// pitchMm.
		builder.AddAttribute(87, "min", "0.5");
		builder.AddAttribute(88, "step", "0.1");
		builder.AddAttribute(89, "class", "lp-input lp-input-mono");
		builder.AddAttribute(90, "value", BindConverter.FormatValue(pitchMm, Inv));
		builder.AddAttribute(91, "oninput", EventCallback.Factory.CreateBinder(this, v => pitchMm = v, pitchMm, Inv));
		builder.SetUpdatesAttributeName("value");
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
		builder.AddMarkupContent(92, "\n\n            ");

		// Pixel / megapixel / area summary
		builder.OpenElement(93, "div");
		builder.AddAttribute(94, "class", "grid grid-cols-3 gap-sm mt-md");

		builder.OpenElement(95, "div");
		builder.AddAttribute(96, "class", "lp-card-lowest p-sm text-center");
		builder.OpenElement(97, "div");
		builder.AddAttribute(98, "class", "font-data-lg text-data-lg text-primary");
		// "N0" with the invariant culture groups thousands, e.g. 983040 shows as 983,040.
		builder.AddContent(99, TotalPixels.ToString("N0", Inv));
		builder.CloseElement();
		builder.AddMarkupContent(100, "\n                    ");
		builder.OpenElement(101, "div");
		builder.AddAttribute(102, "class", "lp-label justify-center mt-xs");
		builder.AddContent(103, L.T("pricing.total_pixels"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(104, "\n                ");

		builder.OpenElement(105, "div");
		builder.AddAttribute(106, "class", "lp-card-lowest p-sm text-center");
		builder.OpenElement(107, "div");
		builder.AddAttribute(108, "class", "font-data-lg text-data-lg text-tertiary");
		// The calculator supplies the megapixels, shown to two decimals.
		builder.AddContent(109, quote.Megapixels.ToString("0.00", Inv));
		builder.AddContent(110, " MP");
		builder.CloseElement();
		builder.AddMarkupContent(111, "\n                    ");
		builder.OpenElement(112, "div");
		builder.AddAttribute(113, "class", "lp-label justify-center mt-xs");
		builder.AddContent(114, L.T("pricing.megapixels"));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(115, "\n                ");

		builder.OpenElement(116, "div");
		builder.AddAttribute(117, "class", "lp-card-lowest p-sm text-center");
		builder.OpenElement(118, "div");
		builder.AddAttribute(119, "class", "font-data-lg text-data-lg text-on-surface");
		builder.AddContent(120, quote.SquareMeters.ToString("0.0", Inv));
		// Markup content keeps the superscript ² as a literal character next to the area value.
		builder.AddMarkupContent(121, " m²");
		builder.CloseElement();
		builder.AddMarkupContent(122, "\n                    ");
		builder.OpenElement(123, "div");
		builder.AddAttribute(124, "class", "lp-label justify-center mt-xs");
		builder.AddContent(125, L.T("pricing.sqm"));
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(126, "\n\n        ");

		// Packages card
		builder.OpenElement(127, "div");
		builder.AddAttribute(128, "class", "lp-card p-md");
		builder.OpenElement(129, "div");
		builder.AddAttribute(130, "class", "lp-label mb-xs");
		builder.AddMarkupContent(131, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">stairs</span>");
		builder.AddContent(132, L.T("pricing.packages"));
		builder.CloseElement();
		builder.AddMarkupContent(133, "\n            ");
		builder.OpenElement(134, "p");
		builder.AddAttribute(135, "class", "text-body-sm text-on-surface-variant/70 mb-sm");
		builder.AddContent(136, L.T("pricing.packages_hint"));
		builder.CloseElement();
		builder.AddMarkupContent(137, "\n            ");
		builder.OpenElement(138, "div");
		builder.AddAttribute(139, "class", "grid grid-cols-2 md:grid-cols-4 gap-sm");
		// One card per plan tier in plan order. The card whose Key matches the quote's TierKey
		// gets a primary border and colour, and the others are dimmed.
		foreach (var tier in Plan.Tiers)
		{
			var active = tier.Key == quote.TierKey;
			builder.OpenElement(140, "div");
			builder.AddAttribute(141, "class", active ? "lp-card-lowest p-sm text-center border border-primary" : "lp-card-lowest p-sm text-center opacity-70");
			builder.OpenElement(142, "div");
			builder.AddAttribute(143, "class", "text-body-sm font-semibold text-on-surface");
			// The translation key is built as "pricing.tier_" + Key, so every tier key needs a
			// matching localization entry; the quote chip and the copied summary use the same key.
			builder.AddContent(144, L.T("pricing.tier_" + tier.Key));
			builder.CloseElement();
			builder.AddMarkupContent(145, "\n                        ");
			builder.OpenElement(146, "div");
			builder.AddAttribute(147, "class", "font-data-md text-data-md text-on-surface-variant mt-xs");
			builder.AddContent(148, Cap(tier));
			builder.CloseElement();
			builder.AddMarkupContent(149, "\n                        ");
			builder.OpenElement(150, "div");
			builder.AddAttribute(151, "class", "font-data-lg text-data-lg mt-xs " + (active ? "text-primary" : "text-on-surface"));
			builder.AddContent(152, Money(tier.Usd));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.AddMarkupContent(153, "\n            ");
		builder.OpenElement(154, "p");
		builder.AddAttribute(155, "class", "text-body-sm text-on-surface-variant/70 mt-sm");
		builder.AddContent(156, L.T("pricing.included"));
		builder.CloseElement();
		builder.AddMarkupContent(157, "\n\n            ");

		builder.OpenElement(158, "label");
		builder.AddAttribute(159, "class", "flex items-center gap-sm cursor-pointer mt-sm py-1");
		builder.OpenElement(160, "input");
		builder.AddAttribute(161, "type", "checkbox");
		builder.AddAttribute(162, "class", "w-5 h-5 accent-primary shrink-0");
		// Toggling this changes BackupPc in CurrentInput, so the quote lines and total change on
		// the next render.
		builder.AddAttribute(163, "checked", BindConverter.FormatValue(backupPc));
		builder.AddAttribute(164, "onchange", EventCallback.Factory.CreateBinder(this, v => backupPc = v, backupPc));
		builder.SetUpdatesAttributeName("checked");
		builder.CloseElement();
		builder.AddMarkupContent(165, "\n                ");
		builder.OpenElement(166, "span");
		builder.AddAttribute(167, "class", "text-body-sm text-on-surface");
		builder.AddContent(168, L.T("pricing.backup_pc"));
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(169, "\n\n    ");

		// Quote card
		builder.OpenElement(170, "div");
		// Sticks below the top bar on large screens, so the quote stays visible while the left
		// column scrolls.
		builder.AddAttribute(171, "class", "lp-card p-md lg:sticky lg:top-20");
		builder.OpenElement(172, "div");
		builder.AddAttribute(173, "class", "flex items-center justify-between mb-sm");
		builder.OpenElement(174, "div");
		builder.AddAttribute(175, "class", "lp-label");
		builder.AddMarkupContent(176, "<span class=\"material-symbols-outlined text-tertiary\" style=\"font-size:16px\">sell</span>");
		builder.AddContent(177, L.T("pricing.quote"));
		builder.CloseElement();
		builder.AddMarkupContent(178, "\n            ");
		builder.OpenElement(179, "span");
		builder.AddAttribute(180, "class", "lp-chip lp-chip-live");
		builder.AddContent(181, L.T("pricing.tier_" + quote.TierKey));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(182, "\n\n        ");

		builder.OpenElement(183, "div");
		builder.AddAttribute(184, "class", "flex flex-col gap-xs border-b border-outline-variant pb-sm mb-sm");
		// Each calculator line renders under the label "pricing.line_" + Key, with its amount
		// formatted by Money.
		foreach (var line in quote.Lines)
		{
			builder.OpenElement(185, "div");
			builder.AddAttribute(186, "class", "flex items-center justify-between text-body-sm");
			builder.OpenElement(187, "span");
			builder.AddAttribute(188, "class", "text-on-surface-variant");
			builder.AddContent(189, L.T("pricing.line_" + line.Key));
			builder.CloseElement();
			builder.AddMarkupContent(190, "\n                    ");
			builder.OpenElement(191, "span");
			builder.AddAttribute(192, "class", "font-data-md text-data-md text-on-surface");
			builder.AddContent(193, Money(line.Amount));
			builder.CloseElement();
			builder.CloseElement();
		}
		builder.CloseElement();
		builder.AddMarkupContent(194, "\n\n        ");

		builder.OpenElement(195, "div");
		builder.AddAttribute(196, "class", "flex items-center justify-between mb-xs");
		builder.OpenElement(197, "span");
		builder.AddAttribute(198, "class", "text-body-sm text-on-surface-variant");
		builder.AddContent(199, L.T("pricing.perpetual"));
		builder.CloseElement();
		builder.AddMarkupContent(200, "\n            ");
		builder.OpenElement(201, "span");
		builder.AddAttribute(202, "class", "font-data-lg text-data-lg text-primary");
		builder.AddContent(203, Money(quote.Total));
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(204, "\n        ");

		builder.OpenElement(205, "div");
		builder.AddAttribute(206, "class", "flex items-center justify-between");
		builder.OpenElement(207, "span");
		builder.AddAttribute(208, "class", "text-body-sm text-on-surface-variant");
		builder.AddContent(209, L.T("pricing.licensed_mp"));
		builder.CloseElement();
		builder.AddMarkupContent(210, "\n            ");
		builder.OpenElement(211, "span");
		builder.AddAttribute(212, "class", "font-data-md text-data-md text-on-surface");
		builder.AddContent(213, LicensedText);
		builder.CloseElement();
		builder.CloseElement();
		builder.AddMarkupContent(214, "\n\n        ");

		builder.OpenElement(215, "button");
		builder.AddAttribute(216, "class", "lp-btn lp-btn-ghost lp-btn-block mt-md");
		builder.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySummary));
		builder.AddMarkupContent(218, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">content_copy</span>");
		// The label reads "copied" only while CopySummary's two-second window is active.
		builder.AddContent(219, copied ? L.T("pricing.copied") : L.T("pricing.copy"));
		builder.CloseElement();
		builder.AddMarkupContent(220, "\n\n        ");

		builder.OpenElement(221, "p");
		builder.AddAttribute(222, "class", "text-body-sm text-on-surface-variant/70 mt-sm");
		builder.AddContent(223, L.T("pricing.note"));
		builder.CloseElement();
		builder.CloseElement();

		builder.CloseElement();
	}

	/// <summary>
	/// The culture handler is attached first and removed in Dispose. The awaited load lets the
	/// framework render once with an empty picker and again after the displays are filled.
	/// </summary>
	protected override async Task OnInitializedAsync()
	{
		L.CultureChanged += OnCultureChanged;
		await LoadDisplays();
	}

	/// <summary>
	/// CultureChanged may be raised outside this component's render context, so StateHasChanged is
	/// dispatched through InvokeAsync.
	/// </summary>
	private void OnCultureChanged() => InvokeAsync(StateHasChanged);

	/// <summary>
	/// Detaches the handler so the localization service no longer references this component or
	/// calls StateHasChanged on it after disposal.
	/// </summary>
	public void Dispose() => L.CultureChanged -= OnCultureChanged;

	private async Task LoadDisplays()
	{
		// Sorting by Kind, then Id, gives the picker a stable order. Include loads the segments so
		// their cabinet counts can be summed.
		var list = await Db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments).OrderBy(c => c.Kind).ThenBy(c => c.Id).ToListAsync();
		// Panels is the sum of segment cabinet counts, e.g. segments of 20, 30 and 30 give 80, or
		// 0 with no segments. A pitch of zero or below falls back to 10 mm.
		displays = list.Select(c => new DisplayRow(c.Id, c.Name, c.Kind.ToString(), c.CabinetWidthPx, c.CabinetHeightPx,
			c.Segments.Sum(s => s.CabinetCount), (double)(c.PixelPitchMm > 0 ? c.PixelPitchMm : 10))).ToList();
	}

	private void OnPickDisplay(ChangeEventArgs e)
	{
		// A null value or the empty manual option fails to parse, so only copied is reset.
		if (int.TryParse(e.Value?.ToString(), out var id))
		{
			var d = displays.FirstOrDefault(x => x.Id == id);
			if (d is not null)
			{
				cabinetW = d.CabinetW;
				cabinetH = d.CabinetH;
				// A display with no segments yields 1 panel rather than 0, so the pixel total does
				// not collapse to zero.
				panelCount = Math.Max(1, d.Panels);
				pitchMm = d.Pitch;
			}
		}
		// Reset on every picker change, so the button never claims a copy of a configuration that
		// has since changed.
		copied = false;
	}

	/// <summary>
	/// Whole dollars with grouping, e.g. 12345.6 gives "$12,346".
	/// </summary>
	private string Money(decimal v) => "$" + v.ToString("N0", Inv);

	/// <summary>
	/// Builds a plain-text version of the quote card and writes it through the browser Clipboard
	/// API.
	/// </summary>
	private async Task CopySummary()
	{
		// Copied once so most lines share a single calculation; LicensedText still reads quote
		// again.
		var q = quote;
		var sb = new System.Text.StringBuilder();
		sb.AppendLine($"LedPlayMeter — {L.T("pricing.tier_" + q.TierKey)}");
		sb.AppendLine($"{TotalPixels.ToString("N0", Inv)} px · {q.Megapixels.ToString("0.00", Inv)} MP · {q.SquareMeters.ToString("0.0", Inv)} m² @ {pitchMm.ToString("0.#", Inv)}mm");
		// A 28-dash rule separates the header from the line items and the items from the totals.
		sb.AppendLine(new string('-', 28));
		// Labels are left-aligned and padded to 22 characters so the amounts line up in monospace
		// text; a longer label pushes its amount further right.
		foreach (var line in q.Lines)
			sb.AppendLine($"{L.T("pricing.line_" + line.Key),-22} {Money(line.Amount)}");
		sb.AppendLine(new string('-', 28));
		sb.AppendLine($"{L.T("pricing.perpetual"),-22} {Money(q.Total)}");
		sb.AppendLine($"{L.T("pricing.licensed_mp"),-22} {LicensedText}");
		// Any exception from the clipboard call or the delay is swallowed. If the write fails,
		// copied stays false and the button keeps its normal label.
		try
		{
			await JS.InvokeVoidAsync("navigator.clipboard.writeText", sb.ToString());
			copied = true;
			// The handler is still running during the wait, so it renders explicitly to show
			// "copied". When the callback completes after the delay, the framework renders again
			// with copied set back to false.
			StateHasChanged();
			await Task.Delay(2000);
			copied = false;
		}
		catch { }
	}

	/// <summary>
	/// A flattened, read-only snapshot of one saved configuration that holds just what the picker
	/// and OnPickDisplay need.
	/// </summary>
	private record DisplayRow(int Id, string Name, string Kind, int CabinetW, int CabinetH, int Panels, double Pitch);
}
