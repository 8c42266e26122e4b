/*
 * Shows playback statistics at /stats for one of three ranges: today, the last seven days, or all
 * time. OnInitializedAsync subscribes to culture changes and calls Load, and each range button
 * calls SetRange, which also runs Load. Load calls the static ComputeAsync, which reads events and
 * playlists from the database and builds totals, top-10 lists and a 24-hour histogram. Load then
 * copies that Summary into fields that BuildRenderTree reads. A semaphore runs one load at a time,
 * and a check on the range drops results that no longer match the selected range.
 */
#nullable enable
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Components.Pages;

[Route("/stats")]
public class Stats : ComponentBase, IDisposable
{
    /// <summary>
    /// Every visible string goes through L.T(key), and the CultureChanged event on the same service
    /// causes a re-render in the new language.
    /// </summary>
    [Inject] private ILocalization L { get; set; } = default!;
    /// <summary>
    /// Only Load and ComputeAsync use this context; loadLock keeps two loads from querying it at
    /// once, since an EF Core DbContext does not support parallel operations.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    /// <summary>
    /// Holds "today", "week" or "all". ComputeAsync treats any value other than the first two like
    /// "all", so no filter is applied. The same string is sent as the export link's query
    /// parameter.
    /// </summary>
    private string range = "today";
    /// <summary>
    /// Starts as true so the first render, before OnInitializedAsync finishes, shows only the
    /// header and the loading text.
    /// </summary>
    private bool loading = true;

    private int totalEvents;
    private int playlistStarts;
    private int qaStarts;
    private int sceneStarts;
    private List<TopPlaylistRow> topPlaylists = new();
    private List<TopQARow> topQAs = new();
    /// <summary>
    /// Index is the hour of day, 0 to 23, in the server's local time; each slot counts the events
    /// in that hour.
    /// </summary>
    private int[] hourly = new int[24];
    /// <summary>
    /// Has a single slot, so a second Load waits until the first releases it.
    /// </summary>
    private readonly SemaphoreSlim loadLock = new(1, 1);

    /// <summary>
    /// Sequence numbers are fixed literals that Blazor uses to diff renders. Inside loops the same
    /// numbers repeat on each iteration, which is the intended pattern. New elements need unused
    /// numbers, not computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.stats"))));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex justify-content-between align-items-center mb-3");
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "mb-0");
        builder.AddContent(8, L.T("page.stats"));
        builder.CloseElement();
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "d-flex gap-2");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "btn-group btn-group-sm");
        builder.AddAttribute(14, "role", "group");

        builder.OpenElement(15, "button");
        // The selected range's button is filled with btn-primary and the others are outlined, so
        // the class changes on each render after SetRange.
        builder.AddAttribute(16, "class", "btn " + (range == "today" ? "btn-primary" : "btn-outline-primary"));
        // Passing this as the receiver makes Blazor re-render the component after the SetRange
        // task completes.
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange("today")));
        builder.AddContent(18, L.T("stats.range_today"));
        builder.CloseElement();

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn " + (range == "week" ? "btn-primary" : "btn-outline-primary"));
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange("week")));
        builder.AddContent(23, L.T("stats.range_week"));
        builder.CloseElement();

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "btn " + (range == "all" ? "btn-primary" : "btn-outline-primary"));
        builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetRange("all")));
        builder.AddContent(28, L.T("stats.range_all"));
        builder.CloseElement();

        builder.CloseElement();
        builder.OpenElement(30, "a");
        builder.AddAttribute(31, "class", "btn btn-sm btn-outline-secondary");
        // The export link always carries the range currently shown. For example, with "week"
        // selected it points to /api/stats/export.csv?range=week.
        builder.AddAttribute(32, "href", "/api/stats/export.csv?range=" + range);
        builder.AddAttribute(33, "download");
        builder.AddContent(34, L.T("stats.csv"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // While loading, the range buttons and the export link stay visible, but the cards, tables
        // and chart are skipped by the early return below.
        if (loading)
        {
            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "class", "text-muted");
            builder.OpenElement(37, "em");
            builder.AddContent(38, L.T("stats.loading"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "row g-2 mb-3");

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "col-md-3");
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "card");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "card-body py-2");
        builder.OpenElement(47, "small");
        builder.AddAttribute(48, "class", "text-muted");
        builder.AddContent(49, L.T("stats.total"));
        builder.CloseElement();
        builder.OpenElement(51, "div");
        builder.OpenElement(52, "strong");
        builder.AddContent(53, totalEvents);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, "class", "col-md-3");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "card");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "card-body py-2");
        builder.OpenElement(61, "small");
        builder.AddAttribute(62, "class", "text-muted");
        builder.AddContent(63, L.T("stats.playlist_starts"));
        builder.CloseElement();
        builder.OpenElement(65, "div");
        builder.OpenElement(66, "strong");
        builder.AddContent(67, playlistStarts);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(69, "div");
        builder.AddAttribute(70, "class", "col-md-3");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "card");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "card-body py-2");
        builder.OpenElement(75, "small");
        builder.AddAttribute(76, "class", "text-muted");
        builder.AddContent(77, L.T("stats.qa_starts"));
        builder.CloseElement();
        builder.OpenElement(79, "div");
        builder.OpenElement(80, "strong");
        builder.AddContent(81, qaStarts);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "col-md-3");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "card");
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "card-body py-2");
        builder.OpenElement(89, "small");
        builder.AddAttribute(90, "class", "text-muted");
        builder.AddContent(91, L.T("stats.scene_starts"));
        builder.CloseElement();
        builder.OpenElement(93, "div");
        builder.OpenElement(94, "strong");
        builder.AddContent(95, sceneStarts);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "row g-3 mb-3");

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "col-md-6");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "card");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "card-header");
        builder.OpenElement(104, "strong");
        builder.AddContent(105, L.T("stats.top_playlists"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "card-body p-0");
        // An empty list shows the shared stats.empty text instead of a table with only a header.
        if (topPlaylists.Count == 0)
        {
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "p-3 text-muted");
            builder.AddContent(111, L.T("stats.empty"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(112, "table");
            builder.AddAttribute(113, "class", "table table-sm mb-0");
            builder.OpenElement(114, "thead");
            builder.OpenElement(115, "tr");
            builder.AddMarkupContent(116, "<th>#</th>");
            builder.OpenElement(117, "th");
            builder.AddContent(118, L.T("stats.col_playlist"));
            builder.CloseElement();
            builder.OpenElement(119, "th");
            builder.AddAttribute(120, "class", "text-end");
            builder.AddContent(121, L.T("stats.col_starts"));
            builder.CloseElement();
            builder.OpenElement(122, "th");
            builder.AddAttribute(123, "class", "text-end");
            builder.AddContent(124, L.T("stats.col_total_time"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(126, "tbody");
            // The rank is the row's position in the list, which ComputeAsync has already sorted by
            // descending start count.
            var rank = 1;
            foreach (var row in topPlaylists)
            {
                builder.OpenElement(127, "tr");
                builder.OpenElement(128, "td");
                builder.AddContent(129, rank++);
                builder.CloseElement();
                builder.OpenElement(131, "td");
                builder.AddContent(132, row.Name);
                builder.CloseElement();
                builder.OpenElement(134, "td");
                builder.AddAttribute(135, "class", "text-end");
                builder.AddContent(136, row.Count);
                builder.CloseElement();
                builder.OpenElement(138, "td");
                builder.AddAttribute(139, "class", "text-end text-muted");
                // TotalSec is the summed duration of scene starts in that playlist, not of the
                // playlist start events counted in the previous column.
                builder.AddContent(140, FormatDuration(row.TotalSec));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "col-md-6");
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "card");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "card-header");
        builder.OpenElement(148, "strong");
        builder.AddContent(149, L.T("stats.top_qas"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "card-body p-0");
        if (topQAs.Count == 0)
        {
            builder.OpenElement(153, "div");
            builder.AddAttribute(154, "class", "p-3 text-muted");
            builder.AddContent(155, L.T("stats.empty"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(156, "table");
            builder.AddAttribute(157, "class", "table table-sm mb-0");
            builder.OpenElement(158, "thead");
            builder.OpenElement(159, "tr");
            builder.AddMarkupContent(160, "<th>#</th>");
            builder.OpenElement(161, "th");
            builder.AddContent(162, L.T("stats.col_qa"));
            builder.CloseElement();
            builder.OpenElement(163, "th");
            builder.AddAttribute(164, "class", "text-end");
            builder.AddContent(165, L.T("stats.col_count"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(167, "tbody");
            var rank = 1;
            foreach (var row in topQAs)
            {
                builder.OpenElement(168, "tr");
                builder.OpenElement(169, "td");
                builder.AddContent(170, rank++);
                builder.CloseElement();
                builder.OpenElement(172, "td");
                builder.AddContent(173, row.Name);
                builder.CloseElement();
                builder.OpenElement(175, "td");
                builder.AddAttribute(176, "class", "text-end");
                builder.AddContent(177, row.Count);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(178, "div");
        builder.AddAttribute(179, "class", "card");
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "card-header");
        builder.OpenElement(182, "strong");
        builder.AddContent(183, L.T("stats.hourly"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "card-body");
        // When every hour is zero, an empty-state message replaces the chart, so the bars below
        // always have at least one non-zero value.
        if (hourly.All(h => h == 0))
        {
            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "text-muted");
            builder.AddContent(189, L.T("stats.empty"));
            builder.CloseElement();
        }
        else
        {
            // Math.Max(1, ...) keeps the divisor non-zero. Bars are scaled against the busiest
            // hour: if the maximum is 40, an hour with 10 events gets 10*100/40 = 25, so it is
            // drawn at 25% height.
            var max = Math.Max(1, hourly.Max());
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "class", "d-flex align-items-end gap-1");
            builder.AddAttribute(192, "style", "height:120px");
            for (var hour = 0; hour < 24; hour++)
            {
                var pct = (int)Math.Round(hourly[hour] * 100.0 / max);
                builder.OpenElement(193, "div");
                builder.AddAttribute(194, "class", "d-flex flex-column align-items-center justify-content-end");
                builder.AddAttribute(195, "style", "flex:1;height:100%");
                builder.OpenElement(196, "div");
                builder.AddAttribute(197, "title", $"{hourly[hour]} {L.T("stats.event_word")}");
                // With min-height:1px, an hour with zero events still shows as a thin line, and
                // the tooltip gives its exact count.
                builder.AddAttribute(198, "style", $"width:100%;background:#0d6efd;height:{pct}%;min-height:1px");
                builder.CloseElement();
                builder.OpenElement(200, "small");
                builder.AddAttribute(201, "class", "text-muted");
                builder.AddAttribute(202, "style", "font-size:10px");
                // Pads the label to two digits, so hour 7 shows as "07".
                builder.AddContent(203, hour.ToString("00"));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes before the first load so a language switch during loading still causes a
    /// re-render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await Load();
    }

    /// <summary>
    /// The event may be raised outside the renderer's synchronization context, so StateHasChanged
    /// is dispatched through InvokeAsync.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    /// <summary>
    /// Removes the handler added in OnInitializedAsync; otherwise the localization service would
    /// keep a reference to this page and call StateHasChanged on it after it is gone.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    /// <summary>
    /// The range is set before Load runs, so Load's snapshot sees the new value. A second click
    /// during a running load changes range while the first load is still in progress.
    /// </summary>
    private async Task SetRange(string r)
    {
        range = r;
        await Load();
    }

    private async Task Load()
    {
        // The loading state renders right away, before waiting on the lock, so a queued load still
        // shows the loading text.
        loading = true;
        StateHasChanged();
        await loadLock.WaitAsync();
        try
        {
            // Saves the range this load is for, so the result can be compared after the await.
            var requested = range;
            var s = await ComputeAsync(Db, requested, L);
            // Results for an outdated range are discarded and loading stays true. For example,
            // clicking "week" and then "all" quickly: the week load finishes, sees "all", and
            // returns. The queued "all" load then gets the lock, shows its figures and clears
            // loading.
            if (requested != range) return;
            (totalEvents, playlistStarts, qaStarts, sceneStarts) = (s.TotalEvents, s.PlaylistStarts, s.QaStarts, s.SceneStarts);
            (topPlaylists, topQAs, hourly) = (s.TopPlaylists, s.TopQAs, s.Hourly);
            loading = false;
            StateHasChanged();
        }
        finally
        {
            // Releasing in finally keeps a failed query from blocking every later load.
            loadLock.Release();
        }
    }

    /// <summary>What the page shows for a range; the CSV export (StatsApi) writes the same figures.</summary>
    public static async Task<Summary> ComputeAsync(LedPlayerDbContext db, string? range, ILocalization L, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // "today" starts at local midnight (DateTime.Today) converted to UTC. "week" is a rolling
        // 7×24 hours back from now, not a calendar week. Any other range gives null, which means
        // no time filter.
        DateTimeOffset? from = range switch
        {
            "today" => new DateTimeOffset(DateTime.Today).ToUniversalTime(),
            "week" => now.AddDays(-7),
            _ => null
        };

        var q = db.PlaybackEvents.AsNoTracking().AsQueryable();
        if (from.HasValue) q = q.Where(e => e.Timestamp >= from.Value);
        // Only the time filter runs in the database. All matching events are loaded into memory,
        // and the grouping and counting below use LINQ to Objects.
        var events = await q.ToListAsync(ct);

        // Every playlist is loaded into a dictionary keyed by Id to look up names. An Id with no
        // matching row is shown as "#<id>" followed by the localized stats.deleted text.
        var playlists = await db.Playlists.AsNoTracking().ToDictionaryAsync(p => p.Id, p => p, ct);
        // Groups PlaylistStart events that have a PlaylistId and counts each group. For each group
        // it sums DurationSec (null counts as 0) over SceneStart events with the same PlaylistId,
        // scanning the whole event list once per group. It keeps the 10 highest counts;
        // OrderByDescending is stable, so ties keep the order in which groups first appear.
        var topPlaylists = events
            .Where(e => e.Type == PlaybackEventType.PlaylistStart && e.PlaylistId.HasValue)
            .GroupBy(e => e.PlaylistId!.Value)
            .Select(g => new TopPlaylistRow(
                playlists.TryGetValue(g.Key, out var p) ? p.Name : $"#{g.Key} {L.T("stats.deleted")}",
                g.Count(),
                events.Where(e => e.Type == PlaybackEventType.SceneStart && e.PlaylistId == g.Key).Sum(e => e.DurationSec ?? 0)))
            .OrderByDescending(r => r.Count)
            .Take(10)
            .ToList();

        // Groups QuickActionStart events by PlaylistId and names them from the same playlist
        // dictionary. Events without a PlaylistId are left out of this list but still counted in
        // QaStarts.
        var topQAs = events
            .Where(e => e.Type == PlaybackEventType.QuickActionStart && e.PlaylistId.HasValue)
            .GroupBy(e => e.PlaylistId!.Value)
            .Select(g => new TopQARow(
                playlists.TryGetValue(g.Key, out var p) ? p.Name : $"#{g.Key} {L.T("stats.deleted")}",
                g.Count()))
            .OrderByDescending(r => r.Count)
            .Take(10)
            .ToList();

        // Buckets each event by the hour of its timestamp in the server's local time; Hour is
        // always 0 to 23, so the index stays in range.
        var hourly = new int[24];
        foreach (var e in events)
        {
            var hr = e.Timestamp.ToLocalTime().Hour;
            hourly[hr]++;
        }

        // TotalEvents counts events of every type, so it can be larger than the sum of the three
        // type counts. Those counts also include events without a PlaylistId that the top lists
        // skip.
        return new Summary(events.Count,
            events.Count(e => e.Type == PlaybackEventType.PlaylistStart),
            events.Count(e => e.Type == PlaybackEventType.QuickActionStart),
            events.Count(e => e.Type == PlaybackEventType.SceneStart),
            topPlaylists, topQAs, hourly);
    }

    /// <summary>
    /// One complete result for a range; Load assigns all of its values to the page fields together.
    /// </summary>
    public sealed record Summary(int TotalEvents, int PlaylistStarts, int QaStarts, int SceneStarts,
        List<TopPlaylistRow> TopPlaylists, List<TopQARow> TopQAs, int[] Hourly);

    /// <summary>
    /// Uses the page's injected localization, so durations follow the current culture.
    /// </summary>
    private string FormatDuration(double sec) => DurationText.Format(sec, L);

    /// <summary>
    /// TotalSec is the summed SceneStart duration computed in ComputeAsync; Count is the number of
    /// PlaylistStart events.
    /// </summary>
    public record TopPlaylistRow(string Name, int Count, double TotalSec);
    public record TopQARow(string Name, int Count);
}
