/*
 * A Blazor page for editing LED perimeter scenes, built with a hand-written render tree that has
 * three panes: a scene list rail, an editor for the selected scene and a media dock. The route Id
 * picks the scene. OnParametersSetAsync loads perimeter configs, scenes with their items and media
 * assets from the DbContext, and each edit changes tracked SceneItem entities in place. Most item
 * edits then run RebuildLayout, which places the unpinned items into the band regions left free by
 * pinned items, and Persist, which saves and notifies playout. Name and duration edits only set
 * dirty and wait for Save. A JS module handles row scrolling and gets re-attached whenever the
 * selected scene changes.
 */
using System.Globalization;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services.Redundancy;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Routable component that serves both the bare list and a specific scene. It implements
/// IAsyncDisposable so it can unsubscribe from service events, cancel timers and detach the JS
/// module when the circuit drops the page.
/// </summary>
[Route("/scenes")]
[Route("/scenes/{Id:int}")]
public class Scenes : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Raises ContentSynced when content arrives from another source; the handler reloads data or
    /// only shows a toast, depending on dirty.
    /// </summary>
    [Inject] private RedundancySyncService Sync { get; set; } = default!;
    /// <summary>
    /// Live player states; IsOnAir scans States for a matching SceneId, and StateChanged triggers a
    /// re-render.
    /// </summary>
    [Inject] private PlayerStateService PlayerStates { get; set; } = default!;
    /// <summary>
    /// Receives the scene id and name after every successful save through Persist.
    /// </summary>
    [Inject] private PlayoutCommands Cmd { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    /// <summary>
    /// Scenes are loaded tracked through this context, so edits to selected and its Items are saved
    /// by SaveChangesAsync without any explicit Update call.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    /// <summary>
    /// Route value. Null means no scene is selected; an id that matches no loaded scene also leaves
    /// selected null.
    /// </summary>
    [Parameter] public int? Id { get; set; }

    /// <summary>
    /// Every perimeter config, with its segments, ordered by Kind then Id. It feeds the region
    /// selector and the choice of config.
    /// </summary>
    private List<PerimeterConfig> allConfigs = new();
    private List<Scene> scenes = new();
    /// <summary>
    /// Media assets loaded untracked, newest upload first. The dock shows only the ones whose
    /// normalization has completed.
    /// </summary>
    private List<MediaAsset> allMedia = new();
    /// <summary>
    /// Id-keyed view of allMedia. Rows, layout and measurement code look up each item's
    /// MediaAssetId here, and a missing entry yields null media.
    /// </summary>
    private Dictionary<int, MediaAsset> mediaLookup = new();
    /// <summary>
    /// Case-insensitive, trimmed substring filter for the scene rail. Empty or whitespace shows
    /// every scene.
    /// </summary>
    private string railQuery = "";
    /// <summary>Medya yerleştirme dock'u (varsayılan açık).</summary>
    private bool mediaDockOpen = true;
    /// <summary>
    /// Raw text of the go-to box. Enter parses it as a 1-based row number.
    /// </summary>
    private string gotoText = "";

    /// <summary>
    /// Ids of the SceneItem rows ticked for bulk actions. It is cleared when the selected scene
    /// changes, after a bulk delete and when a fill replaces the flow items.
    /// </summary>
    private readonly HashSet<int> selIds = new();
    private string addSearch = "";
    /// <summary>
    /// Repetitions given to the next clip added from the dock. The stepper keeps it between 1 and
    /// 500.
    /// </summary>
    private int addCount = 1;

    /// <summary>Doldurma için seçili (DİZİ) klipler — TIKLAMA SIRASIYLA
    /// (Seçili'deki 1,2,3…). Sıra ÖNEMLİ: dizinin sırası.</summary>
    private readonly List<int> fillSelection = new();

    /// <summary>Doldur butonu: false = birebir (klipleri kendi genişliğiyle sığdığı kadar
    /// döşe); true = aralığa orantılı yay. Kullanıcının tercihi.</summary>
    private bool fillProportional = true;

    /// <summary>
    /// True only after unsaved name or duration edits. Item edits persist at once through Persist,
    /// which resets this flag.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Id of the item briefly highlighted in the rows and minimap. 0 means none; Flash resets it
    /// after 1.6 seconds.
    /// </summary>
    private int flashId;
    /// <summary>
    /// Captured by reference in BuildRenderTree; its ShowAsync gates deletes and relayout on user
    /// confirmation.
    /// </summary>
    private ConfirmDialog confirm = default!;

    /// <summary>
    /// Perimeter config the band geometry comes from (segments, cabinet width and height). When
    /// null, the page shows only the setup hint.
    /// </summary>
    private PerimeterConfig? config;
    /// <summary>
    /// Region chosen in the selector. On first load it defaults to the first Field-kind config,
    /// else the first config.
    /// </summary>
    private int? selectedConfigId;
    private Scene? selected;
    /// <summary>
    /// Scene id the JS module was last attached for. -1 forces a new attach after a scene becomes
    /// selected again.
    /// </summary>
    private int attachedFor = -1;
    /// <summary>
    /// Selection goes through navigation, so the route Id changes and OnParametersSetAsync picks
    /// the scene and resets per-scene state.
    /// </summary>
    private void Select(int id) => Nav.NavigateTo($"/scenes/{id}");
    private string? toast;
    /// <summary>
    /// Cancels the pending hide of the current toast, so a newer message gets its own full display
    /// time.
    /// </summary>
    private CancellationTokenSource? toastCts;
    private CancellationTokenSource? flashCts;
    /// <summary>
    /// Lazily imported scene-workbench.js module. It is reused across scenes and disposed in
    /// DisposeAsync.
    /// </summary>
    private IJSObjectReference? wb;
    /// <summary>
    /// Rows container and range label captured during render and passed to the JS module's attach,
    /// scrollToIndex, scrollToEdge and detach calls.
    /// </summary>
    private ElementReference rowsEl;
    private ElementReference rangeEl;
    /// <summary>
    /// Row being dragged and row under the pointer; DragRowStyle uses them to dim the source and
    /// draw a top insertion line on the target.
    /// </summary>
    private int? dragItemId;
    private int? dropTargetId;

    /// <summary>
    /// Which of the three boolean display flags ToggleFlag flips. Only GridFit changes an item's
    /// width, so only that case re-runs the layout.
    /// </summary>
    private enum SceneFlag { Center, VStretch, GridFit }

    /// <summary>
    /// Builds the page root. The workbench panes render only when a config exists; the toast and
    /// the confirm dialog render in both cases, so ShowAsync and Toast always have a target.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, L.T("page.scenes"))));
        builder.CloseComponent();
        builder.OpenComponent<SlaveLockOverlay>(4);
        builder.CloseComponent();
        builder.OpenElement(6, "h1");
        builder.AddAttribute(7, "class", "sr-only");
        builder.AddContent(8, L.T("page.scenes"));
        builder.CloseElement();

        // With no perimeter config, none of the band measures (cabinet width, totals) exist, so
        // the page links to /setup instead of the editor.
        if (config is null)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "lp-card p-md text-body-sm mt-md");
            builder.AddAttribute(11, "style", "border-color:rgb(var(--secondary) / .4)");
            builder.OpenElement(12, "strong");
            builder.AddAttribute(13, "class", "text-on-surface");
            builder.AddContent(14, L.T("scenes.no_perimeter"));
            builder.CloseElement();
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "text-on-surface-variant");
            builder.AddContent(18, L.T("scenes.no_perimeter_hint"));
            builder.AddContent(19, " ");
            builder.OpenElement(20, "a");
            builder.AddAttribute(21, "href", "/setup");
            builder.AddAttribute(22, "class", "text-primary underline");
            builder.AddContent(23, L.T("scenes.no_perimeter_link"));
            builder.CloseElement();
            builder.AddContent(24, " ");
            builder.AddContent(25, L.T("scenes.no_perimeter_suffix"));
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "lp-wb");
            BuildRail(builder);
            BuildEditor(builder);
            // The media dock needs a selected scene, because every dock action adds to or rebuilds
            // that scene's items.
            if (mediaDockOpen && selected is not null) BuildMediaDock(builder);
            builder.CloseElement();
        }

        if (toast != null)
        {
            builder.OpenElement(642, "div");
            builder.AddAttribute(643, "class", "lp-toast");
            builder.AddContent(644, toast);
            builder.CloseElement();
        }
        builder.OpenComponent<ConfirmDialog>(645);
        // Keeps the confirm field pointing at the live ConfirmDialog instance that DeleteSelected,
        // DeleteSelectedItems and RelayoutScene await.
        builder.AddComponentReferenceCapture(646, r => confirm = (ConfirmDialog)r);
        builder.CloseComponent();
    }

    // ── Sol şerit: sahne listesi ──────────────────────────────────────────────
    private void BuildRail(RenderTreeBuilder builder)
    {
        builder.OpenElement(28, "aside");
        builder.AddAttribute(29, "class", "lp-wb-pane");

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "lp-wb-head");
        builder.OpenElement(32, "span");
        builder.AddAttribute(33, "class", "font-semibold text-body-sm text-on-surface");
        builder.AddContent(34, L.T("scenes.list_title"));
        builder.CloseElement();
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "font-data-md text-[11px] text-on-surface-variant");
        builder.AddContent(38, "(");
        builder.AddContent(39, scenes.Count);
        builder.AddContent(40, ")");
        builder.CloseElement();
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "lp-hint");
        builder.AddAttribute(44, "title", L.T("scenes.intro"));
        builder.AddContent(45, "i");
        builder.CloseElement();
        builder.AddMarkupContent(46, "<div class=\"flex-1\"></div>");
        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "lp-btn lp-btn-accent !px-sm !py-[3px]");
        // CreateNew saves the scene right away so it has a database id, then navigates to it.
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNew));
        builder.AddContent(50, "+ ");
        builder.AddContent(51, L.T("btn.new"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "lp-wb-sub");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "class", "lp-input-xs");
        builder.AddAttribute(57, "placeholder", L.T("scenes.rail_filter"));
        builder.AddAttribute(58, "value", BindConverter.FormatValue(railQuery));
        // Each keystroke updates railQuery through a binder; SetUpdatesAttributeName keeps the
        // input's value in step with the field.
        builder.AddAttribute(59, "oninput", EventCallback.Factory.CreateBinder(this, v => railQuery = v, railQuery));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The region selector appears only when the multi-region flag is on and there is more than
        // one config to choose from.
        if (FeatureFlags.MultiRegion && allConfigs.Count > 1)
        {
            builder.OpenElement(60, "div");
            builder.AddAttribute(61, "class", "lp-wb-sub flex items-center gap-xs");
            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant shrink-0");
            builder.AddAttribute(64, "title", L.T("scenes.region_hint"));
            builder.AddContent(65, L.T("scenes.region_label"));
            builder.CloseElement();
            builder.OpenElement(67, "select");
            builder.AddAttribute(68, "class", "lp-input-xs");
            builder.AddAttribute(69, "value", selectedConfigId);
            // A change updates selectedConfigId and config, so the minimap and all cabinet
            // measures switch to the new region on the next render.
            builder.AddAttribute(70, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnConfigChanged));
            foreach (var c in allConfigs)
            {
                builder.OpenElement(71, "option");
                builder.AddAttribute(72, "value", c.Id);
                builder.AddContent(73, c.Name);
                builder.AddContent(74, " (");
                builder.AddContent(75, c.Kind == PerimeterKind.Field ? L.T("setup.kind_field") : L.T("home.kind_section_short"));
                builder.AddContent(76, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(77, "div");
        builder.AddAttribute(78, "class", "lp-wb-body p-xs flex flex-col");
        builder.AddAttribute(79, "style", "gap:2px");
        // RailScenes is evaluated lazily here and again for the no-match check below; both passes
        // use the same railQuery.
        foreach (var s in RailScenes())
        {
            var isSel = selected?.Id == s.Id;
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "lp-wb-item " + (isSel ? "sel" : ""));
            // The lambda captures the loop variable s, which C# gives a fresh copy on each foreach
            // iteration, so each entry navigates to its own scene.
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(s.Id)));
            builder.OpenElement(83, "span");
            builder.AddAttribute(84, "class", "flex-1 min-w-0 truncate text-[12.5px] font-semibold " + (isSel ? "text-primary" : "text-on-surface"));
            builder.AddContent(85, s.Name);
            builder.CloseElement();
            // A scene gets the on-air badge when any player state reports its id, and
            // PlayerStates.StateChanged re-renders the page when that changes.
            if (IsOnAir(s.Id))
            {
                builder.OpenElement(86, "span");
                builder.AddAttribute(87, "class", "flex items-center gap-[3px] shrink-0 text-[9.5px] font-bold text-error");
                builder.AddAttribute(88, "title", L.T("scenes.onair_hint"));
                builder.AddMarkupContent(89, "<span class=\"w-[6px] h-[6px] rounded-full bg-error\"></span>");
                builder.AddContent(90, L.T("playlists.onair_badge"));
                builder.CloseElement();
            }
            builder.OpenElement(91, "span");
            builder.AddAttribute(92, "class", "font-data-md text-[10.5px] text-on-surface-variant shrink-0");
            // A duration of 0 shows the localized manual label rather than "0s"; any other value
            // shows seconds followed by the item count.
            builder.AddContent(93, s.DurationSeconds == 0 ? L.T("common.manual") : $"{s.DurationSeconds}s");
            builder.AddMarkupContent(94, " · ");
            builder.AddContent(95, s.Items.Count);
            builder.CloseElement();
            builder.CloseElement();
        }
        // An empty scene list and a filter with no matches are told apart, so each case gets its
        // own hint.
        if (scenes.Count == 0)
        {
            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "p-md text-body-sm text-on-surface-variant/70");
            builder.AddContent(98, L.T("scenes.empty_select"));
            builder.CloseElement();
        }
        else if (!RailScenes().Any())
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "p-md text-body-sm text-on-surface-variant/70");
            builder.AddContent(101, L.T("wb.no_match"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Orta bölüm: seçili sahnenin editörü ───────────────────────────────────
    private void BuildEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(103, "section");
        builder.AddAttribute(104, "class", "lp-wb-pane");
        // The early return closes the section element opened above before returning, keeping the
        // element tree balanced.
        if (selected is null || config is null)
        {
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "flex-1 flex items-center justify-center p-lg text-body-sm text-on-surface-variant/80 text-center");
            builder.AddContent(107, L.T("scenes.empty_select"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(108, "div");
        builder.AddAttribute(109, "class", "lp-wb-head flex-wrap");
        builder.AddAttribute(110, "style", "row-gap:6px");
        builder.OpenElement(111, "input");
        builder.AddAttribute(112, "class", "lp-input-xs font-semibold");
        builder.AddAttribute(113, "style", "flex:0 1 300px;min-width:150px;font-size:13.5px");
        builder.AddAttribute(114, "value", BindConverter.FormatValue(selected.Name));
        // Name edits only mark the scene dirty; nothing reaches the database until Save or another
        // persisting action.
        builder.AddAttribute(115, "oninput", EventCallback.Factory.CreateBinder(this, v => OnNameChanged(v), selected.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(117, "span");
        builder.AddAttribute(118, "class", "font-label-caps text-[10px] tracking-[.08em] uppercase text-on-surface-variant shrink-0");
        builder.AddAttribute(119, "title", L.T("scenes.duration_tip"));
        builder.AddContent(120, L.T("scenes.col_duration"));
        builder.CloseElement();
        builder.OpenElement(122, "input");
        builder.AddAttribute(123, "type", "number");
        builder.AddAttribute(124, "min", "0");
        builder.AddAttribute(125, "class", "lp-input-xs font-data-md");
        builder.AddAttribute(126, "style", "width:62px");
        builder.AddAttribute(127, "value", BindConverter.FormatValue(selected.DurationSeconds, CultureInfo.InvariantCulture));
        // The duration binds on change with the invariant culture. OnDurationChanged raises
        // negative values to 0.
        builder.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, v => OnDurationChanged(v), selected.DurationSeconds, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(130, "<span class=\"text-[12px] text-on-surface-variant shrink-0\">s</span>");
        // The unsaved indicator reflects the dirty flag, which only name and duration edits set
        // and which Persist clears.
        if (dirty)
        {
            builder.OpenElement(131, "span");
            builder.AddAttribute(132, "class", "flex items-center gap-xs text-[11px] text-secondary shrink-0");
            builder.AddMarkupContent(133, "<span class=\"w-[6px] h-[6px] rounded-full bg-secondary\"></span>");
            builder.AddContent(134, L.T("wb.unsaved"));
            builder.CloseElement();
        }
        builder.AddMarkupContent(135, "<div class=\"flex-1\"></div>");
        builder.OpenElement(136, "button");
        builder.AddAttribute(137, "class", "lp-btn lp-btn-tertiary");
        builder.AddAttribute(138, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSelected));
        builder.AddContent(139, L.T("btn.save"));
        builder.CloseElement();
        builder.OpenElement(141, "button");
        builder.AddAttribute(142, "class", "lp-btn lp-btn-outline");
        builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloneSelected));
        builder.AddContent(144, L.T("btn.clone"));
        builder.CloseElement();
        builder.OpenElement(146, "button");
        builder.AddAttribute(147, "class", "lp-btn lp-btn-outline-danger");
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelected));
        builder.AddContent(149, L.T("btn.delete"));
        builder.CloseElement();
        builder.CloseElement();

        if (IsOnAir(selected.Id))
        {
            builder.OpenElement(150, "div");
            builder.AddAttribute(151, "class", "lp-wb-sub flex items-center gap-sm flex-wrap");
            builder.AddAttribute(152, "style", "background:rgb(var(--error) / .10);border-inline-start:3px solid rgb(var(--error))");
            builder.OpenElement(153, "span");
            builder.AddAttribute(154, "class", "flex items-center gap-xs text-[11.5px] font-bold text-error");
            builder.AddMarkupContent(155, "<span class=\"w-[7px] h-[7px] rounded-full bg-error\"></span>");
            builder.AddContent(156, L.T("playlists.onair_badge"));
            builder.CloseElement();
            builder.OpenElement(158, "span");
            builder.AddAttribute(159, "class", "text-[11px] text-on-surface-variant");
            builder.AddContent(160, L.T("scenes.onair_hint"));
            builder.CloseElement();
            builder.CloseElement();
        }

        BuildMiniMap(builder);
        BuildItemsToolbar(builder);
        BuildItemRows(builder);

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the band as a strip of percentages. Segments sit side by side by cumulative cabinet
    /// offset, pinned zones appear as outlined overlays, and each item is a clickable bar that
    /// jumps to its row.
    /// </summary>
    private void BuildMiniMap(RenderTreeBuilder builder)
    {
        if (selected is null || config is null) return;

        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "lp-wb-sub");
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "flex items-baseline gap-sm flex-wrap mb-xs");
        builder.OpenElement(165, "span");
        builder.AddAttribute(166, "class", "font-label-caps text-[10px] tracking-[.1em] uppercase text-on-surface-variant");
        builder.AddContent(167, L.T("scenes.preview_title"));
        builder.CloseElement();
        builder.OpenElement(169, "span");
        builder.AddAttribute(170, "class", "font-data-md text-[10.5px] text-on-surface-variant/80");
        builder.AddContent(171, FieldMeta());
        builder.CloseElement();
        builder.AddMarkupContent(172, "<div class=\"flex-1\"></div>");
        builder.OpenElement(173, "span");
        builder.AddAttribute(174, "class", "font-data-md text-[10.5px] text-on-surface-variant");
        // This empty span is captured as rangeEl and handed to the JS module's attach with the
        // localized rows-range text.
        builder.AddElementReferenceCapture(175, r => rangeEl = r);
        builder.CloseElement();
        builder.OpenElement(177, "span");
        builder.AddAttribute(178, "class", "font-data-md text-[10.5px] text-primary");
        builder.AddContent(179, CoverageText());
        builder.CloseElement();
        builder.CloseElement();

        // The cabinet count is raised to at least 1 so the percentage divisions below never divide
        // by zero. With 3 cabinets, the grid lines repeat every 33.3333%.
        var cabinets = Math.Max(1, TotalCabinets);
        builder.OpenElement(181, "div");
        builder.AddAttribute(182, "class", "lp-mmap");
        builder.AddAttribute(183, "style", "background-image:linear-gradient(90deg, rgba(255,255,255,.10) 1px, transparent 1px);background-size:" + Pct(100d / cabinets) + " 100%");

        var cabOffset = 0;
        var segIndex = 0;
        // Segments are laid out in Order. cabOffset is the running cabinet total, so with segments
        // of 8 and 12 cabinets the second starts at 8/20 = 40% and is 60% wide.
        foreach (var seg in config.Segments.OrderBy(s => s.Order))
        {
            var left = Pct(cabOffset * 100d / cabinets);
            var width = Pct(seg.CabinetCount * 100d / cabinets);
            // Even and odd segments alternate between two tints so neighbouring segments can be
            // told apart.
            var bg = segIndex % 2 == 0 ? "rgba(56,189,248,.12)" : "rgba(250,204,21,.12)";
            builder.OpenElement(184, "div");
            builder.AddAttribute(185, "title", $"{SegName(seg)} · {seg.CabinetCount} {L.T("scenes.cabinet_word")}");
            builder.AddAttribute(186, "style", $"position:absolute;top:0;bottom:0;left:{left};width:{width};background:{bg};border-right:1px solid rgba(255,255,255,.45);overflow:hidden");
            builder.OpenElement(187, "span");
            builder.AddAttribute(188, "style", "position:absolute;left:3px;top:0;font-size:8.5px;line-height:11px;color:#e2e8f0;white-space:nowrap;text-shadow:0 1px 2px #000");
            builder.AddContent(189, SegName(seg));
            builder.AddMarkupContent(190, " · ");
            builder.AddContent(191, seg.CabinetCount);
            builder.CloseElement();
            builder.CloseElement();
            cabOffset += seg.CabinetCount;
            segIndex++;
        }

        // Pinned zones are added before the item bars, so they sit underneath them in the
        // absolutely positioned stack, and pointer-events:none keeps them from catching clicks.
        foreach (var pin in selected.Items.Where(i => i.Pinned))
        {
            var pm = mediaLookup.GetValueOrDefault(pin.MediaAssetId);
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "title", $"{L.T("scenes.pinned_badge")} · {pm?.OriginalFileName} · {L.T("scenes.panel_word")} {PanelStartOf(pin)}–{PanelEndOf(pin, pm)}");
            builder.AddAttribute(194, "style", $"position:absolute;top:0;bottom:0;left:{BandLeft(pin)};width:{BandWidthPct(pin, pm)};background:rgba(245,158,11,.14);border-inline:1px solid #f59e0b;pointer-events:none");
            builder.CloseElement();
        }

        var barIndex = 0;
        foreach (var item in OrderedItems())
        {
            var im = mediaLookup.GetValueOrDefault(item.MediaAssetId);
            // The index is taken before the missing-media skip. Bar numbers and JumpTo targets
            // therefore match the row numbers even when an item's media is missing.
            var idx = barIndex++;
            if (im is null) continue;
            // The hue comes from the item's Order: Order 3 gives 3*137 = 411, and 411 % 360 = 51.
            // Pinned bars use a fixed amber instead.
            var hue = item.Order * 137 % 360;
            var barBg = item.Pinned ? "#f59e0b" : $"hsl({hue},60%,45%)";
            // The flashed item is drawn fully opaque; every other bar is slightly transparent.
            var opacity = flashId == item.Id ? "1" : ".78";
            builder.OpenElement(195, "div");
            builder.AddAttribute(196, "title", $"#{idx + 1} {im.OriginalFileName} · {L.T("scenes.panel_word")} {PanelStartOf(item)}–{PanelEndOf(item, im)} — {L.T("scenes.mmap_click")}");
            // idx is a fresh local on each iteration, so every bar's click lambda jumps to its own
            // row.
            builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpTo(idx)));
            builder.AddAttribute(198, "style", $"position:absolute;top:11px;bottom:3px;left:{BandLeft(item)};width:{BandWidthPct(item, im)};background:{barBg};opacity:{opacity};border-radius:2px;cursor:pointer");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "flex justify-between items-center mt-[3px] font-data-md text-[10px] text-on-surface-variant/70");
        builder.OpenElement(202, "span");
        builder.AddContent(203, L.T("scenes.cab_short"));
        builder.AddContent(204, " 1");
        builder.CloseElement();
        builder.OpenElement(206, "span");
        builder.AddAttribute(207, "class", "flex items-center gap-xs text-secondary");
        builder.AddMarkupContent(208, "<span class=\"inline-block w-[7px] h-[10px] rounded-[1px] bg-secondary\"></span>");
        builder.AddContent(209, L.T("scenes.pinned_zone"));
        builder.CloseElement();
        builder.OpenElement(211, "span");
        builder.AddContent(212, L.T("scenes.cab_short"));
        builder.AddContent(213, " ");
        builder.AddContent(214, TotalCabinets);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Toolbar above the rows: item count, bulk-selection chip with Delete and Clear, go-to box,
    /// top and bottom jumps, and the media dock toggle.
    /// </summary>
    private void BuildItemsToolbar(RenderTreeBuilder builder)
    {
        if (selected is null) return;

        builder.OpenElement(215, "div");
        builder.AddAttribute(216, "class", "flex items-center gap-xs flex-wrap px-sm py-xs");
        builder.AddAttribute(217, "style", "row-gap:6px");
        builder.OpenElement(218, "span");
        builder.AddAttribute(219, "class", "font-semibold text-body-sm text-on-surface");
        builder.AddContent(220, L.T("scenes.items_title"));
        builder.CloseElement();
        builder.OpenElement(222, "span");
        builder.AddAttribute(223, "class", "font-data-md text-[11px] text-on-surface-variant");
        builder.AddContent(224, "(");
        builder.AddContent(225, selected.Items.Count);
        builder.AddContent(226, ")");
        builder.CloseElement();
        // The selection chip shows only while rows are ticked. Its Delete goes through
        // DeleteSelectedItems, which skips pinned rows.
        if (selIds.Count > 0)
        {
            builder.OpenElement(227, "span");
            builder.AddAttribute(228, "class", "flex items-center gap-xs rounded-lg border border-primary/40 bg-primary/10 ps-sm pe-[5px] py-[3px]");
            builder.OpenElement(229, "span");
            builder.AddAttribute(230, "class", "font-data-md text-[11px] text-primary");
            builder.AddContent(231, string.Format(L.T("wb.selected"), selIds.Count));
            builder.CloseElement();
            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "class", "px-xs py-[2px] rounded text-[11px] font-bold text-error bg-error-container/30 hover:bg-error-container/50");
            builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSelectedItems));
            builder.AddContent(236, L.T("btn.delete"));
            builder.CloseElement();
            builder.OpenElement(238, "button");
            builder.AddAttribute(239, "class", "px-xs py-[2px] rounded text-[11px] text-on-surface-variant hover:text-on-surface");
            // Clearing selIds here re-renders through the event callback, which unticks every row
            // checkbox.
            builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => selIds.Clear()));
            builder.AddContent(241, L.T("wb.clear"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.AddMarkupContent(242, "<div class=\"flex-1\"></div>");
        builder.OpenElement(243, "span");
        builder.AddAttribute(244, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant shrink-0");
        builder.AddContent(245, L.T("wb.goto"));
        builder.CloseElement();
        builder.OpenElement(247, "input");
        builder.AddAttribute(248, "class", "lp-input-xs font-data-md");
        builder.AddAttribute(249, "style", "width:58px");
        builder.AddAttribute(250, "placeholder", "…");
        builder.AddAttribute(251, "title", L.T("wb.goto_tip"));
        // Key presses go to GotoKeyDown, which acts only on Enter; the text itself is kept by the
        // oninput binder below.
        builder.AddAttribute(252, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, GotoKeyDown));
        builder.AddAttribute(253, "value", BindConverter.FormatValue(gotoText));
        builder.AddAttribute(254, "oninput", EventCallback.Factory.CreateBinder(this, v => gotoText = v, gotoText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(256, "button");
        builder.AddAttribute(257, "class", "lp-icon-btn-sm");
        builder.AddAttribute(258, "title", L.T("wb.jump_top"));
        builder.AddAttribute(259, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpEdge(false)));
        builder.AddMarkupContent(260, "<span class=\"material-symbols-outlined\" style=\"font-size:17px\">vertical_align_top</span>");
        builder.CloseElement();
        builder.OpenElement(262, "button");
        builder.AddAttribute(263, "class", "lp-icon-btn-sm");
        builder.AddAttribute(264, "title", L.T("wb.jump_bottom"));
        builder.AddAttribute(265, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpEdge(true)));
        builder.AddMarkupContent(266, "<span class=\"material-symbols-outlined\" style=\"font-size:17px\">vertical_align_bottom</span>");
        builder.CloseElement();
        builder.OpenElement(268, "button");
        builder.AddAttribute(269, "class", "lp-btn lp-btn-accent");
        builder.AddAttribute(270, "title", L.T("scenes.toggle_media"));
        builder.AddAttribute(271, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => mediaDockOpen = !mediaDockOpen));
        builder.AddMarkupContent(272, "<span class=\"material-symbols-outlined\" style=\"font-size:17px\">add</span>");
        builder.AddContent(273, L.T("scenes.add_media"));
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the column header and one grid row per item in Order. A row holds the selection
    /// checkbox, the 1-based number, media info and badges, the start and end cabinets (editable
    /// only when pinned), repetitions, the C/V/G flags, then pin, move and remove buttons.
    /// </summary>
    private void BuildItemRows(RenderTreeBuilder builder)
    {
        if (selected is null) return;

        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "lp-scn-xwrap");
        builder.OpenElement(276, "div");
        builder.AddAttribute(277, "class", "lp-scn-xinner");

        builder.OpenElement(278, "div");
        builder.AddAttribute(279, "class", "lp-scn-grid lp-scn-head");
        builder.OpenElement(280, "input");
        builder.AddAttribute(281, "type", "checkbox");
        builder.AddAttribute(282, "class", "w-[13px] h-[13px] accent-primary cursor-pointer m-0");
        // The header checkbox is checked only when every item is selected; ToggleAllSelected
        // selects all or clears all.
        builder.AddAttribute(283, "checked", AllSelected);
        builder.AddAttribute(284, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAllSelected));
        builder.CloseElement();
        builder.AddMarkupContent(286, "<div>#</div>");
        builder.OpenElement(287, "div");
        builder.AddContent(288, L.T("scenes.col_media"));
        builder.CloseElement();
        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "title", L.T("scenes.col_start_cab_tip"));
        builder.AddContent(292, L.T("scenes.col_start_cab"));
        builder.CloseElement();
        builder.OpenElement(294, "div");
        builder.AddAttribute(295, "title", L.T("scenes.col_range_tip"));
        builder.AddContent(296, L.T("scenes.col_range"));
        builder.CloseElement();
        builder.OpenElement(298, "div");
        builder.AddContent(299, L.T("scenes.col_rep"));
        builder.CloseElement();
        builder.OpenElement(301, "div");
        builder.AddAttribute(302, "title", L.T("scenes.col_flags_tip"));
        builder.AddContent(303, L.T("scenes.col_flags"));
        builder.CloseElement();
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "text-end");
        builder.AddContent(307, L.T("scenes.col_pin_actions"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(309, "div");
        builder.AddAttribute(310, "class", "lp-wb-body");
        // The row count is exposed as data-rows on the element the JS module gets as rowsEl.
        builder.AddAttribute(311, "data-rows", selected.Items.Count);
        builder.AddElementReferenceCapture(312, r => rowsEl = r);
        if (selected.Items.Count == 0)
        {
            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "flex flex-col items-center gap-xs py-xl px-md text-center");
            builder.OpenElement(315, "span");
            builder.AddAttribute(316, "class", "text-body-sm font-semibold text-on-surface-variant");
            builder.AddContent(317, L.T("scenes.no_items"));
            builder.CloseElement();
            builder.OpenElement(319, "span");
            builder.AddAttribute(320, "class", "text-[12px] text-on-surface-variant/70");
            builder.AddContent(321, L.T("scenes.no_items_hint"));
            builder.CloseElement();
            builder.CloseElement();
        }

        var rowCounter = 0;
        foreach (var row in OrderedItems())
        {
            var media = mediaLookup.GetValueOrDefault(row.MediaAssetId);
            // rowIndex is the 0-based position in Order. It drives the displayed number, the
            // disabled state of the move buttons and the fallback render key.
            var rowIndex = rowCounter++;
            var isSel = selIds.Contains(row.Id);
            builder.OpenElement(322, "div");
            builder.AddAttribute(323, "class", $"lp-scn-grid lp-scn-row {(isSel ? "sel" : "")} {(row.Pinned ? "pinned" : "")} {(flashId == row.Id ? "flash" : "")}");
            // The row is draggable. dragenter records the hover target and drop reorders through
            // DropOn.
            builder.AddAttribute(324, "draggable", "true");
            builder.AddAttribute(325, "style", DragRowStyle(row.Id));
            builder.AddAttribute(326, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => DragStart(row.Id)));
            builder.AddAttribute(327, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, DragEnd));
            builder.AddAttribute(328, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => dropTargetId = row.Id));
            // Preventing the default on dragover is what lets the browser fire drop on this row;
            // the drop default is also suppressed.
            builder.AddEventPreventDefaultAttribute(329, "ondragover", true);
            builder.AddAttribute(330, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => DropOn(row.Id)));
            builder.AddEventPreventDefaultAttribute(331, "ondrop", true);
            // Items not yet saved have Id 0, so they get distinct negative keys from their index
            // (-1, -2, ...) to keep every key in the list unique.
            builder.SetKey(row.Id == 0 ? -(rowIndex + 1) : row.Id);

            builder.OpenElement(332, "input");
            builder.AddAttribute(333, "type", "checkbox");
            builder.AddAttribute(334, "class", "w-[13px] h-[13px] accent-primary cursor-pointer m-0");
            builder.AddAttribute(335, "checked", isSel);
            // The change value is a bool for checkboxes; anything else is treated as unticked.
            builder.AddAttribute(336, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleRowSelected(row.Id, e.Value is bool on && on)));
            builder.CloseElement();

            builder.OpenElement(338, "span");
            builder.AddAttribute(339, "class", "font-data-md text-[11px] text-on-surface-variant");
            builder.AddAttribute(340, "title", L.T("common.drag_hint"));
            builder.AddContent(341, rowIndex + 1);
            builder.CloseElement();

            builder.OpenElement(343, "div");
            builder.AddAttribute(344, "class", "flex items-center gap-xs min-w-0 pe-sm");
            if (media?.ThumbnailFileName != null)
            {
                builder.OpenElement(345, "img");
                // The thumbnail URL carries the normalized file's SHA-256 as a query value, so a
                // re-normalized asset gets a new URL.
                builder.AddAttribute(346, "src", "/media/" + media.ThumbnailFileName + "?v=" + media.NormalizedSha256);
                builder.AddAttribute(347, "class", "rounded-[4px] object-cover shrink-0 border border-white/10");
                builder.AddAttribute(348, "style", "width:42px;height:23px");
                builder.AddAttribute(349, "alt");
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(350, "<span class=\"rounded-[4px] shrink-0 lp-led border border-white/10\" style=\"width:42px;height:23px\"></span>");
            }
            builder.OpenElement(351, "div");
            builder.AddAttribute(352, "class", "min-w-0");
            builder.OpenElement(353, "div");
            builder.AddAttribute(354, "class", "flex items-center gap-xs min-w-0");
            builder.OpenElement(355, "span");
            builder.AddAttribute(356, "class", "text-[12.5px] font-semibold text-on-surface truncate");
            builder.AddContent(357, media?.OriginalFileName ?? "?");
            builder.CloseElement();
            if (row.Pinned)
            {
                builder.OpenElement(358, "span");
                builder.AddAttribute(359, "class", "shrink-0 rounded border border-secondary/60 text-secondary font-label-caps text-[9px] leading-none px-[5px] py-[2px]");
                builder.AddContent(360, L.T("scenes.pinned_badge"));
                builder.CloseElement();
            }
            if (media is not null && media.Kind == MediaKind.LiveStream)
            {
                builder.OpenElement(361, "span");
                builder.AddAttribute(362, "class", "lp-chip lp-chip-qa shrink-0");
                builder.AddMarkupContent(363, "<span class=\"w-1.5 h-1.5 rounded-full bg-error\"></span>");
                builder.AddContent(364, L.T("media.live_badge"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "flex items-center gap-xs mt-[1px]");
            if (media is not null)
            {
                builder.OpenElement(368, "span");
                builder.AddAttribute(369, "class", "font-data-md text-[10px] text-on-surface-variant/80");
                builder.AddContent(370, media.WidthPx);
                builder.AddMarkupContent(371, "×");
                builder.AddContent(372, media.HeightPx);
                builder.CloseElement();
                // The fit badge, if any, reports a width that is not a whole number of cabinets, a
                // height that differs from the cabinet height, or a good fit. Live streams get no
                // badge.
                if (FitBadge(media) is { } badge)
                {
                    builder.OpenElement(373, "span");
                    builder.AddAttribute(374, "class", "lp-chip " + badge.Css + " !py-0 !text-[9px]");
                    builder.AddAttribute(375, "title", badge.Tip);
                    builder.AddContent(376, badge.Label);
                    builder.CloseElement();
                }
            }
            // The off-band chip marks an item whose end (OffsetX plus span) passes the band width.
            if (IsOffBand(row, media))
            {
                builder.OpenElement(377, "span");
                builder.AddAttribute(378, "class", "lp-chip lp-chip-qa !py-0 !text-[9px]");
                builder.AddAttribute(379, "title", L.T("scenes.off_band_tip"));
                builder.AddContent(380, L.T("scenes.off_band"));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Only pinned rows take a typed start cabinet. For unpinned rows, RebuildLayout
            // decides the start and it is shown read-only.
            if (row.Pinned)
            {
                builder.OpenElement(381, "input");
                builder.AddAttribute(382, "type", "number");
                builder.AddAttribute(383, "min", "1");
                builder.AddAttribute(384, "max", Math.Max(1, TotalCabinets));
                builder.AddAttribute(385, "class", "lp-input-xs font-data-md");
                builder.AddAttribute(386, "style", "width:72px");
                builder.AddAttribute(387, "title", L.T("scenes.col_start_cab_tip"));
                builder.AddAttribute(388, "value", BindConverter.FormatValue(PanelStartOf(row), CultureInfo.InvariantCulture));
                // SetPanelStart clamps the value so the item's current cabinet span still fits the
                // band before it moves the item.
                builder.AddAttribute(389, "onchange", EventCallback.Factory.CreateBinder(this, v => SetPanelStart(row, v), PanelStartOf(row), CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(390, "span");
                builder.AddAttribute(391, "class", "font-data-md text-[11.5px] text-on-surface-variant");
                builder.AddAttribute(392, "title", L.T("scenes.col_start_cab_tip"));
                builder.AddContent(393, PanelStartOf(row));
                builder.CloseElement();
            }

            builder.OpenElement(394, "div");
            builder.AddAttribute(395, "class", "min-w-0 pe-xs");
            if (row.Pinned)
            {
                builder.OpenElement(396, "div");
                builder.AddAttribute(397, "class", "flex items-center gap-[3px]");
                builder.AddMarkupContent(398, "<span class=\"font-data-md text-[11px] text-on-surface-variant\">–</span>");
                builder.OpenElement(399, "input");
                builder.AddAttribute(400, "type", "number");
                builder.AddAttribute(401, "min", "1");
                builder.AddAttribute(402, "max", Math.Max(1, TotalCabinets));
                builder.AddAttribute(403, "class", "lp-input-xs font-data-md");
                builder.AddAttribute(404, "style", "width:68px");
                builder.AddAttribute(405, "title", L.T("scenes.col_range_tip"));
                builder.AddAttribute(406, "value", BindConverter.FormatValue(PanelEndOf(row, media), CultureInfo.InvariantCulture));
                // SetPanelEnd keeps the start and rescales StretchWidthPx to cover cabinets start
                // through end.
                builder.AddAttribute(407, "onchange", EventCallback.Factory.CreateBinder(this, v => SetPanelEnd(row, v), PanelEndOf(row, media), CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.OpenElement(409, "span");
                builder.AddAttribute(410, "class", "material-symbols-outlined text-secondary shrink-0");
                builder.AddAttribute(411, "style", "font-size:14px");
                builder.AddAttribute(412, "title", L.T("scenes.pin_locked"));
                builder.AddContent(413, "lock");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(414, "div");
                builder.AddAttribute(415, "class", "font-data-md text-[11.5px] text-on-surface-variant");
                builder.AddContent(416, PanelStartOf(row));
                builder.AddMarkupContent(417, "–");
                builder.AddContent(418, PanelEndOf(row, media));
                builder.CloseElement();
            }
            builder.OpenElement(419, "div");
            builder.AddAttribute(420, "class", "font-data-md text-[9.5px] text-on-surface-variant/60 truncate");
            // The pixel extent below the cabinet range is OffsetX to OffsetX plus the full span,
            // repetitions included.
            builder.AddContent(421, PxTip(row, media));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(423, "input");
            builder.AddAttribute(424, "type", "number");
            builder.AddAttribute(425, "min", "1");
            builder.AddAttribute(426, "class", "lp-input-xs font-data-md");
            builder.AddAttribute(427, "style", "width:48px");
            // Pinned items always have one repetition, set by the pin and range setters, so the
            // input is disabled for them.
            builder.AddAttribute(428, "disabled", row.Pinned);
            builder.AddAttribute(429, "title", row.Pinned ? L.T("scenes.pin_reps_locked") : L.T("scenes.col_repeat"));
            builder.AddAttribute(430, "value", BindConverter.FormatValue(row.Repetitions, CultureInfo.InvariantCulture));
            builder.AddAttribute(431, "onchange", EventCallback.Factory.CreateBinder(this, v => SetRepetitions(row, v), row.Repetitions, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.OpenElement(433, "div");
            builder.AddAttribute(434, "class", "flex gap-[4px]");
            builder.OpenElement(435, "button");
            builder.AddAttribute(436, "class", "lp-flag " + (row.Centerable ? "on" : ""));
            builder.AddAttribute(437, "title", L.T("scenes.col_center_tip"));
            builder.AddAttribute(438, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlag(row, SceneFlag.Center)));
            builder.AddContent(439, "C");
            builder.CloseElement();
            builder.OpenElement(441, "button");
            builder.AddAttribute(442, "class", "lp-flag " + (row.StretchVertically ? "on" : ""));
            builder.AddAttribute(443, "title", L.T("scenes.col_vstretch_tip"));
            builder.AddAttribute(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlag(row, SceneFlag.VStretch)));
            builder.AddContent(445, "V");
            builder.CloseElement();
            builder.OpenElement(447, "button");
            builder.AddAttribute(448, "class", "lp-flag " + (row.StretchToCabinetGrid ? "on" : ""));
            builder.AddAttribute(449, "title", L.T("scenes.col_gridfit_tip"));
            builder.AddAttribute(450, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFlag(row, SceneFlag.GridFit)));
            builder.AddContent(451, "G");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(453, "div");
            builder.AddAttribute(454, "class", "flex gap-[2px] justify-end items-center");
            builder.OpenElement(455, "button");
            builder.AddAttribute(456, "class", "lp-flag lp-flag-pin " + (row.Pinned ? "on" : "") + " me-[4px]");
            builder.AddAttribute(457, "title", L.T("scenes.pin_toggle_tip"));
            // The pin button passes the inverse of the current state; pinning snaps the item to
            // whole cabinets first.
            builder.AddAttribute(458, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePinned(row, !row.Pinned)));
            builder.AddContent(459, "PIN");
            builder.CloseElement();
            builder.OpenElement(461, "button");
            builder.AddAttribute(462, "class", "lp-icon-btn-sm");
            // Up is disabled on the first row and down on the last, matching the bounds check
            // inside MoveItem.
            builder.AddAttribute(463, "disabled", rowIndex == 0);
            builder.AddAttribute(464, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItem(row, -1)));
            builder.AddMarkupContent(465, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_upward</span>");
            builder.CloseElement();
            builder.OpenElement(467, "button");
            builder.AddAttribute(468, "class", "lp-icon-btn-sm");
            builder.AddAttribute(469, "disabled", rowIndex == selected.Items.Count - 1);
            builder.AddAttribute(470, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveItem(row, 1)));
            builder.AddMarkupContent(471, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_downward</span>");
            builder.CloseElement();
            builder.OpenElement(473, "button");
            builder.AddAttribute(474, "class", "lp-icon-btn-sm danger");
            builder.AddAttribute(475, "title", L.T("btn.delete"));
            builder.AddAttribute(476, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(row)));
            builder.AddMarkupContent(477, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">close</span>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Sağ dock: medya ekleme / doldurma ─────────────────────────────────────
    private void BuildMediaDock(RenderTreeBuilder builder)
    {
        builder.OpenElement(478, "aside");
        builder.AddAttribute(479, "class", "lp-wb-pane lp-wb-dock");
        builder.OpenElement(480, "div");
        builder.AddAttribute(481, "class", "lp-wb-head");
        builder.OpenElement(482, "span");
        builder.AddAttribute(483, "class", "font-semibold text-body-sm text-on-surface");
        builder.AddContent(484, L.T("scenes.add_media"));
        builder.CloseElement();
        builder.OpenElement(486, "span");
        builder.AddAttribute(487, "class", "text-[11px] text-on-surface-variant/80");
        builder.AddContent(488, L.T("scenes.dock_hint"));
        builder.CloseElement();
        builder.AddMarkupContent(489, "<div class=\"flex-1\"></div>");
        builder.OpenElement(490, "button");
        builder.AddAttribute(491, "class", "lp-icon-btn-sm");
        builder.AddAttribute(492, "title", L.T("common.close"));
        builder.AddAttribute(493, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => mediaDockOpen = false));
        builder.AddMarkupContent(494, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">close</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Only normalized media can be placed. Without any, the dock shows a link to the media
        // page instead of the controls.
        if (!allMedia.Any(m => m.NormalizationCompleted))
        {
            builder.OpenElement(495, "div");
            builder.AddAttribute(496, "class", "p-md text-body-sm text-on-surface-variant");
            builder.AddContent(497, L.T("scenes.no_media"));
            builder.AddContent(498, " ");
            builder.OpenElement(499, "a");
            builder.AddAttribute(500, "href", "/media");
            builder.AddAttribute(501, "class", "text-primary underline");
            builder.AddContent(502, L.T("scenes.no_media_link"));
            builder.CloseElement();
            builder.AddContent(503, " ");
            builder.AddContent(504, L.T("scenes.no_media_suffix"));
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(505, "div");
        builder.AddAttribute(506, "class", "lp-wb-sub flex items-center gap-xs");
        builder.OpenElement(507, "input");
        builder.AddAttribute(508, "class", "lp-input-xs");
        builder.AddAttribute(509, "placeholder", L.T("scenes.add_search"));
        builder.AddAttribute(510, "value", BindConverter.FormatValue(addSearch));
        builder.AddAttribute(511, "oninput", EventCallback.Factory.CreateBinder(this, v => addSearch = v, addSearch));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.OpenElement(513, "div");
        builder.AddAttribute(514, "class", "flex items-center rounded-lg border border-outline-variant overflow-hidden shrink-0");
        builder.AddAttribute(515, "title", L.T("scenes.add_count_tip"));
        builder.OpenElement(516, "button");
        builder.AddAttribute(517, "class", "lp-step");
        // The stepper keeps addCount between 1 and 500, which becomes the Repetitions of the next
        // added item.
        builder.AddAttribute(518, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => addCount = Math.Max(1, addCount - 1)));
        builder.AddMarkupContent(519, "−");
        builder.CloseElement();
        builder.OpenElement(521, "span");
        builder.AddAttribute(522, "class", "w-[30px] text-center font-data-md text-[12px]");
        builder.AddContent(523, addCount);
        builder.CloseElement();
        builder.OpenElement(525, "button");
        builder.AddAttribute(526, "class", "lp-step");
        builder.AddAttribute(527, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => addCount = Math.Min(500, addCount + 1)));
        builder.AddContent(528, "+");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(529, "div");
        builder.AddAttribute(530, "class", "lp-wb-sub");
        builder.OpenElement(531, "div");
        builder.AddAttribute(532, "class", "rounded-[9px] border border-outline-variant bg-surface-container-lowest p-xs");
        builder.OpenElement(533, "div");
        builder.AddAttribute(534, "class", "flex items-center gap-xs flex-wrap");
        builder.AddAttribute(535, "style", "row-gap:4px");
        builder.OpenElement(536, "span");
        builder.AddAttribute(537, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant");
        builder.AddContent(538, L.T("scenes.fill_title"));
        builder.CloseElement();
        builder.OpenElement(540, "span");
        builder.AddAttribute(541, "class", "font-data-md text-[10.5px] text-on-surface-variant/80");
        // The sequence summary shows how many clips are in the fill sequence, or a localized none
        // text when it is empty.
        builder.AddContent(542, fillSelection.Count > 0 ? string.Format(L.T("scenes.seq_info"), fillSelection.Count) : L.T("scenes.seq_none"));
        builder.CloseElement();
        builder.AddMarkupContent(543, "<div class=\"flex-1\"></div>");
        if (fillSelection.Count > 0)
        {
            builder.OpenElement(544, "button");
            builder.AddAttribute(545, "class", "text-[11px] text-on-surface-variant hover:text-on-surface");
            builder.AddAttribute(546, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => fillSelection.Clear()));
            builder.AddContent(547, L.T("scenes.fill_clear"));
            builder.CloseElement();
        }
        builder.OpenElement(548, "button");
        builder.AddAttribute(549, "class", "lp-btn lp-btn-accent !px-sm !py-[3px] !text-[11.5px] ms-auto");
        // Fill stays disabled until at least one clip has been clicked into the sequence.
        builder.AddAttribute(550, "disabled", fillSelection.Count == 0);
        builder.AddAttribute(551, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, FillScene));
        builder.AddContent(552, L.T("scenes.fill_button"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(554, "label");
        builder.AddAttribute(555, "class", "flex items-center gap-xs mt-xs cursor-pointer");
        builder.AddAttribute(556, "title", L.T("scenes.fill_proportional_tip"));
        builder.OpenElement(557, "input");
        builder.AddAttribute(558, "type", "checkbox");
        builder.AddAttribute(559, "class", "w-4 h-4 accent-primary cursor-pointer");
        // The checkbox's checked state comes from fillProportional and writes back through a bool
        // binder on change.
        builder.AddAttribute(560, "checked", BindConverter.FormatValue(fillProportional));
        builder.AddAttribute(561, "onchange", EventCallback.Factory.CreateBinder(this, v => fillProportional = v, fillProportional));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.OpenElement(563, "span");
        builder.AddAttribute(564, "class", "text-[11px] text-on-surface-variant");
        builder.AddContent(565, L.T("scenes.fill_proportional"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(567, "div");
        builder.AddAttribute(568, "class", "text-[11px] leading-snug text-on-surface-variant/70 mt-[3px]");
        builder.AddContent(569, L.T("scenes.fill_hint"));
        builder.CloseElement();

        builder.OpenElement(571, "div");
        builder.AddAttribute(572, "class", "flex items-center gap-xs flex-wrap mt-xs pt-xs border-t border-outline-variant");
        builder.AddAttribute(573, "style", "row-gap:4px");
        // LayoutStale returns a localized reason when items run past the band or a free region has
        // at least one cabinet of unused width, and null otherwise.
        var stale = LayoutStale();
        if (stale != null)
        {
            builder.OpenElement(574, "span");
            builder.AddAttribute(575, "class", "lp-chip lp-chip-qa !text-[10.5px]");
            builder.AddAttribute(576, "title", L.T("scenes.relayout_stale_tip"));
            builder.AddMarkupContent(577, "<span class=\"material-symbols-outlined\" style=\"font-size:12px\">error</span>");
            builder.AddContent(578, stale);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(579, "span");
            builder.AddAttribute(580, "class", "font-data-md text-[10.5px] text-on-surface-variant/80");
            builder.AddContent(581, L.T("scenes.relayout_ok"));
            builder.CloseElement();
        }
        builder.OpenElement(582, "button");
        // The Relayout button turns into the accent style while the layout is reported as stale,
        // to draw attention to it.
        builder.AddAttribute(583, "class", "lp-btn " + (stale != null ? "lp-btn-accent" : "lp-btn-ghost") + " !px-sm !py-[3px] !text-[11.5px] ms-auto");
        // Relayout needs at least one item; with only pinned items it reports that there is
        // nothing to lay out.
        builder.AddAttribute(584, "disabled", selected is null || selected.Items.Count == 0);
        builder.AddAttribute(585, "title", L.T("scenes.relayout_tip"));
        builder.AddAttribute(586, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RelayoutScene));
        builder.AddMarkupContent(587, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">auto_fix_high</span>");
        builder.AddContent(588, L.T("scenes.relayout"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(589, "div");
        builder.AddAttribute(590, "class", "lp-wb-body p-xs");
        foreach (var m in FilteredMedia())
        {
            // The media id is copied to a local so each thumbnail's click lambda toggles its own
            // clip.
            var mid = m.Id;
            // FillOrder gives the clip's 1-based place in the fill sequence, or null when it is
            // not in it. A non-null value draws the highlighted border and the number badge.
            var fillNo = FillOrder(mid);
            builder.OpenElement(591, "div");
            builder.AddAttribute(592, "class", "grid items-center gap-xs p-[6px] rounded-[9px] hover:bg-surface-container-high");
            builder.AddAttribute(593, "style", "grid-template-columns:64px minmax(0,1fr) auto");
            builder.OpenElement(594, "div");
            builder.AddAttribute(595, "class", "relative shrink-0 cursor-pointer");
            builder.AddAttribute(596, "style", "width:64px;height:36px");
            builder.AddAttribute(597, "title", L.T("scenes.fill_select"));
            builder.AddAttribute(598, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFillSelect(mid)));
            builder.OpenElement(599, "div");
            builder.AddAttribute(600, "class", "w-full h-full rounded-[6px] overflow-hidden lp-led border");
            builder.AddAttribute(601, "style", "border-color:" + (fillNo.HasValue ? "rgb(var(--primary))" : "rgba(255,255,255,.12)"));
            if (m.ThumbnailFileName != null)
            {
                builder.OpenElement(602, "img");
                builder.AddAttribute(603, "src", "/media/" + m.ThumbnailFileName + "?v=" + m.NormalizedSha256);
                builder.AddAttribute(604, "class", "w-full h-full object-cover");
                builder.AddAttribute(605, "alt");
                builder.CloseElement();
            }
            builder.CloseElement();
            if (fillNo.HasValue)
            {
                builder.OpenElement(606, "span");
                builder.AddAttribute(607, "class", "absolute -top-[6px] -left-[6px] w-[18px] h-[18px] rounded-full bg-primary text-on-primary font-data-md text-[10px] font-bold flex items-center justify-center ring-2 ring-surface-container");
                builder.AddContent(608, fillNo);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(610, "div");
            builder.AddAttribute(611, "class", "min-w-0");
            builder.OpenElement(612, "div");
            builder.AddAttribute(613, "class", "text-[12.5px] font-semibold text-on-surface truncate");
            builder.AddAttribute(614, "title", m.OriginalFileName);
            builder.AddContent(615, m.OriginalFileName);
            builder.CloseElement();
            builder.OpenElement(617, "div");
            builder.AddAttribute(618, "class", "flex items-center gap-xs mt-[2px]");
            builder.OpenElement(619, "span");
            builder.AddAttribute(620, "class", "font-data-md text-[10.5px] text-on-surface-variant/80");
            builder.AddContent(621, m.WidthPx);
            builder.AddMarkupContent(622, "×");
            builder.AddContent(623, m.HeightPx);
            builder.AddMarkupContent(624, " · ");
            // CabinetsOf rounds the clip width up to whole cabinets: 400 px at 192 px per cabinet
            // is 3.
            builder.AddContent(625, CabinetsOf(m));
            builder.AddContent(626, " ");
            builder.AddContent(627, L.T("scenes.cabinet_word"));
            builder.CloseElement();
            if (FitBadge(m) is { } badge)
            {
                builder.OpenElement(628, "span");
                builder.AddAttribute(629, "class", "lp-chip " + badge.Css + " !py-0 !text-[9px]");
                builder.AddAttribute(630, "title", badge.Tip);
                builder.AddContent(631, badge.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(633, "button");
            builder.AddAttribute(634, "class", "lp-btn lp-btn-accent !p-0 shrink-0");
            builder.AddAttribute(635, "style", "width:30px;height:30px");
            builder.AddAttribute(636, "title", L.T("scenes.add_one"));
            // Adding from the dock appends one item with addCount repetitions, scrolls to the end
            // and shows a toast naming the file.
            builder.AddAttribute(637, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddItemFromDock(m)));
            builder.AddMarkupContent(638, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">add</span>");
            builder.CloseElement();
            builder.CloseElement();
        }
        // FilteredMedia is evaluated a second time here to decide whether to show the no-match
        // hint.
        if (!FilteredMedia().Any())
        {
            builder.OpenElement(639, "div");
            builder.AddAttribute(640, "class", "p-md text-body-sm text-on-surface-variant/70 text-center");
            builder.AddContent(641, L.T("scenes.add_no_match"));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to the three service events; DisposeAsync removes the same handlers.
    /// </summary>
    protected override void OnInitialized()
    {
        L.CultureChanged += OnCultureChanged;
        PlayerStates.StateChanged += OnAirChanged;
        Sync.ContentSynced += OnContentSynced;
    }

    /// <summary>
    /// The events may be raised off the renderer's context, so re-rendering is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    private void OnAirChanged() => InvokeAsync(StateHasChanged);

    /// <summary>İçerik başka kaynaktan senkronlandı — kaydedilmemiş düzenleme yoksa
    /// EF önbelleği temizlenip sahneler/medya yeniden yüklenir; her durumda toast gösterilir.</summary>
    private void OnContentSynced(string reason)
    {
        _ = InvokeAsync(async () =>
        {
            try
            {
                // With unsaved name or duration edits the reload is skipped, so the user's work is
                // kept; the toast still tells them content changed.
                if (!dirty)
                {
                    Db.ChangeTracker.Clear();
                    await OnParametersSetAsync();
                }
                Toast(L.T("red.content_updated_toast"));
                StateHasChanged();
            }
            catch (Exception) { }
        });
    }

    /// <summary>
    /// Runs on every route change and on sync reloads. It reloads configs, scenes and media, picks
    /// the config and the scene, and resets per-scene UI state when the selected scene changes.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Leaving a scene with unsaved edits drops those edits from the tracker, so the reload
        // does not hand back the modified instances.
        if (dirty && selected?.Id != Id) Db.ChangeTracker.Clear();
        // Configs and media are read untracked because the page never writes them; scenes and
        // items are tracked because the editor changes and saves them.
        allConfigs = await Db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments)
            .OrderBy(c => c.Kind).ThenBy(c => c.Id).ToListAsync();
        // The config choice is kept across reloads. Only the first load picks a default: the first
        // Field-kind config, else the first config.
        if (selectedConfigId is null)
            selectedConfigId = (allConfigs.FirstOrDefault(c => c.Kind == PerimeterKind.Field) ?? allConfigs.FirstOrDefault())?.Id;
        // If the remembered id no longer exists, the first config is used; with no configs at all,
        // config stays null and the setup hint renders.
        config = allConfigs.FirstOrDefault(c => c.Id == selectedConfigId) ?? allConfigs.FirstOrDefault();
        scenes = await Db.Scenes.Include(s => s.Items).OrderBy(s => s.Name).ToListAsync();
        allMedia = await Db.MediaAssets.AsNoTracking().OrderByDescending(m => m.UploadedAt).ToListAsync();
        mediaLookup = allMedia.ToDictionary(m => m.Id);

        var prevId = selected?.Id;
        // A route id that matches no scene leaves selected null, which shows the empty-selection
        // prompt.
        selected = Id is { } sid ? scenes.FirstOrDefault(s => s.Id == sid) : null;
        // Başka bir sahneye geçildiyse eski seçimin kalıntılarını sıfırla.
        if (selected?.Id != prevId)
        {
            selIds.Clear();
            flashId = 0;
            dirty = false;
        }
    }

    /// <summary>
    /// Attaches the JS workbench once per selected scene, after the elements it needs exist in the
    /// DOM. attachedFor is set only after a successful attach, so a failed attempt is retried on
    /// the next render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (selected is null)
        {
            attachedFor = -1;
            return;
        }
        if (attachedFor == selected.Id) return;
        try
        {
            // The module is imported on first use and kept for later scenes.
            // InvalidOperationException covers JS interop being unavailable, such as during
            // prerendering.
            wb ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/scene-workbench.js");
            await wb.InvokeVoidAsync("attach", rowsEl, rangeEl, L.T("wb.rows_range"));
            attachedFor = selected.Id;
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    private IEnumerable<Scene> RailScenes()
    {
        if (!string.IsNullOrWhiteSpace(railQuery))
            return scenes.Where(s => s.Name.Contains(railQuery.Trim(), StringComparison.OrdinalIgnoreCase));
        return scenes;
    }

    /// <summary>
    /// Returns a new list sorted by Order, or an empty list when no scene is selected. Callers can
    /// reorder or index it without touching selected.Items.
    /// </summary>
    private List<SceneItem> OrderedItems() => selected?.Items.OrderBy(i => i.Order).ToList() ?? new();

    /// <summary>
    /// Saves all tracked changes, clears dirty and then passes the scene id and name to
    /// PlayoutCommands. If SaveChangesAsync throws, dirty stays set and playout is not notified.
    /// </summary>
    private async Task Persist()
    {
        await Db.SaveChangesAsync();
        dirty = false;
        if (selected != null) await Cmd.SceneChanged(selected.Id, selected.Name);
    }

    /// <summary>Bu sahne o an çalan grupta mı (canlı olarak — UI için).</summary>
    private bool IsOnAir(int sceneId) =>
        PlayerStates.States.Values.Any(st => st.SceneId == sceneId);

    /// <summary>
    /// Null is stored as an empty name, and any edit marks the scene dirty for the Save button.
    /// </summary>
    private void OnNameChanged(string value) { if (selected is null) return; selected.Name = value ?? ""; dirty = true; }
    private void OnDurationChanged(int value) { if (selected is null) return; selected.DurationSeconds = Math.Max(0, value); dirty = true; }

    /// <summary>
    /// A non-blank Label wins; otherwise the localized position name is used, and an unknown
    /// position yields an empty string.
    /// </summary>
    private string SegName(Segment s)
    {
        var d = s.Position switch { SegmentPosition.FrontLong => L.T("setup.pos_front"), SegmentPosition.BackLong => L.T("setup.pos_back"), SegmentPosition.LeftShort => L.T("setup.pos_left"), SegmentPosition.RightShort => L.T("setup.pos_right"), _ => null };
        return string.IsNullOrWhiteSpace(s.Label) ? (d ?? "") : s.Label!;
    }

    /// <summary>
    /// A non-numeric value is ignored. Otherwise the config is switched without reloading scenes,
    /// and the minimap and cabinet measures follow on the next render.
    /// </summary>
    private void OnConfigChanged(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var id))
        {
            selectedConfigId = id;
            config = allConfigs.FirstOrDefault(c => c.Id == id);
        }
    }

    private async Task CreateNew()
    {
        // A new scene starts with the localized default name, a 10-second duration and no items.
        var s = new Scene { Name = L.T("scenes.new_default"), DurationSeconds = 10 };
        Db.Scenes.Add(s);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Scene, "log.scene_created", $"#{s.Id} \"{s.Name}\"");
        Nav.NavigateTo($"/scenes/{s.Id}");
    }

    /// <summary>
    /// Stamps UpdatedAt, then Persist saves every pending change, including item edits not yet
    /// flushed. Finally it logs the item count and duration and shows the saved toast.
    /// </summary>
    private async Task SaveSelected()
    {
        if (selected is null) return;
        selected.UpdatedAt = DateTimeOffset.UtcNow;
        await Persist();
        SysLog.Info(SystemLogCategory.Scene, "log.scene_saved", $"#{selected.Id} \"{selected.Name}\" · {selected.Items.Count} klip · {selected.DurationSeconds} sn");
        Toast(L.T("common.saved"));
    }

    /// <summary>
    /// Counts the distinct playlists that use the scene so the confirm text can warn about them,
    /// then deletes those playlist entries along with the scene in one save. A failure is logged
    /// and shown as a toast with the exception message.
    /// </summary>
    private async Task DeleteSelected()
    {
        if (selected is null) return;
        try
        {
            // Sahne bir playlist'te kullanılıyorsa sessizce silmeyelim — kullanıcı ne olacağını bilsin.
            var usedBy = await Db.PlaylistItems.Where(pi => pi.SceneId == selected.Id).ToListAsync();
            // Several entries in one playlist count once: two entries in playlist 4 and one in
            // playlist 7 give 2.
            var playlistCount = usedBy.Select(pi => pi.PlaylistId).Distinct().Count();
            var msg = playlistCount > 0
                ? string.Format(L.T("scenes.delete_confirm_used"), selected.Name, playlistCount)
                : string.Format(L.T("scenes.delete_confirm"), selected.Name);
            if (!await confirm.ShowAsync(msg, danger: true)) return;

            if (usedBy.Count > 0) Db.PlaylistItems.RemoveRange(usedBy);
            Db.Scenes.Remove(selected);
            await Db.SaveChangesAsync();
            SysLog.Warn(SystemLogCategory.Scene, "log.scene_deleted", $"#{selected.Id} \"{selected.Name}\"" + (playlistCount > 0 ? $" · {playlistCount} playlist'ten de çıkarıldı" : ""));
            Nav.NavigateTo("/scenes");
        }
        catch (Exception ex)
        {
            SysLog.Error(SystemLogCategory.Scene, "log.delete_failed", $"Sahne #{selected?.Id} — {ex.Message}");
            Toast(L.T("scenes.delete_failed") + " " + ex.Message);
        }
    }

    /// <summary>
    /// Copies the scene name with a copy suffix, the duration and every item field shown here into
    /// new entities, saves them to get ids, then navigates to the copy.
    /// </summary>
    private async Task CloneSelected()
    {
        if (selected is null) return;
        var clone = new Scene
        {
            Name = selected.Name + " " + L.T("scenes.copy_suffix"),
            DurationSeconds = selected.DurationSeconds,
            Items = selected.Items.Select(i => new SceneItem
            {
                MediaAssetId = i.MediaAssetId, Order = i.Order, OffsetX = i.OffsetX,
                Repetitions = i.Repetitions, StretchWidthPx = i.StretchWidthPx, Pinned = i.Pinned,
                Centerable = i.Centerable, StretchVertically = i.StretchVertically, StretchToCabinetGrid = i.StretchToCabinetGrid,
            }).ToList(),
        };
        Db.Scenes.Add(clone);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Scene, "log.scene_cloned", $"#{selected.Id} \"{selected.Name}\" → #{clone.Id} \"{clone.Name}\"");
        Nav.NavigateTo($"/scenes/{clone.Id}");
    }

    /// <summary>
    /// Appends after the highest Order (0 for an empty scene), lets RebuildLayout place it in the
    /// free regions, then saves. The item's database id exists only after Persist, which is why
    /// Flash comes last.
    /// </summary>
    private async Task AddItem(MediaAsset media)
    {
        if (selected is null) return;
        // DefaultIfEmpty(-1) makes the first item's Order 0; with Orders 0, 1 and 4 the next is 5.
        var nextOrder = selected.Items.Select(i => i.Order).DefaultIfEmpty(-1).Max() + 1;
        var added = new SceneItem
        {
            MediaAssetId = media.Id, Order = nextOrder, OffsetX = 0,
            Repetitions = Math.Max(1, addCount),
            Centerable = false, StretchVertically = false,
        };
        selected.Items.Add(added);
        RebuildLayout();
        await Persist();
        SysLog.Info(SystemLogCategory.Scene, "log.scene_item_added", $"sahne #{selected.Id} \"{selected.Name}\" ← {media.OriginalFileName}" + (added.Repetitions > 1 ? $" ×{added.Repetitions}" : ""));
        Flash(added.Id);
    }

    /// <summary>Kütüphane dock'undan ekleme: listenin sonuna kaydırır ve eklenen
    /// medyayı toast ile bildirir.</summary>
    private async Task AddItemFromDock(MediaAsset media)
    {
        await AddItem(media);
        await JumpEdge(toEnd: true);
        Toast(string.Format(L.T("scenes.added_toast"), media.OriginalFileName));
    }

    /// <summary>
    /// Removes one item from the scene and from the context, then renumbers Order to 0..n-1 so the
    /// move and drag logic sees consecutive positions. Layout is rebuilt before saving; a failure
    /// is logged and shown as a toast.
    /// </summary>
    private async Task RemoveItem(SceneItem item)
    {
        if (selected is null) return;
        try
        {
            selIds.Remove(item.Id);
            SysLog.Info(SystemLogCategory.Scene, "log.scene_item_removed", $"sahne #{selected.Id} \"{selected.Name}\" → klip #{item.MediaAssetId} (sıra {item.Order})");
            selected.Items.Remove(item);
            Db.SceneItems.Remove(item);
            // Closing the gap: Orders 0, 1, 3 after removing 2 become 0, 1, 2.
            var i = 0; foreach (var it in selected.Items.OrderBy(it => it.Order)) it.Order = i++;   // boşluğu kapat
            RebuildLayout();
            await Persist();
        }
        catch (Exception ex)
        {
            SysLog.Error(SystemLogCategory.Scene, "log.delete_failed", "Sahne klibi — " + ex.Message);
            Toast(L.T("scenes.delete_failed") + " " + ex.Message);
        }
    }

    /// <summary>Seçili klipleri toplu siler; pinli öğeler kalır. Kalanlar sırayla yeniden
    /// numaralandırılıp boş bölgelere yeniden yayılır.</summary>
    private async Task DeleteSelectedItems()
    {
        // Pinned items are kept out of the victims, so a selection made only of pinned rows shows
        // a toast instead of a confirm dialog.
        if (selected is null || selIds.Count == 0) return;
        var victims = selected.Items.Where(i => selIds.Contains(i.Id) && !i.Pinned).ToList();
        if (victims.Count == 0) { Toast(L.T("scenes.sel_none_deletable")); return; }
        if (!await confirm.ShowAsync(string.Format(L.T("scenes.sel_delete_confirm"), victims.Count), danger: true)) return;

        foreach (var v in victims)
        {
            selected.Items.Remove(v);
            if (v.Id != 0) Db.SceneItems.Remove(v);   // id'siz (henüz işlenmemiş) ise yalnız çıkar — EF aynı nesneyle exception atmasın
        }
        // The survivors are renumbered before RebuildLayout, which walks the flow items in Order.
        var order = 0; foreach (var it in selected.Items.OrderBy(it => it.Order)) it.Order = order++;
        RebuildLayout();                              // ← boşluklara yayar
        await Persist();
        selIds.Clear();                               // seçim bitti
        SysLog.Warn(SystemLogCategory.Scene, "log.scene_items_removed", $"sahne #{selected.Id} \"{selected.Name}\" · {victims.Count} klip");
        Toast(string.Format(L.T("scenes.sel_deleted"), victims.Count));
    }

    /// <summary>
    /// Swaps the Order values of the item and its neighbour in the sorted list. Direction is -1 for
    /// up and +1 for down, and a move past either end returns without change.
    /// </summary>
    private async Task MoveItem(SceneItem item, int direction)
    {
        if (selected is null) return;
        var items = OrderedItems();
        var idx = items.IndexOf(item);
        var newIdx = idx + direction;
        if (newIdx < 0 || newIdx >= items.Count) return;
        (items[idx].Order, items[newIdx].Order) = (items[newIdx].Order, items[idx].Order);
        RebuildLayout();
        await Persist();
    }

    // ── Çoklu seçim ───────────────────────────────────────────────────────────

    private bool AllSelected => selected is not null && selected.Items.Count > 0 && selIds.Count == selected.Items.Count;
    private void ToggleRowSelected(int id, bool on) { if (on) selIds.Add(id); else selIds.Remove(id); }
    /// <summary>
    /// When everything is selected, a click clears the selection; otherwise it adds every item's
    /// id.
    /// </summary>
    private void ToggleAllSelected()
    {
        if (selected is null) return;
        if (AllSelected) selIds.Clear();
        else foreach (var i in selected.Items) selIds.Add(i.Id);
    }

    // ── Gezinme ───────────────────────────────────────────────────────────────

    private async Task JumpTo(int index)
    {
        var items = OrderedItems();
        if (index < 0 || index >= items.Count) return;
        Flash(items[index].Id);
        if (wb is null) return;
        try { await wb.InvokeVoidAsync("scrollToIndex", rowsEl, index); }
        catch (JSException) { }
    }

    /// <summary>
    /// Without a loaded module this does nothing; JS errors are swallowed, so a failed scroll never
    /// breaks the calling action.
    /// </summary>
    private async Task JumpEdge(bool toEnd)
    {
        if (wb is null) return;
        try { await wb.InvokeVoidAsync("scrollToEdge", rowsEl, toEnd); }
        catch (JSException) { }
    }

    /// <summary>
    /// The box is 1-based, so typing 5 jumps to index 4, and non-numeric text is ignored.
    /// </summary>
    private async Task GotoKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Enter") return;
        if (int.TryParse(gotoText, out var n)) await JumpTo(n - 1);
    }

    /// <summary>
    /// Highlights an item for 1.6 seconds. Cancelling the previous token makes a new flash replace
    /// the old one rather than be cut short by the old timer. The highlight shows on the next
    /// render, which the triggering event handler causes.
    /// </summary>
    private void Flash(int itemId)
    {
        flashId = itemId;
        flashCts?.Cancel();
        flashCts = new CancellationTokenSource();
        var token = flashCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1600, token);
                // The reset goes through InvokeAsync because the delay runs on a thread-pool task,
                // away from the renderer's context.
                await InvokeAsync(() => { flashId = 0; StateHasChanged(); });
            }
            catch (TaskCanceledException) { }
        });
    }

    /// <summary>
    /// Shows a message for 2.8 seconds. It renders at once because it is also called from the sync
    /// handler and after awaited saves; a newer toast cancels the older toast's hide timer.
    /// </summary>
    private void Toast(string message)
    {
        toast = message;
        toastCts?.Cancel();
        toastCts = new CancellationTokenSource();
        var token = toastCts.Token;
        StateHasChanged();
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(2800, token);
                await InvokeAsync(() => { toast = null; StateHasChanged(); });
            }
            catch (TaskCanceledException) { }
        });
    }

    // ── Doldurma / yeniden yayma ──────────────────────────────────────────────

    private int? FillOrder(int mediaId)
    {
        var i = fillSelection.IndexOf(mediaId);
        return i >= 0 ? i + 1 : null;
    }

    private void ToggleFillSelect(int mediaId)
    {
        // Remove returns false when the clip was not in the list, so one click adds it at the end
        // and a second click takes it out.
        if (!fillSelection.Remove(mediaId)) fillSelection.Add(mediaId);
    }

    /// <summary>
    /// Fills the free regions with the clicked clip sequence, using the mode from the checkbox. The
    /// sequence is cleared only when something was added, so after a failed fill the user can
    /// change the mode and try again.
    /// </summary>
    private async Task FillScene()
    {
        if (fillSelection.Count == 0) return;
        var count = fillSelection.Count;
        var added = await FillFreeRegionsAsync(fillSelection, fillProportional);
        if (added > 0)
        {
            fillSelection.Clear();
            SysLog.Info(SystemLogCategory.Scene, "log.scene_filled",
                $"sahne #{selected?.Id} \"{selected?.Name}\" · {count} klipten {added} kopya" + $" · {(fillProportional ? "orantılı" : "birebir")}");
            Toast(string.Format(L.T("scenes.fill_added"), added));
        }
    }

    /// <summary>
    /// Rebuilds the flow from its own clips. The cycle is the distinct media ids of the unpinned
    /// items in Order of first appearance, so A, B, A, C gives A, B, C. Unlike FillScene it always
    /// fills proportionally.
    /// </summary>
    private async Task RelayoutScene()
    {
        if (selected is null || config is null) return;
        var flow = selected.Items.Where(i => !i.Pinned).OrderBy(i => i.Order).ToList();
        var cycle = flow.Select(i => i.MediaAssetId).Distinct().ToList();
        if (cycle.Count == 0) { Toast(L.T("scenes.relayout_nothing")); return; }
        // The confirm text reports the flow item count, the number of distinct clips and how many
        // pinned items stay where they are.
        var pinnedCount = selected.Items.Count - flow.Count;
        var msg = string.Format(L.T("scenes.relayout_confirm"), flow.Count, cycle.Count, pinnedCount);
        if (!await confirm.ShowAsync(msg)) return;

        var added = await FillFreeRegionsAsync(cycle, true);
        if (added > 0)
        {
            SysLog.Info(SystemLogCategory.Scene, "log.scene_relayout", $"sahne #{selected.Id} \"{selected.Name}\" · {cycle.Count} klipten {added} kopya · {pinnedCount} sabit korundu");
            Toast(string.Format(L.T("scenes.relayout_done"), added));
        }
    }

    /// <summary>Pinli olmayan tüm öğeleri kaldırır ve boş bölgeleri verilen klip dizisiyle
    /// (birebir döşeme ya da orantılı) yeniden doldurur. Eklenen kopya sayısını döner.</summary>
    private async Task<int> FillFreeRegionsAsync(IEnumerable<int> cycleMediaIds, bool proportional)
    {
        if (selected is null || config is null) return 0;
        var clips = cycleMediaIds.Select(id => mediaLookup.GetValueOrDefault(id))
            .Where(m => m != null && m.WidthPx > 0)
            .Select(m => m!)
            .ToList();
        if (clips.Count == 0) return 0;
        // Without a positive band width there is nothing to fill, and the scene is left untouched.
        if (BandWidth <= 0) return 0;

        // Every unpinned item is removed up front and kept in removed, so the free regions below
        // depend only on the pinned items.
        var removed = selected.Items.Where(i => !i.Pinned).ToList();
        foreach (var it in removed)
        {
            selected.Items.Remove(it);
            // Items with Id 0 have never been saved, so they are only taken out of the collection,
            // not marked as deleted.
            if (it.Id != 0) Db.SceneItems.Remove(it);
        }
        selIds.Clear();

        // The pinned intervals (OffsetX to OffsetX plus span) and the band width go to
        // SceneLayout.FreeRegions, and each returned pair is filled from its start to its end.
        var regions = FreeRegions();
        var nextOrder = selected.Items.Select(i => i.Order).DefaultIfEmpty(-1).Max() + 1;
        var totalWidth = clips.Sum(c => c.WidthPx);
        var added = 0;
        foreach (var (start, end) in regions)
        {
            var len = end - start;
            if (len <= 0 || totalWidth <= 0) continue;
            // One-to-one tiling places clips at their own width, cycling through the sequence
            // until the next one would pass the region end. With region 0–1000 and clips of 384
            // and 192 px it places 384, 192, 384 (x = 960) and stops, because 960 + 192 > 1000.
            if (!proportional)
            {
                var x = start;
                var k = 0;
                var guard = 0;
                // The loop also stops after 100000 iterations.
                while (guard++ < 100000)
                {
                    var clip = clips[k % clips.Count];
                    if (x + clip.WidthPx > end) break;
                    selected.Items.Add(NewFillItem(clip, nextOrder++, x, 0));
                    x += clip.WidthPx;
                    k++;
                    added++;
                }
            }
            else
            {
                // Proportional mode asks SceneLayout.ProportionalWidths for per-copy widths
                // covering the region length. Copies cycle through the clips, are placed back to
                // back, and store their width as StretchWidthPx.
                var widths = SceneLayout.ProportionalWidths(len, clips.Select(c => c.WidthPx).ToList());
                var x = start;
                for (var k = 0; k < widths.Length; k++)
                {
                    selected.Items.Add(NewFillItem(clips[k % clips.Count], nextOrder++, x, widths[k]));
                    x += widths[k];
                    added++;
                }
            }
        }

        // When nothing fit, the removed items go back. Setting already-saved ones to Unchanged
        // cancels their pending delete, so the scene is saved as it was and a band-full toast is
        // shown.
        if (added == 0)
        {
            foreach (var it in removed)
            {
                selected.Items.Add(it);
                if (it.Id != 0) Db.Entry(it).State = EntityState.Unchanged;
            }
            await Persist();
            Toast(L.T("scenes.fill_band_full"));
            return 0;
        }
        // New items get Orders by position, so row order follows the strip from left to right.
        RenumberByPosition();
        await Persist();
        return added;
    }

    /// <summary>Düzen bozuksa (bant dışına taşan ya da en az bir kabin boş kalan bölge) açıklama, değilse null.</summary>
    private string? LayoutStale()
    {
        if (selected is null || config is null || BandWidth <= 0) return null;
        if (selected.Items.Count == 0) return null;
        var flow = selected.Items.Where(i => !i.Pinned).ToList();
        if (flow.Count == 0) return null;

        var off = flow.Count(i => IsOffBand(i, mediaLookup.GetValueOrDefault(i.MediaAssetId)));
        if (off > 0) return string.Format(L.T("scenes.relayout_stale_off"), off);

        var minGap = Math.Max(1, CabW);
        foreach (var (start, end) in FreeRegions())
        {
            var len = end - start;
            if (len <= 0) continue;
            // An item counts toward a region when its start lies inside it; its whole span is
            // added even if it runs past the region end.
            var used = flow.Where(i => i.OffsetX >= start && i.OffsetX < end)
                .Sum(i => SpanOf(i, mediaLookup.GetValueOrDefault(i.MediaAssetId)));
            if (len - used >= minGap)
                return string.Format(L.T("scenes.relayout_stale_gap"), (len - used) / Math.Max(1, CabW));
        }
        return null;
    }

    /// <summary>
    /// Fill items take the fill's width (0 in one-to-one mode, so the media width applies), one
    /// repetition and all flags off.
    /// </summary>
    private SceneItem NewFillItem(MediaAsset clip, int order, int offsetX, int width) => new()
    {
        MediaAssetId = clip.Id, Order = order, OffsetX = offsetX, Repetitions = 1,
        StretchWidthPx = width, Pinned = false, Centerable = false, StretchVertically = false,
    };

    /// <summary>
    /// Renumbers Order to follow OffsetX, pinned items included, with the old Order breaking ties
    /// between items at the same offset.
    /// </summary>
    private void RenumberByPosition()
    {
        if (selected is null) return;
        var i = 0;
        foreach (var it in selected.Items.OrderBy(x => x.OffsetX).ThenBy(x => x.Order).ToList()) it.Order = i++;
    }

    private IEnumerable<MediaAsset> FilteredMedia()
    {
        // Only normalized media is offered, further narrowed by a trimmed, case-insensitive
        // file-name match.
        IEnumerable<MediaAsset> list = allMedia.Where(m => m.NormalizationCompleted);
        if (!string.IsNullOrWhiteSpace(addSearch))
        {
            var s = addSearch.Trim();
            list = list.Where(m => m.OriginalFileName.Contains(s, StringComparison.OrdinalIgnoreCase));
        }
        return list;
    }

    /// <summary>Pinli olmayan öğeleri sırasıyla boş bölgelere ardışık yerleştirir; sığmayan
    /// öğe sonraki bölgeye geçer, bölge kalmazsa bandın ötesine taşar.</summary>
    private void RebuildLayout()
    {
        if (selected is null || config is null) return;
        var regions = FreeRegions();
        var flow = selected.Items.Where(i => !i.Pinned).OrderBy(i => i.Order).ToList();
        if (flow.Count == 0) return;
        var band = BandWidth;

        // With no free region (pinned items cover the band), every flow item is stacked from the
        // band end onward.
        if (regions.Count == 0)
        {
            var x = Math.Max(band, 0);
            foreach (var it in flow)
            {
                it.OffsetX = x;
                x += SpanOf(it, mediaLookup.GetValueOrDefault(it.MediaAssetId));
            }
            return;
        }

        var r = 0;
        var cursor = regions[0].Item1;
        foreach (var it in flow)
        {
            var span = SpanOf(it, mediaLookup.GetValueOrDefault(it.MediaAssetId));
            // A zero-width item, such as one with missing media and no stretch, sits at the cursor
            // without using any space.
            if (span <= 0)
            {
                it.OffsetX = cursor;
                continue;
            }
            // Example: regions 0–960 and 1344–3840 with two 576 px items. The first lands at 0;
            // 576 + 576 > 960, so the second skips to 1344. After the last region, the cursor
            // moves to at least the band end.
            while (r < regions.Count && cursor + span > regions[r].Item2)
            {
                r++;
                if (r < regions.Count) cursor = regions[r].Item1;
                else cursor = Math.Max(cursor, band);
            }
            it.OffsetX = cursor;
            cursor += span;
        }
    }

    // ── Pin / panel aralığı / bayraklar ───────────────────────────────────────

    private async Task TogglePinned(SceneItem it, bool pinned)
    {
        it.Pinned = pinned;
        if (pinned && CabW > 0 && TotalCabinets > 0)
        {
            var m = mediaLookup.GetValueOrDefault(it.MediaAssetId);
            var span = PanelSpanOf(it, m);
            var start = Math.Clamp(PanelStartOf(it), 1, TotalCabinets);
            if (start + span - 1 > TotalCabinets) span = Math.Max(1, TotalCabinets - start + 1);
            // OffsetX and StretchWidthPx are set to whole multiples of the cabinet width, which is
            // what lets PanelStartOf and PanelEndOf report exact cabinets for pinned items.
            it.OffsetX = (start - 1) * CabW;
            it.StretchWidthPx = span * CabW;
            it.Repetitions = 1;
        }
        RebuildLayout();
        await Persist();
        Toast(pinned
            ? string.Format(L.T("scenes.pinned_toast"), PanelStartOf(it), PanelEndOf(it, mediaLookup.GetValueOrDefault(it.MediaAssetId)))
            : L.T("scenes.unpinned_toast"));
    }

    /// <summary>
    /// Keeps the item's cabinet span and moves its start; the range is clamped so the span still
    /// fits. With 20 cabinets and a 3-cabinet span, any entry above 18 becomes 18. It does nothing
    /// when there are no cabinets.
    /// </summary>
    private async Task SetPanelStart(SceneItem it, int panel)
    {
        if (CabW <= 0 || TotalCabinets <= 0) return;
        var span = PanelSpanOf(it, mediaLookup.GetValueOrDefault(it.MediaAssetId));
        panel = Math.Clamp(panel, 1, Math.Max(1, TotalCabinets - span + 1));
        it.OffsetX = (panel - 1) * CabW;
        it.StretchWidthPx = span * CabW;
        it.Repetitions = 1;
        RebuildLayout();
        await Persist();
    }

    /// <summary>
    /// Keeps the start cabinet and sets the width to cover cabinets start through the given end. An
    /// end before the start is raised to the start (one cabinet), and an end past the band is
    /// lowered to the last cabinet.
    /// </summary>
    private async Task SetPanelEnd(SceneItem it, int panel)
    {
        if (CabW <= 0 || TotalCabinets <= 0) return;
        var start = PanelStartOf(it);
        panel = Math.Clamp(panel, start, TotalCabinets);
        it.StretchWidthPx = (panel - start + 1) * CabW;
        it.Repetitions = 1;
        RebuildLayout();
        await Persist();
    }

    /// <summary>
    /// Values below 1 become 1. Repetitions multiply the span, so the flow layout is rebuilt.
    /// </summary>
    private async Task SetRepetitions(SceneItem it, int reps)
    {
        it.Repetitions = Math.Max(1, reps);
        RebuildLayout();
        await Persist();
    }

    /// <summary>
    /// Every toggle is saved at once; only GridFit re-runs the layout, because the C and V flags
    /// leave the width unchanged.
    /// </summary>
    private async Task ToggleFlag(SceneItem it, SceneFlag flag)
    {
        switch (flag)
        {
            case SceneFlag.Center:
                it.Centerable = !it.Centerable;
                break;
            case SceneFlag.VStretch:
                it.StretchVertically = !it.StretchVertically;
                break;
            case SceneFlag.GridFit:
                it.StretchToCabinetGrid = !it.StretchToCabinetGrid;
                RebuildLayout();
                break;
        }
        await Persist();
    }

    // ── Ölçüler ───────────────────────────────────────────────────────────────

    private int EffectiveWidthOf(SceneItem it, MediaAsset? m)
    {
        if (it.StretchWidthPx > 0) return it.StretchWidthPx;
        if (m is null) return 0;
        if (!it.StretchToCabinetGrid || config is null || config.CabinetWidthPx <= 0) return m.WidthPx;
        return (int)Math.Ceiling((double)m.WidthPx / config.CabinetWidthPx) * config.CabinetWidthPx;
    }

    /// <summary>
    /// Repetitions below 1 count as one, so a 384 px item with 3 repetitions spans 1152 px.
    /// </summary>
    private int SpanOf(SceneItem it, MediaAsset? m) => EffectiveWidthOf(it, m) * Math.Max(1, it.Repetitions);

    /// <summary>
    /// A non-positive cabinet width becomes 0, which the cabinet helpers use to fall back to
    /// cabinet 1 or 0 counts instead of dividing by zero.
    /// </summary>
    private int CabW => config is null || config.CabinetWidthPx <= 0 ? 0 : config.CabinetWidthPx;

    /// <summary>
    /// Sum of the segments' cabinet counts; 0 without a config.
    /// </summary>
    private int TotalCabinets => config?.Segments.Sum(s => s.CabinetCount) ?? 0;

    /// <summary>
    /// Band width in pixels: 20 cabinets × 192 px = 3840.
    /// </summary>
    private int BandWidth => TotalCabinets * CabW;

    /// <summary>
    /// 1-based cabinet holding the item's start: OffsetX 400 with 192 px cabinets gives 400 / 192 =
    /// 2, so cabinet 3.
    /// </summary>
    private int PanelStartOf(SceneItem it) => CabW <= 0 ? 1 : it.OffsetX / CabW + 1;

    /// <summary>
    /// Last cabinet touched, rounded up and never before the start. OffsetX 384 with span 576 ends
    /// at 960, and 960 / 192 gives cabinet 5, so the range is 3–5.
    /// </summary>
    private int PanelEndOf(SceneItem it, MediaAsset? m)
    {
        if (CabW <= 0) return 1;
        var span = SpanOf(it, m);
        if (span <= 0) return PanelStartOf(it);
        return Math.Max(PanelStartOf(it), (int)Math.Ceiling((double)(it.OffsetX + span) / CabW));
    }

    /// <summary>
    /// Span in whole cabinets, rounded half away from zero and at least 1: 480 px at 192 px is 2.5,
    /// which becomes 3.
    /// </summary>
    private int PanelSpanOf(SceneItem it, MediaAsset? m)
    {
        if (CabW <= 0) return 1;
        var span = SpanOf(it, m);
        if (span > 0) return Math.Max(1, (int)Math.Round((double)span / CabW, MidpointRounding.AwayFromZero));
        return 1;
    }

    private string PxTip(SceneItem it, MediaAsset? m) => $"{it.OffsetX}–{it.OffsetX + SpanOf(it, m)} px";

    private int CabinetsOf(MediaAsset m) => CabW <= 0 ? 0 : (int)Math.Ceiling((double)m.WidthPx / CabW);

    /// <summary>
    /// Off band means the item ends past the band width; without a band nothing counts as off band.
    /// </summary>
    private bool IsOffBand(SceneItem it, MediaAsset? m)
    {
        var band = BandWidth;
        return band > 0 && it.OffsetX + SpanOf(it, m) > band;
    }

    private List<(int, int)> FreeRegions()
    {
        if (selected is null) return new List<(int, int)>();
        return SceneLayout.FreeRegions(BandWidth, selected.Items.Where(i => i.Pinned)
            .Select(i => (i.OffsetX, i.OffsetX + SpanOf(i, mediaLookup.GetValueOrDefault(i.MediaAssetId)))));
    }

    /// <summary>
    /// Checks in order: no media or config gives no badge, live streams give none, then a width
    /// that is not a whole number of cabinets, then a height that differs from the cabinet height,
    /// else the good-fit badge. A 400 px wide clip at 192 px per cabinet gets the width warning
    /// before its height is checked.
    /// </summary>
    private (string Css, string Label, string Tip)? FitBadge(MediaAsset? m)
    {
        if (m is null || config is null) return null;
        if (m.Kind == MediaKind.LiveStream) return null;
        if (config.CabinetWidthPx > 0 && m.WidthPx % config.CabinetWidthPx != 0)
            return ("lp-chip-qa", L.T("scenes.fit_width_bad"), L.T("scenes.fit_width_bad_tip"));
        if (m.HeightPx != config.CabinetHeightPx)
            return ("lp-chip-paused", L.T("scenes.fit_height_bad"), L.T("scenes.fit_height_bad_tip"));
        return ("lp-chip-live", L.T("scenes.fit_ok"), L.T("scenes.fit_ok_tip"));
    }

    /// <summary>
    /// Invariant culture keeps the decimal point in CSS regardless of UI culture, and up to four
    /// decimals are kept: 100/3 becomes "33.3333%".
    /// </summary>
    private static string Pct(double v) => v.ToString("0.####", CultureInfo.InvariantCulture) + "%";

    private string BandLeft(SceneItem it)
    {
        if (BandWidth <= 0) return "0%";
        return Pct(Math.Clamp(it.OffsetX * 100d / BandWidth, 0d, 100d));
    }

    /// <summary>
    /// The width is clamped to the room left of the band end, so overflowing items stop at 100%.
    /// Tiny items get at least 0.25% (or whatever room remains) so their bars stay visible.
    /// </summary>
    private string BandWidthPct(SceneItem it, MediaAsset? m)
    {
        if (BandWidth <= 0) return "0%";
        var left = Math.Clamp(it.OffsetX * 100d / BandWidth, 0d, 100d);
        var room = 100d - left;
        if (room <= 0d) return "0%";
        var width = SpanOf(it, m) * 100d / BandWidth;
        return Pct(Math.Clamp(width, Math.Min(0.25, room), room));
    }

    /// <summary>
    /// Summary such as "20 cabinets · 3840 × 128 px · 1 cabinet = 192 px", using the localized
    /// cabinet word.
    /// </summary>
    private string FieldMeta()
    {
        if (config is null) return "";
        return $"{TotalCabinets} {L.T("scenes.cabinet_word")} · {BandWidth} × {config.CabinetHeightPx} px · 1 {L.T("scenes.cabinet_word")} = {CabW} px";
    }

    /// <summary>
    /// Marks every cabinet from each item's start to end, clipped to the band, and counts the
    /// marked ones. With 13 of 20 covered, the text reports 65%.
    /// </summary>
    private string CoverageText()
    {
        if (selected is null || TotalCabinets <= 0) return "";
        var covered = new bool[TotalCabinets];
        foreach (var it in selected.Items)
        {
            var m = mediaLookup.GetValueOrDefault(it.MediaAssetId);
            var from = Math.Max(1, PanelStartOf(it));
            var to = Math.Min(TotalCabinets, PanelEndOf(it, m));
            for (var p = from; p <= to; p++) covered[p - 1] = true;
        }
        var count = covered.Count(x => x);
        return string.Format(L.T("scenes.coverage"), (int)Math.Round(count * 100d / TotalCabinets));
    }

    // ── Sürükle-bırak ─────────────────────────────────────────────────────────

    private string DragRowStyle(int id) =>
        "cursor:grab;"
        + (dragItemId == id ? "opacity:.4;" : "")
        + (dropTargetId == id ? "box-shadow:inset 0 3px 0 rgb(var(--primary));" : "");

    private void DragStart(int id) => dragItemId = id;

    private void DragEnd()
    {
        dragItemId = null;
        dropTargetId = null;
    }

    /// <summary>
    /// Moves the dragged item before or after the target, depending on drag direction, then
    /// renumbers Order 0..n-1. Dragging A onto C in A, B, C, D gives B, C, A, D; dragging D onto B
    /// gives A, D, B, C.
    /// </summary>
    private async Task DropOn(int targetItemId)
    {
        dropTargetId = null;
        // A drop without a drag in progress, or onto the dragged row itself, only clears the drag
        // state.
        if (selected is null || dragItemId is null || dragItemId == targetItemId)
        {
            dragItemId = null;
            return;
        }
        var items = OrderedItems();
        var moving = items.FirstOrDefault(i => i.Id == dragItemId);
        var target = items.FirstOrDefault(i => i.Id == targetItemId);
        dragItemId = null;
        if (moving is null || target is null) return;

        var targetIdx = items.IndexOf(target);
        var fromIdx = items.IndexOf(moving);
        items.RemoveAt(fromIdx);
        // The target's index is looked up again after the removal, because taking out an earlier
        // row shifts it down by one.
        items.Insert(fromIdx < targetIdx ? items.IndexOf(target) + 1 : items.IndexOf(target), moving);
        for (var k = 0; k < items.Count; k++) items[k].Order = k;
        RebuildLayout();
        await Persist();
    }

    /// <summary>
    /// Unsubscribes the handlers registered in OnInitialized, cancels pending toast and flash
    /// timers, then detaches and disposes the JS module. A lost circuit surfaces as
    /// JSDisconnectedException, which is ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        L.CultureChanged -= OnCultureChanged;
        PlayerStates.StateChanged -= OnAirChanged;
        Sync.ContentSynced -= OnContentSynced;
        toastCts?.Cancel();
        flashCts?.Cancel();
        if (wb != null)
        {
            try
            {
                await wb.InvokeVoidAsync("detach", rowsEl);
                await wb.DisposeAsync();
            }
            catch (JSDisconnectedException) { }
            catch (JSException) { }
        }
    }
}
