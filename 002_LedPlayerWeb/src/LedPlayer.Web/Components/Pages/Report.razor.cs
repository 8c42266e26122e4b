/*
 * Blazor page at /report that loads a sponsor report for a chosen date range from the database and
 * can narrow its summary and display log to one media item. Load marks the page as loading,
 * rebuilds the report through SponsorReportBuilder, and drops the media filter if that item is
 * missing from the new report. The range and the filter also shape the export URLs. Culture
 * changes trigger a rerender, and Dispose unsubscribes from them.
 */
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

[Microsoft.AspNetCore.Components.Route("/report")]
public partial class Report : ComponentBase, IDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    /// <summary>
    /// Goes unchanged to the builder and the export URL; RangeLabel treats any value other than
    /// "today" or "week" as the all-time range.
    /// </summary>
    private string range = "today";
    private bool loading = true;
    private SponsorReport? report;

    /// <summary>
    /// Seçilen içerik (MediaId) — null = tüm içerikler.
    /// </summary>
    private int? selectedMediaId;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before the first load; Dispose removes the handler so it is not called on a
        // disposed component.
        L.CultureChanged += OnCultureChanged;
        await Load();
    }

    /// <summary>
    /// InvokeAsync runs the rerender on the renderer's context even if the event fires on another
    /// thread.
    /// </summary>
    private void OnCultureChanged()
        => InvokeAsync(StateHasChanged);

    public void Dispose()
        => L.CultureChanged -= OnCultureChanged;

    private async Task SetRange(string r)
    {
        // Ignores range clicks while a load is running, including the first one, so loads never
        // overlap.
        if (loading) return;
        range = r;
        await Load();
    }

    private void OnMediaFilterChanged(ChangeEventArgs e)
        => selectedMediaId = int.TryParse(e.Value?.ToString(), out var id) ? id : null;

    private async Task Load()
    {
        loading = true;
        // Rendering before the await shows the loading state while the query runs.
        StateHasChanged();
        report = await SponsorReportBuilder.BuildAsync(Db, range);
        // Seçili içerik raporda yoksa (aralık değişti) filtreyi sıfırla.
        if (selectedMediaId is int id
            && report.Summary.All(s => s.MediaId != id))
            selectedMediaId = null;
        loading = false;
        StateHasChanged();
    }

    /// <summary>Filtre seçili içerik (yoksa null).</summary>
    private MediaSummaryRow? SelectedMedia
        => selectedMediaId is int id
            ? report?.Summary.FirstOrDefault(s => s.MediaId == id) : null;

    /// <summary>Özet tablosunda gösterilen satırlar (filtreli).</summary>
    private IEnumerable<MediaSummaryRow> VisibleSummary
        => report is null ? Enumerable.Empty<MediaSummaryRow>()
        : selectedMediaId is int id
            ? report.Summary.Where(s => s.MediaId == id)
            : report.Summary;

    /// <summary>Gösterim günlüğü satırları (filtreli).</summary>
    private IEnumerable<MediaDisplayRow> VisibleRows
        => report is null ? Enumerable.Empty<MediaDisplayRow>()
        : selectedMediaId is int id
            ? report.Rows.Where(r => r.MediaId == id)
            : report.Rows;

    private string RangeLabel => range switch
    {
        "today" => L.T("stats.range_today"),
        "week" => L.T("stats.range_week"),
        _ => L.T("stats.range_all")
    };

    /// <summary>Rapor oluşturma anı (yerel).</summary>
    private string LocalNow
        => DateTimeOffset.UtcNow.ToLocalTime().ToString("dd-MM-yyyy HH:mm");

    /// <summary>
    /// Dışa aktarma URL'si; aktif tarih aralığı ve içerik filtresi korunur.
    /// </summary>
    private string ExportUrl(string format)
        => $"/api/report/sponsors?range={range}&format={format}"
         + (selectedMediaId is int id ? $"&media={id}" : "");

    private Task Print() => JS.InvokeVoidAsync("print").AsTask();

    /// <summary>
    /// For example, 12.34 gives "12.3s", and 0 or a negative value gives "—".
    /// </summary>
    private static string Secs(double sec) => sec <= 0 ? "—" : $"{sec:0.#}s";

    private string FormatDur(double sec)
        => DurationText.Format(sec, L, "—");
}
