/*
 * Renders and drives the /redundancy page, where this PC picks its redundancy role and then either
 * manages the shared secret as a master or the master connection and content sync as a slave. The
 * render tree is built by hand: BuildRenderTree lays out the page and calls the role card, then
 * either the master card or the slave section, which in turn uses the progress, last-result and
 * step-list builders. Settings flow from the AppConfig row through LoadAsync into private fields,
 * are changed by event handlers, and Save writes them back to the database and hands them to
 * RedundancyRuntime. Live status is read from RedundancyRuntime and RedundancySyncService on every
 * render, and renders are triggered by the sync progress event, culture changes and a two-second
 * timer.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using LedPlayer.Web.Services.Redundancy;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Yedeklilik yönetim sayfası: rol seçimi (Alone / Sync Master / Slave), Master için
/// gizli anahtar üretimi + bağlı slave'ler, Slave için Master adresi + anahtar girişi
/// ve bağlantı testi. Bu PC'nin rolü burada tutulur (AppConfig.RedundancyRole).
/// </summary>
[Route("/redundancy")]
[Redundancy.ServerNoPrerenderAttribute]
public class Redundancy : ComponentBase, IDisposable
{
    /// <summary>
    /// L.T turns the string keys held in fields such as _msg and _testResult into display text at
    /// render time, so a culture change only needs a re-render and no stored text goes stale.
    /// </summary>
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IHttpClientFactory HttpFactory { get; set; } = null!;
    [Inject] private ILicenseService License { get; set; } = null!;
    /// <summary>
    /// Sync runs full syncs from the master and reports progress through ProgressChanged, Current,
    /// Last and LastHotSync, all of which are read directly while rendering.
    /// </summary>
    [Inject] private RedundancySyncService Sync { get; set; } = null!;
    /// <summary>
    /// Rt holds the live runtime state read on every render (link contact, slaves, fingerprints,
    /// clock offset, last error) and receives the saved settings through Reload.
    /// </summary>
    [Inject] private RedundancyRuntime Rt { get; set; } = null!;
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    /// <summary>
    /// Filled by the component reference capture at the end of BuildRenderTree, so it is only set
    /// after the first render; every method that awaits ShowAsync runs from a UI event, which comes
    /// after that render.
    /// </summary>
    private ConfirmDialog confirm = null!;
    /// <summary>
    /// Created in OnInitializedAsync and disposed in Dispose; its callback only forces a re-render
    /// so relative times and link colours keep moving.
    /// </summary>
    private Timer? _timer;

    /// <summary>
    /// Holds the AppConfig row loaded by LoadAsync; Save copies the edited fields back onto this
    /// same instance before inserting or updating it.
    /// </summary>
    private AppConfig _cfg = new() { Id = 1 };
    private RedundancyRole _role = RedundancyRole.Standalone;
    private string? _masterAddress;
    private string? _secret;
    /// <summary>
    /// Holds a localization key, not display text; BuildRenderTree passes it through L.T, and the
    /// key red.sync_already_running gets the info style instead of success.
    /// </summary>
    private string? _msg;
    private bool _msgError;
    /// <summary>
    /// Set only when LoadAsync throws during initialization, and shown as the raw exception message
    /// rather than through L.T.
    /// </summary>
    private string? _fatalError;

    private bool _testing;
    /// <summary>
    /// _testResult is a localization key (red.test_ok or red.test_fail) and _testOk picks its green
    /// or red colour.
    /// </summary>
    private string? _testResult; private bool _testOk;
    private bool _masterHasBackupSeat;
    /// <summary>
    /// Defaults to true only until LoadAsync replaces it with the stored AutoSyncEnabled value.
    /// </summary>
    private bool _autoSync = true;

    /// <summary>
    /// Render mode applied to the page: interactive Server with prerendering turned off (the false
    /// argument), so the component is created only inside the live circuit and OnInitializedAsync
    /// loads the database and subscribes to events once, without a static prerender pass.
    /// </summary>
    private sealed class ServerNoPrerenderAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => new InteractiveServerRenderMode(false);
    }

    /// <summary>
    /// Sequence numbers are fixed per source position and must stay unique within this render, so
    /// each builder owns a range: 0–34 here, 35–99 the role card, 100–184 the master card, 185–447
    /// the slave section including its progress and result blocks, and 448–454 back here at the
    /// end; a new element needs a number from its own method's unused range.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.redundancy"))));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "container");
        builder.AddAttribute(6, "style", "max-width:820px");

        builder.OpenElement(7, "h1");
        builder.AddAttribute(8, "class", "h4 mb-1");
        builder.AddContent(9, L.T("page.redundancy"));
        builder.CloseElement();

        builder.OpenElement(11, "p");
        builder.AddAttribute(12, "class", "text-muted small");
        builder.AddContent(13, L.T("red.intro"));
        builder.CloseElement();

        builder.OpenElement(15, "a");
        builder.AddAttribute(16, "class", "btn btn-outline-secondary btn-sm mb-3");
        builder.AddAttribute(17, "href", "systemlog");
        builder.AddMarkupContent(18, "<span class=\"material-symbols-outlined align-middle\" style=\"font-size:18px\">description</span> ");
        builder.AddContent(19, L.T("nav.systemlog"));
        builder.CloseElement();

        if (_msg != null)
        {
            // Errors are red, the already-running notice is shown as information, and every other
            // message (saved, copied and so on) is shown as success.
            var alertKind = _msgError ? "alert-danger"
                          : _msg == "red.sync_already_running" ? "alert-info"
                          : "alert-success";
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert " + alertKind + " small d-flex align-items-center gap-2");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "flex-grow-1");
            builder.AddContent(24, L.T(_msg));
            builder.CloseElement();
            builder.OpenElement(26, "button");
            builder.AddAttribute(27, "type", "button");
            builder.AddAttribute(28, "class", "btn-close btn-close-white small");
            builder.AddAttribute(29, "aria-label", "Close");
            // Clearing _msg is enough to hide the alert, because an EventCallback created with
            // this component as receiver re-renders it after the handler runs.
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _msg = null; }));
            builder.CloseElement();
            builder.CloseElement();
        }

        if (_fatalError != null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "alert alert-danger small");
            builder.AddMarkupContent(33, "⚠ ");
            builder.AddContent(34, _fatalError);
            builder.CloseElement();
        }

        BuildRoleCard(builder);

        // Standalone gets no card beyond the role choice; only Master and Slave add a
        // role-specific section.
        if (_role == RedundancyRole.Master)
            BuildMasterCard(builder);
        else if (_role == RedundancyRole.Slave)
            BuildSlaveSection(builder);

        // The runtime's last error is shown whatever the role, below the role-specific section.
        if (!string.IsNullOrEmpty(Rt.LastError))
        {
            builder.OpenElement(448, "div");
            builder.AddAttribute(449, "class", "alert alert-secondary small");
            builder.AddMarkupContent(450, "⚠ ");
            builder.AddContent(451, Rt.LastError);
            builder.CloseElement();
        }

        builder.CloseElement();

        // The dialog is rendered outside the container on every render so confirm always points at
        // a live instance once the first render has finished.
        builder.OpenComponent<ConfirmDialog>(453);
        builder.AddComponentReferenceCapture(454, value => confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    private void BuildRoleCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "card mb-3");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "card-header");
        builder.OpenElement(39, "strong");
        builder.AddContent(40, L.T("red.role"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "card-body");
        // Each option uses seq through seq+17, so the starts 44, 63 and 82 give the ranges 44–61,
        // 63–80 and 82–99, which fit between the role card header (35–43) and the master card
        // (from 100).
        BuildRoleOption(builder, 44, RedundancyRole.Standalone, "role-standalone", "form-check", "red.role_standalone", "red.role_standalone_help");
        BuildRoleOption(builder, 63, RedundancyRole.Master, "role-master", "form-check mt-2", "red.role_master", "red.role_master_help");
        BuildRoleOption(builder, 82, RedundancyRole.Slave, "role-slave", "form-check mt-2", "red.role_slave", "red.role_slave_help");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one radio button with its bold title and muted help text; the caller passes the
    /// first sequence number and every element inside uses a fixed offset from it.
    /// </summary>
    private void BuildRoleOption(RenderTreeBuilder builder, int seq, RedundancyRole role, string id,
                                 string cssClass, string titleKey, string helpKey)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", cssClass);

        builder.OpenElement(seq + 2, "input");
        builder.AddAttribute(seq + 3, "class", "form-check-input");
        builder.AddAttribute(seq + 4, "type", "radio");
        builder.AddAttribute(seq + 5, "id", id);
        // The checked state always comes from _role, not from the click itself, so a refused or
        // cancelled change snaps back to the stored role on the next render.
        builder.AddAttribute(seq + 6, "checked", _role == role);
        // The role is captured per option, so each radio calls ChangeRole with its own value;
        // ChangeRole confirms, applies and saves.
        builder.AddAttribute(seq + 7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ChangeRole(role)));
        builder.CloseElement();

        builder.OpenElement(seq + 9, "label");
        builder.AddAttribute(seq + 10, "class", "form-check-label");
        builder.AddAttribute(seq + 11, "for", id);
        builder.OpenElement(seq + 12, "strong");
        builder.AddContent(seq + 13, L.T(titleKey));
        builder.CloseElement();
        builder.OpenElement(seq + 15, "div");
        builder.AddAttribute(seq + 16, "class", "small text-muted");
        builder.AddContent(seq + 17, L.T(helpKey));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the master's secret with copy and generate buttons, whether the licence has a backup
    /// seat, and the slaves currently known to the runtime.
    /// </summary>
    private void BuildMasterCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "card mb-3 border-primary");
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "card-header");
        builder.OpenElement(104, "strong");
        builder.AddContent(105, L.T("red.master_config"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "card-body");

        builder.OpenElement(109, "label");
        builder.AddAttribute(110, "class", "form-label small");
        builder.AddContent(111, L.T("red.secret"));
        builder.CloseElement();

        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "input-group mb-1");
        builder.OpenElement(115, "input");
        builder.AddAttribute(116, "class", "form-control font-monospace");
        builder.AddAttribute(117, "readonly");
        // Read-only for the master: the value changes only through GenerateSecret or ChangeRole,
        // both of which save at once.
        builder.AddAttribute(118, "value", _secret ?? "");
        builder.CloseElement();
        builder.OpenElement(120, "button");
        builder.AddAttribute(121, "class", "btn btn-outline-secondary");
        builder.AddAttribute(122, "type", "button");
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CopySecret));
        // The copy button is disabled when there is no secret, matching the early return in
        // CopySecret.
        builder.AddAttribute(124, "disabled", string.IsNullOrEmpty(_secret));
        builder.AddMarkupContent(125, "<span class=\"material-symbols-outlined align-middle\">content_copy</span>");
        builder.CloseElement();
        builder.OpenElement(127, "button");
        builder.AddAttribute(128, "class", "btn btn-outline-primary");
        builder.AddAttribute(129, "type", "button");
        builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GenerateSecret));
        builder.AddContent(131, L.T("red.secret_generate"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "small text-muted mb-2");
        builder.AddContent(135, L.T("red.secret_help"));
        builder.CloseElement();

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "alert " + (_masterHasBackupSeat ? "alert-success" : "alert-secondary") + " py-2 small mb-3");
        builder.AddContent(139, _masterHasBackupSeat ? L.T("red.backup_seat_yes") : L.T("red.backup_seat_no"));
        builder.CloseElement();

        builder.OpenElement(141, "div");
        builder.AddAttribute(142, "class", "d-flex justify-content-between align-items-center");
        builder.OpenElement(143, "strong");
        builder.AddContent(144, L.T("red.slaves"));
        builder.AddContent(145, " ");
        builder.OpenElement(146, "span");
        builder.AddAttribute(147, "class", "badge bg-secondary");
        // The badge shows the runtime's MirrorChannels count next to the slaves heading.
        builder.AddContent(148, Rt.MirrorChannels);
        builder.AddContent(149, " ");
        builder.AddContent(150, L.T("red.mirror_channels"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // An empty list shows a single note instead of an empty table.
        var slaves = Rt.Slaves;
        if (slaves.Count == 0)
        {
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "small text-muted mt-2");
            builder.AddContent(153, L.T("red.slaves_empty"));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "table-responsive mt-2");
            builder.OpenElement(156, "table");
            builder.AddAttribute(157, "class", "table table-sm align-middle");

            builder.OpenElement(158, "thead");
            builder.OpenElement(159, "tr");
            builder.OpenElement(160, "th");
            builder.AddContent(161, L.T("red.col_name"));
            builder.CloseElement();
            builder.OpenElement(162, "th");
            builder.AddContent(163, L.T("red.col_version"));
            builder.CloseElement();
            builder.OpenElement(165, "th");
            builder.AddContent(166, L.T("red.col_lastseen"));
            builder.CloseElement();
            builder.OpenElement(167, "th");
            builder.AddContent(168, L.T("red.col_playing"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(170, "tbody");
            // Rows reuse the same sequence numbers on every pass, and with no keys they are
            // matched to the previous render by position.
            foreach (var slave in slaves)
            {
                builder.OpenElement(171, "tr");
                builder.OpenElement(172, "td");
                builder.AddContent(173, slave.Name);
                builder.CloseElement();
                builder.OpenElement(175, "td");
                builder.AddAttribute(176, "class", "small");
                builder.AddContent(177, slave.Version);
                builder.CloseElement();
                builder.OpenElement(179, "td");
                builder.AddAttribute(180, "class", "small");
                // LastSeen is shown as a short relative age such as 42s or 3m; see Ago.
                builder.AddContent(181, Ago(slave.LastSeen));
                builder.CloseElement();
                builder.OpenElement(183, "td");
                builder.AddContent(184, slave.AnyPlaying ? "▶" : "–");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Slave view in three parts: the master address and secret form with test and save, four
    /// status cards, and the sync controls with progress or the last result.
    /// </summary>
    private void BuildSlaveSection(RenderTreeBuilder builder)
    {
        // ----------------- slave ayarları -----------------
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "card mb-3 border-primary");
        builder.OpenElement(187, "div");
        builder.AddAttribute(188, "class", "card-header");
        builder.OpenElement(189, "strong");
        builder.AddContent(190, L.T("red.slave_config"));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(192, "div");
        builder.AddAttribute(193, "class", "card-body");

        builder.OpenElement(194, "div");
        builder.AddAttribute(195, "class", "mb-2");
        builder.OpenElement(196, "label");
        builder.AddAttribute(197, "class", "form-label small");
        builder.AddContent(198, L.T("red.master_addr"));
        builder.CloseElement();
        builder.OpenElement(200, "input");
        builder.AddAttribute(201, "class", "form-control");
        builder.AddAttribute(202, "placeholder", L.T("red.master_addr_ph"));
        // Value plus a binder on onchange, with SetUpdatesAttributeName("value"), is a two-way
        // binding: _masterAddress changes when the input fires change (typically on leaving the
        // field), not on each keystroke, and nothing is stored until Save.
        builder.AddAttribute(203, "value", BindConverter.FormatValue(_masterAddress));
        builder.AddAttribute(204, "onchange", EventCallback.Factory.CreateBinder(this, value => _masterAddress = value, _masterAddress));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(206, "div");
        builder.AddAttribute(207, "class", "mb-2");
        builder.OpenElement(208, "label");
        builder.AddAttribute(209, "class", "form-label small");
        builder.AddContent(210, L.T("red.secret"));
        builder.CloseElement();
        builder.OpenElement(212, "input");
        builder.AddAttribute(213, "class", "form-control font-monospace");
        // Same binding pattern as the address; unlike the master card, the slave types or pastes
        // the secret given by the master.
        builder.AddAttribute(214, "value", BindConverter.FormatValue(_secret));
        builder.AddAttribute(215, "onchange", EventCallback.Factory.CreateBinder(this, value => _secret = value, _secret));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "d-flex gap-2 mb-2");
        builder.OpenElement(219, "button");
        builder.AddAttribute(220, "class", "btn btn-outline-primary");
        builder.AddAttribute(221, "type", "button");
        builder.AddAttribute(222, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestConnection));
        // Test is disabled while a test runs or when either field is blank or whitespace, which is
        // what lets TestConnection use both values without null checks.
        builder.AddAttribute(223, "disabled", _testing || string.IsNullOrWhiteSpace(_masterAddress) || string.IsNullOrWhiteSpace(_secret));
        builder.AddContent(224, _testing ? L.T("red.sync_running") : L.T("red.test_btn"));
        builder.CloseElement();
        builder.OpenElement(226, "button");
        builder.AddAttribute(227, "class", "btn btn-primary");
        builder.AddAttribute(228, "type", "button");
        builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddContent(230, L.T("red.save"));
        builder.CloseElement();
        builder.CloseElement();

        if (_testResult != null)
        {
            builder.OpenElement(231, "div");
            builder.AddAttribute(232, "class", "small " + (_testOk ? "text-success" : "text-danger"));
            // The result stays on screen until the next test starts, which clears it.
            builder.AddContent(233, L.T(_testResult));
            builder.CloseElement();
        }

        builder.OpenElement(234, "div");
        builder.AddAttribute(235, "class", "small text-muted mt-2");
        builder.AddContent(236, L.T("red.permanent_note"));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // ----------------- durum kartları -----------------
        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "row g-3 mb-3");

        // bağlantı
        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "class", "col-sm-6 col-lg-3");
        builder.OpenElement(241, "div");
        builder.AddAttribute(242, "class", "card h-100");
        builder.OpenElement(243, "div");
        builder.AddAttribute(244, "class", "card-body");
        builder.OpenElement(245, "div");
        builder.AddAttribute(246, "class", "small text-muted");
        builder.AddContent(247, L.T("red.status_link"));
        builder.CloseElement();
        builder.OpenElement(249, "div");
        // LinkColor and LinkText use the same thresholds, so colour and wording always agree; see
        // LinkColor for the numbers.
        builder.AddAttribute(250, "class", "fw-bold " + LinkColor);
        builder.AddContent(251, LinkText);
        builder.CloseElement();
        builder.OpenElement(253, "div");
        builder.AddAttribute(254, "class", "small text-muted");
        builder.AddContent(255, L.T("red.last_contact"));
        builder.AddContent(256, ": ");
        // A null LastMasterContactUtc means no contact since the runtime started, shown as the
        // never text.
        builder.AddContent(257, Rt.LastMasterContactUtc is { } contact ? Ago(contact) : L.T("red.never"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // lisans
        builder.OpenElement(259, "div");
        builder.AddAttribute(260, "class", "col-sm-6 col-lg-3");
        builder.OpenElement(261, "div");
        builder.AddAttribute(262, "class", "card h-100");
        builder.OpenElement(263, "div");
        builder.AddAttribute(264, "class", "card-body");
        builder.OpenElement(265, "div");
        builder.AddAttribute(266, "class", "small text-muted");
        builder.AddContent(267, L.T("red.status_license"));
        builder.CloseElement();
        builder.OpenElement(269, "div");
        // HasFreshMasterLicense is called separately for the colour and the text, each with its
        // own UtcNow, so both read the runtime state at nearly the same instant.
        builder.AddAttribute(270, "class", "fw-bold " + (Rt.HasFreshMasterLicense(DateTimeOffset.UtcNow) ? "text-success" : "text-muted"));
        builder.AddContent(271, Rt.HasFreshMasterLicense(DateTimeOffset.UtcNow) ? L.T("red.lease_active") : L.T("red.lease_none"));
        builder.CloseElement();
        builder.OpenElement(273, "div");
        builder.AddAttribute(274, "class", "small text-muted");
        // This line reports the licence state the master last reported, while the line above
        // reports whether this slave currently holds a fresh lease.
        builder.AddContent(275, Rt.LastMasterLicensed ? L.T("red.master_licensed") : L.T("red.master_unlicensed"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // senkron
        builder.OpenElement(277, "div");
        builder.AddAttribute(278, "class", "col-sm-6 col-lg-3");
        builder.OpenElement(279, "div");
        builder.AddAttribute(280, "class", "card h-100");
        builder.OpenElement(281, "div");
        builder.AddAttribute(282, "class", "card-body");
        builder.OpenElement(283, "div");
        builder.AddAttribute(284, "class", "small text-muted");
        builder.AddContent(285, L.T("red.status_sync"));
        builder.CloseElement();
        builder.OpenElement(287, "div");
        // See InSync: both fingerprints must be present and equal.
        builder.AddAttribute(288, "class", "fw-bold " + (InSync ? "text-success" : "text-warning"));
        builder.AddContent(289, InSync ? L.T("red.in_sync") : L.T("red.out_of_sync"));
        builder.CloseElement();
        builder.OpenElement(291, "div");
        builder.AddAttribute(292, "class", "small text-muted");
        builder.AddContent(293, L.T("red.last_sync"));
        builder.AddContent(294, ": ");
        builder.AddContent(295, Rt.LastSyncUtc is { } lastSync ? Ago(lastSync) : L.T("red.never"));
        builder.CloseElement();

        // Applied shows green, Skipped or Deferred amber, and any other outcome, including no hot
        // sync yet, muted; the Detail text goes into the tooltip.
        var hotOutcome = Sync.LastHotSync?.Outcome;
        var hotClass = hotOutcome == HotSyncOutcome.Applied ? "text-success"
                     : hotOutcome is HotSyncOutcome.Skipped or HotSyncOutcome.Deferred ? "text-warning"
                     : "text-muted";
        builder.OpenElement(297, "div");
        builder.AddAttribute(298, "class", "small " + hotClass);
        builder.AddAttribute(299, "title", Sync.LastHotSync?.Detail);
        builder.AddMarkupContent(300, "<span class=\"material-symbols-outlined align-middle\" style=\"font-size:1em\">bolt</span> ");
        builder.AddContent(301, L.T("red.last_live_sync"));
        builder.AddContent(302, ": ");
        builder.AddContent(303, Sync.LastHotSyncUtc is { } lastHot ? Ago(lastHot) : L.T("red.never"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // saat farkı
        builder.OpenElement(305, "div");
        builder.AddAttribute(306, "class", "col-sm-6 col-lg-3");
        builder.OpenElement(307, "div");
        builder.AddAttribute(308, "class", "card h-100");
        builder.OpenElement(309, "div");
        builder.AddAttribute(310, "class", "card-body");
        builder.OpenElement(311, "div");
        builder.AddAttribute(312, "class", "small text-muted");
        builder.AddContent(313, L.T("red.status_clock"));
        builder.CloseElement();
        builder.OpenElement(315, "div");
        // The threshold is 60,000 ms, one minute, compared on the absolute value: an offset of
        // 75000 or -61000 turns the number red and adds the clock warning, while 59999 does not.
        builder.AddAttribute(316, "class", "fw-bold " + (Math.Abs(Rt.ClockOffsetMs) > 60000L ? "text-danger" : ""));
        builder.AddContent(317, Rt.ClockOffsetMs);
        builder.AddContent(318, " ms");
        builder.CloseElement();
        if (Math.Abs(Rt.ClockOffsetMs) > 60000L)
        {
            builder.OpenElement(319, "div");
            builder.AddAttribute(320, "class", "small text-danger");
            builder.AddContent(321, L.T("red.clock_warn"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // ----------------- senkron kontrolü -----------------
        builder.OpenElement(322, "div");
        builder.AddAttribute(323, "class", "card mb-3");
        builder.OpenElement(324, "div");
        builder.AddAttribute(325, "class", "card-body");

        builder.OpenElement(326, "div");
        builder.AddAttribute(327, "class", "d-flex align-items-center gap-3 flex-wrap");
        builder.OpenElement(328, "button");
        builder.AddAttribute(329, "class", "btn btn-warning");
        builder.AddAttribute(330, "type", "button");
        builder.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SyncNow));
        // While a sync is busy the button is disabled and shows a spinner, so a second manual sync
        // cannot be started from this page.
        builder.AddAttribute(332, "disabled", Sync.IsBusy);
        if (Sync.IsBusy)
            builder.AddMarkupContent(333, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\" aria-hidden=\"true\"></span>");
        builder.AddContent(334, Sync.IsBusy ? L.T("red.sync_running") : L.T("red.sync_now"));
        builder.CloseElement();

        // Cancel is offered only while a sync run is present in Current; it calls CancelCurrent on
        // the service.
        if (Sync.Current != null)
        {
            builder.OpenElement(335, "button");
            builder.AddAttribute(336, "class", "btn btn-outline-danger btn-sm");
            builder.AddAttribute(337, "type", "button");
            builder.AddAttribute(338, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSync));
            builder.AddMarkupContent(339, "<span class=\"material-symbols-outlined align-middle\" style=\"font-size:1em\">cancel</span> ");
            builder.AddContent(340, L.T("red.sync_cancel"));
            builder.CloseElement();
        }

        builder.OpenElement(341, "div");
        builder.AddAttribute(342, "class", "form-check form-switch mb-0");
        builder.OpenElement(343, "input");
        builder.AddAttribute(344, "class", "form-check-input");
        builder.AddAttribute(345, "type", "checkbox");
        builder.AddAttribute(346, "id", "autosync");
        // The switch shows _autoSync; ToggleAutoSync reads the new value and saves it at once.
        builder.AddAttribute(347, "checked", _autoSync);
        builder.AddAttribute(348, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAutoSync));
        builder.CloseElement();
        builder.OpenElement(350, "label");
        builder.AddAttribute(351, "class", "form-check-label small");
        builder.AddAttribute(352, "for", "autosync");
        builder.AddContent(353, L.T("red.autosync"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // A running sync takes precedence: its live progress is shown, and only when nothing runs
        // is the result of the last run shown, if there is one.
        var current = Sync.Current;
        if (current != null)
            BuildCurrentProgress(builder, current);
        else if (Sync.Last is { } last)
            BuildLastResult(builder, last);

        // The pending note needs all three conditions: auto-sync switched on here, the runtime
        // flagging a pending auto-sync, and no sync currently running.
        if (_autoSync && Rt.AutoSyncPending && !Sync.IsBusy)
        {
            builder.OpenElement(434, "div");
            builder.AddAttribute(435, "class", "small text-warning mt-2");
            builder.AddMarkupContent(436, "<span class=\"material-symbols-outlined align-middle\" style=\"font-size:1em\">schedule</span> ");
            builder.AddContent(437, L.T("red.autosync_pending"));
            builder.CloseElement();
        }

        builder.OpenElement(438, "details");
        builder.AddAttribute(439, "class", "small text-muted mt-2");
        builder.OpenElement(440, "summary");
        builder.AddAttribute(441, "style", "cursor:pointer");
        builder.AddMarkupContent(442, "<span class=\"material-symbols-outlined align-middle\" style=\"font-size:1em\">help</span> ");
        builder.AddContent(443, L.T("red.sync_how_title"));
        builder.CloseElement();
        builder.OpenElement(445, "div");
        builder.AddAttribute(446, "class", "mt-1");
        builder.AddContent(447, L.T("red.sync_how"));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Live panel for a running sync: kind and trigger badges, elapsed time, current stage, a
    /// progress bar, file and byte counters, and the step list opened by default.
    /// </summary>
    private void BuildCurrentProgress(RenderTreeBuilder builder, SyncProgress progress)
    {
        // Full syncs get the amber badge and bar and are the only kind that shows byte counters;
        // any other kind is labelled as a hot sync.
        var isFull = progress.Kind == SyncKind.Full;

        builder.OpenElement(354, "div");
        builder.AddAttribute(355, "class", "mt-3 p-3 rounded");
        builder.AddAttribute(356, "style", "background:rgba(255,255,255,.03);border:1px solid rgba(255,255,255,.08)");

        builder.OpenElement(357, "div");
        builder.AddAttribute(358, "class", "d-flex align-items-center gap-2 flex-wrap small");
        builder.OpenElement(359, "span");
        builder.AddAttribute(360, "class", "badge " + (isFull ? "bg-warning text-dark" : "bg-info text-dark"));
        builder.AddContent(361, isFull ? L.T("red.kind_full") : L.T("red.kind_hot"));
        builder.CloseElement();
        builder.OpenElement(363, "span");
        builder.AddAttribute(364, "class", "text-muted");
        builder.AddContent(365, progress.Auto ? L.T("red.trigger_auto") : L.T("red.trigger_manual"));
        builder.CloseElement();
        builder.OpenElement(367, "span");
        builder.AddAttribute(368, "class", "ms-auto font-monospace text-muted");
        builder.AddContent(369, Elapsed(progress));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(371, "div");
        builder.AddAttribute(372, "class", "fw-bold mt-2");
        // Stage is a localization key, while StageDetail is plain text appended after a dot
        // separator.
        builder.AddContent(373, L.T(progress.Stage));
        if (!string.IsNullOrEmpty(progress.StageDetail))
        {
            builder.OpenElement(374, "span");
            builder.AddAttribute(375, "class", "fw-normal text-muted");
            builder.AddMarkupContent(376, " · ");
            builder.AddContent(377, progress.StageDetail);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "class", "progress mt-2");
        builder.AddAttribute(381, "style", "height:10px");
        builder.AddAttribute(382, "role", "progressbar");
        builder.AddAttribute(383, "aria-valuemin", "0");
        builder.AddAttribute(384, "aria-valuemax", "100");
        // aria-valuenow never goes below 0, even when Percent is negative to mean unknown.
        builder.AddAttribute(385, "aria-valuenow", Math.Max(0, progress.Percent));
        // A negative Percent means the total is not known yet, so a full-width animated bar is
        // drawn instead of a measured one.
        if (progress.Percent < 0)
        {
            builder.AddMarkupContent(386, "<div class=\"progress-bar progress-bar-striped progress-bar-animated bg-warning\" style=\"width:100%\"></div>");
        }
        else
        {
            builder.OpenElement(387, "div");
            builder.AddAttribute(388, "class", "progress-bar progress-bar-striped progress-bar-animated " + (isFull ? "bg-warning" : "bg-info"));
            // Clamping to 1–100 keeps a sliver visible at the start and stops overflow: 0 draws 1%
            // wide, 57 draws 57%, 130 draws 100%.
            builder.AddAttribute(389, "style", "width:" + Math.Clamp(progress.Percent, 1, 100) + "%");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(391, "div");
        builder.AddAttribute(392, "class", "d-flex justify-content-between small text-muted mt-1");
        builder.OpenElement(393, "span");
        builder.AddContent(394, progress.Percent < 0 ? L.T("red.pct_unknown") : $"{progress.Percent}%");
        builder.CloseElement();
        // The file counter appears only once a total is known; with FilesTotal 0 it stays hidden.
        if (progress.FilesTotal > 0)
        {
            builder.OpenElement(395, "span");
            builder.AddContent(396, progress.FilesDone);
            builder.AddContent(397, " / ");
            builder.AddContent(398, progress.FilesTotal);
            builder.AddContent(399, " ");
            builder.AddContent(400, L.T("red.files_word"));
            builder.CloseElement();
        }
        // Bytes are shown only for full syncs with a known total, formatted by the service's
        // FormatBytes.
        if (progress.BytesTotal > 0L && isFull)
        {
            builder.OpenElement(401, "span");
            builder.AddAttribute(402, "class", "font-monospace");
            builder.AddContent(403, RedundancySyncService.FormatBytes(progress.BytesDone));
            builder.AddContent(404, " / ");
            builder.AddContent(405, RedundancySyncService.FormatBytes(progress.BytesTotal));
            builder.CloseElement();
        }
        builder.CloseElement();

        // Steps are open while the sync runs so progress lines are visible without a click.
        builder.AddContent(407, RenderSteps(progress, true));
        builder.CloseElement();
    }

    /// <summary>
    /// One-line summary of the last finished sync: status icon, kind badge, result text and detail,
    /// how long ago it finished and how long it took, then the step list.
    /// </summary>
    private void BuildLastResult(RenderTreeBuilder builder, SyncProgress last)
    {
        var isFull = last.Kind == SyncKind.Full;

        builder.OpenElement(408, "div");
        builder.AddAttribute(409, "class", "mt-3 small");

        builder.OpenElement(410, "span");
        // Failure wins over cancellation: a failed run shows the red error icon even if it was
        // also cancelled, and only runs that neither failed nor were cancelled get the green
        // check.
        builder.AddAttribute(411, "class", "material-symbols-outlined align-middle " + (last.Failed ? "text-danger" : last.Cancelled ? "text-warning" : "text-success"));
        builder.AddAttribute(412, "style", "font-size:1.1em");
        builder.AddContent(413, last.Failed ? "error" : last.Cancelled ? "block" : "check_circle");
        builder.CloseElement();
        builder.AddMarkupContent(414, " ");

        builder.OpenElement(415, "span");
        builder.AddAttribute(416, "class", "badge " + (isFull ? "bg-warning text-dark" : "bg-info text-dark"));
        builder.AddContent(417, isFull ? L.T("red.kind_full") : L.T("red.kind_hot"));
        builder.CloseElement();
        builder.AddMarkupContent(418, " ");

        builder.OpenElement(419, "span");
        builder.AddAttribute(420, "class", last.Failed ? "text-danger" : "");
        // A run with no ResultKey is reported with the red.sync_ok text.
        builder.AddContent(421, L.T(last.ResultKey ?? "red.sync_ok"));
        builder.CloseElement();

        if (!string.IsNullOrEmpty(last.ResultDetail))
        {
            builder.OpenElement(422, "span");
            builder.AddAttribute(423, "class", "text-muted");
            builder.AddMarkupContent(424, " · ");
            builder.AddContent(425, last.ResultDetail);
            builder.CloseElement();
        }

        builder.OpenElement(426, "span");
        builder.AddAttribute(427, "class", "text-muted");
        builder.AddMarkupContent(428, " · ");
        // Without FinishedUtc the age part is empty, leaving only the separators and the elapsed
        // time.
        builder.AddContent(429, last.FinishedUtc is { } finished ? Ago(finished) : "");
        builder.AddMarkupContent(430, " · ");
        builder.AddContent(431, Elapsed(last));
        builder.CloseElement();

        // Steps of a finished run start open only when it failed, so the failing step is visible
        // at once.
        builder.AddContent(433, RenderSteps(last, last.Failed));
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to culture changes, loads the settings, then subscribes to sync progress and
    /// starts the refresh timer; Dispose undoes all three.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        // A load failure does not stop initialization: the message is stored in _fatalError and
        // shown at the top while the rest of the page still renders with default values.
        try { await LoadAsync(); }
        catch (Exception ex) { _fatalError = ex.Message; }

        Sync.ProgressChanged += OnProgress;
        // Re-renders every 2000 ms, starting 2000 ms after creation, so ages, link state and clock
        // offset keep updating without any event.
        _timer = new Timer(_ => InvokeAsync(StateHasChanged), null, 2000, 2000);
    }

    /// <summary>
    /// InvokeAsync moves the re-render onto the component's dispatcher, which the timer callback on
    /// a thread-pool thread needs and which keeps both event handlers correct whatever thread
    /// raises them.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    private void OnProgress() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes both event handlers added in OnInitializedAsync and stops the timer, so none of them
    /// calls StateHasChanged on the page after it is gone.
    /// </summary>
    public void Dispose()
    {
        L.CultureChanged -= OnCultureChanged;
        Sync.ProgressChanged -= OnProgress;
        _timer?.Dispose();
    }

    /// <summary>
    /// Whole seconds only; 60 and above are split into minutes and zero-padded seconds: 42 s gives
    /// "42 sn" and 125 s gives "2 dk 05 sn".
    /// </summary>
    private string Elapsed(SyncProgress p)
    {
        var s = (int)p.Elapsed.TotalSeconds;
        return s >= 60 ? $"{s / 60} dk {s % 60:00} sn" : $"{s} sn";
    }

    /// <summary>
    /// Returns a fragment rather than writing into the caller's builder, so its sequence numbers
    /// 455–476 live in their own render frame and do not clash with the caller's ranges.
    /// </summary>
    private RenderFragment RenderSteps(SyncProgress p, bool open) => builder =>
    {
        // Works on a snapshot so the list stays fixed while it is being rendered, even if the
        // running sync adds steps; with no steps nothing is drawn at all.
        var steps = p.StepsSnapshot();
        if (steps.Length == 0) return;

        builder.OpenElement(455, "details");
        builder.AddAttribute(456, "class", "small mt-2");
        builder.AddAttribute(457, "open", open);

        builder.OpenElement(458, "summary");
        builder.AddAttribute(459, "style", "cursor:pointer");
        builder.AddAttribute(460, "class", "text-muted");
        builder.AddContent(461, L.T("red.steps_title"));
        builder.AddContent(462, " (");
        builder.AddContent(463, steps.Length);
        builder.AddContent(464, ")");
        builder.CloseElement();

        builder.OpenElement(466, "ol");
        builder.AddAttribute(467, "class", "mb-0 mt-1 ps-3 font-monospace");
        builder.AddAttribute(468, "style", "font-size:11.5px;line-height:1.5");
        foreach (var s in steps)
        {
            builder.OpenElement(469, "li");
            builder.AddAttribute(470, "class", s.IsError ? "text-danger" : "");
            builder.OpenElement(471, "span");
            builder.AddAttribute(472, "class", "text-muted");
            // Step times are converted to the server's local time and shown as HH:mm:ss.
            builder.AddContent(473, s.At.ToLocalTime().ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(474, " ");
            builder.AddContent(475, L.T(s.Key));
            builder.AddContent(476, string.IsNullOrEmpty(s.Detail) ? "" : " · " + s.Detail);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>
    /// Reads the single AppConfig row, or starts a new one with Id 1 if none exists, and copies its
    /// redundancy fields into the page's editing fields; the backup seat comes from the licence
    /// service.
    /// </summary>
    private async Task LoadAsync()
    {
        _cfg = await Db.AppConfigs.FirstOrDefaultAsync() ?? new AppConfig { Id = 1 };
        // An Id of 0 is replaced by 1, so Save always looks up and inserts the row under key 1.
        if (_cfg.Id == 0) _cfg.Id = 1;
        _role = _cfg.RedundancyRole;
        _masterAddress = _cfg.MasterAddress;
        _secret = _cfg.RedundancySecret;
        _autoSync = _cfg.AutoSyncEnabled;
        _masterHasBackupSeat = await License.HasBackupSeatAsync();
    }

    /// <summary>
    /// Only a non-empty fingerprint counts: two empty or missing fingerprints mean out of sync
    /// rather than equal.
    /// </summary>
    private bool InSync =>
        !string.IsNullOrEmpty(Rt.LastSyncFingerprint) &&
        Rt.LastSyncFingerprint == Rt.MasterContentFingerprint;

    // Hook: master bağlantı durumu rengi (yeşil/turuncu/kırmızı)
    private string LinkColor
    {
        get
        {
            if (Rt.LastMasterContactUtc is not { } t) return "text-muted";   // sınanmadı
            var ago = (DateTimeOffset.UtcNow - t).TotalSeconds;
            // The expected interval is the heartbeat with a floor of 5 s. With a heartbeat of 10:
            // under 30 s since the last contact is green, under 60 s amber, otherwise red; a
            // heartbeat of 2 becomes 5, giving 15 s and 30 s.
            var expected = Math.Max(5, Rt.HeartbeatSeconds);
            return ago < expected * 3 ? "text-success"
                 : ago < expected * 6 ? "text-warning"
                 : "text-danger";
        }
    }
    private string LinkText
    {
        get
        {
            // Text counterpart of LinkColor with the same thresholds; no contact at all reads as
            // down here, while the colour for that case is muted.
            if (Rt.LastMasterContactUtc is not { } t) return L.T("red.link_down");
            var ago = (DateTimeOffset.UtcNow - t).TotalSeconds;
            var expected = Math.Max(5, Rt.HeartbeatSeconds);
            return ago < expected * 3 ? L.T("red.link_ok")
                 : ago < expected * 6 ? L.T("red.link_stale")
                 : L.T("red.link_down");
        }
    }

    // ----------------- rol -----------------
    private async Task ChangeRole(RedundancyRole role)
    {
        // Clicking the role already held does nothing, so no dialog appears.
        if (role == _role) return;
        // ShowAsync waits for the user's answer from the dialog captured in BuildRenderTree.
        var ok = await confirm.ShowAsync(L.T("red.role_change_confirm"));
        if (!ok) { await InvokeAsync(StateHasChanged); return; }   // radyo seçimini geri al
        _role = role;

        // A new master without a secret gets one generated, so slaves always have a key to copy;
        // an existing secret is kept.
        if (role == RedundancyRole.Master && string.IsNullOrEmpty(_secret))
            _secret = RedundancyCrypto.NewSecret();
        // Going standalone clears both the master address and the secret, and Save then stores
        // them as null.
        if (role == RedundancyRole.Standalone) { _masterAddress = null; _secret = null; }

        // The role change is saved at once, which also pushes it to the runtime through Reload.
        await Save();
    }

    private async Task GenerateSecret()
    {
        // Confirmation is asked only when a secret already exists; the first generation goes
        // straight through.
        if (!string.IsNullOrEmpty(_secret) &&
            !await confirm.ShowAsync(L.T("red.secret_regen_confirm"))) return;
        _secret = RedundancyCrypto.NewSecret();
        // The new secret is saved immediately, so slaves must be given the new value to keep
        // signing correctly.
        await Save();
    }

    /// <summary>
    /// Copies the secret to the browser clipboard through JS interop; the success message appears
    /// only if the call returns without an exception.
    /// </summary>
    private async Task CopySecret()
    {
        if (string.IsNullOrEmpty(_secret)) return;
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", _secret);
            _msg = "red.secret_copied"; _msgError = false;
        }
        catch { /* tarayıcı clipboard izni yoksa sessiz geç */ }
    }

    /// <summary>
    /// Copies the editing fields into _cfg, writes them, then reloads the runtime and shows the
    /// saved message; ChangeRole, GenerateSecret, ToggleAutoSync and the Save button all end here.
    /// </summary>
    private async Task Save()
    {
        _cfg.RedundancyRole = _role;
        _cfg.MasterAddress = string.IsNullOrWhiteSpace(_masterAddress) ? null : _masterAddress.Trim();
        _cfg.RedundancySecret = string.IsNullOrWhiteSpace(_secret) ? null : _secret.Trim();
        _cfg.AutoSyncEnabled = _autoSync;

        // Existence is checked by Id to choose between insert and update, so the first save
        // creates the row and later saves update it.
        var exists = await Db.AppConfigs.AnyAsync(c => c.Id == _cfg.Id);
        if (!exists) Db.AppConfigs.Add(_cfg); else Db.AppConfigs.Update(_cfg);
        await Db.SaveChangesAsync();
        // The runtime receives the same instance that was just saved, so its settings match the
        // database row.
        Rt.Reload(_cfg);
        _msg = "red.saved"; _msgError = false;
    }

    private async Task ToggleAutoSync(ChangeEventArgs e)
    {
        // A checkbox change carries a bool; any other value is treated as off, and the choice is
        // saved immediately.
        _autoSync = e.Value is bool b && b;
        await Save();
    }

    // ----------------- bağlantı testi -----------------
    private async Task TestConnection()
    {
        // Setting _testing disables the button and changes its label, and clearing _testResult
        // hides the previous outcome during the test.
        _testing = true; _testResult = null;
        try
        {
            // Both values are non-blank here because the test button is disabled otherwise; the
            // finally block re-enables the button even if an exception escapes.
            _testOk = await PingMasterAsync(_masterAddress!, _secret!);
            _testResult = _testOk ? "red.test_ok" : "red.test_fail";
        }
        finally { _testing = false; }
    }

    // ----------------- Sync Now -----------------
    private async Task SyncNow()
    {
        // A manual sync starts only after confirmation; a refusal leaves the page unchanged.
        var ok = await confirm.ShowAsync(L.T("red.sync_confirm"));
        if (!ok) return;
        _msg = null;

        // The sync runs on a thread-pool task that is not awaited, so the click handler returns at
        // once and progress arrives through ProgressChanged and the timer.
        _ = Task.Run(async () =>
        {
            var (okResult, key) = await Sync.SyncFromMasterAsync(false);
            // Only these four result keys become a page message; already-running is shown as
            // information, and every other listed key as an error.
            if (!okResult && key is "red.sync_busy_playing" or "red.sync_version_mismatch" or "red.sync_not_slave" or "red.sync_already_running")
            {
                _msg = key;
                _msgError = key != "red.sync_already_running";
            }
            try
            {
                // Once the sync ends the settings are reloaded and the page re-rendered on the
                // component's dispatcher; any exception from that step is ignored.
                await InvokeAsync(async () =>
                {
                    await LoadAsync();
                    StateHasChanged();
                });
            }
            catch (Exception) { }
        });
    }

    private void CancelSync() => Sync.CancelCurrent();

    /// <summary>Master'da /api/redundancy/ping'e imzalı GET atar.</summary>
    private async Task<bool> PingMasterAsync(string address, string secret)
    {
        try
        {
            var url = address.TrimEnd('/') + "/api/redundancy/ping";
            var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The request is signed over its millisecond timestamp, method, path and an empty
            // body, and both timestamp and signature go in the X-LP headers.
            var canonical = RedundancyCrypto.CanonicalHttp(ts, "GET", "/api/redundancy/ping", Array.Empty<byte>());
            var sig = RedundancyCrypto.Sign(secret, canonical);

            using var http = HttpFactory.CreateClient();
            // The 8-second timeout keeps a missing master from blocking the test longer than that.
            http.Timeout = TimeSpan.FromSeconds(8);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("X-LP-Timestamp", ts.ToString());
            req.Headers.Add("X-LP-Signature", sig);
            using var resp = await http.SendAsync(req);
            // Any non-success status counts as a failed test without reading the body.
            if (!resp.IsSuccessStatusCode) return false;

            var body = await resp.Content.ReadAsByteArrayAsync();
            // The master's reply must carry its own timestamp and signature headers; a missing
            // header leaves null, which fails the parse or the check below.
            var respTs = resp.Headers.TryGetValues("X-LP-Timestamp", out var tv)
                ? tv.FirstOrDefault() : null;
            var respSig = resp.Headers.TryGetValues("X-LP-Signature", out var sv)
                ? sv.FirstOrDefault() : null;

            // Success requires a numeric response timestamp and a valid signature over that
            // timestamp plus the response body under the same secret, checked against the current
            // time; any exception along the way, including a timeout, returns false.
            return long.TryParse(respTs, out var rts) &&
                   RedundancyCrypto.Verify(secret, RedundancyCrypto.CanonicalResponse(rts, body), respSig,
                                           rts, DateTimeOffset.UtcNow);
        }
        catch { return false; }
    }

    /// <summary>
    /// Coarse age with a single unit: 42 s gives 42s, 125 s gives 2m, 7200 s gives 2h, 200000 s
    /// gives 2d; a time in the future is clamped to 0s.
    /// </summary>
    private string Ago(DateTimeOffset t)
    {
        var seconds = (DateTimeOffset.UtcNow - t).TotalSeconds;
        if (seconds < 0) seconds = 0;
        if (seconds < 60) return $"{(int)seconds}s";
        if (seconds < 3600) return $"{(int)(seconds / 60)}m";
        if (seconds < 86_400) return $"{(int)(seconds / 3600)}h";
        return $"{(int)(seconds / 86_400)}d";
    }
}
