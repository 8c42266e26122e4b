/*
 * Builds the home dashboard's markup by hand through RenderTreeBuilder calls, picking one of
 * several views from the component's state on each render. A redundancy strip comes first: a
 * status banner with takeover and mirroring controls when Redundancy.IsSlave is true, or
 * per-backup health pills when Redundancy.IsMaster is true and slaves are listed. Below it the
 * page shows a setup prompt when displays is empty, a region picker when FeatureFlags.MultiRegion
 * is on and no targetId is chosen, and otherwise a tab bar whose panelTab value selects the
 * control grid, ticker editor, event log or playlist list. Three modal overlays and a
 * ConfirmDialog reference come last, outside any tab, so they can cover every view. The method
 * only reads fields and computed members of the partial Home class and binds buttons to its
 * handlers, and Blazor renders again after each event callback runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using LedPlayer.Domain;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;
using LedPlayer.Web.Components.Shared;

namespace LedPlayer.Web.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Replaces ComponentBase's render method, so every element of the page is emitted here in
    /// document order. The integer first argument of each builder call is a sequence number that
    /// Blazor's diff uses to match frames between renders. Each number is a fixed constant tied to
    /// one call site, and loop bodies reuse the same numbers on every pass. Every OpenElement or
    /// OpenComponent must be matched by a CloseElement or CloseComponent in the same branch, or the
    /// tree nests wrongly for everything after it.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // PageTitle gets its text as a ChildContent fragment rather than as a plain parameter. The
        // nested lambda writes through its own builder (__builder2), so sequence 2 belongs to that
        // fragment's frame list, not to the outer one.
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(2, L.T("page.dashboard"));
        }
        ));
        __builder.CloseComponent();
        // The slave banner appears only when Redundancy.IsSlave is true. The master strip further
        // on has its own separate condition, so if both flags were set, both would render one
        // after the other.
        if (Redundancy.IsSlave)
        {
            // The three flags form a priority chain: lost outranks playerDown, which is forced
            // false while lost is true, and overridden is dropped while playerDown is true.
            // Example: MasterLost and MasterPlayerDown both true give lost=true and
            // playerDown=false. overridden may still be true, but every later check tests lost
            // first, so tone, icon and text all show the lost state. Reading the values once into
            // locals keeps colour, icon and message consistent within one render.
            var lost = Redundancy.MasterLost;
            var playerDown = !lost && Redundancy.MasterPlayerDown;
            var overridden = Redundancy.MasterBackWhileOverridden && !playerDown;
            // Both red states share the error tone. Only the overridden state gets the secondary
            // tone, and the neutral outline tone is left for a slave where none of the three flags
            // hold.
            var tone = (lost || playerDown) ? "border-error/60 bg-error/10"
                     : overridden ? "border-secondary/60 bg-secondary/10"
                     : "border-outline-variant bg-surface-container-low";
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "flex items-center gap-sm flex-wrap px-md py-sm mb-md rounded-xl border " + tone);
            __builder.OpenElement(5, "span");
            // The icon colour repeats the same lost-or-playerDown, then overridden, then neutral
            // ladder as the border tone. If a new state is added, all three expressions here and
            // the icon name below must change together.
            __builder.AddAttribute(6, "class", "material-symbols-outlined shrink-0 " + ((lost || playerDown) ? "text-error" : overridden ? "text-secondary" : "text-on-surface-variant"));
            __builder.AddAttribute(7, "style", "font-size:18px");
            // The icon names are Material Symbols ligatures that the material-symbols-outlined
            // class turns into glyphs. The nested conditional tests in the same lost, playerDown,
            // overridden order as the tone.
            __builder.AddContent(8, lost ? "gpp_maybe" : playerDown ? "tv_off" : overridden ? "swap_horiz" : "cast_connected");
            __builder.CloseElement();

            // Exactly one of the four message branches renders. They are tested in the same lost,
            // playerDown, overridden, normal order used for the tone.
            if (lost)
            {
                __builder.OpenElement(9, "strong");
                __builder.AddAttribute(10, "class", "text-body-sm text-error");
                __builder.AddContent(11, L.T("red.master_lost"));
                __builder.CloseElement();
                // The whitespace-only markup strings put a newline and spaces between inline
                // elements. These act as a text gap between the heading and the hint, so removing
                // them changes spacing that the flex gap does not cover.
                __builder.AddMarkupContent(12, "\n            ");
                __builder.OpenElement(13, "span");
                __builder.AddAttribute(14, "class", "text-body-sm text-on-surface-variant");
                __builder.AddContent(15, L.T("red.master_lost_hint"));
                __builder.CloseElement();
                // The elapsed-time text is optional. When MasterLostSince is null, the AgoText
                // span is left out and the banner still shows the heading and the hint.
                if (Redundancy.MasterLostSince is { } since)
                {
                    __builder.OpenElement(16, "span");
                    __builder.AddAttribute(17, "class", "font-data-md text-[11px] text-on-surface-variant");
                    __builder.AddContent(18, AgoText(since));
                    __builder.CloseElement();
                }
            }
            else if (playerDown)
            {
                __builder.OpenElement(19, "strong");
                __builder.AddAttribute(20, "class", "text-body-sm text-error");
                __builder.AddContent(21, L.T("red.master_player_down"));
                __builder.CloseElement();
                __builder.AddMarkupContent(22, "\n            ");
                __builder.OpenElement(23, "span");
                __builder.AddAttribute(24, "class", "text-body-sm text-on-surface-variant");
                __builder.AddContent(25, L.T("red.master_player_down_hint"));
                __builder.CloseElement();
                // Same optional elapsed-time pattern as the lost branch, driven by
                // MasterPlayerDownSince instead.
                if (Redundancy.MasterPlayerDownSince is { } since)
                {
                    __builder.OpenElement(26, "span");
                    __builder.AddAttribute(27, "class", "font-data-md text-[11px] text-on-surface-variant");
                    __builder.AddContent(28, AgoText(since));
                    __builder.CloseElement();
                }
            }
            else if (overridden)
            {
                // The overridden branch has no timestamp. It pairs a secondary-coloured heading
                // with a hint, and the resume button rendered later in this banner belongs with
                // it.
                __builder.OpenElement(29, "strong");
                __builder.AddAttribute(30, "class", "text-body-sm text-secondary");
                __builder.AddContent(31, L.T("red.master_back"));
                __builder.CloseElement();
                __builder.AddMarkupContent(32, "\n            ");
                __builder.OpenElement(33, "span");
                __builder.AddAttribute(34, "class", "text-body-sm text-on-surface-variant");
                __builder.AddContent(35, L.T("red.master_back_hint"));
                __builder.CloseElement();
            }
            else
            {
                // A slave in normal mirroring shows a single neutral line with no heading.
                __builder.OpenElement(36, "span");
                __builder.AddAttribute(37, "class", "text-body-sm text-on-surface-variant");
                __builder.AddContent(38, L.T("red.slave_banner"));
                __builder.CloseElement();
            }

            // The lock chip follows CtrlLocked. That flag also puts the lp-ctrl-locked class on
            // the tab content wrapper and hides the layout edit button on the control tab.
            if (CtrlLocked)
            {
                __builder.OpenElement(39, "span");
                __builder.AddAttribute(40, "class", "lp-chip lp-chip-paused");
                __builder.AddAttribute(41, "title", L.T("red.ctrl_locked_tip"));
                // The lock icon is raw markup added through AddMarkupContent, so it is inserted
                // without encoding. The label text after it goes through AddContent and is
                // encoded.
                __builder.AddMarkupContent(42, "<span class=\"material-symbols-outlined\" style=\"font-size:13px\">lock</span>");
                __builder.AddContent(43, L.T("red.ctrl_locked"));
                __builder.CloseElement();
            }

            // The mirror health chip takes its style and icon from MirrorHealthy. Its text is the
            // connected count over the expected count, for example 2 and 3 render as '2/3'. The
            // two counts are shown as given and are not compared with MirrorHealthy here.
            __builder.OpenElement(44, "span");
            __builder.AddAttribute(45, "class", "lp-chip " + (Redundancy.MirrorHealthy ? "lp-chip-live" : "lp-chip-qa"));
            __builder.AddAttribute(46, "title", L.T("red.mirror_health_tip"));
            __builder.OpenElement(47, "span");
            __builder.AddAttribute(48, "class", "material-symbols-outlined");
            __builder.AddAttribute(49, "style", "font-size:13px");
            __builder.AddContent(50, Redundancy.MirrorHealthy ? "link" : "link_off");
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\n            ");
            __builder.AddContent(52, Redundancy.MirrorConnectedChannels);
            __builder.AddContent(53, "/");
            __builder.AddContent(54, Redundancy.MirrorExpectedChannels);
            __builder.CloseElement();

            __builder.AddMarkupContent(55, "\n\n        ");
            __builder.OpenElement(56, "div");
            __builder.AddAttribute(57, "class", "flex items-center gap-xs ms-auto");
            // Player buttons in the banner need a concrete region id. When targetId is null, no
            // open, launching or close button renders, but the mirror button and the redundancy
            // link still do. The pattern variable tid is captured by the launch lambda, so a click
            // uses the id seen at render time.
            if (targetId is int tid)
            {
                // Three states, tested in a fixed order: a connected player offers the close
                // button, a launch in progress shows a disabled button, and otherwise the open
                // button launches for tid.
                if (PlayerConnected)
                {
                    __builder.OpenElement(58, "button");
                    __builder.AddAttribute(59, "class", "lp-btn lp-btn-danger");
                    // The close button calls AskClosePlayer rather than a close handler directly.
                    // The modal under _confirmClose at the end of this method is the one that
                    // offers ConfirmClosePlayer and CancelClosePlayer.
                    __builder.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(AskClosePlayer)));
                    __builder.AddAttribute(61, "title", L.T("home.btn_player_close"));
                    __builder.AddMarkupContent(62, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">power_settings_new</span>");
                    __builder.AddContent(63, L.T("home.btn_player_close"));
                    __builder.CloseElement();
                }
                else if (_launching)
                {
                    __builder.OpenElement(64, "button");
                    __builder.AddAttribute(65, "class", "lp-btn lp-btn-primary");
                    __builder.AddAttribute(66, "style", "opacity:.7");
                    // AddAttribute with only a name emits a boolean attribute set to true. The
                    // button therefore renders disabled and ignores clicks while _launching holds.
                    __builder.AddAttribute(67, "disabled");
                    __builder.AddMarkupContent(68, "<span class=\"material-symbols-outlined live-pulse\" style=\"font-size:18px\">hourglass_top</span>");
                    __builder.AddContent(69, L.T("home.btn_player_launching"));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(70, "button");
                    __builder.AddAttribute(71, "class", "lp-btn lp-btn-primary");
                    // The lambda wraps LaunchPlayer in a System.Action, so EventCallback.Factory
                    // calls it synchronously. Any task LaunchPlayer starts is not awaited by the
                    // callback.
                    __builder.AddAttribute(72, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => { LaunchPlayer(tid); })));
                    __builder.AddAttribute(73, "title", L.T("home.btn_player_open"));
                    __builder.AddMarkupContent(74, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">open_in_new</span>");
                    __builder.AddContent(75, L.T("home.btn_player_open"));
                    __builder.CloseElement();
                }
            }
            // While MirrorOverride is set, the slave offers ResumeMirroring. Otherwise it offers
            // TakeOver. Only one of the two buttons renders at a time.
            if (Redundancy.MirrorOverride)
            {
                __builder.OpenElement(76, "button");
                __builder.AddAttribute(77, "class", "lp-btn lp-btn-primary");
                // The handler is cast to Func<Task>, so the event callback awaits it. The cast
                // picks the async overload of EventCallback.Factory.Create.
                __builder.AddAttribute(78, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(ResumeMirroring)));
                __builder.AddAttribute(79, "title", L.T("red.resume_mirror_tip"));
                __builder.AddMarkupContent(80, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">sync</span>");
                __builder.AddContent(81, L.T("red.resume_mirror"));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(82, "button");
                __builder.AddAttribute(83, "class", "lp-btn lp-btn-ghost");
                __builder.AddAttribute(84, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(TakeOver)));
                __builder.AddAttribute(85, "title", L.T("red.takeover_tip"));
                __builder.AddMarkupContent(86, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">pan_tool</span>");
                __builder.AddContent(87, L.T("red.takeover"));
                __builder.CloseElement();
            }
            // The href 'redundancy' has no leading slash, so it resolves against the document base
            // URI. The '/locks' and '/playlists' links later in this method are rooted instead.
            __builder.OpenElement(88, "a");
            __builder.AddAttribute(89, "href", "redundancy");
            __builder.AddAttribute(90, "class", "text-body-sm text-primary underline");
            __builder.AddContent(91, L.T("nav.redundancy"));
            __builder.CloseElement();
            // Closes the ms-auto action group. The message chips that follow sit directly in the
            // banner row.
            __builder.CloseElement();

            // takeoverMsg takes a full row (basis-full), so it wraps below the controls and the
            // link.
            if (takeoverMsg is not null)
            {
                __builder.OpenElement(92, "span");
                __builder.AddAttribute(93, "class", "lp-chip lp-chip-live basis-full");
                __builder.AddContent(94, takeoverMsg);
                __builder.CloseElement();
            }
            // In the banner, launchMsg appears only while CtrlLocked is true. The preview card on
            // the control tab shows launchMsg without that condition, so while locked it can
            // appear in both places.
            if (CtrlLocked && launchMsg is not null)
            {
                __builder.OpenElement(95, "span");
                __builder.AddAttribute(96, "class", "lp-chip lp-chip-paused basis-full");
                __builder.AddContent(97, launchMsg);
                __builder.CloseElement();
            }
            // Ends the slave banner div opened at the top of the IsSlave branch.
            __builder.CloseElement();
        }
        // The master strip needs at least one entry in Redundancy.Slaves. With an empty list, a
        // master shows no redundancy strip at all.
        if (Redundancy.IsMaster && Redundancy.Slaves.Count > 0)
        {
            __builder.OpenElement(98, "div");
            __builder.AddAttribute(99, "class", "flex items-center gap-sm flex-wrap px-md py-sm mb-md rounded-xl border border-outline-variant bg-surface-container-low");
            __builder.AddMarkupContent(100, "<span class=\"material-symbols-outlined text-secondary shrink-0\" style=\"font-size:18px\">dns</span>\n        ");
            __builder.OpenElement(101, "span");
            __builder.AddAttribute(102, "class", "lp-label shrink-0");
            __builder.AddContent(103, L.T("red.backup_status"));
            __builder.CloseElement();
            // One pill per slave, in the order of Redundancy.Slaves. Health is computed from the
            // clock during render, so a pill changes state only when the component renders again.
            foreach (var s in Redundancy.Slaves)
            {
                // Health is graded in multiples of the heartbeat, with the heartbeat floored at 5
                // seconds: healthy below 3 beats, stale below 6, down otherwise. With
                // HeartbeatSeconds 2, hb becomes 5, so a slave silent for 12 s is healthy, 20 s is
                // stale and 31 s is down. With HeartbeatSeconds 10 the limits move to 30 s and 60
                // s. A LastSeen in the future gives negative silence and counts as healthy.
                var silence = (DateTimeOffset.UtcNow - s.LastSeen).TotalSeconds;
                var hb = Math.Max(5, Redundancy.HeartbeatSeconds);
                var healthy = silence < hb * 3;
                var stale = !healthy && silence < hb * 6;
                __builder.OpenElement(104, "div");
                __builder.AddAttribute(105, "class", "flex items-center gap-xs px-sm py-[5px] rounded-full bg-surface-container-lowest border border-outline-variant");
                __builder.OpenElement(106, "span");
                // The dot colour, the status text colour and the status label all follow the same
                // healthy, stale, down ladder.
                __builder.AddAttribute(107, "class", "w-2 h-2 rounded-full shrink-0 " + (healthy ? "bg-tertiary live-pulse" : stale ? "bg-secondary" : "bg-error"));
                __builder.CloseElement();
                __builder.AddMarkupContent(108, "\n                ");
                __builder.OpenElement(109, "strong");
                __builder.AddAttribute(110, "class", "text-body-sm text-on-surface");
                // The slave name is added with AddContent, so it is HTML-encoded, and it renders
                // empty if Name is null.
                __builder.AddContent(111, s.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(112, "\n                ");
                __builder.OpenElement(113, "span");
                __builder.AddAttribute(114, "class", "font-label-caps text-[11px] " + (healthy ? "text-tertiary" : stale ? "text-secondary" : "text-error"));
                __builder.AddAttribute(115, "style", "letter-spacing:.06em");
                __builder.AddContent(116, healthy ? L.T("red.link_ok") : stale ? L.T("red.link_stale") : L.T("red.link_down"));
                __builder.CloseElement();
                // The last-seen age appears only once the link has left the healthy band, so stale
                // and down pills both carry it.
                if (!healthy)
                {
                    __builder.OpenElement(117, "span");
                    __builder.AddAttribute(118, "class", "text-body-sm text-on-surface-variant");
                    __builder.AddAttribute(119, "title", L.T("red.col_lastseen"));
                    __builder.AddContent(120, AgoText(s.LastSeen));
                    __builder.CloseElement();
                }
                __builder.OpenElement(121, "span");
                // An OnlineCount above zero selects the cued chip and the open label. Zero or a
                // negative value selects the neutral chip and the closed label.
                __builder.AddAttribute(122, "class", "lp-chip " + (s.OnlineCount > 0 ? "lp-chip-cued" : "lp-chip-neutral"));
                __builder.OpenElement(123, "span");
                __builder.AddAttribute(124, "class", "material-symbols-outlined");
                __builder.AddAttribute(125, "style", "font-size:13px");
                __builder.AddContent(126, s.OnlineCount > 0 ? "cast_connected" : "cast");
                __builder.CloseElement();
                __builder.AddMarkupContent(127, "\n                    ");
                __builder.AddContent(128, s.OnlineCount > 0 ? L.T("red.player_open") : L.T("red.player_closed"));
                __builder.CloseElement();
                // The playing chip is extra and renders only while AnyPlaying is true.
                if (s.AnyPlaying)
                {
                    __builder.OpenElement(129, "span");
                    __builder.AddAttribute(130, "class", "lp-chip lp-chip-live live-pulse");
                    __builder.AddContent(131, L.T("red.col_playing"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(132, "span");
                // The sync chip takes its style, icon and text from InSync. The tooltip gives the
                // age of LastSyncUtc through AgoText, or the 'never' text when it is null. The
                // pattern variable sy exists only inside that conditional expression.
                __builder.AddAttribute(133, "class", "lp-chip " + (s.InSync ? "lp-chip-cued" : "lp-chip-paused"));
                __builder.AddAttribute(134, "title", s.LastSyncUtc is { } sy ? L.T("red.last_sync") + ": " + AgoText(sy) : L.T("red.never"));
                __builder.OpenElement(135, "span");
                __builder.AddAttribute(136, "class", "material-symbols-outlined");
                __builder.AddAttribute(137, "style", "font-size:13px");
                __builder.AddContent(138, s.InSync ? "cloud_done" : "cloud_sync");
                __builder.CloseElement();
                __builder.AddMarkupContent(139, "\n                    ");
                __builder.AddContent(140, s.InSync ? L.T("red.content_synced") : L.T("red.content_pending"));
                __builder.CloseElement();
                // Closes this slave's pill. The loop then reopens sequence 104 for the next slave.
                __builder.CloseElement();
            }
            // The redundancy link sits after all pills, and ms-auto pushes it to the right end of
            // the strip.
            __builder.OpenElement(141, "a");
            __builder.AddAttribute(142, "href", "redundancy");
            __builder.AddAttribute(143, "class", "ms-auto lp-btn lp-btn-outline shrink-0");
            __builder.AddContent(144, L.T("nav.redundancy"));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ----- SEIN GESAMTES SPIELAREAL hat NOCH KEINEN BILDSCHIRM → Assistent -----
        if (displays.Count == 0)
        {
            // With no displays configured, the whole dashboard is replaced by a setup prompt.
            // Neither the region picker nor the tabs render, but the banners above and the modals
            // below still can.
            __builder.OpenElement(145, "div");
            __builder.AddAttribute(146, "class", "max-w-2xl mx-auto mt-lg");
            __builder.OpenElement(147, "h1");
            __builder.AddAttribute(148, "class", "lp-page-title mb-md");
            __builder.AddContent(149, L.T("page.dashboard"));
            __builder.CloseElement();
            __builder.AddMarkupContent(150, "\n        ");
            __builder.OpenElement(151, "div");
            __builder.AddAttribute(152, "class", "lp-card p-lg");
            __builder.AddAttribute(153, "style", "border-color:rgb(var(--secondary) / .4)");
            __builder.OpenElement(154, "div");
            __builder.AddAttribute(155, "class", "flex items-start gap-sm");
            __builder.AddMarkupContent(156, "<span class=\"material-symbols-outlined text-secondary shrink-0\">warning</span>\n                ");
            __builder.OpenElement(157, "div");
            __builder.OpenElement(158, "h5");
            __builder.AddAttribute(159, "class", "font-headline-sm text-headline-sm text-on-surface mb-xs");
            __builder.AddContent(160, L.T("home.no_perimeter_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(161, "\n                    ");
            __builder.OpenElement(162, "p");
            __builder.AddAttribute(163, "class", "text-body-sm text-on-surface-variant");
            __builder.AddContent(164, L.T("home.no_perimeter_body"));
            __builder.CloseElement();
            __builder.AddMarkupContent(165, "\n                    ");
            __builder.OpenElement(166, "p");
            __builder.AddAttribute(167, "class", "text-body-sm text-on-surface-variant border-t border-outline-variant pt-sm mt-sm");
            __builder.OpenElement(168, "strong");
            __builder.AddAttribute(169, "class", "text-on-surface");
            // The label text and a colon are two separate AddContent calls inside the strong
            // element, so the colon is always bold even if the text is empty.
            __builder.AddContent(170, L.T("setup.cabinet_media_important"));
            __builder.AddContent(171, ":");
            __builder.CloseElement();
            __builder.AddMarkupContent(172, "\n                        ");
            __builder.AddContent(173, L.T("setup.cabinet_media_note"));
            __builder.CloseElement();
            __builder.AddMarkupContent(174, "\n                    ");
            __builder.OpenElement(175, "div");
            __builder.AddAttribute(176, "class", "flex flex-wrap items-center gap-sm mt-md");
            __builder.OpenElement(177, "button");
            __builder.AddAttribute(178, "class", "lp-btn lp-btn-primary");
            // Navigates to /setup through Nav's NavigateTo. No state on this page is changed
            // first.
            __builder.AddAttribute(179, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => Nav.NavigateTo("/setup"))));
            __builder.AddContent(180, L.T("home.no_perimeter_btn"));
            __builder.CloseElement();
            __builder.AddMarkupContent(181, "\n                        ");
            // DemoLoader is embedded as a child component and receives only the ButtonClass
            // parameter. Anything it does on click happens inside that component.
            __builder.OpenComponent<LedPlayer.Web.Components.Shared.DemoLoader>(182);
            __builder.AddComponentParameter(183, "ButtonClass", "lp-btn lp-btn-secondary");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(184, "\n                    ");
            __builder.OpenElement(185, "p");
            __builder.AddAttribute(186, "class", "text-body-sm text-on-surface-variant/70 mt-sm");
            __builder.AddContent(187, L.T("demo.home_hint"));
            __builder.CloseElement();
            // From here the closes unwind, in reverse order, the text column, the icon row, the
            // card and the outer container.
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }
        else
        {

        // ----- FLAG an: SPIELREGION WÄLHLEN -----
        if (FeatureFlags.MultiRegion && targetId is null)
        {
            // Region picker. It renders in the else branch of the displays check when multi-region
            // mode is on and no targetId is chosen yet, so a display must be picked before any
            // controls appear.
            __builder.OpenElement(188, "h1");
            __builder.AddAttribute(189, "class", "lp-page-title mt-sm mb-xs");
            __builder.AddContent(190, L.T("page.dashboard"));
            __builder.CloseElement();
            __builder.AddMarkupContent(191, "\n    ");
            __builder.OpenElement(192, "p");
            __builder.AddAttribute(193, "class", "lp-label mb-md");
            __builder.AddContent(194, L.T("home.region_select_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(195, "\n    ");
            __builder.OpenElement(196, "div");
            __builder.AddAttribute(197, "class", "grid grid-cols-1 sm:grid-cols-2 lg:grid-cols-3 gap-md max-w-5xl");
            // One card per display, in the order of displays. The whole card is the button.
            foreach (var d in displays)
            {
                // pid copies the id so the click lambda calls SelectRegion with this card's
                // display. The lambda is cast to Func<Task>, so the event callback awaits it.
                var pid = d.Id;
                __builder.OpenElement(198, "button");
                __builder.AddAttribute(199, "class", "lp-card p-md text-start flex flex-col gap-xs hover:border-primary/60 transition-all active:scale-[.99]");
                __builder.AddAttribute(200, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Func<Task>)(() => SelectRegion(pid))));
                __builder.OpenElement(201, "span");
                // Field displays get the cued chip and the field label. Every other PerimeterKind
                // falls into the neutral section label.
                __builder.AddAttribute(202, "class", "lp-chip " + (d.Kind == PerimeterKind.Field ? "lp-chip-cued" : "lp-chip-neutral") + " self-start");
                __builder.AddContent(203, d.Kind == PerimeterKind.Field ? L.T("setup.kind_field") : L.T("home.kind_section_short"));
                __builder.CloseElement();
                __builder.AddMarkupContent(204, "\n                ");
                __builder.OpenElement(205, "strong");
                __builder.AddAttribute(206, "class", "font-headline-sm text-headline-sm text-on-surface");
                __builder.AddContent(207, d.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(208, "\n                ");
                __builder.OpenElement(209, "span");
                __builder.AddAttribute(210, "class", "text-body-sm text-on-surface-variant");
                // The cabinet total is the sum of CabinetCount over all segments. For example,
                // segments of 4, 6 and 2 cabinets show 12, and a display with no segments shows 0.
                __builder.AddContent(211, d.Segments.Sum(s => s.CabinetCount));
                __builder.AddContent(212, " ");
                __builder.AddContent(213, L.T("home.card_cabinet_count"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // ----- ANSICHT: Tabs -----
        else
        {
        // Tab bar for the chosen region. The four buttons set panelTab to 'control', 'playlists',
        // 'ticker' or 'events'. Any other value falls through to the playlists view, because that
        // is the final else further down.
        __builder.OpenElement(214, "div");
        __builder.AddAttribute(215, "class", "flex gap-base border-b border-outline-variant mt-sm mb-md overflow-x-auto");
        __builder.OpenElement(216, "button");
        // type=button makes each tab a plain button rather than a submit button.
        __builder.AddAttribute(217, "type", "button");
        // The active class is the only visible marker of the current tab. The test is an exact,
        // case-sensitive string match, so the literal here must equal the one set by the click
        // lambda.
        __builder.AddAttribute(218, "class", "lp-tab " + (panelTab == "control" ? "active" : ""));
        // The lambda assigns panelTab and returns. Blazor then renders again after the callback,
        // which swaps the body below.
        __builder.AddAttribute(219, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => panelTab = "control")));
        __builder.AddContent(220, L.T("page.dashboard"));
        __builder.CloseElement();
        __builder.AddMarkupContent(221, "\n        ");
        __builder.OpenElement(222, "button");
        __builder.AddAttribute(223, "type", "button");
        __builder.AddAttribute(224, "class", "lp-tab " + (panelTab == "playlists" ? "active" : ""));
        __builder.AddAttribute(225, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => panelTab = "playlists")));
        __builder.AddContent(226, L.T("nav.playlists"));
        __builder.AddContent(227, " (");
        // Each tab label carries a live count, the text followed by ' (' count ')'. The counts
        // come from RegionPlaylists, regionTickers and _events.
        __builder.AddContent(228, RegionPlaylists.Count);
        __builder.AddContent(229, ")");
        __builder.CloseElement();
        __builder.AddMarkupContent(230, "\n        ");
        __builder.OpenElement(231, "button");
        __builder.AddAttribute(232, "type", "button");
        __builder.AddAttribute(233, "class", "lp-tab " + (panelTab == "ticker" ? "active" : ""));
        __builder.AddAttribute(234, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => panelTab = "ticker")));
        __builder.AddContent(235, L.T("home.ticker_tab"));
        __builder.AddContent(236, " (");
        __builder.AddContent(237, regionTickers.Count);
        __builder.AddContent(238, ")");
        __builder.CloseElement();
        __builder.AddMarkupContent(239, "\n        ");
        __builder.OpenElement(240, "button");
        __builder.AddAttribute(241, "type", "button");
        __builder.AddAttribute(242, "class", "lp-tab " + (panelTab == "events" ? "active" : ""));
        __builder.AddAttribute(243, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => panelTab = "events")));
        __builder.AddContent(244, L.T("home.events_tab"));
        __builder.AddContent(245, " (");
        __builder.AddContent(246, _events.Count);
        __builder.AddContent(247, ")");
        __builder.CloseElement();
        // Layout editing controls live inside the tab bar but only exist while the control tab is
        // selected.
        if (panelTab == "control")
        {
            // In edit mode the bar shows a hint chip (hidden below the md breakpoint), a reset
            // button for ResetPanelOrder and a done button that calls ToggleLayoutEdit again.
            // Outside edit mode the enter button appears only while CtrlLocked is false. While
            // CtrlLocked is true nothing is offered here, unless edit mode was already on.
            if (layoutEdit)
            {
                __builder.OpenElement(248, "div");
                __builder.AddAttribute(249, "class", "ms-auto self-center flex items-center gap-xs shrink-0");
                __builder.OpenElement(250, "span");
                __builder.AddAttribute(251, "class", "lp-chip lp-chip-cued hidden md:inline-flex");
                __builder.AddMarkupContent(252, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">open_with</span>");
                __builder.AddContent(253, L.T("home.layout_edit_hint"));
                __builder.CloseElement();
                __builder.AddMarkupContent(254, "\n                    ");
                __builder.OpenElement(255, "button");
                __builder.AddAttribute(256, "class", "lp-btn lp-btn-outline");
                // ResetPanelOrder is bound as Func<Task>, so it is awaited, while ToggleLayoutEdit
                // is bound as a synchronous Action.
                __builder.AddAttribute(257, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(ResetPanelOrder)));
                __builder.AddMarkupContent(258, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">restart_alt</span>");
                __builder.AddContent(259, L.T("home.layout_reset"));
                __builder.CloseElement();
                __builder.AddMarkupContent(260, "\n                    ");
                __builder.OpenElement(261, "button");
                __builder.AddAttribute(262, "class", "lp-btn lp-btn-tertiary");
                __builder.AddAttribute(263, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(ToggleLayoutEdit)));
                __builder.AddMarkupContent(264, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">check</span>");
                __builder.AddContent(265, L.T("home.layout_done"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else if (!CtrlLocked)
            {
                __builder.OpenElement(266, "button");
                __builder.AddAttribute(267, "class", "ms-auto self-center shrink-0 lp-btn lp-btn-outline");
                __builder.AddAttribute(268, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(ToggleLayoutEdit)));
                __builder.AddMarkupContent(269, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">dashboard_customize</span>");
                __builder.AddContent(270, L.T("home.layout_edit"));
                __builder.CloseElement();
            }
        }
        // Ends the tab bar. The content wrapper that follows holds whichever tab body is chosen.
        __builder.CloseElement();
        __builder.OpenElement(271, "div");
        // CtrlLocked puts the lp-ctrl-locked class and aria-disabled on the wrapper. This only
        // marks the container; the buttons inside keep their own onclick handlers and are not
        // disabled individually by it.
        __builder.AddAttribute(272, "class", CtrlLocked ? "lp-ctrl-locked" : "");
        // aria-disabled receives a bool, so Blazor writes the attribute for true and leaves it out
        // for false.
        __builder.AddAttribute(273, "aria-disabled", CtrlLocked);
        // Control tab: the schedule strip, then the grid of five cards for quick actions,
        // shortcuts, preview, ticker and panel locks.
        if (panelTab == "control")
        {
            // ----- Zone A: Kacheln -----
            __builder.OpenElement(274, "div");
            __builder.AddAttribute(275, "class", "flex flex-col gap-xs");
            // The schedule strip renders whenever Sched.Enabled is true, even without a region. st
            // is null when targetId is null, and that sends the strip to the 'none' chip.
            if (Sched.Enabled)
            {
                var st = targetId is int tid ? Sched.For(tid) : null;
                __builder.OpenElement(276, "div");
                __builder.AddAttribute(277, "class", "flex items-center gap-sm flex-wrap px-md py-sm mb-xs rounded-xl border bg-tertiary-container/15");
                __builder.AddAttribute(278, "style", "border-color:rgb(var(--tertiary) / .45)");
                __builder.AddMarkupContent(279, "<span class=\"material-symbols-outlined text-tertiary shrink-0 live-pulse\" style=\"font-size:20px\">motion_photos_on</span>\n                    ");
                __builder.OpenElement(280, "span");
                __builder.AddAttribute(281, "class", "font-label-caps text-[11px] text-tertiary shrink-0");
                __builder.AddAttribute(282, "style", "letter-spacing:.06em");
                __builder.AddContent(283, L.T("home.sched_on"));
                __builder.CloseElement();
                // A non-null st?.ActivePlaylistId guards every st member read in this branch. A
                // missing ActivePlaylistName falls back to '#' plus the id, for example id 7 shows
                // '#7'. The rule chip is skipped when RuleName is null or whitespace.
                if (st?.ActivePlaylistId is not null)
                {
                    __builder.OpenElement(284, "span");
                    __builder.AddAttribute(285, "class", "text-body-sm text-on-surface-variant shrink-0");
                    __builder.AddContent(286, L.T("home.sched_now"));
                    __builder.AddContent(287, ":");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(288, "\n                        ");
                    __builder.OpenElement(289, "span");
                    __builder.AddAttribute(290, "class", "lp-chip lp-chip-live");
                    __builder.AddMarkupContent(291, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">playlist_play</span>");
                    __builder.AddContent(292, st.ActivePlaylistName ?? $"#{st.ActivePlaylistId}");
                    __builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(st.RuleName))
                    {
                        __builder.OpenElement(293, "span");
                        __builder.AddAttribute(294, "class", "lp-chip lp-chip-neutral");
                        __builder.AddContent(295, st.RuleName);
                        __builder.CloseElement();
                    }
                    // EndMinutes, when present, is turned into text by Hhmm and put at the {0}
                    // placeholder of the home.sched_until string by string.Format. A string
                    // without {0} shows no time, and one with a higher index such as {1} throws
                    // FormatException.
                    if (st.EndMinutes is { } endM)
                    {
                        __builder.OpenElement(296, "span");
                        __builder.AddAttribute(297, "class", "lp-chip lp-chip-cued");
                        __builder.AddMarkupContent(298, "<span class=\"material-symbols-outlined\" style=\"font-size:14px\">schedule</span>");
                        __builder.AddContent(299, string.Format(L.T("home.sched_until"), Hhmm(endM)));
                        __builder.CloseElement();
                    }
                }
                else
                {
                    __builder.OpenElement(300, "span");
                    __builder.AddAttribute(301, "class", "lp-chip lp-chip-neutral");
                    __builder.AddContent(302, L.T("home.sched_none"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(303, "a");
                // The schedule link, like the redundancy link, is relative ('schedule'), so it
                // resolves against the base URI.
                __builder.AddAttribute(304, "href", "schedule");
                __builder.AddAttribute(305, "class", "ms-auto lp-btn lp-btn-outline shrink-0");
                __builder.AddMarkupContent(306, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">edit_calendar</span>");
                __builder.AddContent(307, L.T("nav.schedule"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The grid container. Each card below gets its placement style from PanelSlot and its
            // handle from PanelDragHandle. Both calls take the same fixed key: 'qa', 'shortcuts',
            // 'preview', 'ticker' or 'locks'.
            __builder.OpenElement(308, "div");
            __builder.AddAttribute(309, "class", "lp-cpgrid");

            __builder.OpenElement(310, "div");
            __builder.AddAttribute(311, "class", "lp-cp-card relative");
            __builder.AddAttribute(312, "style", PanelSlot("qa"));
            // Whatever PanelDragHandle returns is added as content at this point, ahead of the
            // card head. Its markup comes from elsewhere in the partial class.
            __builder.AddContent(313, PanelDragHandle("qa"));
            __builder.AddMarkupContent(314, "\n                    ");
            __builder.OpenElement(315, "div");
            __builder.AddAttribute(316, "class", "lp-cp-head");
            __builder.AddMarkupContent(317, "<span class=\"material-symbols-outlined text-secondary\" style=\"font-size:16px\">bolt</span>\n                        ");
            __builder.OpenElement(318, "span");
            __builder.AddAttribute(319, "class", "lp-label");
            __builder.AddContent(320, L.T("home.qa_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(321, "\n                        ");
            __builder.OpenElement(322, "span");
            __builder.AddAttribute(323, "class", "ms-auto text-on-surface-variant/70 truncate min-w-0 text-end");
            __builder.AddAttribute(324, "style", "font-size:11px");
            __builder.AddContent(325, L.T("home.qa_help"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(326, "\n                    ");
            __builder.OpenElement(327, "div");
            __builder.AddAttribute(328, "class", "lp-cp-body flex flex-col gap-sm p-sm");
            __builder.AddAttribute(329, "style", "overflow:hidden");
            // An empty quick-action list leaves only the centred empty message, followed by the
            // end button below.
            if (quickActions.Count == 0)
            {
                __builder.OpenElement(330, "div");
                __builder.AddAttribute(331, "class", "flex-1 flex items-center justify-center text-body-sm text-on-surface-variant/70");
                __builder.AddContent(332, L.T("home.empty_in_tab"));
                __builder.CloseElement();
            }
            else
            {
                // qaList holds the list seen in this render. Its first entry becomes the large
                // hero button and the rest fill a two-column grid.
                var qaList = quickActions;
                __builder.OpenElement(333, "div");
                __builder.AddAttribute(334, "class", "relative flex");
                __builder.AddAttribute(335, "style", "flex:1.25 1 0;min-height:64px");
                __builder.OpenElement(336, "button");
                // ButtonStyle returning null means no custom style, so the default tertiary
                // classes apply. A non-null result is appended to the inline style, and the
                // default colour classes are left off.
                __builder.AddAttribute(337, "class", "w-full flex items-center justify-center gap-sm rounded-xl cursor-pointer transition-all active:scale-[.985] hover:brightness-110 " + (ButtonStyle(qaList[0]) is null ? "bg-tertiary text-on-tertiary" : ""));
                __builder.AddAttribute(338, "style", "font-weight:800;font-size:clamp(20px,2.8vh,30px);letter-spacing:.02em;" + ButtonStyle(qaList[0]));
                // This lambda reads qaList[0] when clicked, not when rendered, and passes its Id
                // to Trigger, which is awaited.
                __builder.AddAttribute(339, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => Trigger(qaList[0].Id))));
                __builder.AddMarkupContent(340, "<span class=\"material-symbols-outlined\" style=\"font-size:32px\">sports_soccer</span>");
                __builder.AddContent(341, qaList[0].Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(342, "\n                                ");
                // ButtonOrderArrows gets both the list and the current item. Its output is placed
                // right after the button inside the relative container, so it can be positioned
                // against the button.
                __builder.AddContent(343, ButtonOrderArrows(qaList, qaList[0]));
                __builder.CloseElement();
                // The secondary grid is emitted only for two or more quick actions. Skip(1) then
                // yields entries from index 1 on, so five actions give one hero button and four
                // grid buttons.
                if (qaList.Count > 1)
                {
                    __builder.OpenElement(344, "div");
                    __builder.AddAttribute(345, "class", "grid grid-cols-2 gap-sm min-h-0 overflow-auto");
                    __builder.AddAttribute(346, "style", "flex:2 1 0;grid-auto-rows:minmax(56px,1fr)");
                    foreach (var p in qaList.Skip(1))
                    {
                        // pid is copied per entry, so each grid button triggers its own playlist
                        // rather than the last one looped over.
                        var pid = p.Id;
                        __builder.OpenElement(347, "div");
                        __builder.AddAttribute(348, "class", "relative flex");
                        __builder.OpenElement(349, "button");
                        __builder.AddAttribute(350, "class", "lp-btn w-full h-full rounded-xl " + (ButtonStyle(p) is null ? "lp-btn-danger" : "hover:brightness-110"));
                        // Names longer than 14 characters drop to 13px, others use 15px.
                        // 'Kick-off' (8 characters) stays at 15px and 'Half-time break show' (20)
                        // gets 13px. white-space:normal lets long names wrap inside the button.
                        __builder.AddAttribute(351, "style", "font-weight:800;font-size:" + (p.Name.Length > 14 ? "13px" : "15px") + ";min-height:56px;white-space:normal;line-height:1.15;overflow:hidden;" + ButtonStyle(p));
                        __builder.AddAttribute(352, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => Trigger(pid))));
                        __builder.AddContent(353, p.Name);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(354, "\n                                            ");
                        __builder.AddContent(355, ButtonOrderArrows(qaList, p));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.OpenElement(356, "button");
            // The end button always renders. While QaOnAir is false it is disabled, dimmed and
            // shows a not-allowed cursor. While it is true, the button pulses in the error colour
            // and appends ' · ' plus QaOnAirName to its label.
            __builder.AddAttribute(357, "class", "w-full shrink-0 flex items-center justify-center gap-sm rounded-xl transition-all " + (QaOnAir ? "bg-error active:scale-[.985] hover:brightness-110 status-pulse" : "bg-surface-container-highest border border-outline-variant"));
            __builder.AddAttribute(358, "style", "font-weight:800;font-size:15px;letter-spacing:.02em;min-height:46px;" + (QaOnAir ? "color:rgb(var(--on-error));cursor:pointer" : "color:rgb(var(--on-surface-variant) / 0.4);cursor:not-allowed"));
            // Passing a bool to disabled lets Blazor add the attribute for true and omit it for
            // false, so the button toggles without separate branches.
            __builder.AddAttribute(359, "disabled", !QaOnAir);
            __builder.AddAttribute(360, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(EndQuickAction)));
            __builder.AddAttribute(361, "title", L.T("home.qa_end_tip"));
            __builder.AddMarkupContent(362, "<span class=\"material-symbols-outlined\" style=\"font-size:20px\">stop_circle</span>\n                            ");
            __builder.AddContent(363, L.T("home.qa_end"));
            __builder.AddContent(364, QaOnAir ? " · " + QaOnAirName : "");
            __builder.CloseElement();
            __builder.CloseElement();
            // Closes the quick-action card, after the end button and the card body above it.
            __builder.CloseElement();

            __builder.AddMarkupContent(365, "\n\n                ");
            __builder.OpenElement(366, "div");
            __builder.AddAttribute(367, "class", "lp-cp-card relative");
            __builder.AddAttribute(368, "style", PanelSlot("shortcuts"));
            __builder.AddContent(369, PanelDragHandle("shortcuts"));
            __builder.AddMarkupContent(370, "\n                    ");
            __builder.OpenElement(371, "div");
            __builder.AddAttribute(372, "class", "lp-cp-head");
            __builder.AddMarkupContent(373, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">bookmark</span>\n                        ");
            __builder.OpenElement(374, "span");
            __builder.AddAttribute(375, "class", "lp-label");
            __builder.AddContent(376, L.T("home.shortcuts_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(377, "\n                        ");
            __builder.OpenElement(378, "span");
            __builder.AddAttribute(379, "class", "lp-chip lp-chip-neutral ms-auto");
            // The count chip shows shortcuts.Count, including zero, and sits to the right through
            // ms-auto.
            __builder.AddContent(380, shortcuts.Count);
            __builder.CloseElement();
            __builder.CloseElement();
            // Without shortcuts the card body shows only the shared empty-in-tab text.
            if (shortcuts.Count == 0)
            {
                __builder.OpenElement(381, "div");
                __builder.AddAttribute(382, "class", "lp-cp-body p-md text-body-sm text-on-surface-variant/70");
                __builder.AddContent(383, L.T("home.empty_in_tab"));
                __builder.CloseElement();
            }
            else
            {
                var shortList = shortcuts;
                __builder.OpenElement(384, "div");
                __builder.AddAttribute(385, "class", "lp-cp-body p-sm");
                __builder.OpenElement(386, "div");
                __builder.AddAttribute(387, "class", "grid gap-sm");
                // Shortcuts fill a fixed three-column grid, and align-content:start keeps the rows
                // at the top when the grid is taller than its content.
                __builder.AddAttribute(388, "style", "grid-template-columns:repeat(3,minmax(0,1fr));align-content:start");
                foreach (var p in shortList)
                {
                    var pid = p.Id;
                    // ValidColor yields a colour string or null. With null the tile uses the
                    // outline styling. Otherwise the colour becomes the tile background,
                    // ContrastOn picks the text colour for it and BadgeTint the badge background,
                    // so all three derive from the same tone.
                    var tone = ValidColor(p);
                    __builder.OpenElement(389, "div");
                    __builder.AddAttribute(390, "class", "relative");
                    __builder.OpenElement(391, "button");
                    __builder.AddAttribute(392, "class", "w-full flex items-center gap-sm text-start px-sm rounded-lg cursor-pointer transition-all " + (tone is null ? "bg-surface-container-low border border-outline-variant hover:border-primary/60" : "hover:brightness-110 active:scale-[.985]"));
                    __builder.AddAttribute(393, "style", "min-height:52px;" + (tone is null ? "" : $"background:{tone};color:{ContrastOn(tone)}"));
                    // Shortcut tiles call Play with the captured pid, the same handler the
                    // playlist tab's Play button uses.
                    __builder.AddAttribute(394, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => Play(pid))));
                    __builder.OpenElement(395, "span");
                    __builder.AddAttribute(396, "class", "flex flex-col items-center justify-center shrink-0 w-9 h-9 rounded-lg leading-none " + (tone is null ? "bg-primary/15 text-primary" : ""));
                    __builder.AddAttribute(397, "style", tone is null ? "" : $"background:{BadgeTint(tone)}");
                    // The badge shows the number of playlist items. The tooltip repeats the count
                    // followed by the home.scene_word text, for example '5 ' plus that word.
                    __builder.AddAttribute(398, "title", p.Items.Count + " " + L.T("home.scene_word"));
                    __builder.OpenElement(399, "span");
                    __builder.AddAttribute(400, "style", "font-weight:800;font-size:13px");
                    __builder.AddContent(401, p.Items.Count);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(402, "\n                                                ");
                    __builder.OpenElement(403, "span");
                    __builder.AddAttribute(404, "style", "font-weight:700;font-size:7.5px;letter-spacing:.05em;opacity:.85");
                    __builder.AddContent(405, L.T("home.scene_abbr"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(406, "\n                                            ");
                    __builder.OpenElement(407, "span");
                    __builder.AddAttribute(408, "class", "font-semibold min-w-0 " + (tone is null ? "text-on-surface" : ""));
                    // The name is clamped to two lines with the -webkit-box and line-clamp styles,
                    // and ShortcutNameSize supplies the font-size value appended at the end.
                    __builder.AddAttribute(409, "style", "display:-webkit-box;-webkit-box-orient:vertical;-webkit-line-clamp:2;overflow:hidden;overflow-wrap:anywhere;line-height:1.2;font-size:" + ShortcutNameSize(p.Name));
                    __builder.AddContent(410, p.Name);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(411, "\n                                        ");
                    // The order arrows get shortList and the tile's playlist, the same pattern as
                    // the quick-action buttons.
                    __builder.AddContent(412, ButtonOrderArrows(shortList, p));
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Closes the shortcuts card.
            __builder.CloseElement();

            // ===== Vorschau =====
            __builder.AddMarkupContent(413, "\n\n                ");
            __builder.OpenElement(414, "div");
            __builder.AddAttribute(415, "class", "lp-cp-card relative");
            __builder.AddAttribute(416, "style", PanelSlot("preview"));
            __builder.AddContent(417, PanelDragHandle("preview"));
            __builder.AddMarkupContent(418, "\n\n                        ");
            __builder.OpenElement(419, "div");
            __builder.AddAttribute(420, "class", "lp-cp-head flex-wrap");
            __builder.AddAttribute(421, "style", "row-gap:6px");
            __builder.OpenElement(422, "div");
            __builder.AddAttribute(423, "class", "flex items-center gap-xs px-sm py-[5px] rounded-full bg-surface-container-lowest border border-outline-variant");
            __builder.OpenElement(424, "span");
            // The status pill follows PlayerConnected only: a pulsing tertiary dot and the online
            // text when true, a grey dot and the offline text when false.
            __builder.AddAttribute(425, "class", "w-2 h-2 rounded-full shrink-0 " + (PlayerConnected ? "bg-tertiary live-pulse" : "bg-outline"));
            __builder.CloseElement();
            __builder.AddMarkupContent(426, "\n                                ");
            __builder.OpenElement(427, "span");
            __builder.AddAttribute(428, "class", "font-label-caps text-[11px] " + (PlayerConnected ? "text-tertiary" : "text-on-surface-variant"));
            __builder.AddAttribute(429, "style", "letter-spacing:.06em");
            __builder.AddContent(430, PlayerConnected ? L.T("home.online") : L.T("home.offline"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(431, "\n                            ");
            __builder.OpenElement(432, "button");
            // The toggle's look follows previewEnabled. A click calls TogglePreview, the same
            // handler as the overlay button on the stage while the preview is off.
            __builder.AddAttribute(433, "class", "flex items-center gap-xs ps-1.5 pe-sm py-1 rounded-full border transition-colors " + (previewEnabled ? "bg-tertiary-container border-tertiary text-on-tertiary-container" : "bg-surface-container-lowest border-outline-variant text-on-surface-variant hover:border-primary/60"));
            __builder.AddAttribute(434, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(TogglePreview)));
            __builder.AddAttribute(435, "title", L.T("home.preview_toggle_hint"));
            __builder.OpenElement(436, "span");
            __builder.AddAttribute(437, "class", "material-symbols-outlined");
            __builder.AddAttribute(438, "style", "font-size:16px");
            // The icon shows the current preview state: visibility while on, visibility_off while
            // off.
            __builder.AddContent(439, previewEnabled ? "visibility" : "visibility_off");
            __builder.CloseElement();
            __builder.AddMarkupContent(440, "\n                                ");
            __builder.OpenElement(441, "span");
            __builder.AddAttribute(442, "class", "font-label-caps text-[11px]");
            __builder.AddAttribute(443, "style", "letter-spacing:.06em");
            __builder.AddContent(444, L.T("home.preview_toggle"));
            __builder.CloseElement();
            __builder.CloseElement();
            // With multi-region on, this chip shows the current Region's kind and name and calls
            // ChangeRegion. Region may be null: the kind test then fails, the section label shows,
            // and Region?.Name adds no text.
            if (FeatureFlags.MultiRegion)
            {
                __builder.OpenElement(445, "button");
                __builder.AddAttribute(446, "class", "flex items-center gap-xs ps-1.5 pe-sm py-1 rounded-full bg-surface-container-high border border-outline-variant text-on-surface hover:border-primary/60 transition-colors");
                __builder.AddAttribute(447, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(ChangeRegion)));
                __builder.AddAttribute(448, "title", L.T("home.region_change"));
                __builder.OpenElement(449, "span");
                __builder.AddAttribute(450, "class", "lp-chip " + (Region?.Kind == PerimeterKind.Field ? "lp-chip-cued" : "lp-chip-neutral"));
                __builder.AddContent(451, Region?.Kind == PerimeterKind.Field ? L.T("setup.kind_field") : L.T("home.kind_section_short"));
                __builder.CloseElement();
                __builder.AddMarkupContent(452, "\n                                    ");
                __builder.OpenElement(453, "strong");
                __builder.AddAttribute(454, "class", "text-body-sm");
                __builder.AddContent(455, Region?.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(456, "\n                                    ");
                __builder.AddMarkupContent(457, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">swap_horiz</span>");
                __builder.CloseElement();
            }

            // The same three-state player button as the slave banner, right-aligned with ms-auto.
            // Here the launch lambda reads targetId!.Value when clicked instead of using a
            // captured tid.
            if (PlayerConnected)
            {
                __builder.OpenElement(458, "button");
                __builder.AddAttribute(459, "class", "lp-btn lp-btn-danger ms-auto");
                __builder.AddAttribute(460, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(AskClosePlayer)));
                __builder.AddMarkupContent(461, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">power_settings_new</span>");
                __builder.AddContent(462, L.T("home.btn_player_close"));
                __builder.CloseElement();
            }
            else if (_launching)
            {
                __builder.OpenElement(463, "button");
                __builder.AddAttribute(464, "class", "lp-btn lp-btn-primary ms-auto");
                __builder.AddAttribute(465, "style", "opacity:.7");
                __builder.AddAttribute(466, "disabled");
                __builder.AddMarkupContent(467, "<span class=\"material-symbols-outlined live-pulse\" style=\"font-size:18px\">hourglass_top</span>");
                __builder.AddContent(468, L.T("home.btn_player_launching"));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(469, "button");
                __builder.AddAttribute(470, "class", "lp-btn lp-btn-primary ms-auto");
                __builder.AddAttribute(471, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => LaunchPlayer(targetId!.Value))));
                __builder.AddMarkupContent(472, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">open_in_new</span>");
                __builder.AddContent(473, L.T("home.btn_player_open"));
                __builder.CloseElement();
            }
            __builder.CloseElement();

            // launchMsg is shown under the preview header whenever it is set, whatever the value
            // of CtrlLocked.
            if (launchMsg is not null)
            {
                __builder.OpenElement(474, "div");
                __builder.AddAttribute(475, "class", "shrink-0 flex items-center gap-xs px-md py-sm text-body-sm text-secondary bg-surface-container-low border-b border-outline-variant");
                __builder.AddMarkupContent(476, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">info</span>");
                __builder.AddContent(477, launchMsg);
                __builder.CloseElement();
            }

            // ----- Stage -----
            __builder.OpenElement(478, "div");
            __builder.AddAttribute(479, "class", "lp-led relative flex-1 flex items-center justify-center overflow-hidden");
            // min-height keeps the stage at least 140px tall even when it holds only its corner
            // badges.
            __builder.AddAttribute(480, "style", "min-height:140px");

            // The live preview is an iframe of /player with preview set to PreviewCabinets,
            // status=false and the region id. PreviewCabinets 8 and display 3 give
            // '/player?preview=8&status=false&display=3'. pointer-events:none, tabindex -1 and
            // aria-hidden keep it out of mouse, keyboard and screen-reader use. Any change to pv
            // or PreviewCabinets changes src, and the browser reloads the frame.
            if (previewEnabled && targetId is int pv)
            {
                __builder.OpenElement(481, "iframe");
                __builder.AddAttribute(482, "class", "absolute inset-0 w-full h-full border-0");
                __builder.AddAttribute(483, "style", "background:#000;pointer-events:none");
                __builder.AddAttribute(484, "src", $"/player?preview={PreviewCabinets}&status=false&display={pv}");
                // allow=autoplay is the iframe permission policy that lets media inside the frame
                // start playing without a click in that frame.
                __builder.AddAttribute(485, "allow", "autoplay");
                __builder.AddAttribute(486, "tabindex", "-1");
                __builder.AddAttribute(487, "aria-hidden", "true");
                __builder.AddAttribute(488, "title", "LED preview");
                __builder.CloseElement();
                __builder.OpenElement(489, "div");
                __builder.AddAttribute(490, "class", "absolute bottom-1.5 left-2.5 z-[2] flex items-center gap-1 font-label-caps text-[9px] text-outline");
                __builder.AddAttribute(491, "style", "letter-spacing:.06em;background:rgba(0,0,0,.55);padding:2px 7px;border-radius:6px");
                __builder.AddMarkupContent(492, "<span class=\"material-symbols-outlined\" style=\"font-size:12px\">bolt</span>");
                // The note substitutes PreviewCabinets for the literal '{n}' token with
                // string.Replace rather than string.Format, so other braces in the text are left
                // alone.
                __builder.AddContent(493, L.T("home.preview_limit_note").Replace("{n}", PreviewCabinets.ToString()));
                __builder.CloseElement();
            }
            else if (!previewEnabled)
            {
                __builder.OpenElement(494, "button");
                __builder.AddAttribute(495, "class", "absolute inset-0 z-[2] flex flex-col items-center justify-center gap-sm text-center px-lg transition-colors hover:bg-surface-container-lowest/40");
                __builder.AddAttribute(496, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(TogglePreview)));
                __builder.AddMarkupContent(497, "<span class=\"material-symbols-outlined text-on-surface-variant\" style=\"font-size:34px\">visibility_off</span>\n                                    ");
                __builder.OpenElement(498, "span");
                __builder.AddAttribute(499, "class", "font-headline-sm text-on-surface-variant");
                __builder.AddContent(500, L.T("home.preview_off_hint"));
                __builder.CloseElement();
                __builder.AddMarkupContent(501, "\n                                    ");
                __builder.OpenElement(502, "span");
                __builder.AddAttribute(503, "class", "lp-btn lp-btn-primary mt-xs");
                __builder.AddMarkupContent(504, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">visibility</span>");
                __builder.AddContent(505, L.T("home.preview_enable_btn"));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Online picks between the pulsing live badge and the plain preview label in the
            // top-left corner.
            if (Online)
            {
                __builder.OpenElement(506, "div");
                __builder.AddAttribute(507, "class", "absolute top-2 left-2.5 flex items-center gap-xs px-xs py-[3px] rounded-full");
                __builder.AddAttribute(508, "style", "background:rgb(var(--error-container))");
                __builder.AddMarkupContent(509, "<span class=\"w-[6px] h-[6px] rounded-full bg-white live-pulse\"></span>\n                                    ");
                __builder.OpenElement(510, "span");
                __builder.AddAttribute(511, "class", "font-label-caps text-[10px]");
                __builder.AddAttribute(512, "style", "letter-spacing:.06em;color:rgb(var(--on-error-container))");
                __builder.AddContent(513, L.T("home.stage_live"));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(514, "div");
                __builder.AddAttribute(515, "class", "absolute top-2 left-2.5 font-label-caps text-[10px] text-outline");
                __builder.AddAttribute(516, "style", "letter-spacing:.1em");
                __builder.AddContent(517, L.T("home.stage_preview"));
                __builder.CloseElement();
            }

            __builder.AddMarkupContent(518, "<div class=\"absolute top-2 right-2.5 font-data-md text-[10px] text-tertiary px-xs py-[2px] rounded\" style=\"background:rgba(0,0,0,.6)\">4K · 60FPS</div>");
            // The idle message shows only when the preview is on and both LiveState and
            // PreviewState are null. While the preview is off, the overlay button already fills
            // the stage.
            if (previewEnabled && LiveState is null && PreviewState is null)
            {
                __builder.OpenElement(519, "div");
                __builder.AddAttribute(520, "class", "relative z-[1] font-headline-sm text-headline-sm text-on-surface-variant text-center px-lg max-w-[88%] truncate");
                __builder.AddContent(521, L.T("home.live_idle"));
                __builder.CloseElement();
            }

            // The ticker strip needs at least one active ticker and a non-null LiveState.
            // ActiveTickers is walked twice with the same markup, so the lp-marquee span holds two
            // identical copies end to end. The two loops use different sequence numbers, so the
            // diff keeps the two copies apart.
            if (ActiveTickers.Count > 0 && LiveState is not null)
            {
                __builder.OpenElement(522, "div");
                __builder.AddAttribute(523, "class", "absolute left-0 right-0 bottom-0 overflow-hidden whitespace-nowrap py-1 border-t");
                __builder.AddAttribute(524, "style", "background:rgba(0,0,0,.62);border-color:rgb(var(--tertiary) / .35)");
                __builder.OpenElement(525, "span");
                __builder.AddAttribute(526, "class", "lp-marquee font-semibold text-body-sm text-tertiary");
                foreach (var pre in ActiveTickers)
                {
                    __builder.OpenElement(527, "span");
                    // Each entry starts with raw markup (a non-breaking space and a football
                    // glyph). Then pre.Text is added through AddContent and therefore
                    // HTML-encoded, and three non-breaking spaces separate it from the next entry.
                    __builder.AddMarkupContent(528, "&nbsp;⚽ ");
                    __builder.AddContent(529, pre.Text);
                    __builder.AddContent(530, " \u00A0\u00A0\u00A0");
                    __builder.CloseElement();
                }
                foreach (var pre in ActiveTickers)
                {
                    __builder.OpenElement(531, "span");
                    __builder.AddMarkupContent(532, "&nbsp;⚽ ");
                    __builder.AddContent(533, pre.Text);
                    __builder.AddContent(534, " \u00A0\u00A0\u00A0");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // _flash, when set, lays a dark translucent overlay across the whole stage with the
            // bolt icon and the _flash text in large type.
            if (_flash is not null)
            {
                __builder.OpenElement(535, "div");
                __builder.AddAttribute(536, "class", "absolute inset-0 flex items-center justify-center gap-sm lp-flash-overlay");
                __builder.AddAttribute(537, "style", "background:rgba(6,9,13,.82)");
                __builder.AddMarkupContent(538, "<span class=\"material-symbols-outlined text-tertiary\" style=\"font-size:30px\">bolt</span>\n                                    ");
                __builder.OpenElement(539, "span");
                __builder.AddAttribute(540, "class", "font-headline-lg text-tertiary");
                __builder.AddAttribute(541, "style", "font-size:26px;line-height:1");
                __builder.AddContent(542, _flash);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Ends the stage div. The preload bar, transport row and brightness row follow as
            // siblings inside the preview card.
            __builder.CloseElement();

            // Preload bar. When Ready, it offers TakeOn for the current targetId. A non-empty
            // Error is shown in a chip, and any other state counts as still loading. The close
            // button that calls CancelPreload renders in all three states.
            if (LivePreload is not null)
            {
                __builder.OpenElement(543, "div");
                __builder.AddAttribute(544, "class", "shrink-0 flex items-center gap-sm flex-wrap px-md py-sm border-t border-outline-variant");
                __builder.OpenElement(545, "span");
                __builder.AddAttribute(546, "class", "lp-label");
                __builder.AddContent(547, L.T("home.preload_label"));
                __builder.CloseElement();
                __builder.AddMarkupContent(548, "\n                                ");
                __builder.OpenElement(549, "strong");
                __builder.AddAttribute(550, "class", "text-on-surface");
                // The playlist name of the preload appears between the label and the status chip,
                // HTML-encoded by AddContent.
                __builder.AddContent(551, LivePreload.PlaylistName);
                __builder.CloseElement();
                if (LivePreload.Ready)
                {
                    __builder.OpenElement(552, "span");
                    __builder.AddAttribute(553, "class", "lp-chip lp-chip-cued");
                    __builder.AddContent(554, L.T("home.preload_ready"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(555, "\n                                    ");
                    __builder.OpenElement(556, "button");
                    __builder.AddAttribute(557, "class", "lp-btn lp-btn-tertiary ms-auto");
                    __builder.AddAttribute(558, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => TakeOn(targetId!.Value))));
                    __builder.AddContent(559, L.T("home.preload_take"));
                    __builder.CloseElement();
                }
                else if (!string.IsNullOrEmpty(LivePreload.Error))
                {
                    __builder.OpenElement(560, "span");
                    __builder.AddAttribute(561, "class", "lp-chip lp-chip-qa");
                    __builder.AddContent(562, L.T("common.error"));
                    __builder.AddContent(563, ": ");
                    __builder.AddContent(564, LivePreload.Error);
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(565, "span");
                    __builder.AddAttribute(566, "class", "lp-chip lp-chip-neutral");
                    __builder.AddContent(567, L.T("home.preload_loading"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(568, "button");
                __builder.AddAttribute(569, "class", "lp-icon-btn");
                __builder.AddAttribute(570, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => CancelPreload(targetId!.Value))));
                __builder.AddAttribute(571, "title", L.T("btn.close"));
                __builder.AddMarkupContent(572, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">close</span>");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // ----- Aktions-Leiste -----
            __builder.OpenElement(573, "div");
            // Transport row. The stop, play/resume and pause buttons always render here and call
            // Stop, PlayOrResume and Pause without any test of PlayerConnected or ConsoleState in
            // this method.
            __builder.AddAttribute(574, "class", "shrink-0 flex items-center gap-md flex-wrap px-md py-sm bg-surface-container-high border-t border-outline-variant");
            __builder.OpenElement(575, "div");
            __builder.AddAttribute(576, "class", "flex items-center gap-sm shrink-0");
            __builder.OpenElement(577, "button");
            __builder.AddAttribute(578, "class", "w-11 h-11 flex items-center justify-center rounded-lg bg-surface-container-highest border border-outline-variant text-error hover:bg-error-container/30 transition-all active:scale-90");
            __builder.AddAttribute(579, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(Stop)));
            __builder.AddAttribute(580, "title", L.T("home.btn_stop"));
            __builder.AddMarkupContent(581, "<span class=\"material-symbols-outlined\" style=\"font-variation-settings:'FILL' 1\">stop</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(582, "\n                                ");
            __builder.OpenElement(583, "button");
            __builder.AddAttribute(584, "class", "w-14 h-14 flex items-center justify-center rounded-xl bg-tertiary text-on-tertiary shadow-lg hover:brightness-110 transition-all active:scale-95");
            __builder.AddAttribute(585, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(PlayOrResume)));
            __builder.AddAttribute(586, "title", L.T("home.btn_resume"));
            __builder.AddMarkupContent(587, "<span class=\"material-symbols-outlined\" style=\"font-size:32px;font-variation-settings:'FILL' 1\">play_arrow</span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(588, "\n                                ");
            __builder.OpenElement(589, "button");
            __builder.AddAttribute(590, "class", "w-11 h-11 flex items-center justify-center rounded-lg bg-surface-container-highest border border-outline-variant text-secondary hover:brightness-110 transition-all active:scale-90");
            __builder.AddAttribute(591, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(Pause)));
            __builder.AddAttribute(592, "title", L.T("home.btn_pause"));
            __builder.AddMarkupContent(593, "<span class=\"material-symbols-outlined\">pause</span>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(594, "\n                            ");
            __builder.OpenElement(595, "div");
            __builder.AddAttribute(596, "class", "flex-1 min-w-[200px]");
            __builder.OpenElement(597, "div");
            __builder.AddAttribute(598, "class", "flex items-center justify-between gap-sm");
            __builder.OpenElement(599, "span");
            __builder.AddAttribute(600, "class", "font-semibold text-body-md text-on-surface truncate min-w-0");
            __builder.AddAttribute(601, "title", ConsoleState?.PlaylistName);
            // A null or whitespace playlist name shows an em dash. The title attribute still gets
            // ConsoleState?.PlaylistName as it is.
            __builder.AddContent(602, string.IsNullOrWhiteSpace(ConsoleState?.PlaylistName) ? "—" : ConsoleState.PlaylistName);
            __builder.CloseElement();
            __builder.AddMarkupContent(603, "\n                                    ");
            __builder.OpenElement(604, "div");
            __builder.AddAttribute(605, "class", "flex items-center gap-xs shrink-0 px-sm py-[3px] rounded-lg bg-surface-container-low");
            __builder.OpenElement(606, "span");
            __builder.AddAttribute(607, "class", "w-2 h-2 rounded-full");
            // TransportColorVar names a CSS custom property, so 'tertiary' yields
            // background:rgb(var(--tertiary)). The dot and the TransportLabel text share that
            // colour.
            __builder.AddAttribute(608, "style", $"background:rgb(var(--{TransportColorVar}))");
            __builder.CloseElement();
            __builder.AddMarkupContent(609, "\n                                        ");
            __builder.OpenElement(610, "span");
            __builder.AddAttribute(611, "class", "font-semibold text-body-sm");
            __builder.AddAttribute(612, "style", $"color:rgb(var(--{TransportColorVar}))");
            __builder.AddContent(613, TransportLabel);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            // The scene details need ConsoleState. Without it, the else branch renders an empty
            // bar and a dash placeholder so the row keeps its height.
            if (ConsoleState is { } cs)
            {
                __builder.OpenElement(614, "div");
                __builder.AddAttribute(615, "class", "flex items-center gap-xs mt-[3px]");
                __builder.OpenElement(616, "span");
                __builder.AddAttribute(617, "class", "font-data-md text-data-md text-primary shrink-0");
                // PlaylistIndex is zero-based. Index 0 shows '01' through the 00 format and the
                // chip shows '1 / ' plus PlaylistSize, for example '1 / 5' and the scene word. The
                // 00 format only pads, so index 99 shows '100'.
                __builder.AddContent(618, $"{cs.PlaylistIndex + 1:00}");
                __builder.CloseElement();
                __builder.AddMarkupContent(619, "\n                                        ");
                __builder.OpenElement(620, "span");
                __builder.AddAttribute(621, "class", "text-body-sm text-on-surface-variant truncate min-w-0");
                __builder.AddAttribute(622, "title", cs.SceneName);
                __builder.AddContent(623, cs.SceneName);
                __builder.CloseElement();
                __builder.AddMarkupContent(624, "\n                                        ");
                __builder.OpenElement(625, "span");
                __builder.AddAttribute(626, "class", "lp-chip lp-chip-neutral shrink-0 ms-auto");
                __builder.AddContent(627, cs.PlaylistIndex + 1);
                __builder.AddContent(628, " / ");
                __builder.AddContent(629, cs.PlaylistSize);
                __builder.AddContent(630, " ");
                __builder.AddContent(631, L.T("home.scene_word"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(632, "div");
                __builder.AddAttribute(633, "class", "flex items-center gap-sm mt-xs");
                __builder.OpenElement(634, "div");
                __builder.AddAttribute(635, "class", "flex-1 h-2 rounded-full bg-surface-container-lowest overflow-hidden min-w-[60px]");
                __builder.OpenElement(636, "div");
                __builder.AddAttribute(637, "class", "h-full bg-primary transition-all");
                // SceneProgressPct is interpolated into a percentage width, so 40 gives width:40%.
                // The transition-all class animates the bar between renders.
                __builder.AddAttribute(638, "style", $"width:{SceneProgressPct}%");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(639, "\n                                        ");
                __builder.OpenElement(640, "span");
                __builder.AddAttribute(641, "class", "font-data-md text-data-md text-secondary shrink-0");
                // A SceneDuration of 0 shows the common.manual text instead of the time pair.
                // Otherwise SceneElapsed and SceneDuration are each formatted by Mmss and joined
                // with ' / '.
                __builder.AddContent(642, cs.SceneDuration == 0 ? L.T("common.manual") : Mmss(SceneElapsed) + " / " + Mmss(cs.SceneDuration));
                __builder.CloseElement();
                __builder.CloseElement();
                // The total-time row needs a positive PlaylistTotalSec. Its bar width is
                // PlaylistProgressPct, and its text is PlaylistElapsedSec over PlaylistTotalSec,
                // both through Mmss.
                if (PlaylistTotalSec > 0)
                {
                    __builder.OpenElement(643, "div");
                    __builder.AddAttribute(644, "class", "flex items-center gap-sm mt-[3px]");
                    __builder.OpenElement(645, "span");
                    __builder.AddAttribute(646, "class", "font-label-caps text-[9.5px] tracking-[.08em] uppercase text-on-surface-variant shrink-0");
                    __builder.AddContent(647, L.T("home.total_time"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(648, "\n                                            ");
                    __builder.OpenElement(649, "div");
                    __builder.AddAttribute(650, "class", "flex-1 h-1 rounded-full bg-surface-container-lowest overflow-hidden min-w-[60px]");
                    __builder.OpenElement(651, "div");
                    __builder.AddAttribute(652, "class", "h-full bg-secondary transition-all");
                    __builder.AddAttribute(653, "style", $"width:{PlaylistProgressPct}%");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(654, "\n                                            ");
                    __builder.OpenElement(655, "span");
                    __builder.AddAttribute(656, "class", "font-data-md text-[11px] text-on-surface-variant shrink-0");
                    __builder.AddContent(657, Mmss(PlaylistElapsedSec));
                    __builder.AddContent(658, " / ");
                    __builder.AddContent(659, Mmss(PlaylistTotalSec));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            else
            {
                // The placeholder is fixed markup: an empty track and a faded dash.
                __builder.AddMarkupContent(660, "<div class=\"flex items-center gap-sm mt-xs\"><div class=\"flex-1 h-2 rounded-full bg-surface-container-lowest overflow-hidden min-w-[60px]\"></div>\n                                        <span class=\"font-data-md text-data-md text-on-surface-variant/60 shrink-0\">—</span></div>");
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // ----- Perimeter: Helligkeit -----
            if (Region is { } reg)
            {
                // The brightness row renders only when Region is set. reg is that same instance,
                // handed on to OnDisplayBrightness.
                __builder.OpenElement(661, "div");
                __builder.AddAttribute(662, "class", "shrink-0 flex items-center gap-sm px-md py-sm bg-surface-container-high border-t border-outline-variant");
                __builder.OpenElement(663, "span");
                __builder.AddAttribute(664, "class", "lp-label shrink-0");
                __builder.AddMarkupContent(665, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">brightness_6</span>");
                __builder.AddContent(666, L.T("home.brightness_zonal"));
                __builder.CloseElement();
                __builder.AddMarkupContent(667, "\n                                ");
                __builder.OpenElement(668, "input");
                __builder.AddAttribute(669, "type", "range");
                __builder.AddAttribute(670, "class", "lp-range flex-1 cursor-pointer");
                // The slider spans 5 to 100 in steps of 5, and its value is Brightness scaled to
                // percent. Math.Round uses banker's rounding by default, so 0.45 gives 45 while
                // 0.125 gives 12 rather than 13. The same rounded number appears in the percent
                // label beside the slider.
                __builder.AddAttribute(671, "min", "5");
                __builder.AddAttribute(672, "max", "100");
                __builder.AddAttribute(673, "step", "5");
                __builder.AddAttribute(674, "value", (int)Math.Round(reg.Brightness * 100));
                // A range input's change event fires when the value is committed, for example on
                // release, not on every drag step. OnDisplayBrightness therefore receives one
                // ChangeEventArgs per committed change, with reg captured from the pattern above.
                __builder.AddAttribute(675, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => OnDisplayBrightness(reg, e)));
                __builder.CloseElement();
                __builder.AddMarkupContent(676, "\n                                ");
                __builder.OpenElement(677, "span");
                __builder.AddAttribute(678, "class", "font-data-md text-data-md text-primary shrink-0");
                __builder.AddAttribute(679, "style", "min-width:42px;text-align:right");
                __builder.AddContent(680, (int)Math.Round(reg.Brightness * 100));
                __builder.AddContent(681, "%");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // Closes the preview card.
            __builder.CloseElement();

            // ===== Textbanner =====
            __builder.AddMarkupContent(682, "\n\n                ");
            __builder.OpenElement(683, "div");
            __builder.AddAttribute(684, "class", "lp-cp-card relative");
            __builder.AddAttribute(685, "style", PanelSlot("ticker"));
            __builder.AddContent(686, PanelDragHandle("ticker"));
            __builder.AddMarkupContent(687, "\n                    ");
            __builder.OpenElement(688, "div");
            __builder.AddAttribute(689, "class", "lp-cp-head");
            __builder.AddMarkupContent(690, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">subtitles</span>\n                        ");
            __builder.OpenElement(691, "span");
            __builder.AddAttribute(692, "class", "lp-label");
            __builder.AddContent(693, L.T("home.ticker_label"));
            __builder.CloseElement();
            __builder.AddMarkupContent(694, "\n                        ");
            __builder.OpenElement(695, "button");
            __builder.AddAttribute(696, "class", "lp-btn lp-btn-outline ms-auto");
            // The Edit button on the ticker card only switches panelTab to 'ticker'. The editing
            // itself happens in that tab.
            __builder.AddAttribute(697, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => panelTab = "ticker")));
            __builder.AddMarkupContent(698, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">edit</span>");
            __builder.AddContent(699, L.T("btn.edit"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(700, "\n                    ");
            __builder.OpenElement(701, "div");
            __builder.AddAttribute(702, "class", "lp-cp-body flex flex-col gap-xs p-sm");
            // TickerSegments is read once per render and reused for every row's position label,
            // instead of being evaluated per ticker.
            var tickerSegments = TickerSegments;
            if (regionTickers.Count == 0)
            {
                __builder.OpenElement(703, "div");
                __builder.AddAttribute(704, "class", "text-body-sm text-on-surface-variant/70");
                __builder.AddContent(705, L.T("home.ticker_empty"));
                __builder.CloseElement();
            }
            else
            {
                foreach (var t in regionTickers)
                {
                    __builder.OpenElement(706, "div");
                    // Each ticker row gets the on-air class while IsActive is true. Blank text
                    // shows the home.ticker_empty_name placeholder, while the title keeps the raw
                    // text.
                    __builder.AddAttribute(707, "class", "lp-cp-row shrink-0 " + (t.IsActive ? "on-air" : ""));
                    __builder.OpenElement(708, "span");
                    __builder.AddAttribute(709, "class", "font-semibold text-body-sm text-on-surface truncate flex-1 min-w-0");
                    __builder.AddAttribute(710, "title", t.Text);
                    __builder.AddContent(711, string.IsNullOrWhiteSpace(t.Text) ? L.T("home.ticker_empty_name") : t.Text);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(712, "\n                                    ");
                    __builder.OpenElement(713, "span");
                    __builder.AddAttribute(714, "class", "lp-chip lp-chip-neutral shrink-0");
                    // TickerPosLabel gets the ticker and the segment list read above, so every
                    // row's label comes from the same list.
                    __builder.AddContent(715, TickerPosLabel(t, tickerSegments));
                    __builder.CloseElement();
                    // Active tickers offer a take-off button. Inactive ones offer a show button,
                    // disabled while the text is blank or no player is connected, and its tooltip
                    // explains which. Both buttons call ToggleTicker with the row's ticker.
                    if (t.IsActive)
                    {
                        __builder.OpenElement(716, "button");
                        __builder.AddAttribute(717, "class", "lp-btn lp-btn-outline-danger shrink-0");
                        __builder.AddAttribute(718, "style", "min-width:48px");
                        __builder.AddAttribute(719, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => ToggleTicker(t))));
                        __builder.AddAttribute(720, "title", L.T("home.ticker_hide"));
                        __builder.AddContent(721, L.T("home.ticker_take"));
                        __builder.CloseElement();
                    }
                    else
                    {
                        __builder.OpenElement(722, "button");
                        __builder.AddAttribute(723, "class", "lp-btn lp-btn-tertiary shrink-0");
                        __builder.AddAttribute(724, "style", "min-width:48px");
                        __builder.AddAttribute(725, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => ToggleTicker(t))));
                        __builder.AddAttribute(726, "disabled", string.IsNullOrWhiteSpace(t.Text) || !PlayerConnected);
                        __builder.AddAttribute(727, "title", PlayerConnected ? L.T("home.ticker_show") : L.T("home.needs_player"));
                        __builder.AddContent(728, L.T("home.ticker_give"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // ===== Sperrpanels (dieses Display) + NEU =====
            __builder.AddMarkupContent(729, "\n\n                ");
            __builder.OpenElement(730, "div");
            __builder.AddAttribute(731, "class", "lp-cp-card relative");
            __builder.AddAttribute(732, "style", PanelSlot("locks"));
            __builder.AddContent(733, PanelDragHandle("locks"));
            // locks keeps only the entries of allLocks whose PerimeterConfigId equals targetId, so
            // the card lists just the chosen display's panels. The filter runs again on every
            // render.
            var locks = allLocks.Where(l => l.PerimeterConfigId == targetId).ToList();
            __builder.OpenElement(734, "div");
            __builder.AddAttribute(735, "class", "lp-cp-head");
            __builder.AddMarkupContent(736, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">grid_view</span>\n                        ");
            __builder.OpenElement(737, "span");
            __builder.AddAttribute(738, "class", "lp-label");
            __builder.AddContent(739, L.T("home.fixed_panels"));
            __builder.CloseElement();
            // onAir counts the active locks for the header chip, which is hidden at zero. The
            // '{n}' token in the text is replaced with the count, so two active locks put '2'
            // there.
            var onAir = locks.Count(l => l.IsActive);
            if (onAir > 0)
            {
                __builder.OpenElement(740, "span");
                __builder.AddAttribute(741, "class", "lp-chip lp-chip-live");
                __builder.AddContent(742, L.T("home.on_air").Replace("{n}", onAir.ToString()));
                __builder.CloseElement();
            }
            __builder.OpenElement(743, "a");
            // The Edit link leads to the rooted '/locks' route, and its tooltip comes from the
            // home.locks_hint text.
            __builder.AddAttribute(744, "href", "/locks");
            __builder.AddAttribute(745, "class", "lp-btn lp-btn-outline ms-auto");
            __builder.AddAttribute(746, "title", L.T("home.locks_hint"));
            __builder.AddMarkupContent(747, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">add</span>");
            __builder.AddContent(748, L.T("btn.edit"));
            __builder.CloseElement();
            __builder.CloseElement();

            // lockSettingsId switches the card body between the lock list and the settings form
            // for a single lock.
            if (lockSettingsId is null)
            {
                __builder.OpenElement(749, "div");
                __builder.AddAttribute(750, "class", "lp-cp-body p-sm");
                if (locks.Count == 0)
                {
                    __builder.OpenElement(751, "div");
                    __builder.AddAttribute(752, "class", "text-body-sm text-on-surface-variant/70");
                    __builder.AddContent(753, L.T("locks.empty"));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(754, "div");
                    __builder.AddAttribute(755, "class", "grid gap-xs");
                    // Rows fill auto-fill columns at least 430px wide, so a narrow card shows one
                    // column and a wide card several.
                    __builder.AddAttribute(756, "style", "grid-template-columns:repeat(auto-fill,minmax(430px,1fr));align-content:start");
                    foreach (var l in locks)
                    {
                        // The badge class and label come from the kind. Media, Text and Clock map
                        // to their own badges, and the discard arm gives MatchTimer and any other
                        // PanelLockKind value the match-timer badge.
                        var (badgeClass, badgeLabel) = l.Kind switch
                        {
                            PanelLockKind.Media     => ("lp-cp-badge-media", L.T("locks.kind_media")),
                            PanelLockKind.Text      => ("lp-cp-badge-text",  L.T("locks.kind_text")),
                            PanelLockKind.Clock     => ("lp-cp-badge-clock", L.T("locks.kind_clock")),
                            _                       => ("lp-cp-badge-timer", L.T("locks.kind_match_timer")),
                        };
                        __builder.OpenElement(757, "div");
                        __builder.AddAttribute(758, "class", "lp-cp-row " + (l.IsActive ? "on-air" : ""));
                        __builder.OpenElement(759, "span");
                        __builder.AddAttribute(760, "class", "lp-cp-badge " + badgeClass);
                        __builder.AddContent(761, badgeLabel);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(762, "\n                                            ");
                        __builder.OpenElement(763, "span");
                        __builder.AddAttribute(764, "class", "flex-1 min-w-0 font-semibold text-body-sm text-on-surface truncate");
                        __builder.AddAttribute(765, "title", l.Name);
                        __builder.AddContent(766, l.Name);
                        __builder.CloseElement();
                        // The extra control depends on the kind. Text gets an inline editor that
                        // calls UpdateLockText on change, with null mapped to an empty string.
                        // Clock shows ClockDisplay. MatchTimer gets a direction arrow, its time,
                        // start or pause, and reset. Other kinds, such as Media, get no extra
                        // control.
                        if (l.Kind == PanelLockKind.Text)
                        {
                            __builder.OpenElement(767, "input");
                            __builder.AddAttribute(768, "class", "lp-input lp-input-mono");
                            __builder.AddAttribute(769, "style", "flex:1 1 120px;min-width:100px;max-width:220px");
                            __builder.AddAttribute(770, "value", l.Text);
                            __builder.AddAttribute(771, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => UpdateLockText(l.Id, e.Value?.ToString() ?? "")));
                            __builder.CloseElement();
                        }
                        else if (l.Kind == PanelLockKind.Clock)
                        {
                            __builder.OpenElement(772, "span");
                            __builder.AddAttribute(773, "class", "lp-cp-time shrink-0");
                            __builder.AddContent(774, ClockDisplay(l));
                            __builder.CloseElement();
                        }
                        else if (l.Kind == PanelLockKind.MatchTimer)
                        {
                            __builder.OpenElement(775, "span");
                            __builder.AddAttribute(776, "class", "shrink-0 text-primary");
                            __builder.AddAttribute(777, "style", "font-size:13px;font-weight:800");
                            // CountDown shows a down arrow, and every other direction shows an up
                            // arrow.
                            __builder.AddContent(778, l.MatchDirection == MatchTimerDirection.CountDown ? "↓" : "↑");
                            __builder.CloseElement();
                            __builder.AddMarkupContent(779, "\n                                                ");
                            __builder.OpenElement(780, "span");
                            // A non-null MatchRunningSince marks the timer as running: the time
                            // pulses and the pause button replaces the start button. The reset
                            // button renders in both states.
                            __builder.AddAttribute(781, "class", "lp-cp-time shrink-0 " + (l.MatchRunningSince is not null ? "live-pulse" : ""));
                            __builder.AddAttribute(782, "style", "min-width:76px;text-align:right");
                            __builder.AddContent(783, MatchDisplay(l));
                            __builder.CloseElement();
                            if (l.MatchRunningSince is null)
                            {
                                __builder.OpenElement(784, "button");
                                __builder.AddAttribute(785, "class", "lp-btn lp-btn-tertiary shrink-0");
                                __builder.AddAttribute(786, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => MatchStart(l.Id))));
                                __builder.AddAttribute(787, "title", L.T("home.match_start_tip"));
                                __builder.AddContent(788, L.T("home.match_start"));
                                __builder.CloseElement();
                            }
                            else
                            {
                                __builder.OpenElement(789, "button");
                                __builder.AddAttribute(790, "class", "lp-btn lp-btn-secondary shrink-0");
                                __builder.AddAttribute(791, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => MatchPause(l.Id))));
                                __builder.AddContent(792, L.T("home.match_pause"));
                                __builder.CloseElement();
                            }
                            __builder.OpenElement(793, "button");
                            __builder.AddAttribute(794, "class", "lp-icon-btn shrink-0 !w-8 !h-8 border border-outline-variant");
                            __builder.AddAttribute(795, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => MatchReset(l.Id))));
                            __builder.AddAttribute(796, "title", L.T("home.match_reset_tip"));
                            __builder.AddMarkupContent(797, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">replay</span>");
                            __builder.CloseElement();
                        }
                        // A check chip marks the row whose id equals lockSavedId.
                        if (lockSavedId == l.Id)
                        {
                            __builder.AddMarkupContent(798, "<span class=\"lp-chip lp-chip-live shrink-0\">✓</span>");
                        }
                        __builder.OpenElement(799, "button");
                        __builder.AddAttribute(800, "class", "lp-icon-btn shrink-0 !w-8 !h-8 border border-outline-variant");
                        // The settings button calls OpenLockSettings synchronously with the row's
                        // lock.
                        __builder.AddAttribute(801, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => OpenLockSettings(l))));
                        __builder.AddAttribute(802, "title", L.T("home.panel_settings"));
                        __builder.AddMarkupContent(803, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">settings</span>");
                        __builder.CloseElement();
                        // An active lock can always be taken off with ToggleLockActive(id, false).
                        // Putting one on air needs a connected player: both the disabled state and
                        // the tooltip follow PlayerConnected.
                        if (l.IsActive)
                        {
                            __builder.OpenElement(804, "button");
                            __builder.AddAttribute(805, "class", "lp-btn lp-btn-outline-danger shrink-0");
                            __builder.AddAttribute(806, "style", "min-width:48px");
                            __builder.AddAttribute(807, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => ToggleLockActive(l.Id, false))));
                            __builder.AddAttribute(808, "title", L.T("home.lock_toggle_tip"));
                            __builder.AddContent(809, L.T("home.ticker_take"));
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.OpenElement(810, "button");
                            __builder.AddAttribute(811, "class", "lp-btn lp-btn-tertiary shrink-0");
                            __builder.AddAttribute(812, "style", "min-width:48px");
                            __builder.AddAttribute(813, "disabled", !PlayerConnected);
                            __builder.AddAttribute(814, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => ToggleLockActive(l.Id, true))));
                            __builder.AddAttribute(815, "title", PlayerConnected ? L.T("home.lock_toggle_tip") : L.T("home.needs_player"));
                            __builder.AddContent(816, L.T("home.ticker_give"));
                            __builder.CloseElement();
                        }
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else
            {
                // settingsLock is looked up among this display's locks only. It is null when
                // lockSettingsId names a lock of another display or one no longer in allLocks. In
                // that case the name heading and timer fields are skipped, but the name input and
                // the save, cancel and delete buttons still render.
                var settingsLock = locks.FirstOrDefault(x => x.Id == lockSettingsId.Value);
                __builder.OpenElement(817, "div");
                __builder.AddAttribute(818, "class", "lp-cp-body p-md");
                __builder.OpenElement(819, "div");
                __builder.AddAttribute(820, "class", "flex flex-col gap-sm");
                __builder.AddAttribute(821, "style", "max-width:640px");
                __builder.OpenElement(822, "div");
                __builder.AddAttribute(823, "class", "flex items-center gap-sm");
                __builder.OpenElement(824, "button");
                __builder.AddAttribute(825, "class", "lp-btn lp-btn-outline");
                __builder.AddAttribute(826, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => CancelLockSettings())));
                __builder.AddMarkupContent(827, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_back</span>");
                __builder.AddContent(828, L.T("btn.back"));
                __builder.CloseElement();
                __builder.AddMarkupContent(829, "\n                                    ");
                __builder.OpenElement(830, "span");
                __builder.AddAttribute(831, "class", "lp-label");
                __builder.AddContent(832, L.T("home.panel_settings"));
                __builder.CloseElement();
                if (settingsLock is not null)
                {
                    __builder.OpenElement(833, "span");
                    __builder.AddAttribute(834, "class", "text-body-sm text-primary font-semibold truncate");
                    __builder.AddContent(835, settingsLock.Name);
                    __builder.CloseElement();
                }
                __builder.CloseElement();

                __builder.AddMarkupContent(836, "\n                                ");
                __builder.OpenElement(837, "label");
                __builder.AddAttribute(838, "class", "flex flex-col gap-xs lp-label");
                __builder.AddContent(839, L.T("home.panel_name"));
                __builder.AddMarkupContent(840, "\n                                    ");
                __builder.OpenElement(841, "input");
                __builder.AddAttribute(842, "class", "lp-input");
                // The form inputs are one-way. value comes from lockFormName, lockFormMin and
                // lockFormSec, onchange writes the raw string back to the matching field, and
                // nothing else is updated until SaveLockSettings runs.
                __builder.AddAttribute(843, "value", lockFormName);
                __builder.AddAttribute(844, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => lockFormName = e.Value?.ToString() ?? ""));
                __builder.CloseElement();
                __builder.CloseElement();

                // The minutes and seconds fields appear only for a MatchTimer lock. Their null
                // fallback is '0' rather than an empty string, and both are kept as strings here.
                if (settingsLock is not null && settingsLock.Kind == PanelLockKind.MatchTimer)
                {
                    __builder.OpenElement(845, "div");
                    __builder.AddAttribute(846, "class", "flex items-end gap-sm flex-wrap");
                    __builder.OpenElement(847, "label");
                    __builder.AddAttribute(848, "class", "flex flex-col gap-xs lp-label");
                    __builder.AddContent(849, L.T("home.panel_min"));
                    __builder.AddMarkupContent(850, "\n                                            ");
                    __builder.OpenElement(851, "input");
                    __builder.AddAttribute(852, "class", "lp-input lp-input-mono text-center");
                    __builder.AddAttribute(853, "style", "width:90px;font-size:16px");
                    __builder.AddAttribute(854, "value", lockFormMin);
                    __builder.AddAttribute(855, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => lockFormMin = e.Value?.ToString() ?? "0"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(856, "\n                                        ");
                    __builder.AddMarkupContent(857, "<span class=\"text-on-surface-variant pb-2\" style=\"font-size:18px\">:</span>\n                                        ");
                    __builder.OpenElement(858, "label");
                    __builder.AddAttribute(859, "class", "flex flex-col gap-xs lp-label");
                    __builder.AddContent(860, L.T("home.panel_sec"));
                    __builder.AddMarkupContent(861, "\n                                            ");
                    __builder.OpenElement(862, "input");
                    __builder.AddAttribute(863, "class", "lp-input lp-input-mono text-center");
                    __builder.AddAttribute(864, "style", "width:90px;font-size:16px");
                    __builder.AddAttribute(865, "value", lockFormSec);
                    __builder.AddAttribute(866, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => lockFormSec = e.Value?.ToString() ?? "0"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(867, "\n                                        ");
                    __builder.OpenElement(868, "span");
                    __builder.AddAttribute(869, "class", "text-body-sm text-on-surface-variant/70 pb-2");
                    // The duration hint sits after the two fields. pb-2 lines its baseline up with
                    // the inputs in the items-end row.
                    __builder.AddContent(870, L.T("home.panel_dur_hint"));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                // Save, cancel and delete. Cancel calls the same CancelLockSettings as the back
                // button at the top of the form, and delete goes through DeleteLockFromSettings.
                __builder.OpenElement(871, "div");
                __builder.AddAttribute(872, "class", "flex items-center gap-sm mt-xs");
                __builder.OpenElement(873, "button");
                __builder.AddAttribute(874, "class", "lp-btn lp-btn-primary");
                __builder.AddAttribute(875, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(SaveLockSettings)));
                __builder.AddContent(876, L.T("btn.save"));
                __builder.CloseElement();
                __builder.AddMarkupContent(877, "\n                                    ");
                __builder.OpenElement(878, "button");
                __builder.AddAttribute(879, "class", "lp-btn lp-btn-outline");
                __builder.AddAttribute(880, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => CancelLockSettings())));
                __builder.AddContent(881, L.T("btn.cancel"));
                __builder.CloseElement();
                __builder.AddMarkupContent(882, "\n                                    ");
                __builder.OpenElement(883, "button");
                __builder.AddAttribute(884, "class", "lp-btn lp-btn-outline-danger ms-auto");
                __builder.AddAttribute(885, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(DeleteLockFromSettings)));
                __builder.AddContent(886, L.T("home.panel_delete"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }
        else if (panelTab == "ticker")
        {
        // ----- TAB "Textbanner": alle Banner des Spielareals, pro Szene-Ticker -----
        __builder.OpenElement(887, "section");
        // Ticker tab. It shows an editable card for each ticker in regionTickers, and each field
        // saves its own value as soon as it changes.
        __builder.AddAttribute(888, "class", "mt-sm");
        __builder.OpenElement(889, "p");
        __builder.AddAttribute(890, "class", "text-body-sm text-on-surface-variant mb-md max-w-3xl");
        __builder.AddContent(891, L.T("home.ticker_tab_help"));
        __builder.CloseElement();
        __builder.AddMarkupContent(892, "\n            ");
        __builder.OpenElement(893, "div");
        __builder.AddAttribute(894, "class", "lp-label mb-sm");
        __builder.AddMarkupContent(895, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">subtitles</span>");
        __builder.AddContent(896, L.T("home.ticker_label"));
        __builder.CloseElement();
        // The segment list is read once for all the scope selects on this tab.
        var tickerSegments = TickerSegments;
        __builder.OpenElement(897, "div");
        __builder.AddAttribute(898, "class", "flex flex-col gap-sm");
        foreach (var t in regionTickers)
        {
            __builder.OpenElement(899, "div");
            __builder.AddAttribute(900, "class", "lp-card p-sm flex items-center gap-sm flex-wrap " + (t.IsActive ? "border-secondary/50" : ""));
            __builder.OpenElement(901, "input");
            __builder.AddAttribute(902, "class", "lp-input flex-1");
            // maxlength 500 stops typing past 500 characters in the browser. SaveTickerText
            // receives the text on change, with null mapped to an empty string.
            __builder.AddAttribute(903, "maxlength", "500");
            __builder.AddAttribute(904, "style", "min-width:150px");
            __builder.AddAttribute(905, "placeholder", L.T("home.ticker_placeholder"));
            __builder.AddAttribute(906, "value", t.Text);
            __builder.AddAttribute(907, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => SaveTickerText(t, e.Value?.ToString() ?? "")));
            __builder.CloseElement();
            __builder.AddMarkupContent(908, "\n                        ");
            __builder.OpenElement(909, "select");
            __builder.AddAttribute(910, "class", "lp-input");
            __builder.AddAttribute(911, "style", "max-width:150px");
            __builder.AddAttribute(912, "title", L.T("home.ticker_scope_help"));
            // The scope select uses -1 for all segments and zero-based indexes for the others, so
            // three segments give options -1, 0, 1 and 2. SaveTickerSeg gets the chosen value as a
            // string, or null.
            __builder.AddAttribute(913, "value", t.SegmentIndex);
            __builder.AddAttribute(914, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => SaveTickerSeg(t, e.Value?.ToString())));
            __builder.OpenElement(915, "option");
            __builder.AddAttribute(916, "value", "-1");
            __builder.AddContent(917, L.T("home.ticker_scope_all"));
            __builder.CloseElement();
            for (var si = 0; si < tickerSegments.Count; si++)
            {
                __builder.OpenElement(918, "option");
                __builder.AddAttribute(919, "value", si);
                __builder.AddContent(920, SegLabel(tickerSegments[si]));
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(921, "\n                        ");
            __builder.OpenElement(922, "select");
            __builder.AddAttribute(923, "class", "lp-input");
            __builder.AddAttribute(924, "style", "max-width:100px");
            // The speed options carry the values 60, 120 and 240. The chosen value reaches
            // SaveTickerSpeed as a string.
            __builder.AddAttribute(925, "value", t.Speed);
            __builder.AddAttribute(926, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => SaveTickerSpeed(t, e.Value?.ToString())));
            __builder.OpenElement(927, "option");
            __builder.AddAttribute(928, "value", "60");
            __builder.AddContent(929, L.T("home.ticker_speed_slow"));
            __builder.CloseElement();
            __builder.AddMarkupContent(930, "\n                            ");
            __builder.OpenElement(931, "option");
            __builder.AddAttribute(932, "value", "120");
            __builder.AddContent(933, L.T("home.ticker_speed_mid"));
            __builder.CloseElement();
            __builder.AddMarkupContent(934, "\n                            ");
            __builder.OpenElement(935, "option");
            __builder.AddAttribute(936, "value", "240");
            __builder.AddContent(937, L.T("home.ticker_speed_fast"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(938, "\n                        ");
            __builder.OpenElement(939, "label");
            __builder.AddAttribute(940, "class", "flex items-center gap-xs text-body-sm text-on-surface-variant");
            __builder.AddAttribute(941, "title", L.T("home.ticker_pause_under"));
            __builder.OpenElement(942, "input");
            __builder.AddAttribute(943, "type", "checkbox");
            __builder.AddAttribute(944, "class", "w-4 h-4 accent-primary cursor-pointer");
            __builder.AddAttribute(945, "checked", t.PauseUnder);
            // The change value is cast straight to bool. For a checkbox input, Blazor delivers a
            // bool in ChangeEventArgs.Value.
            __builder.AddAttribute(946, "onchange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => SaveTickerPause(t, (bool)e.Value!)));
            __builder.CloseElement();
            __builder.CloseElement();
            // Unlike the row on the control tab, the show button here is disabled only for blank
            // text, not while the player is disconnected.
            if (t.IsActive)
            {
                __builder.OpenElement(947, "button");
                __builder.AddAttribute(948, "class", "lp-btn lp-btn-secondary");
                __builder.AddAttribute(949, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => ToggleTicker(t))));
                __builder.AddContent(950, L.T("home.ticker_hide"));
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(951, "button");
                __builder.AddAttribute(952, "class", "lp-btn lp-btn-tertiary");
                __builder.AddAttribute(953, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => ToggleTicker(t))));
                __builder.AddAttribute(954, "disabled", string.IsNullOrWhiteSpace(t.Text));
                __builder.AddContent(955, L.T("home.ticker_show"));
                __builder.CloseElement();
            }
            __builder.OpenElement(956, "button");
            __builder.AddAttribute(957, "class", "lp-icon-btn hover:text-error");
            // Delete calls DeleteTicker with the row's ticker directly, without going through the
            // confirm dialog in this markup.
            __builder.AddAttribute(958, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => DeleteTicker(t))));
            __builder.AddAttribute(959, "title", L.T("btn.delete"));
            __builder.AddMarkupContent(960, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">delete</span>");
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The empty card is emitted after the loop inside the same list, so with no tickers it is
        // the list's only child.
        if (regionTickers.Count == 0)
        {
            __builder.OpenElement(961, "div");
            __builder.AddAttribute(962, "class", "lp-card p-md text-body-sm text-on-surface-variant/70");
            __builder.AddContent(963, L.T("home.ticker_empty"));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(964, "\n            ");
        __builder.OpenElement(965, "button");
        __builder.AddAttribute(966, "class", "lp-btn lp-btn-outline mt-sm");
        // The add button stays visible below the list whether or not any tickers exist.
        __builder.AddAttribute(967, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(AddTicker)));
        __builder.AddMarkupContent(968, "<span class=\"material-symbols-outlined\" style=\"font-size:18px\">add</span>");
        __builder.AddContent(969, L.T("home.ticker_add"));
        __builder.CloseElement();
        __builder.AddMarkupContent(970, "\n            ");
        __builder.OpenElement(971, "div");
        __builder.AddAttribute(972, "class", "text-body-sm text-on-surface-variant/70 mt-xs");
        __builder.AddContent(973, L.T("home.ticker_pause_under_hint"));
        __builder.CloseElement();
        __builder.CloseElement();
        }
        // ----- TAB "Ereignisse": Log der Anzeigen-Ereignisse (Sperren, Textbanner) -----
        else if (panelTab == "events")
        {
        __builder.OpenElement(974, "section");
        // Events tab: a log of _events in list order, with a clear button.
        __builder.AddAttribute(975, "class", "mt-sm max-w-3xl");
        __builder.OpenElement(976, "div");
        __builder.AddAttribute(977, "class", "flex items-center justify-between mb-sm");
        __builder.OpenElement(978, "span");
        __builder.AddAttribute(979, "class", "lp-label");
        __builder.AddMarkupContent(980, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">history</span>");
        __builder.AddContent(981, L.T("home.events_title"));
        __builder.CloseElement();
        // The clear button appears only while _events holds entries, and it calls ClearEvents
        // synchronously.
        if (_events.Count > 0)
        {
            __builder.OpenElement(982, "button");
            __builder.AddAttribute(983, "class", "lp-btn lp-btn-outline");
            __builder.AddAttribute(984, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(ClearEvents)));
            __builder.AddMarkupContent(985, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">delete_sweep</span>");
            __builder.AddContent(986, L.T("home.events_clear"));
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (_events.Count == 0)
        {
            __builder.OpenElement(987, "div");
            __builder.AddAttribute(988, "class", "lp-card p-md text-body-sm text-on-surface-variant/60");
            __builder.AddContent(989, L.T("home.events_empty"));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(990, "div");
            __builder.AddAttribute(991, "class", "flex flex-col gap-sm");
            foreach (var ev in _events)
            {
                __builder.OpenElement(992, "div");
                __builder.AddAttribute(993, "class", "lp-card p-sm flex items-center gap-sm");
                __builder.OpenElement(994, "span");
                __builder.AddAttribute(995, "class", "w-2.5 h-2.5 rounded-full shrink-0");
                // ev.Color names a CSS custom property, so 'error' gives
                // background:rgb(var(--error)). Label and Time are shown as given.
                __builder.AddAttribute(996, "style", $"background:rgb(var(--{ev.Color}))");
                __builder.CloseElement();
                __builder.AddMarkupContent(997, "\n                            ");
                __builder.OpenElement(998, "span");
                __builder.AddAttribute(999, "class", "font-semibold text-body-sm text-on-surface flex-1 truncate");
                __builder.AddContent(1000, ev.Label);
                __builder.CloseElement();
                __builder.AddMarkupContent(1001, "\n                            ");
                __builder.OpenElement(1002, "span");
                __builder.AddAttribute(1003, "class", "font-data-md text-[12px] text-on-surface-variant");
                __builder.AddContent(1004, ev.Time);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        }
        else { // == "playlists"
        __builder.OpenElement(1005, "div");
        // Playlists tab. A second row of sub-tabs selects which playlists VisiblePlaylists lists,
        // with region and edit controls at the right end.
        __builder.AddAttribute(1006, "class", "flex gap-base border-b border-outline-variant mb-md items-center overflow-x-auto");
        __builder.OpenElement(1007, "button");
        __builder.AddAttribute(1008, "type", "button");
        // activeTab takes 'other', 'shortcut', 'qa' or 'all'. Each label carries the count of its
        // list: others, shortcuts, quickActions and RegionPlaylists, in that order.
        __builder.AddAttribute(1009, "class", "lp-tab " + (activeTab == "other" ? "active" : ""));
        __builder.AddAttribute(1010, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => activeTab = "other")));
        __builder.AddContent(1011, L.T("home.tab_other"));
        __builder.AddContent(1012, " (");
        __builder.AddContent(1013, others.Count);
        __builder.AddContent(1014, ")");
        __builder.CloseElement();
        __builder.AddMarkupContent(1015, "\n            ");
        __builder.OpenElement(1016, "button");
        __builder.AddAttribute(1017, "type", "button");
        __builder.AddAttribute(1018, "class", "lp-tab " + (activeTab == "shortcut" ? "active" : ""));
        __builder.AddAttribute(1019, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => activeTab = "shortcut")));
        __builder.AddContent(1020, L.T("home.tab_shortcut"));
        __builder.AddContent(1021, " (");
        __builder.AddContent(1022, shortcuts.Count);
        __builder.AddContent(1023, ")");
        __builder.CloseElement();
        __builder.AddMarkupContent(1024, "\n            ");
        __builder.OpenElement(1025, "button");
        __builder.AddAttribute(1026, "type", "button");
        __builder.AddAttribute(1027, "class", "lp-tab " + (activeTab == "qa" ? "active" : ""));
        __builder.AddAttribute(1028, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => activeTab = "qa")));
        __builder.AddContent(1029, L.T("home.tab_qa"));
        __builder.AddContent(1030, " (");
        __builder.AddContent(1031, quickActions.Count);
        __builder.AddContent(1032, ")");
        __builder.CloseElement();
        __builder.AddMarkupContent(1033, "\n            ");
        __builder.OpenElement(1034, "button");
        __builder.AddAttribute(1035, "type", "button");
        __builder.AddAttribute(1036, "class", "lp-tab " + (activeTab == "all" ? "active" : ""));
        __builder.AddAttribute(1037, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (System.Action)(() => activeTab = "all")));
        __builder.AddContent(1038, L.T("home.tab_all"));
        __builder.AddContent(1039, " (");
        __builder.AddContent(1040, RegionPlaylists.Count);
        __builder.AddContent(1041, ")");
        __builder.CloseElement();
        __builder.AddMarkupContent(1042, "\n            ");
        __builder.OpenElement(1043, "div");
        __builder.AddAttribute(1044, "class", "ms-auto flex items-center gap-sm shrink-0");
        // Same region chip as in the preview card, with the same null handling for Region.
        if (FeatureFlags.MultiRegion) {
            __builder.OpenElement(1045, "button");
            __builder.AddAttribute(1046, "class", "flex items-center gap-xs ps-1.5 pe-sm py-1 rounded-full bg-surface-container-high border border-outline-variant text-on-surface hover:border-primary/60 transition-colors");
            __builder.AddAttribute(1047, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(ChangeRegion)));
            __builder.AddAttribute(1048, "title", L.T("home.region_change"));
            __builder.OpenElement(1049, "span");
            __builder.AddAttribute(1050, "class", "lp-chip " + (Region?.Kind == PerimeterKind.Field ? "lp-chip-cued" : "lp-chip-neutral"));
            __builder.AddContent(1051, Region?.Kind == PerimeterKind.Field ? L.T("setup.kind_field") : L.T("home.kind_section_short"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1052, "\n                        ");
            __builder.OpenElement(1053, "strong");
            __builder.AddAttribute(1054, "class", "text-body-sm");
            __builder.AddContent(1055, Region?.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(1056, "\n                        ");
            __builder.AddMarkupContent(1057, "<span class=\"material-symbols-outlined text-primary\" style=\"font-size:16px\">swap_horiz</span>");
            __builder.CloseElement();
        }
        __builder.OpenElement(1058, "a");
        __builder.AddAttribute(1059, "href", "/playlists");
        __builder.AddAttribute(1060, "class", "lp-btn lp-btn-outline");
        __builder.AddContent(1061, L.T("btn.edit"));
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();

        // Two empty states, checked in order. First, no playlist at all for the region, with a
        // link to /playlists. Then, playlists that exist but none in the current sub-tab, judged
        // by VisiblePlaylists.
        if (RegionPlaylists.Count == 0)
        {
            __builder.OpenElement(1062, "div");
            __builder.AddAttribute(1063, "class", "lp-card p-md text-body-sm text-on-surface-variant");
            __builder.AddContent(1064, L.T("home.empty_no_playlist"));
            __builder.AddContent(1065, " ");
            __builder.OpenElement(1066, "a");
            __builder.AddAttribute(1067, "href", "/playlists");
            __builder.AddAttribute(1068, "class", "text-primary underline");
            __builder.AddContent(1069, L.T("home.empty_no_playlist_link"));
            __builder.CloseElement();
            __builder.AddContent(1070, " ");
            __builder.AddContent(1071, L.T("home.empty_no_playlist_suffix"));
            __builder.CloseElement();
        }
        else if (VisiblePlaylists.Count == 0)
        {
            __builder.OpenElement(1072, "div");
            __builder.AddAttribute(1073, "class", "lp-card p-md text-body-sm text-on-surface-variant");
            __builder.AddContent(1074, L.T("home.empty_in_tab"));
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(1075, "div");
            __builder.AddAttribute(1076, "class", "flex flex-col gap-sm");

            // Each row shows the name, the item count and the QA and shortcut chips; one playlist
            // can carry both chips. Quick actions get a single Trigger button and all others get
            // Cue and Play. Every row links to its editor, so id 12 gives '/playlists/12'.
            foreach (var p in VisiblePlaylists)
            {
                __builder.OpenElement(1077, "div");
                __builder.AddAttribute(1078, "class", "lp-card p-md flex items-center gap-sm flex-wrap");
                __builder.OpenElement(1079, "strong");
                __builder.AddAttribute(1080, "class", "font-headline-sm text-headline-sm text-on-surface");
                __builder.AddContent(1081, p.Name);
                __builder.CloseElement();
                __builder.AddMarkupContent(1082, "\n                        ");
                __builder.OpenElement(1083, "span");
                __builder.AddAttribute(1084, "class", "text-body-sm text-on-surface-variant");
                __builder.AddContent(1085, p.Items.Count);
                __builder.AddContent(1086, " ");
                __builder.AddContent(1087, L.T("home.scene_word"));
                __builder.CloseElement();
                if (p.IsQuickAction)
                {
                    __builder.OpenElement(1088, "span");
                    __builder.AddAttribute(1089, "class", "lp-chip lp-chip-qa");
                    __builder.AddContent(1090, L.T("home.tab_qa"));
                    __builder.CloseElement();
                }
                if (p.IsShortcut)
                {
                    __builder.OpenElement(1091, "span");
                    __builder.AddAttribute(1092, "class", "lp-chip lp-chip-cued");
                    __builder.AddContent(1093, L.T("home.tab_shortcut"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(1094, "div");
                __builder.AddAttribute(1095, "class", "ms-auto flex gap-sm items-center");
                if (p.IsQuickAction)
                {
                    __builder.OpenElement(1096, "button");
                    __builder.AddAttribute(1097, "class", "lp-btn lp-btn-danger");
                    __builder.AddAttribute(1098, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => Trigger(p.Id))));
                    __builder.AddContent(1099, L.T("home.btn_qa_play"));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(1100, "button");
                    __builder.AddAttribute(1101, "class", "lp-btn lp-btn-ghost");
                    __builder.AddAttribute(1102, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => Cue(p.Id))));
                    __builder.AddAttribute(1103, "title", L.T("home.btn_cue_tip"));
                    __builder.AddContent(1104, L.T("home.btn_cue"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(1105, "\n                                ");
                    __builder.OpenElement(1106, "button");
                    __builder.AddAttribute(1107, "class", "lp-btn lp-btn-tertiary");
                    __builder.AddAttribute(1108, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(() => Play(p.Id))));
                    __builder.AddAttribute(1109, "title", L.T("home.btn_play_tip"));
                    __builder.AddContent(1110, L.T("home.btn_play"));
                    __builder.CloseElement();
                }
                __builder.OpenElement(1111, "a");
                __builder.AddAttribute(1112, "class", "lp-btn lp-btn-outline");
                __builder.AddAttribute(1113, "href", "/playlists/" + p.Id);
                __builder.AddContent(1114, L.T("btn.edit"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        } // end playlists
        // Closes the content wrapper carrying the lp-ctrl-locked class, which all four tab bodies
        // share.
        __builder.CloseElement();
        }
        }

        // The modal overlays follow the page body, so they render over every view, including the
        // setup prompt and the region picker. playWarning shows its text with a launch button
        // (LaunchFromModal) and a close button (DismissPlayWarning).
        if (playWarning is not null)
        {
            __builder.OpenElement(1115, "div");
            __builder.AddAttribute(1116, "class", "fixed inset-0 z-[200] flex items-center justify-center p-md");
            __builder.AddAttribute(1117, "style", "background:rgba(6,9,13,.74)");
            __builder.OpenElement(1118, "div");
            __builder.AddAttribute(1119, "class", "lp-card w-full max-w-md p-lg text-center");
            __builder.AddAttribute(1120, "style", "border-color:rgb(var(--error) / .6);box-shadow:0 0 0 1px rgb(var(--error) / .35), 0 24px 64px rgba(0,0,0,.55)");
            __builder.AddMarkupContent(1121, "<div class=\"flex items-center justify-center w-16 h-16 mx-auto mb-md rounded-full live-pulse\" style=\"background:rgb(var(--error-container))\"><span class=\"material-symbols-outlined\" style=\"font-size:38px;color:rgb(var(--on-error-container))\">tv_off</span></div>\n            ");
            __builder.OpenElement(1122, "h2");
            __builder.AddAttribute(1123, "class", "font-headline-lg text-headline-lg font-bold mb-xs");
            __builder.AddAttribute(1124, "style", "color:rgb(var(--error))");
            __builder.AddContent(1125, L.T("home.player_off_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1126, "\n            ");
            __builder.OpenElement(1127, "p");
            __builder.AddAttribute(1128, "class", "text-body-md text-on-surface-variant mb-lg");
            __builder.AddContent(1129, playWarning);
            __builder.CloseElement();
            __builder.AddMarkupContent(1130, "\n            ");
            __builder.OpenElement(1131, "div");
            __builder.AddAttribute(1132, "class", "flex flex-col sm:flex-row gap-sm justify-center");
            __builder.OpenElement(1133, "button");
            __builder.AddAttribute(1134, "class", "lp-btn lp-btn-lg lp-btn-primary");
            __builder.AddAttribute(1135, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(LaunchFromModal)));
            __builder.AddMarkupContent(1136, "<span class=\"material-symbols-outlined\" style=\"font-size:20px\">open_in_new</span>");
            __builder.AddContent(1137, L.T("home.btn_player_open"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1138, "\n                ");
            __builder.OpenElement(1139, "button");
            __builder.AddAttribute(1140, "class", "lp-btn lp-btn-lg lp-btn-ghost");
            __builder.AddAttribute(1141, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(DismissPlayWarning)));
            __builder.AddContent(1142, L.T("btn.close"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // singleMonitorWarning uses the secondary palette and has a single close button that calls
        // DismissSingleMonitor.
        if (singleMonitorWarning)
        {
            __builder.OpenElement(1143, "div");
            __builder.AddAttribute(1144, "class", "fixed inset-0 z-[200] flex items-center justify-center p-md");
            __builder.AddAttribute(1145, "style", "background:rgba(6,9,13,.74)");
            __builder.OpenElement(1146, "div");
            __builder.AddAttribute(1147, "class", "lp-card w-full max-w-md p-lg text-center");
            __builder.AddAttribute(1148, "style", "border-color:rgb(var(--secondary) / .6);box-shadow:0 0 0 1px rgb(var(--secondary) / .35), 0 24px 64px rgba(0,0,0,.55)");
            __builder.AddMarkupContent(1149, "<div class=\"flex items-center justify-center w-16 h-16 mx-auto mb-md rounded-full\" style=\"background:rgb(var(--secondary-container))\"><span class=\"material-symbols-outlined\" style=\"font-size:38px;color:rgb(var(--on-secondary-container))\">desktop_windows</span></div>\n            ");
            __builder.OpenElement(1150, "h2");
            __builder.AddAttribute(1151, "class", "font-headline-lg text-headline-lg font-bold mb-xs");
            __builder.AddAttribute(1152, "style", "color:rgb(var(--secondary))");
            __builder.AddContent(1153, L.T("home.single_monitor_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1154, "\n            ");
            __builder.OpenElement(1155, "p");
            __builder.AddAttribute(1156, "class", "text-body-md text-on-surface-variant mb-lg");
            __builder.AddContent(1157, L.T("home.single_monitor_body"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1158, "\n            ");
            __builder.OpenElement(1159, "div");
            __builder.AddAttribute(1160, "class", "flex justify-center");
            __builder.OpenElement(1161, "button");
            __builder.AddAttribute(1162, "class", "lp-btn lp-btn-lg lp-btn-primary");
            __builder.AddAttribute(1163, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(DismissSingleMonitor)));
            __builder.AddContent(1164, L.T("btn.close"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The close confirmation sits at z-index 210, above the other two overlays at 200, so it
        // stays on top if more than one is open. The danger button calls ConfirmClosePlayer and
        // the ghost button calls CancelClosePlayer.
        if (_confirmClose)
        {
            __builder.OpenElement(1165, "div");
            __builder.AddAttribute(1166, "class", "fixed inset-0 z-[210] flex items-center justify-center p-md");
            __builder.AddAttribute(1167, "style", "background:rgba(6,9,13,.82)");
            __builder.OpenElement(1168, "div");
            __builder.AddAttribute(1169, "class", "lp-card w-full max-w-md p-lg text-center");
            __builder.AddAttribute(1170, "style", "border-color:rgb(var(--error) / .6);box-shadow:0 0 0 1px rgb(var(--error) / .35), 0 24px 64px rgba(0,0,0,.6)");
            __builder.AddMarkupContent(1171, "<div class=\"flex items-center justify-center w-16 h-16 mx-auto mb-md rounded-full live-pulse\" style=\"background:rgb(var(--error-container))\"><span class=\"material-symbols-outlined\" style=\"font-size:38px;color:rgb(var(--on-error-container))\">power_settings_new</span></div>\n            ");
            __builder.OpenElement(1172, "h2");
            __builder.AddAttribute(1173, "class", "font-headline-lg text-headline-lg font-bold mb-xs");
            __builder.AddAttribute(1174, "style", "color:rgb(var(--error))");
            __builder.AddContent(1175, L.T("home.player_close_title"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1176, "\n            ");
            __builder.OpenElement(1177, "p");
            __builder.AddAttribute(1178, "class", "text-body-md text-on-surface-variant mb-lg");
            __builder.AddContent(1179, L.T("home.player_close_warn"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1180, "\n            ");
            __builder.OpenElement(1181, "div");
            __builder.AddAttribute(1182, "class", "flex flex-col sm:flex-row gap-sm justify-center");
            __builder.OpenElement(1183, "button");
            __builder.AddAttribute(1184, "class", "lp-btn lp-btn-lg lp-btn-danger");
            __builder.AddAttribute(1185, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (Func<Task>)(ConfirmClosePlayer)));
            __builder.AddMarkupContent(1186, "<span class=\"material-symbols-outlined\" style=\"font-size:20px\">power_settings_new</span>");
            __builder.AddContent(1187, L.T("home.btn_player_close_confirm"));
            __builder.CloseElement();
            __builder.AddMarkupContent(1188, "\n                ");
            __builder.OpenElement(1189, "button");
            __builder.AddAttribute(1190, "class", "lp-btn lp-btn-lg lp-btn-ghost");
            __builder.AddAttribute(1191, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(CancelClosePlayer)));
            __builder.AddContent(1192, L.T("btn.cancel"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // ConfirmDialog is always rendered. AddComponentReferenceCapture stores its instance in
        // confirm once it has rendered, so confirm stays null until the first render completes and
        // cannot be used before that.
        __builder.OpenComponent<ConfirmDialog>(1193);
        __builder.AddComponentReferenceCapture(1194, (__value) => {
            confirm = (LedPlayer.Web.Components.Shared.ConfirmDialog)__value;
        }
        );
        __builder.CloseComponent();
    }
}
