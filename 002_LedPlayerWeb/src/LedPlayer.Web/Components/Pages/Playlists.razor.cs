/*
 * Drives the playlist editing page. The left rail lists every playlist and can be filtered by
 * name. The middle pane edits the playlist picked by the route id: its header fields, a
 * proportional timeline, and the ordered scene rows. The right dock lists all scenes so they can
 * be added by click or by drag and drop. OnParametersSetAsync loads everything through the EF Core
 * context, and edit handlers change the tracked entities; Persist saves them and tells the playout
 * side. Live PlayerStateService data decides which rows are on air and locked, and a JS module
 * attached after render does the row scrolling.
 */
using System.Globalization;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;
using LedPlayer.Web.Services.Redundancy;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Two routes share one component. Without an id nothing is selected; with an id that matches a
/// loaded playlist, that playlist becomes the editing target. Event subscriptions made in
/// OnInitialized are removed in DisposeAsync, so the two methods must stay paired.
/// </summary>
[Route("/playlists")]
[Route("/playlists/{Id:int}")]
public class Playlists : ComponentBase, IAsyncDisposable
{
    // ------- Constants -------
    //
    // 45 min, in seconds.
    private const int HalfSeconds = 2700;

    /// <summary>
    /// Route value from "/playlists/{Id}". OnParametersSetAsync reads it to pick `selected`, and it
    /// is null on the bare "/playlists" route. An id that matches no loaded playlist also leaves
    /// `selected` null.
    /// </summary>
    [Parameter] public int? Id { get; set; }

    /// <summary>
    /// Its ContentSynced event makes the page reload, or at least show a notice, when content
    /// arrives from elsewhere.
    /// </summary>
    [Inject] private RedundancySyncService Sync { get; set; } = default!;
    /// <summary>
    /// Gives the live per-player states. OnAir scans them to find whether the selected playlist is
    /// playing.
    /// </summary>
    [Inject] private PlayerStateService PlayerStates { get; set; } = default!;
    /// <summary>
    /// Persist calls PlaylistChanged on it after each successful save, with the playlist's id and
    /// name.
    /// </summary>
    [Inject] private PlayoutCommands Cmd { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    /// <summary>
    /// Receives an Info or Warn line for each playlist create, save, clone, delete and item change.
    /// </summary>
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    /// <summary>
    /// One context lives for the whole page. The entities it tracks are the objects the UI edits,
    /// so every change is held there until the next SaveChangesAsync.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    // Birincil bölge önerilir; yoksa ilki.
    private int? PrimaryConfigId
    {
        // Used only by CreateNew when multi-region is off. It prefers the first config of kind
        // Field and falls back to the first config in load order (Kind, then Id). It returns null
        // when no configs are loaded.
        get
        {
            var c = allConfigs.FirstOrDefault(c => c.Kind == PerimeterKind.Field) ?? allConfigs.FirstOrDefault();
            return c?.Id;
        }
    }

    // Yayındayken sayaçlar için her saniye tazeler.
    private Timer? airTimer;
    /// <summary>
    /// Message shown in the floating toast. Null hides it; Toast sets it and clears it again after
    /// a delay.
    /// </summary>
    private string? toast;
    /// <summary>
    /// Cancels the pending auto-hide of the previous toast, so a newer message gets its own full
    /// display time.
    /// </summary>
    private CancellationTokenSource? toastCts;
    /// <summary>
    /// Same role as toastCts, but for the timer that clears the row highlight started by Flash.
    /// </summary>
    private CancellationTokenSource? flashCts;

    // JS modülü (scene-workbench.js).
    private IJSObjectReference? wb;
    /// <summary>
    /// Captured container of the scene rows. It is passed to the JS attach, scrollToIndex,
    /// scrollToEdge and detach calls.
    /// </summary>
    private ElementReference rowsEl;
    /// <summary>
    /// Captured span in the timeline header. attach gets it with the localized "rows range" text,
    /// presumably to write the visible row range into it.
    /// </summary>
    private ElementReference rangeEl;

    // Sürükle-bırak: satırların sırasını değiştir.
    private int? dragItemId;
    /// <summary>
    /// Row currently under a dragged row or dragged scene. DragRowStyle draws a top inset line on
    /// it.
    /// </summary>
    private int? dropTargetId;

    // Sürükle-bırak: sahne panelinden listeye sahne ekle.
    private int? dragSceneId;
    /// <summary>
    /// True while a dock scene hovers over an end-of-list drop zone. It only changes that zone's
    /// highlight.
    /// </summary>
    private bool dropAtEnd;

    // ------- State -------
    private List<Playlist> playlists = new();
    /// <summary>
    /// Every scene, sorted by name. It feeds the dock and builds sceneLookup.
    /// </summary>
    private List<Scene> allScenes = new();
    /// <summary>
    /// Scene by id, used to resolve each item's SceneId for name, duration and item count. Items
    /// whose scene is missing resolve to null and show "?" or "—".
    /// </summary>
    private Dictionary<int, Scene> sceneLookup = new();
    /// <summary>
    /// Region configs, loaded without tracking. They fill the region select and configNames.
    /// </summary>
    private List<PerimeterConfig> allConfigs = new();
    /// <summary>
    /// Region name by config id, shown on rail entries. An unknown id shows "?".
    /// </summary>
    private Dictionary<int, string> configNames = new();
    /// <summary>
    /// Rail filter text. RailPlaylists trims it and compares case-insensitively.
    /// </summary>
    private string railQuery = "";
    /// <summary>
    /// Dock filter text, applied by FilteredScenes in the same way as railQuery.
    /// </summary>
    private string sceneSearch = "";
    /// <summary>
    /// Starts open. The "add scene" button toggles it and the dock's close button shuts it. The
    /// dock is drawn only while a playlist is selected.
    /// </summary>
    private bool sceneDockOpen = true;

    // Seçili liste = rotadaki id (/playlists/5); otomatik seçim yok.
    private Playlist? selected;
    /// <summary>
    /// -1 means nothing is attached. OnAfterRenderAsync resets it whenever the selection is missing
    /// or has no rows, so the JS attach runs again once rows appear.
    /// </summary>
    private int attachedFor = -1;   // wb.attach hangi liste için yapıldı (id-bazlı güvenli)
    /// <summary>
    /// Set by the header field handlers and cleared by Persist or a change of selection. While
    /// true, a content sync does not reload, and a route change discards the tracked edits.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Raw text of the "go to row" box. GotoKeyDown parses it as a 1-based row number on Enter.
    /// </summary>
    private string gotoText = "";
    /// <summary>
    /// Id of the row highlighted by Flash, or 0 for none. The matching row gets the "flash" class
    /// and its timeline segment full opacity.
    /// </summary>
    private int flashId;

    // Çoklu seçim (checkbox): toplu silme.
    private readonly HashSet<int> selIds = new();

    // Yayındaki (ve sıradaki) satırlar: düzenlemeye kapalı.
    private HashSet<int> lockedRows = new();

    /// <summary>
    /// Builds the three-pane layout: the playlist rail, the editor for `selected`, and the scene
    /// dock when open. A toast and a ConfirmDialog follow them. The editor branch recomputes
    /// lockedRows on each render. Event handlers check that set, so a row's lock state comes from
    /// the most recent render.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        
        {
            __builder.OpenComponent<PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.AddContent(2, L.T("page.playlists"));
                }
                ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenComponent<SlaveLockOverlay>(4);
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n");
            __builder.OpenElement(6, "h1");
            __builder.AddAttribute(7, "class", "sr-only");
            __builder.AddContent(8, L.T("page.playlists"));
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n\r\n");
            __builder.OpenElement(10, "div");
            __builder.AddAttribute(11, "class", "lp-wb");
            __builder.OpenElement(12, "aside");
            __builder.AddAttribute(13, "class", "lp-wb-pane");
            __builder.OpenElement(14, "div");
            __builder.AddAttribute(15, "class", "lp-wb-head");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "font-semibold text-body-sm text-on-surface");
            __builder.AddContent(18, L.T("playlists.list_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(19, "\r\n            ");
            __builder.OpenElement(20, "span");
            __builder.AddAttribute(21, "class", "font-data-md text-[11px] text-on-surface-variant");
            __builder.AddContent(22, "(");
            __builder.AddContent(23, playlists.Count);
            __builder.AddContent(24, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n            ");
            __builder.OpenElement(26, "span");
            __builder.AddAttribute(27, "class", "lp-hint");
            __builder.AddAttribute(28, "title", L.T("playlists.intro1"));
            __builder.AddContent(29, "i");
            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\r\n            <div class=\"flex-1\"></div>\r\n            ");
            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "class", "lp-btn lp-btn-accent !px-sm !py-[3px]");
            __builder.AddAttribute(33, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CreateNew));
            __builder.AddContent(34, "+ ");
            __builder.AddContent(35, L.T("btn.new"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(36, "\r\n\r\n        ");
            __builder.OpenElement(37, "div");
            __builder.AddAttribute(38, "class", "lp-wb-sub");
            __builder.OpenElement(39, "input");
            __builder.AddAttribute(40, "class", "lp-input-xs");
            __builder.AddAttribute(41, "placeholder", L.T("playlists.rail_filter"));
            __builder.AddAttribute(42, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(railQuery));
            // The binder writes railQuery on every keystroke. The rail is rebuilt through
            // RailPlaylists on the next render, without a database query.
            __builder.AddAttribute(43, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => railQuery = __value, railQuery));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(44, "\r\n\r\n        ");
            __builder.OpenElement(45, "div");
            __builder.AddAttribute(46, "class", "lp-wb-body p-xs flex flex-col");
            __builder.AddAttribute(47, "style", "gap:2px");
            // Clicking an entry only navigates. The actual selection happens when
            // OnParametersSetAsync sees the new route id.
            foreach (var p in RailPlaylists())
            {
                var isSel = selected?.Id == p.Id;

                __builder.OpenElement(48, "div");
                __builder.AddAttribute(49, "class", "lp-wb-item " + (isSel ? "sel" : ""));
                __builder.AddAttribute(50, "style", "align-items:flex-start;flex-direction:column;gap:2px");
                __builder.AddAttribute(51, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Select(p.Id)));
                __builder.OpenElement(52, "div");
                __builder.AddAttribute(53, "class", "flex items-center gap-xs w-full min-w-0");
                if (!string.IsNullOrWhiteSpace(p.ButtonColor))
                {
                    __builder.OpenElement(54, "span");
                    __builder.AddAttribute(55, "class", "rounded-full shrink-0");
                    __builder.AddAttribute(56, "style", "width:10px;height:10px;background:" + (p.ButtonColor));
                    __builder.AddAttribute(57, "title", L.T("playlists.color_hint"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(58, "span");
                __builder.AddAttribute(59, "class", "flex-1 min-w-0 truncate text-[12.5px] font-semibold " + (isSel ? "text-primary" : "text-on-surface"));
                __builder.AddContent(60, p.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(61, "\r\n                        ");
                __builder.OpenElement(62, "span");
                __builder.AddAttribute(63, "class", "font-data-md text-[10.5px] text-on-surface-variant shrink-0");
                __builder.AddContent(64, p.Items.Count);
                __builder.AddMarkupContent(65, " · ");
                __builder.AddContent(66, PlaylistDuration(p));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\r\n                    ");
                __builder.OpenElement(68, "div");
                __builder.AddAttribute(69, "class", "flex items-center gap-xs flex-wrap");
                // The region name is shown only in multi-region mode and only when the playlist
                // has a region. A null region means all regions and shows no label.
                if (FeatureFlags.MultiRegion)
                {
                    var regionId = p.PerimeterConfigId;

                    if (regionId is int rid)
                    {
                        __builder.OpenElement(70, "span");
                        __builder.AddAttribute(71, "class", "font-data-md text-[10px] text-on-surface-variant/70");
                        __builder.AddContent(72, configNames.GetValueOrDefault(rid, "?"));
                        __builder.CloseElement();
                    }
                }

                if (p.IsQuickAction)
                {
                    __builder.OpenElement(73, "span");
                    __builder.AddAttribute(74, "class", "lp-chip lp-chip-qa !py-0 !text-[9px]");
                    __builder.AddContent(75, L.T("home.tab_qa"));
                    __builder.CloseElement();
                }
                if (p.IsShortcut)
                {
                    __builder.OpenElement(76, "span");
                    __builder.AddAttribute(77, "class", "lp-chip lp-chip-cued !py-0 !text-[9px]");
                    __builder.AddContent(78, L.T("home.tab_shortcut"));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Two empty states are told apart: no playlists at all, or playlists exist but none
            // match the filter. RailPlaylists is evaluated a second time here for the Any check.
            if (playlists.Count == 0)
            {
                __builder.OpenElement(79, "div");
                __builder.AddAttribute(80, "class", "p-md text-body-sm text-on-surface-variant/70");
                __builder.AddContent(81, L.T("playlists.empty_select"));
                __builder.CloseElement();
            }
            else if (!RailPlaylists().Any())
            {
                __builder.OpenElement(82, "div");
                __builder.AddAttribute(83, "class", "p-md text-body-sm text-on-surface-variant/70");
                __builder.AddContent(84, L.T("wb.no_match"));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(85, "\r\n\r\n    ");
            __builder.OpenElement(86, "section");
            __builder.AddAttribute(87, "class", "lp-wb-pane");
            if (selected == null)
            {
                __builder.OpenElement(88, "div");
                __builder.AddAttribute(89, "class", "flex-1 flex items-center justify-center p-lg text-body-sm text-on-surface-variant/80 text-center");
                __builder.AddContent(90, L.T("playlists.empty_select"));
                __builder.CloseElement();
            }
            else
            {
                // OnAir is computed once for this render. Both the lock set and the on-air strip
                // below use this snapshot.
                var air = OnAir();
                lockedRows = LockedRowIds(air);
                __builder.OpenElement(91, "div");
                __builder.AddAttribute(92, "class", "lp-wb-head flex-wrap");
                __builder.AddAttribute(93, "style", "row-gap:6px");
                __builder.OpenElement(94, "input");
                __builder.AddAttribute(95, "class", "lp-input-xs font-semibold");
                __builder.AddAttribute(96, "style", "flex:0 1 280px;min-width:150px;font-size:13.5px");
                __builder.AddAttribute(97, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selected.Name));
                // The name is bound to OnNameChanged, so each keystroke updates the tracked entity
                // and marks the page dirty. Nothing is saved until Save, or until an item edit
                // calls Persist.
                __builder.AddAttribute(98, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<string>(__value => OnNameChanged(__value), selected.Name), selected.Name));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();

                if (FeatureFlags.MultiRegion)
                {
                    __builder.OpenElement(99, "span");
                    __builder.AddAttribute(100, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant shrink-0");
                    __builder.AddContent(101, L.T("playlists.region_label"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(102, "\r\n                    ");
                    __builder.OpenElement(103, "select");
                    __builder.AddAttribute(104, "class", "lp-input-xs");
                    __builder.AddAttribute(105, "style", "width:150px");
                    __builder.AddAttribute(106, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selected.PerimeterConfigId));
                    // The empty first option binds to null, meaning all regions. The other options
                    // carry config ids that bind back as int values.
                    __builder.AddAttribute(107, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<int?>(__value => OnRegionChanged(__value), selected.PerimeterConfigId), selected.PerimeterConfigId));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.OpenElement(108, "option");
                    __builder.AddAttribute(109, "value");
                    __builder.AddContent(110, L.T("playlists.region_all"));
                    __builder.CloseElement();
                    foreach (var cfg in allConfigs)
                    {
                        __builder.OpenElement(111, "option");
                        __builder.AddAttribute(112, "value", cfg.Id);
                        __builder.AddContent(113, cfg.Name);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.OpenElement(114, "label");
                __builder.AddAttribute(115, "class", "flex items-center gap-xs cursor-pointer shrink-0 text-[11.5px] text-on-surface-variant");
                __builder.AddAttribute(116, "title", L.T("playlists.intro_shortcut"));
                __builder.OpenElement(117, "input");
                __builder.AddAttribute(118, "type", "checkbox");
                __builder.AddAttribute(119, "class", "w-4 h-4 accent-primary cursor-pointer");
                __builder.AddAttribute(120, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selected.IsShortcut));
                __builder.AddAttribute(121, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<bool>(__value => OnShortcutChanged(__value), selected.IsShortcut), selected.IsShortcut));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddContent(122, L.T("playlists.shortcut_check"));
                __builder.CloseElement();
                __builder.AddMarkupContent(123, "\r\n                ");
                __builder.OpenElement(124, "label");
                __builder.AddAttribute(125, "class", "flex items-center gap-xs cursor-pointer shrink-0 text-[11.5px] text-on-surface-variant");
                __builder.AddAttribute(126, "title", L.T("playlists.intro_qa"));
                __builder.OpenElement(127, "input");
                __builder.AddAttribute(128, "type", "checkbox");
                __builder.AddAttribute(129, "class", "w-4 h-4 accent-primary cursor-pointer");
                __builder.AddAttribute(130, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selected.IsQuickAction));
                __builder.AddAttribute(131, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<bool>(__value => OnQuickActionChanged(__value), selected.IsQuickAction), selected.IsQuickAction));
                __builder.SetUpdatesAttributeName("checked");
                __builder.CloseElement();
                __builder.AddContent(132, L.T("playlists.qa_check"));
                __builder.CloseElement();

                // The hold checkbox is shown only for quick actions. OnQuickActionChanged clears
                // HoldUntilTaken when quick action is switched off, so no hidden hold value stays
                // behind.
                if (selected.IsQuickAction)
                {
                    __builder.OpenElement(133, "label");
                    __builder.AddAttribute(134, "class", "flex items-center gap-xs cursor-pointer shrink-0 text-[11.5px] text-on-surface-variant");
                    __builder.AddAttribute(135, "title", L.T("playlists.intro_hold"));
                    __builder.OpenElement(136, "input");
                    __builder.AddAttribute(137, "type", "checkbox");
                    __builder.AddAttribute(138, "class", "w-4 h-4 accent-error cursor-pointer");
                    __builder.AddAttribute(139, "checked", Microsoft.AspNetCore.Components.BindConverter.FormatValue(selected.HoldUntilTaken));
                    __builder.AddAttribute(140, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredBindSetter<bool>(__value => OnHoldChanged(__value), selected.HoldUntilTaken), selected.HoldUntilTaken));
                    __builder.SetUpdatesAttributeName("checked");
                    __builder.CloseElement();
                    __builder.AddContent(141, L.T("playlists.hold_check"));
                    __builder.CloseElement();
                }
                

                // Colour is offered only for shortcut or quick-action playlists. The reset button
                // stores null, and each palette swatch stores its hex string as ButtonColor.
                if (selected.IsShortcut || selected.IsQuickAction)
                {
                    __builder.OpenElement(142, "div");
                    __builder.AddAttribute(143, "class", "flex items-center gap-1 shrink-0");
                    __builder.AddAttribute(144, "title", L.T("playlists.color_hint"));
                    __builder.OpenElement(145, "span");
                    __builder.AddAttribute(146, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant");
                    __builder.AddContent(147, L.T("playlists.color_label"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(148, "\r\n                        ");
                    __builder.OpenElement(149, "button");
                    __builder.AddAttribute(150, "type", "button");
                    __builder.AddAttribute(151, "class", "w-5 h-5 rounded-full cursor-pointer flex items-center justify-center border " + ((string.IsNullOrWhiteSpace(selected.ButtonColor)) ? "border-primary" : "border-outline-variant"));
                    __builder.AddAttribute(152, "title", L.T("playlists.color_default"));
                    __builder.AddAttribute(153, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnColorChanged(null)));
                    __builder.AddMarkupContent(154, "<span class=\"material-symbols-outlined text-on-surface-variant\" style=\"font-size:13px\">format_color_reset</span>");
                    __builder.CloseElement();
                    foreach (var hex in ButtonPalette)
                    {
                        var col = hex;

                        __builder.OpenElement(155, "button");
                        __builder.AddAttribute(156, "type", "button");
                        __builder.AddAttribute(157, "class", "w-5 h-5 rounded-full cursor-pointer border-2 " + ((selected.ButtonColor == col) ? "border-on-surface" : "border-transparent"));
                        __builder.AddAttribute(158, "style", "background:" + (col));
                        __builder.AddAttribute(159, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnColorChanged(col)));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                if (dirty)
                {
                    __builder.OpenElement(160, "span");
                    __builder.AddAttribute(161, "class", "flex items-center gap-xs text-[11px] text-secondary shrink-0");
                    __builder.AddMarkupContent(162, "<span class=\"w-[6px] h-[6px] rounded-full bg-secondary\"></span>");
                    __builder.AddContent(163, L.T("wb.unsaved"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(164, "div");
                __builder.AddAttribute(165, "class", "w-full flex items-center justify-end gap-sm flex-wrap");

                __builder.OpenElement(166, "button");
                __builder.AddAttribute(167, "class", "lp-btn lp-btn-outline");
                __builder.AddAttribute(168, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CloneSelected));
                __builder.AddContent(169, L.T("btn.clone"));
                __builder.CloseElement();
                __builder.AddMarkupContent(170, "\r\n                    ");
                __builder.OpenElement(171, "button");
                __builder.AddAttribute(172, "class", "lp-btn lp-btn-outline-danger");
                __builder.AddAttribute(173, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeleteSelected));
                __builder.AddContent(174, L.T("btn.delete"));
                __builder.CloseElement();
                __builder.AddMarkupContent(175, "\r\n                    ");
                __builder.OpenElement(176, "button");
                __builder.AddAttribute(177, "class", "lp-btn lp-btn-tertiary");
                __builder.AddAttribute(178, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveSelected));
                __builder.AddContent(179, L.T("btn.save"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                // The on-air strip appears only when a non-quick-action player is running this
                // playlist. It shows scene name, position, the countdown to the next swap and the
                // remaining content time.
                if (air != null)
                {
                    var secToSwap = SecondsToSwap(air);
                    __builder.OpenElement(180, "div");
                    __builder.AddAttribute(181, "class", "lp-wb-sub flex items-center gap-sm flex-wrap");
                    __builder.AddAttribute(182, "style", "background:rgb(var(--error) / .10);border-inline-start:3px solid rgb(var(--error))");
                    __builder.OpenElement(183, "span");
                    __builder.AddAttribute(184, "class", "flex items-center gap-xs text-[11.5px] font-bold text-error");
                    __builder.AddMarkupContent(185, "<span class=\"w-[7px] h-[7px] rounded-full bg-error\"></span>");
                    __builder.AddContent(186, L.T("playlists.onair_badge"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(187, "\r\n                    ");
                    __builder.OpenElement(188, "span");
                    __builder.AddAttribute(189, "class", "font-data-md text-[11px] text-on-surface truncate");
                    __builder.AddAttribute(190, "style", "max-width:280px");
                    __builder.AddContent(191, air.SceneName);
                    __builder.AddMarkupContent(192, " · ");
                    // PlaylistIndex is zero-based, so it is shown plus one. Index 0 of a 6-item
                    // playlist reads "1/6".
                    __builder.AddContent(193, air.PlaylistIndex + 1);
                    __builder.AddContent(194, "/");
                    __builder.AddContent(195, air.PlaylistSize);
                    __builder.CloseElement();

                    if (air.IsPaused)
                    {
                        __builder.OpenElement(196, "span");
                        __builder.AddAttribute(197, "class", "font-data-md text-[11px] text-on-surface-variant");
                        __builder.AddContent(198, L.T("playlists.onair_paused"));
                        __builder.CloseElement();
                    }
                    else if (secToSwap is { } st)
                    {
                        __builder.OpenElement(199, "span");
                        __builder.AddAttribute(200, "class", "font-data-md text-[11px] text-on-surface-variant");
                        // The countdown is rounded up to whole seconds, then split into minutes
                        // and seconds. For example, 65.2 s becomes 66 and shows "01:06". A paused
                        // player shows the paused label instead of a countdown.
                        __builder.AddContent(201, string.Format(L.T("playlists.onair_next_in"), $"{(int)Math.Ceiling(st) / 60:00}:{(int)Math.Ceiling(st) % 60:00}"));
                        __builder.CloseElement();
                    }
                    // The remaining time is truncated, not rounded. 2699.9 s shows "44:59".
                    // Anything under HalfSeconds (2700) turns the text red and adds the
                    // short-content warning, which is given the literal 45 minutes.
                    if (RemainingContentSec(air) is { } rem)
                    {
                        var warn = rem < HalfSeconds;
                        __builder.OpenElement(202, "span");
                        __builder.AddAttribute(203, "class", "font-data-md text-[11px] " + ((warn) ? "text-error font-semibold" : "text-on-surface-variant"));
                        __builder.AddContent(204, string.Format(L.T("playlists.onair_remaining"), $"{(int)rem / 60:00}:{(int)rem % 60:00}"));
                        __builder.AddContent(205, warn ? " · " + string.Format(L.T("playlists.onair_short_warn"), 45) : "");
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(206, "<div class=\"flex-1\"></div>\r\n                    ");
                    __builder.OpenElement(207, "span");
                    __builder.AddAttribute(208, "class", "text-[11px] text-on-surface-variant");
                    __builder.AddContent(209, L.T("playlists.onair_hint"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The timeline exists only when there are items. OnAfterRenderAsync waits for
                // this, because rangeEl is captured inside this block.
                if (selected.Items.Count > 0)
                {

                    __builder.OpenElement(210, "div");
                    __builder.AddAttribute(211, "class", "lp-wb-sub");
                    __builder.OpenElement(212, "div");
                    __builder.AddAttribute(213, "class", "flex items-baseline gap-sm flex-wrap mb-xs");
                    __builder.OpenElement(214, "span");
                    __builder.AddAttribute(215, "class", "font-label-caps text-[10px] tracking-[.1em] uppercase text-on-surface-variant");
                    __builder.AddContent(216, L.T("playlists.timeline_title"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(217, "\r\n                        ");
                    __builder.OpenElement(218, "span");
                    __builder.AddAttribute(219, "class", "font-data-md text-[10.5px] text-on-surface-variant/80");
                    __builder.AddContent(220, string.Format(L.T("playlists.total_duration"), PlaylistDuration(selected)));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(221, "\r\n                        <div class=\"flex-1\"></div>\r\n                        ");
                    __builder.OpenElement(222, "span");
                    __builder.AddAttribute(223, "class", "font-data-md text-[10.5px] text-on-surface-variant");
                    __builder.AddElementReferenceCapture(224, __value => {
                        rangeEl = __value;
                    }
                    );
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(225, "\r\n\r\n                    ");
                    __builder.OpenElement(226, "div");
                    __builder.AddAttribute(227, "class", "lp-mmap");
                    __builder.AddAttribute(228, "style", "height:26px;display:flex;gap:1px;background-color:rgb(var(--surface-container-lowest))");
                    // idx is copied into ci for each segment, so each click lambda keeps its own
                    // position. Capturing idx itself would give every lambda its final value.
                    int idx = 0;
                    double total = TimelineTotal();
                    foreach (var it in OrderedItems())
                    {
                        var s = sceneLookup.GetValueOrDefault(it.SceneId);
                        var ci = idx++;
                        // A manual scene (duration 0) or a missing scene is drawn as 1 second with
                        // a dashed outline. A missing scene counts as manual, so the s! in the
                        // title is reached only when the scene exists.
                        double dur = Math.Max(1, s?.DurationSeconds ?? 0);
                        bool manual = (s?.DurationSeconds ?? 0) == 0;

                        __builder.OpenElement(229, "div");
                        __builder.AddAttribute(230, "title", "#" + (ci + 1) + " " + (s?.Name ?? "?") + " · " + (manual ? L.T("common.manual") : $"{s!.DurationSeconds}s") + " — " + L.T("playlists.timeline_click"));
                        __builder.AddAttribute(231, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => JumpTo(ci)));
                        // The flex-grow is the segment's percentage of TimelineTotal. With
                        // durations 10, 0 and 30 the total is 41, and the first segment gets
                        // "24.39". The flashed item is drawn at full opacity, the others at .55.
                        __builder.AddAttribute(232, "style", "flex:" + (Inv(dur * 100.0 / total)) + " 1 0;min-width:3px;cursor:pointer;border-radius:2px;background:rgb(var(--" + (AccentFor(ci)) + ") / " + ((flashId == it.Id) ? "1" : ".55") + ");" + ((manual) ? "outline:1px dashed rgb(var(--outline));outline-offset:-2px;" : ""));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.OpenElement(233, "div");
                __builder.AddAttribute(234, "class", "flex items-center gap-xs flex-wrap px-sm py-xs");
                __builder.AddAttribute(235, "style", "row-gap:6px");
                __builder.OpenElement(236, "span");
                __builder.AddAttribute(237, "class", "font-semibold text-body-sm text-on-surface");
                __builder.AddContent(238, L.T("playlists.scenes_in_playlist"));
                __builder.CloseElement();
                __builder.AddMarkupContent(239, "\r\n                ");
                __builder.OpenElement(240, "span");
                __builder.AddAttribute(241, "class", "font-data-md text-[11px] text-on-surface-variant");
                __builder.AddContent(242, "(");
                __builder.AddContent(243, selected.Items.Count);
                __builder.AddContent(244, ")");
                __builder.CloseElement();

                // The bulk-action chip appears only while rows are ticked. Its Clear button
                // empties selIds without touching the data.
                if (selIds.Count > 0)
                {
                    __builder.OpenElement(245, "span");
                    __builder.AddAttribute(246, "class", "flex items-center gap-xs rounded-lg border border-primary/40 bg-primary/10 ps-sm pe-[5px] py-[3px]");
                    __builder.OpenElement(247, "span");
                    __builder.AddAttribute(248, "class", "font-data-md text-[11px] text-primary");
                    __builder.AddContent(249, string.Format(L.T("wb.selected"), selIds.Count));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(250, "\r\n                        ");
                    __builder.OpenElement(251, "button");
                    __builder.AddAttribute(252, "class", "px-xs py-[2px] rounded text-[11px] font-bold text-error bg-error-container/30 hover:bg-error-container/50");
                    __builder.AddAttribute(253, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, DeleteSelectedItems));
                    __builder.AddContent(254, L.T("btn.delete"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(255, "\r\n                        ");
                    __builder.OpenElement(256, "button");
                    __builder.AddAttribute(257, "class", "px-xs py-[2px] rounded text-[11px] text-on-surface-variant hover:text-on-surface");
                    __builder.AddAttribute(258, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => selIds.Clear()));
                    __builder.AddContent(259, L.T("wb.clear"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.AddMarkupContent(260, "<div class=\"flex-1\"></div>\r\n\r\n                ");
                __builder.OpenElement(261, "span");
                __builder.AddAttribute(262, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant shrink-0");
                __builder.AddContent(263, L.T("wb.goto"));
                __builder.CloseElement();
                __builder.AddMarkupContent(264, "\r\n                ");
                __builder.OpenElement(265, "input");
                __builder.AddAttribute(266, "class", "lp-input-xs font-data-md");
                __builder.AddAttribute(267, "style", "width:58px");
                __builder.AddAttribute(268, "placeholder", "…");
                __builder.AddAttribute(269, "title", L.T("wb.goto_tip"));
                __builder.AddAttribute(270, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, GotoKeyDown));
                __builder.AddAttribute(271, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(gotoText));
                __builder.AddAttribute(272, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => gotoText = __value, gotoText));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(273, "\r\n                ");
                __builder.OpenElement(274, "button");
                __builder.AddAttribute(275, "class", "lp-icon-btn-sm");
                __builder.AddAttribute(276, "title", L.T("wb.jump_top"));
                __builder.AddAttribute(277, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => JumpEdge(false)));
                __builder.AddMarkupContent(278, "<span class=\"material-symbols-outlined\" style=\"font-size:17px\">vertical_align_top</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(279, "\r\n                ");
                __builder.OpenElement(280, "button");
                __builder.AddAttribute(281, "class", "lp-icon-btn-sm");
                __builder.AddAttribute(282, "title", L.T("wb.jump_bottom"));
                __builder.AddAttribute(283, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => JumpEdge(true)));
                __builder.AddMarkupContent(284, "<span class=\"material-symbols-outlined\" style=\"font-size:17px\">vertical_align_bottom</span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(285, "\r\n                ");
                __builder.OpenElement(286, "button");
                __builder.AddAttribute(287, "class", "lp-btn lp-btn-accent");
                // The same button both opens and closes the dock. It does not add a scene by
                // itself.
                __builder.AddAttribute(288, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => sceneDockOpen = !sceneDockOpen));
                __builder.AddMarkupContent(289, "<span class=\"material-symbols-outlined\" style=\"font-size:17px\">add</span>");
                __builder.AddContent(290, L.T("playlists.add_scene"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(291, "div");
                __builder.AddAttribute(292, "class", "lp-scn-xwrap");
                __builder.OpenElement(293, "div");
                __builder.AddAttribute(294, "class", "lp-scn-xinner lp-pl-xinner");
                __builder.OpenElement(295, "div");
                __builder.AddAttribute(296, "class", "lp-pl-grid lp-scn-head");
                __builder.OpenElement(297, "input");
                __builder.AddAttribute(298, "type", "checkbox");
                __builder.AddAttribute(299, "class", "w-[13px] h-[13px] accent-primary cursor-pointer m-0");
                // The header checkbox shows AllSelected, which counts only unlocked rows.
                // ToggleAllSelected either clears the selection or ticks every unlocked row.
                __builder.AddAttribute(300, "checked", AllSelected);
                __builder.AddAttribute(301, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ToggleAllSelected));
                __builder.CloseElement();
                __builder.AddMarkupContent(302, "\r\n                        ");
                __builder.AddMarkupContent(303, "<div>#</div>\r\n                        ");
                __builder.OpenElement(304, "div");
                __builder.AddContent(305, L.T("playlists.col_scene"));
                __builder.CloseElement();
                __builder.AddMarkupContent(306, "\r\n                        ");
                __builder.OpenElement(307, "div");
                __builder.AddContent(308, L.T("playlists.col_duration"));
                __builder.CloseElement();
                __builder.AddMarkupContent(309, "\r\n                        ");
                __builder.OpenElement(310, "div");
                __builder.AddContent(311, L.T("playlists.col_items"));
                __builder.CloseElement();
                __builder.AddMarkupContent(312, "\r\n                        ");
                __builder.OpenElement(313, "div");
                __builder.AddAttribute(314, "class", "text-end");
                __builder.AddContent(315, L.T("playlists.col_actions"));
                __builder.CloseElement();
                __builder.CloseElement();

                __builder.AddMarkupContent(316, "\r\n\r\n                    ");
                __builder.OpenElement(317, "div");
                __builder.AddAttribute(318, "class", "lp-wb-body");
                // Exposes the row count on the container, presumably for the JS module. Its value
                // changes as items are added or removed.
                __builder.AddAttribute(319, "data-rows", selected.Items.Count);
                __builder.AddElementReferenceCapture(320, __value => {
                    rowsEl = __value;
                }
                );
                // With no rows, this placeholder is also the drop zone. It gets a dashed border
                // only while a dock scene is being dragged, and that border is highlighted while
                // the drag is over it.
                if (selected.Items.Count == 0)
                {
                    __builder.OpenElement(321, "div");
                    __builder.AddAttribute(322, "class", "flex flex-col items-center gap-xs py-xl px-md text-center rounded-lg m-sm\r\n                                        " + ((dragSceneId is { } sceneDrag)
                                            ? (dropAtEnd
                                                ? "border-2 border-dashed border-primary bg-primary/10"
                                                : "border-2 border-dashed border-outline-variant")
                                            : ""));
                    __builder.AddAttribute(323, "ondragenter", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => dropAtEnd = true));
                    __builder.AddAttribute(324, "ondragleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => dropAtEnd = false));
                    // The browser accepts a drop only if dragover's default is prevented. Without
                    // this, ondrop would never fire on this zone or on the rows below.
                    __builder.AddEventPreventDefaultAttribute(325, "ondragover", true);
                    __builder.AddAttribute(326, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, DropAtEnd));
                    __builder.AddEventPreventDefaultAttribute(327, "ondrop", true);
                    __builder.OpenElement(328, "span");
                    __builder.AddAttribute(329, "class", "text-body-sm font-semibold text-on-surface-variant");
                    __builder.AddContent(330, L.T("playlists.no_scenes"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(331, "\r\n                                ");
                    __builder.OpenElement(332, "span");
                    __builder.AddAttribute(333, "class", "text-[12px] text-on-surface-variant/70");
                    __builder.AddContent(334, L.T("playlists.dock_hint"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // Rows follow OrderedItems, the same order the timeline uses, so row numbers and
                // timeline positions match.
                int idxRow = 0;
                foreach (var it in OrderedItems())
                {
                    var row = it;
                    var scn = sceneLookup.GetValueOrDefault(it.SceneId);
                    var rowIdx = idxRow++;
                    var sel = selIds.Contains(row.Id);
                    var locked = lockedRows.Contains(row.Id);

                    __builder.OpenElement(335, "div");
                    __builder.AddAttribute(336, "class", "lp-pl-grid lp-scn-row " + ((sel) ? "sel" : "") + " " + ((flashId == row.Id) ? "flash" : ""));
                    // Locked rows are not draggable and get a tooltip. A drop onto them is still
                    // caught in DropOn by BlockIfLocked.
                    __builder.AddAttribute(337, "draggable", (locked ? "false" : "true"));
                    __builder.AddAttribute(338, "title", (locked ? L.T("playlists.row_locked_tip") : null));
                    __builder.AddAttribute(339, "style", (DragRowStyle(row.Id, locked)));
                    __builder.AddAttribute(340, "ondragstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => DragStart(row.Id)));
                    __builder.AddAttribute(341, "ondragend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, DragEnd));
                    __builder.AddAttribute(342, "ondragenter", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => dropTargetId = row.Id));
                    __builder.AddEventPreventDefaultAttribute(343, "ondragover", true);
                    __builder.AddAttribute(344, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => DropOn(row.Id)));
                    __builder.AddEventPreventDefaultAttribute(345, "ondrop", true);
                    // Rows are keyed by item id so the DOM survives reordering. An item that still
                    // has Id 0 gets a negative key based on its position, so several such items
                    // never share a key.
                    __builder.SetKey((row.Id == 0 ? -(rowIdx + 1) : row.Id));
                    __builder.OpenElement(346, "input");
                    __builder.AddAttribute(347, "type", "checkbox");
                    __builder.AddAttribute(348, "class", "w-[13px] h-[13px] accent-primary cursor-pointer m-0");
                    __builder.AddAttribute(349, "disabled", locked);
                    __builder.AddAttribute(350, "checked", sel);
                    // A checkbox change delivers a bool Value. Anything other than true counts as
                    // unticking.
                    __builder.AddAttribute(351, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => ToggleRowSelected(row.Id, e.Value is true)));
                    __builder.CloseElement();

                    if (locked)
                    {
                        
                        __builder.OpenElement(352, "span");
                        __builder.AddAttribute(353, "class", "flex items-center gap-[2px] font-data-md text-[12px] font-bold text-error");
                        __builder.AddAttribute(354, "title", L.T("playlists.row_locked_tip"));
                        __builder.AddMarkupContent(355, "<span class=\"material-symbols-outlined\" style=\"font-size:13px\">lock</span>");
                        __builder.AddContent(356, (rowIdx + 1).ToString("00"));
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(357, "span");
                        __builder.AddAttribute(358, "class", "font-data-md text-[12px] font-bold");
                        __builder.AddAttribute(359, "title", L.T("common.drag_hint"));
                        __builder.AddAttribute(360, "style", "color:rgb(var(--" + (AccentFor(rowIdx)) + "))");
                        __builder.AddContent(361, (rowIdx + 1).ToString("00"));
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(362, "div");
                    __builder.AddAttribute(363, "class", "min-w-0 pe-sm");
                    __builder.OpenElement(364, "div");
                    __builder.AddAttribute(365, "class", "text-[12.5px] font-semibold text-on-surface truncate");
                    __builder.AddContent(366, scn?.Name ?? "?");
                    __builder.CloseElement();
                    
                    if (scn != null)
                    {
                        __builder.OpenElement(367, "a");
                        __builder.AddAttribute(368, "class", "font-data-md text-[10px] text-primary/80 hover:text-primary underline");
                        __builder.AddAttribute(369, "href", "/scenes/" + (scn.Id));
                        // Stops the click from bubbling to the row, so following the edit link
                        // does not trigger handlers on the row.
                        __builder.AddEventStopPropagationAttribute(370, "onclick", true);
                        __builder.AddContent(371, L.T("btn.edit"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.AddMarkupContent(372, "\r\n\r\n                                ");
                    __builder.OpenElement(373, "span");
                    __builder.AddAttribute(374, "class", "font-data-md text-[11.5px] text-secondary");
                    __builder.AddContent(375, scn == null ? "—" : (scn.DurationSeconds == 0 ? L.T("common.manual") : $"{scn.DurationSeconds}s"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(376, "\r\n\r\n                                ");
                    __builder.OpenElement(377, "span");
                    __builder.AddAttribute(378, "class", "font-data-md text-[11.5px] text-on-surface-variant");
                    __builder.AddContent(379, scn == null ? "—" : $"{scn.Items.Count}");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(380, "\r\n\r\n                                ");
                    __builder.OpenElement(381, "div");
                    __builder.AddAttribute(382, "class", "flex gap-[2px] justify-end items-center");
                    __builder.OpenElement(383, "button");
                    __builder.AddAttribute(384, "class", "lp-icon-btn-sm");
                    // The up button is disabled on the first row, and the down button on the last
                    // row. Both are disabled on locked rows. MoveItem repeats the bounds and lock
                    // checks itself.
                    __builder.AddAttribute(385, "disabled", rowIdx == 0 || locked);
                    __builder.AddAttribute(386, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveItem(row, -1)));
                    __builder.AddMarkupContent(387, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_upward</span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(388, "\r\n                                    ");
                    __builder.OpenElement(389, "button");
                    __builder.AddAttribute(390, "class", "lp-icon-btn-sm");
                    __builder.AddAttribute(391, "disabled", rowIdx == selected.Items.Count - 1 || locked);
                    __builder.AddAttribute(392, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => MoveItem(row, 1)));
                    __builder.AddMarkupContent(393, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_downward</span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(394, "\r\n                                    ");
                    __builder.OpenElement(395, "button");
                    __builder.AddAttribute(396, "class", "lp-icon-btn-sm danger");
                    __builder.AddAttribute(397, "disabled", locked);
                    __builder.AddAttribute(398, "title", locked ? L.T("playlists.row_locked_tip") : L.T("btn.delete"));
                    __builder.AddAttribute(399, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => RemoveItem(row)));
                    __builder.AddMarkupContent(400, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">close</span>");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                // The end-of-list drop zone appears only while a dock scene is dragged and the
                // list already has rows. An empty list uses the placeholder drop zone above
                // instead.
                if (dragSceneId is not null && selected.Items.Count > 0)
                {
                    
                    __builder.OpenElement(401, "div");
                    __builder.AddAttribute(402, "class", "mx-sm my-xs rounded-lg border-2 border-dashed text-center text-[12px] py-sm\r\n                                        " + ((dropAtEnd)
                                            ? "border-primary bg-primary/10 text-primary"
                                            : "border-outline-variant text-on-surface-variant"));
                    // Entering the end zone clears dropTargetId, so no row keeps its insert line
                    // while the end zone is lit.
                    __builder.AddAttribute(403, "ondragenter", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => { dropAtEnd = true; dropTargetId = null; }));
                    __builder.AddAttribute(404, "ondragleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => dropAtEnd = false));
                    __builder.AddEventPreventDefaultAttribute(405, "ondragover", true);
                    __builder.AddAttribute(406, "ondrop", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, DropAtEnd));
                    __builder.AddEventPreventDefaultAttribute(407, "ondrop", true);
                    __builder.AddMarkupContent(408, "<span class=\"material-symbols-outlined align-middle\" style=\"font-size:16px\">playlist_add</span>\r\n                                ");
                    __builder.AddContent(409, L.T("playlists.drop_end"));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The dock is placed after the editor section and drawn only while something is
            // selected, since it has no list to add to otherwise.
            if (sceneDockOpen && selected != null)
            {
                
                __builder.OpenElement(410, "aside");
                __builder.AddAttribute(411, "class", "lp-wb-pane lp-wb-dock");
                __builder.OpenElement(412, "div");
                __builder.AddAttribute(413, "class", "lp-wb-head");
                __builder.OpenElement(414, "span");
                __builder.AddAttribute(415, "class", "font-semibold text-body-sm text-on-surface");
                __builder.AddContent(416, L.T("playlists.add_scene"));
                __builder.CloseElement();
                __builder.AddMarkupContent(417, "\r\n                ");
                __builder.OpenElement(418, "span");
                __builder.AddAttribute(419, "class", "text-[11px] text-on-surface-variant/80");
                __builder.AddContent(420, L.T("playlists.dock_hint"));
                __builder.CloseElement();
                __builder.AddMarkupContent(421, "\r\n                <div class=\"flex-1\"></div>\r\n                ");
                __builder.OpenElement(422, "button");
                __builder.AddAttribute(423, "class", "lp-icon-btn-sm");
                __builder.AddAttribute(424, "title", L.T("common.close"));
                __builder.AddAttribute(425, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => sceneDockOpen = false));
                __builder.AddMarkupContent(426, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">close</span>");
                __builder.CloseElement();
                __builder.CloseElement();

                if (allScenes.Count == 0)
                {
                    __builder.OpenElement(427, "div");
                    __builder.AddAttribute(428, "class", "p-md text-body-sm text-on-surface-variant");
                    __builder.AddContent(429, L.T("playlists.no_scenes_global"));
                    __builder.AddContent(430, " ");
                    __builder.OpenElement(431, "a");
                    __builder.AddAttribute(432, "href", "/scenes");
                    __builder.AddAttribute(433, "class", "text-primary underline");
                    __builder.AddContent(434, L.T("playlists.no_scenes_link"));
                    __builder.CloseElement();
                    __builder.AddContent(435, L.T("playlists.no_scenes_suffix"));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(436, "div");
                    __builder.AddAttribute(437, "class", "lp-wb-sub");
                    __builder.OpenElement(438, "input");
                    __builder.AddAttribute(439, "class", "lp-input-xs");
                    __builder.AddAttribute(440, "placeholder", L.T("playlists.search"));
                    __builder.AddAttribute(441, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(sceneSearch));
                    __builder.AddAttribute(442, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => sceneSearch = __value, sceneSearch));
                    __builder.SetUpdatesAttributeName("value");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.OpenElement(443, "div");
                    __builder.AddAttribute(444, "class", "lp-wb-body p-xs");
                    foreach (var scn in FilteredScenes())
                    {
                        // Marks scenes that the selected playlist already uses. Adding them again
                        // is still allowed; the mark only informs.
                        var on = AlreadyAdded(scn.Id);

                        __builder.OpenElement(445, "div");
                        __builder.AddAttribute(446, "class", "grid items-center gap-xs p-[6px] rounded-[9px] hover:bg-surface-container-high");
                        // The scene being dragged is dimmed. DockDragStart sets dragSceneId, and
                        // drop or drag end clears it.
                        __builder.AddAttribute(447, "style", "grid-template-columns:auto minmax(0,1fr) auto;cursor:grab;" + ((dragSceneId == scn.Id) ? "opacity:.4;" : ""));
                        __builder.AddAttribute(448, "draggable", "true");
                        __builder.AddAttribute(449, "title", L.T("playlists.dock_drag_tip"));
                        __builder.AddAttribute(450, "ondragstart", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, () => DockDragStart(scn.Id)));
                        __builder.AddAttribute(451, "ondragend", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.DragEventArgs>(this, DockDragEnd));
                        __builder.AddMarkupContent(452, "<span class=\"material-symbols-outlined text-on-surface-variant/60\" style=\"font-size:16px\">drag_indicator</span>\r\n                            ");
                        __builder.OpenElement(453, "div");
                        __builder.AddAttribute(454, "class", "min-w-0");
                        __builder.OpenElement(455, "div");
                        __builder.AddAttribute(456, "class", "text-[12.5px] font-semibold text-on-surface truncate");
                        __builder.AddAttribute(457, "title", scn.Name);
                        __builder.AddContent(458, scn.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(459, "\r\n                                ");
                        __builder.OpenElement(460, "div");
                        __builder.AddAttribute(461, "class", "flex items-center gap-xs mt-[2px]");
                        __builder.OpenElement(462, "span");
                        __builder.AddAttribute(463, "class", "font-data-md text-[10.5px] text-on-surface-variant/80");
                        __builder.AddContent(464, scn.DurationSeconds == 0 ? L.T("common.manual") : $"{scn.DurationSeconds}s");
                        __builder.AddMarkupContent(465, " · ");
                        __builder.AddContent(466, scn.Items.Count);
                        __builder.AddContent(467, " ");
                        __builder.AddContent(468, L.T("scenes.items_word"));
                        __builder.CloseElement();
                        if (on)
                        {
                            __builder.OpenElement(469, "span");
                            __builder.AddAttribute(470, "class", "lp-chip lp-chip-live !py-0 !text-[9px]");
                            __builder.AddContent(471, L.T("playlists.in_list"));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                        __builder.AddMarkupContent(472, "\r\n                            ");
                        __builder.OpenElement(473, "button");
                        __builder.AddAttribute(474, "class", "lp-btn lp-btn-accent !p-0 shrink-0");
                        __builder.AddAttribute(475, "style", "width:30px;height:30px");
                        __builder.AddAttribute(476, "title", L.T("playlists.add_one"));
                        // The add button appends to the end, persists at once, scrolls the rows to
                        // the bottom and shows a toast.
                        __builder.AddAttribute(477, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AddItemFromDock(scn)));
                        __builder.AddMarkupContent(478, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">add</span>");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    // FilteredScenes is evaluated again here, only to decide whether to show the
                    // no-match message.
                    if (!FilteredScenes().Any())
                    {
                        __builder.OpenElement(479, "div");
                        __builder.AddAttribute(480, "class", "p-md text-body-sm text-on-surface-variant/70 text-center");
                        __builder.AddContent(481, L.T("wb.no_match"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Drawn while toast is non-null. Toast clears the message after 2800 ms unless a newer
            // message replaces it first.
            if (toast != null)
            {
                __builder.OpenElement(482, "div");
                __builder.AddAttribute(483, "class", "lp-toast");
                __builder.AddContent(484, toast);
                __builder.CloseElement();
            }
            // The captured reference is used by DeleteSelected and DeleteSelectedItems to ask for
            // confirmation before deleting.
            __builder.OpenComponent<LedPlayer.Web.Components.Shared.ConfirmDialog>(485);
            __builder.AddComponentReferenceCapture(486, __value => {
                confirm = (LedPlayer.Web.Components.Shared.ConfirmDialog)__value;
            }
            );
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// Colours offered for the playlist button. The chosen string is stored as ButtonColor as it
    /// is, and the swatch that equals the stored value is drawn with a border.
    /// </summary>
    static readonly string[] ButtonPalette = { "#34d399", "#f87171", "#60a5fa", "#fbbf24", "#c084fc", "#22d3ee", "#f472b6", "#fb923c" };
    // 3 sahne rengi — sıraya göre dönüşümlü.
    static string AccentFor(int index) => (index % 3) switch { 0 => "tertiary", 1 => "primary", _ => "secondary" };

    /// <summary>
    /// Filled by the render-tree reference capture. It stays unset until the first render
    /// completes.
    /// </summary>
    private ConfirmDialog confirm = default!;

    // ------- On-air -------

    private PlayerState? OnAir()
    {
        // Searches the live player states for one playing the selected playlist that is not a
        // quick-action run. It returns the first match in the dictionary's enumeration order, or
        // null when nothing matches or nothing is selected. The one-second timer calls it off the
        // render thread as well.
        if (selected == null) return null;
        foreach (var st in PlayerStates.States.Values)
        {
            if (st.PlaylistId == selected.Id && !st.IsQuickAction) return st;
        }
        return null;
    }

    /// <summary>
    /// SceneEndsAtMs is a Unix time in milliseconds. If it is 12500 ms in the future, the result is
    /// 12.5. Past end times clamp to 0, and a missing end time gives null, which hides the
    /// countdown.
    /// </summary>
    private static double? SecondsToSwap(PlayerState st)
    {
        if (st.SceneEndsAtMs is not double endsAt) return null;
        return Math.Max(0, (endsAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0);
    }

    // Yayındaki satır: önce indeks+sahne eşleşmesi, sonra sahne, sonra yalnız indeks.
    private PlaylistItem? OnAirItem(PlayerState st)
    {
        // Player state and the edited list can disagree after reordering, so matching goes in
        // stages. Take items A(scene 7), B(scene 9) and C(scene 7). Index 2 with scene 7 gives C.
        // Index 5 with scene 9 gives B through the scene search. Scene 4 with index 1 gives B
        // through the index.
        var items = OrderedItems();
        if (items.Count == 0) return null;
        bool indexOk = st.PlaylistIndex >= 0 && st.PlaylistIndex < items.Count;
        if (st.SceneId is int sid)
        {
            if (indexOk && items[st.PlaylistIndex].SceneId == sid) return items[st.PlaylistIndex];
            var bySceneId = items.FirstOrDefault(i => i.SceneId == sid);
            if (bySceneId != null) return bySceneId;
        }
        return indexOk ? items[st.PlaylistIndex] : null;
    }

    // Yayındaki satır kilitli; geçişe 5 sn'den az kaldıysa sıradaki de.
    private HashSet<int> LockedRowIds(PlayerState? st)
    {
        // Only the current row is locked, plus the next one when the swap is under 5 s away. The
        // next row wraps around: with 3 items and the current one at position 2, position 0 is
        // locked. A single-item list adds no second lock.
        var ids = new HashSet<int>();
        if (st == null) return ids;
        var current = OnAirItem(st);
        if (current == null) return ids;
        ids.Add(current.Id);
        if (SecondsToSwap(st) is double left && left < 5)
        {
            var items = OrderedItems();
            var pos = items.IndexOf(current);
            if (pos >= 0 && items.Count > 1)
                ids.Add(items[(pos + 1) % items.Count].Id);
        }
        return ids;
    }

    /// <summary>
    /// Adds the seconds left in the current scene to the durations of all rows after it, without
    /// wrapping. With a swap in 20 s and following scenes of 30 s and manual (0), the result is 50.
    /// Manual and missing scenes add nothing, and a missing end time starts the sum at 0.
    /// </summary>
    private double? RemainingContentSec(PlayerState st)
    {
        var current = OnAirItem(st);
        if (current == null) return null;
        var items = OrderedItems();
        var pos = items.IndexOf(current);
        if (pos < 0) return null;
        double total = SecondsToSwap(st) ?? 0;
        for (int i = pos + 1; i < items.Count; i++)
            total += sceneLookup.GetValueOrDefault(items[i].SceneId)?.DurationSeconds ?? 0;
        return total;
    }

    /// <summary>
    /// Null entries are ignored. If any row given is in lockedRows, a toast is shown and true is
    /// returned, and callers then abandon the edit before changing anything.
    /// </summary>
    private bool BlockIfLocked(params PlaylistItem?[] rows)
    {
        if (!rows.Any(r => r != null && lockedRows.Contains(r.Id))) return false;
        Toast(L.T("playlists.row_locked_toast"));
        return true;
    }

    // ------- Lifecycle -------

    protected override void OnInitialized()
    {
        // Subscribes to language, player-state and sync events. The timer ticks every second after
        // a one-second delay but re-renders only while this playlist is on air, so the countdown
        // keeps moving without constant renders.
        L.CultureChanged += OnCultureChanged;
        PlayerStates.StateChanged += OnAirChanged;
        Sync.ContentSynced += OnContentSynced;
        airTimer = new Timer(_ =>
        {
            if (OnAir() != null) InvokeAsync(StateHasChanged);
        }, null, 1000, 1000);
    }

    // Dil değişince yeniden çiz.
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    // Yayın durumu değişince yeniden çiz.
    private void OnAirChanged() => InvokeAsync(StateHasChanged);

    // İçerik senkronlanınca: kaydedilmemiş düzenleme yoksa yeniden yükle,
    // her durumda bildir — mevcut düzenlemeyi ezmek yanlış olur.
    private void OnContentSynced(string reason) => InvokeAsync(async () =>
    {
        // Wrapped in InvokeAsync so the reload runs on the renderer's context. Clearing the change
        // tracker first makes the queries return fresh entities instead of the tracked ones. With
        // dirty edits the data is left alone and only the notice is shown. Any exception is
        // swallowed.
        try
        {
            if (!dirty)
            {
                Db.ChangeTracker.Clear();
                await OnParametersSetAsync();
            }
            Toast(L.T("red.content_updated_toast"));
            StateHasChanged();
        }
        catch { }
    });

    /// <summary>
    /// Runs on first load, on every route change and from content sync. If dirty edits belong to a
    /// different playlist than the new route, the tracker is cleared first, so those edits are
    /// dropped instead of riding along on the next save.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (dirty && selected?.Id != Id) Db.ChangeTracker.Clear();
        // Playlists, scenes and configs are reloaded in full each time. Playlists and scenes stay
        // tracked, since edits and saves go through them.
        playlists = await Db.Playlists
        .Include(p => p.Items)
        .OrderBy(p => p.Name)
        .ToListAsync();
        allScenes = await Db.Scenes
        .Include(s => s.Items)
        .OrderBy(s => s.Name)
        .ToListAsync();
        // ToDictionary requires scene ids to be unique, and they are unique as keys of tracked
        // entities.
        sceneLookup = allScenes.ToDictionary(s => s.Id);
        allConfigs = await Db.PerimeterConfigs.AsNoTracking()
        .OrderBy(c => c.Kind).ThenBy(c => c.Id)
        .ToListAsync();
        configNames = allConfigs.ToDictionary(c => c.Id, c => c.Name);

        // previousId is captured before `selected` is replaced, so the check below can tell a real
        // change of selection from a reload of the same playlist.
        var previousId = selected?.Id;
        selected = Id is int id ? playlists.FirstOrDefault(p => p.Id == id) : null;
        // Seçim değiştiyse eski seçimin izlerini temizle.
        if (selected?.Id != previousId)
        {
            // On a real change, the row ticks, the highlight and the dirty flag from the old list
            // are cleared. A reload of the same list keeps them.
            selIds.Clear();
            flashId = 0;
            dirty = false;
        }
    }

    /// <summary>
    /// Attaches the JS workbench to the row container and the range span once per selected list,
    /// and only after those elements exist.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (selected == null || selected.Items.Count == 0)   // the rows and range elements exist only with items
        {
            attachedFor = -1;
            return;
        }

        // Bound to the selected list, not to firstRender; attachedFor keeps it from
        // attaching twice for the same list.
        if (attachedFor == selected.Id) return;

        try
        {
            // The module is imported once and reused for later attaches and calls. It is disposed
            // in DisposeAsync.
            wb ??= await JS.InvokeAsync<IJSObjectReference>("import", "./js/scene-workbench.js");
            await wb.InvokeVoidAsync("attach", rowsEl, rangeEl, L.T("wb.rows_range"));
            // attachedFor is set only after attach succeeds. If either interop call throws one of
            // the caught exceptions, the next render tries again.
            attachedFor = selected.Id;
        }
        catch (JSException) { }
        catch (InvalidOperationException) { }
    }

    // ------- Queries -------

    private void Select(int id) => Nav.NavigateTo($"/playlists/{id}");

    /// <summary>
    /// Returns the whole list when the query is blank or only whitespace. Otherwise it returns a
    /// case-insensitive substring match on the trimmed text. The result is lazy and is evaluated
    /// each time it is enumerated.
    /// </summary>
    private IEnumerable<Playlist> RailPlaylists()
    {
        if (!string.IsNullOrWhiteSpace(railQuery))
            return playlists.Where(p => p.Name.Contains(railQuery.Trim(), StringComparison.OrdinalIgnoreCase));
        return playlists;
    }

    /// <summary>
    /// Same rule as RailPlaylists, applied to scene names.
    /// </summary>
    private IEnumerable<Scene> FilteredScenes()
    {
        if (!string.IsNullOrWhiteSpace(sceneSearch))
            return allScenes.Where(s => s.Name.Contains(sceneSearch.Trim(), StringComparison.OrdinalIgnoreCase));
        return allScenes;
    }

    /// <summary>
    /// Every position-based operation uses this list: rendering, locks, moves, inserts and jumps.
    /// It is a fresh copy sorted by Order, so reordering the copy does not change Items. Changing
    /// the Order values of its elements does change the entities.
    /// </summary>
    private List<PlaylistItem> OrderedItems() =>
        selected?.Items.OrderBy(i => i.Order).ToList() ?? new List<PlaylistItem>();

    /// <summary>
    /// Answers by scene id, so a scene used in several rows still gives one yes.
    /// </summary>
    private bool AlreadyAdded(int sceneId) =>
        selected?.Items.Any(i => i.SceneId == sceneId) ?? false;

    /// <summary>
    /// Adds whole seconds, with manual and missing scenes counting as 0, and formats the total as
    /// minutes:seconds. For example, 125 gives "02:05".
    /// </summary>
    private string PlaylistDuration(Playlist p)
    {
        var sec = p.Items.Sum(i => sceneLookup.GetValueOrDefault(i.SceneId)?.DurationSeconds ?? 0);
        return $"{sec / 60:00}:{sec % 60:00}";
    }

    // Zaman şeridi toplamı: manuel sahneler 1 sn sayılır ki görünür kalsın.
    private double TimelineTotal()
    {
        // When there are no items the sum is 0, and the result is bumped to 1 so the percentage
        // division in the timeline never divides by zero.
        double total = OrderedItems().Sum(i => (double)Math.Max(1, sceneLookup.GetValueOrDefault(i.SceneId)?.DurationSeconds ?? 0));
        return total <= 0 ? 1 : total;
    }

    /// <summary>
    /// Uses invariant culture so the CSS flex value has a dot decimal separator whatever the UI
    /// culture, with at most three decimals.
    /// </summary>
    private static string Inv(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    // ------- Editing -------

    private async Task Persist()
    {
        // Saves everything the context tracks, including pending header edits, so any item edit
        // also commits unsaved name or flag changes and clears dirty. Playout is notified only
        // after the save completes.
        await Db.SaveChangesAsync();
        dirty = false;
        if (selected != null)
            await Cmd.PlaylistChanged(selected.Id, selected.Name);
    }

    /// <summary>
    /// Header edits like this one only change the tracked entity and set dirty. A null value is
    /// stored as an empty name.
    /// </summary>
    private void OnNameChanged(string? value)
    {
        if (selected == null) return;
        selected.Name = value ?? "";
        dirty = true;
    }

    /// <summary>
    /// Null means all regions. The value comes straight from the select binding.
    /// </summary>
    private void OnRegionChanged(int? value)
    {
        if (selected == null) return;
        selected.PerimeterConfigId = value;
        dirty = true;
    }

    private void OnShortcutChanged(bool value)
    {
        if (selected == null) return;
        selected.IsShortcut = value;
        dirty = true;
    }

    private void OnColorChanged(string? value)
    {
        if (selected == null) return;
        selected.ButtonColor = value;
        dirty = true;
    }

    /// <summary>
    /// Turning quick action off also clears HoldUntilTaken, since the hold checkbox is hidden then
    /// and could not otherwise be cleared.
    /// </summary>
    private void OnQuickActionChanged(bool value)
    {
        if (selected == null) return;
        selected.IsQuickAction = value;
        if (!value) selected.HoldUntilTaken = false;
        dirty = true;
    }

    private void OnHoldChanged(bool value)
    {
        if (selected == null) return;
        selected.HoldUntilTaken = value;
        dirty = true;
    }

    /// <summary>
    /// Saves at once so the new playlist has an id, then navigates to it, which makes
    /// OnParametersSetAsync reload and select it. With multi-region on, the region starts as all
    /// regions; otherwise it starts as the primary config.
    /// </summary>
    private async Task CreateNew()
    {
        var p = new Playlist
        {
            Name = L.T("playlists.new_default"),
            PerimeterConfigId = FeatureFlags.MultiRegion ? null : PrimaryConfigId,
        };
        Db.Playlists.Add(p);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playlist, "log.playlist_created", $"#{p.Id} \"{p.Name}\"");
        Nav.NavigateTo($"/playlists/{p.Id}");
    }

    /// <summary>
    /// Stamps UpdatedAt, saves through Persist, and logs a summary with the flags that are set. If
    /// the playlist is on air and under 45 minutes of content remains, the warning toast replaces
    /// the usual "saved" toast.
    /// </summary>
    private async Task SaveSelected()
    {
        if (selected == null) return;
        selected.UpdatedAt = DateTimeOffset.UtcNow;
        await Persist();
        SysLog.Info(SystemLogCategory.Playlist, "log.playlist_saved",
            $"#{selected.Id} \"{selected.Name}\" · {selected.Items.Count} sahne"
            + (selected.IsShortcut ? " · kısayol" : "")
            + (selected.IsQuickAction ? " · hızlı eylem" : "")
            + (selected.HoldUntilTaken ? " · yayından alınana kadar" : ""));

        var air = OnAir();
        if (air != null && RemainingContentSec(air) is double rem && rem < HalfSeconds)
        {
            Toast(string.Format(L.T("playlists.onair_short_warn"), 45));
            return;
        }
        Toast(L.T("common.saved"));
    }

    /// <summary>
    /// The log line is written before removal, while the name and item count can still be read.
    /// After saving, navigating to the bare route leaves nothing selected.
    /// </summary>
    private async Task DeleteSelected()
    {
        if (selected == null) return;
        try
        {
            var ok = await confirm.ShowAsync(string.Format(L.T("playlists.delete_confirm"), selected.Name), null, null, null, true, false);
            if (!ok) return;
        }
        catch { }
        SysLog.Warn(SystemLogCategory.Playlist, "log.playlist_deleted", $"#{selected.Id} \"{selected.Name}\" · {selected.Items.Count} sahne");
        Db.Playlists.Remove(selected);
        await Db.SaveChangesAsync();
        Nav.NavigateTo("/playlists");
    }

    /// <summary>
    /// Copies the settings and items into a new playlist. Each item becomes a new PlaylistItem with
    /// the same scene and order, so the clone shares no item rows with the source. IsShortcut is
    /// set to false rather than copied. The page then navigates to the clone.
    /// </summary>
    private async Task CloneSelected()
    {
        if (selected == null) return;
        var clone = new Playlist
        {
            Name = selected.Name + " " + L.T("scenes.copy_suffix"),
            IsShortcut = false,
            IsQuickAction = selected.IsQuickAction,
            HoldUntilTaken = selected.HoldUntilTaken,
            ButtonColor = selected.ButtonColor,
            PerimeterConfigId = selected.PerimeterConfigId,
            Items = selected.Items.Select(i => new PlaylistItem { SceneId = i.SceneId, Order = i.Order }).ToList(),
        };
        Db.Playlists.Add(clone);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playlist, "log.playlist_cloned", $"#{selected.Id} \"{selected.Name}\" → #{clone.Id} \"{clone.Name}\"");
        Nav.NavigateTo($"/playlists/{clone.Id}");
    }

    /// <summary>
    /// Appends with Order equal to the current count. This relies on orders being 0..n-1, which the
    /// removal and insert paths keep by renumbering. Flash runs after Persist so it uses the id the
    /// save gave the item.
    /// </summary>
    private async Task AddItem(Scene scn)
    {
        if (selected == null) return;
        var added = new PlaylistItem { SceneId = scn.Id, Order = selected.Items.Count };
        selected.Items.Add(added);
        await Persist();
        SysLog.Info(SystemLogCategory.Playlist, "log.playlist_item_added", $"playlist #{selected.Id} \"{selected.Name}\" ← sahne \"{scn.Name}\"");
        Flash(added.Id);
    }

    /// <summary>
    /// Appends, then scrolls the rows to the bottom so the new row is in view, then confirms with a
    /// toast naming the scene.
    /// </summary>
    private async Task AddItemFromDock(Scene scn)
    {
        await AddItem(scn);
        await JumpEdge(true);
        Toast(string.Format(L.T("playlists.added_toast"), scn.Name));
    }

    /// <summary>
    /// Refuses locked rows. Otherwise it removes the item from the collection and the context,
    /// drops it from the ticks, and renumbers the rest. Orders 0, 1, 2, 3 with 1 removed become 0,
    /// 1, 2. The scene name is read first for the log and the toast.
    /// </summary>
    private async Task RemoveItem(PlaylistItem item)
    {
        if (selected == null) return;
        if (BlockIfLocked(item)) return;
        var name = sceneLookup.GetValueOrDefault(item.SceneId)?.Name ?? "?";
        selIds.Remove(item.Id);
        selected.Items.Remove(item);
        Db.PlaylistItems.Remove(item);
        int order = 0;
        foreach (var p in selected.Items.OrderBy(p => p.Order))
            p.Order = order++;
        await Persist();
        SysLog.Info(SystemLogCategory.Playlist, "log.playlist_item_removed", $"playlist #{selected.Id} \"{selected.Name}\" → sahne \"{name}\"");
        Toast(string.Format(L.T("playlists.removed_toast"), name));
    }

    /// <summary>
    /// Works only on ticked ids that still exist in the list. If any of them is locked, nothing is
    /// deleted. After confirmation, items with Id 0 are only taken out of the collection, while the
    /// others are also removed from the context. The rest are renumbered, and the ticks are cleared
    /// after the save.
    /// </summary>
    private async Task DeleteSelectedItems()
    {
        if (selected == null || selIds.Count == 0) return;
        var victims = selected.Items.Where(i => selIds.Contains(i.Id)).ToList();
        if (victims.Count == 0) return;
        if (BlockIfLocked(victims.ToArray())) return;
        var ok = await confirm.ShowAsync(string.Format(L.T("playlists.sel_delete_confirm"), victims.Count), null, null, null, true, false);
        if (!ok) return;

        foreach (var v in victims)
        {
            selected.Items.Remove(v);
            if (v.Id != 0) Db.PlaylistItems.Remove(v);
        }
        int order = 0;
        foreach (var p in selected.Items.OrderBy(p => p.Order))
            p.Order = order++;
        await Persist();
        selIds.Clear();
        SysLog.Warn(SystemLogCategory.Playlist, "log.playlist_items_removed", $"playlist #{selected.Id} \"{selected.Name}\" · {victims.Count} sahne");
        Toast(string.Format(L.T("playlists.sel_deleted"), victims.Count));
    }

    /// <summary>
    /// Finds the item's position in order, checks that the neighbour in the given direction exists,
    /// and refuses if either row is locked. It then swaps the two Order values and saves. Moving
    /// the item at position 1 up swaps its Order with position 0.
    /// </summary>
    private async Task MoveItem(PlaylistItem item, int direction)
    {
        if (selected == null) return;
        var items = OrderedItems();
        var from = items.IndexOf(item);
        var to = from + direction;
        if (to < 0 || to >= items.Count) return;
        if (BlockIfLocked(item, items[to])) return;
        (items[from].Order, items[to].Order) = (items[to].Order, items[from].Order);
        await Persist();
    }

    // ------- Selection -------

    // Kilitli satırlar seçilemez; "tümü" kilitsizlerin hepsi demek.
    private bool AllSelected =>
        selected != null
        && selected.Items.Count > lockedRows.Count
        && selIds.Count == selected.Items.Count - lockedRows.Count;

    /// <summary>
    /// Adding an id twice or removing a missing id changes nothing, because selIds is a set.
    /// </summary>
    private void ToggleRowSelected(int id, bool on)
    {
        if (on) selIds.Add(id);
        else selIds.Remove(id);
    }

    /// <summary>
    /// If AllSelected holds (more items than locked rows, and a tick count equal to the number of
    /// unlocked rows), it clears the ticks. Otherwise it ticks every unlocked row. With 5 items and
    /// 1 locked, 4 ticks count as all.
    /// </summary>
    private void ToggleAllSelected()
    {
        if (selected == null) return;
        if (AllSelected)
        {
            selIds.Clear();
            return;
        }
        foreach (var x in selected.Items.Where(x => !lockedRows.Contains(x.Id)))
            selIds.Add(x.Id);
    }

    // ------- Navigation -------

    private async Task JumpTo(int index)
    {
        // Takes a zero-based index and ignores values out of range. The highlight is set even when
        // the JS module is not loaded; only the scrolling needs the module.
        var items = OrderedItems();
        if (index < 0 || index >= items.Count) return;
        Flash(items[index].Id);
        if (wb == null) return;
        try
        {
            await wb.InvokeVoidAsync("scrollToIndex", rowsEl, index);
        }
        catch (JSException) { }
    }

    /// <summary>
    /// Scrolls to the top or the bottom through JS. Without the module, nothing happens.
    /// </summary>
    private async Task JumpEdge(bool toEnd)
    {
        if (wb == null) return;
        try
        {
            await wb.InvokeVoidAsync("scrollToEdge", rowsEl, toEnd);
        }
        catch (JSException) { }
    }

    /// <summary>
    /// Reacts only to Enter. The text is read as a 1-based row number, so "3" jumps to index 2.
    /// Text that does not parse is ignored, and JumpTo rejects out-of-range numbers.
    /// </summary>
    private async Task GotoKeyDown(KeyboardEventArgs e)
    {
        if (e.Key != "Enter") return;
        if (int.TryParse(gotoText, out var n))
            await JumpTo(n - 1);
    }

    /// <summary>
    /// A new flash cancels the timer of the previous one, so its expiry cannot clear the newer
    /// highlight early. After 1600 ms the reset goes through InvokeAsync, because the delay
    /// finishes on a thread-pool thread.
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
                await InvokeAsync(() =>
                {
                    flashId = 0;
                    StateHasChanged();
                });
            }
            catch (TaskCanceledException) { }
        });
    }

    /// <summary>
    /// Re-renders at once so the message appears immediately. The auto-hide follows the same
    /// cancel-and-restart pattern as Flash, with 2800 ms.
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
                await InvokeAsync(() =>
                {
                    toast = null;
                    StateHasChanged();
                });
            }
            catch (TaskCanceledException) { }
        });
    }

    // ------- Drag & drop -------

    private string DragRowStyle(int id, bool locked = false)
    {
        // Combines three independent pieces of inline style: locked or normal cursor and tint,
        // dimming for the row being dragged, and the insert line for the current drop target.
        var baseStyle = locked ? "cursor:not-allowed;background:rgb(var(--error) / .07);" : "cursor:grab;";
        var dragging = dragItemId == id ? "opacity:.4;" : "";
        var target = dropTargetId == id ? "box-shadow:inset 0 3px 0 rgb(var(--primary));" : "";
        return baseStyle + dragging + target;
    }

    /// <summary>
    /// Records which row is being moved. DropOn reads it when the drop lands on another row.
    /// </summary>
    private void DragStart(int id) => dragItemId = id;

    /// <summary>
    /// Runs after every row drag, whether or not a drop happened, so no dim or insert line is left
    /// behind.
    /// </summary>
    private void DragEnd()
    {
        dragItemId = null;
        dropTargetId = null;
    }

    /// <summary>
    /// Clears dragItemId so that DropOn takes the scene-insert path. dropAtEnd starts false until
    /// the end zone is entered.
    /// </summary>
    private void DockDragStart(int sceneId)
    {
        dragSceneId = sceneId;
        dragItemId = null;
        dropAtEnd = false;
    }

    /// <summary>
    /// Clears the whole dock-drag state. DropAtEnd calls it before inserting, so the drop zones
    /// disappear whatever happens next.
    /// </summary>
    private void DockDragEnd()
    {
        dragSceneId = null;
        dropTargetId = null;
        dropAtEnd = false;
    }

    /// <summary>
    /// The scene id is copied before the drag state is cleared. It then appends at Items.Count,
    /// which InsertItemAt treats as the end.
    /// </summary>
    private async Task DropAtEnd()
    {
        var sceneId = dragSceneId;
        DockDragEnd();
        if (selected == null || sceneId is null) return;
        var scn = sceneLookup.GetValueOrDefault(sceneId.Value);
        if (scn == null) return;
        await InsertItemAt(scn, selected.Items.Count);
    }

    /// <summary>
    /// The index is clamped to 0..count. The new item is inserted into the ordered copy, every
    /// order is renumbered from 0, and the item is added to the collection. Orders A0, B1, C2 with
    /// an insert at 1 become A0, X1, B2, C3. It then saves, highlights and scrolls to the new row.
    /// </summary>
    private async Task InsertItemAt(Scene scn, int index)
    {
        if (selected == null) return;
        var items = OrderedItems();
        index = Math.Clamp(index, 0, items.Count);
        var added = new PlaylistItem { SceneId = scn.Id };
        items.Insert(index, added);
        for (int i = 0; i < items.Count; i++)
            items[i].Order = i;
        selected.Items.Add(added);
        await Persist();
        SysLog.Info(SystemLogCategory.Playlist, "log.playlist_item_added", $"playlist #{selected.Id} \"{selected.Name}\" ← sahne \"{scn.Name}\" (sıra {index + 1})");
        Flash(added.Id);
        await JumpTo(index);
        Toast(string.Format(L.T("playlists.inserted_toast"), scn.Name, index + 1));
    }

    /// <summary>
    /// Handles both kinds of drop on a row. The drop-target and end-zone highlights are cleared
    /// first, whichever path follows.
    /// </summary>
    private async Task DropOn(int targetItemId)
    {
        dropTargetId = null;
        dropAtEnd = false;

        // Panelden gelen sahne: hedef satırın yerine ekle.
        if (dragSceneId is int sceneId)
        {
            // A dock scene dropped on a row is inserted at that row's position, pushing the row
            // down. A locked target refuses the insert.
            dragSceneId = null;
            if (selected == null) return;
            var scn = sceneLookup.GetValueOrDefault(sceneId);
            var target = OrderedItems().FirstOrDefault(i => i.Id == targetItemId);
            if (scn == null || target == null) return;
            if (BlockIfLocked(target)) return;
            await InsertItemAt(scn, OrderedItems().IndexOf(target));
            return;
        }

        // A row dropped on itself, or a drop with no drag recorded, only resets the drag state.
        if (selected == null || dragItemId is not int fromId || fromId == targetItemId)
        {
            dragItemId = null;
            return;
        }

        var items = OrderedItems();
        var moving = items.FirstOrDefault(i => i.Id == fromId);
        var dest = items.FirstOrDefault(i => i.Id == targetItemId);
        dragItemId = null;
        if (moving == null || dest == null) return;
        if (BlockIfLocked(moving, dest)) return;

        // Moving down puts the row after the target, and moving up puts it before. With A, B, C,
        // D: dragging A onto C gives B, C, A, D, and dragging D onto B gives A, D, B, C. The
        // target's index is looked up again after the removal, because the removal shifts later
        // rows.
        var destIdx = items.IndexOf(dest);
        var fromIdx = items.IndexOf(moving);
        items.RemoveAt(fromIdx);
        items.Insert(fromIdx < destIdx ? items.IndexOf(dest) + 1 : items.IndexOf(dest), moving);
        for (int i = 0; i < items.Count; i++)
            items[i].Order = i;
        await Persist();
    }

    /// <summary>
    /// Unsubscribes from all three events and stops the timer, so a disposed page gets no more
    /// callbacks. Pending toast and flash delays are cancelled. The JS detach and module disposal
    /// tolerate a circuit that has already disconnected.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        L.CultureChanged -= OnCultureChanged;
        PlayerStates.StateChanged -= OnAirChanged;
        Sync.ContentSynced -= OnContentSynced;
        airTimer?.Dispose();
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
