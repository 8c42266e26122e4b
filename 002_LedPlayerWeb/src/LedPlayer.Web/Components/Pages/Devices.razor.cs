/*
 * Renders the devices page, where LED screen controllers are registered and sent commands;
 * BuildRenderTree writes all of the markup by hand. The add form binds straight onto the draft
 * entity, and AddDraft checks it, saves it through the injected database context, then reloads the
 * list with Refresh. Each stored device gets a card whose controls depend on the capabilities of a
 * client the factory builds for it. The brightness, power, blackout and feed buttons all go
 * through Run, and the refresh button goes through CheckStatus. Status, action results and slider
 * positions are kept only in per-Id dictionaries on this component and never written to the
 * database. A culture change redraws the page until Dispose unsubscribes.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Devices;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// The route attribute makes this hand-written component reachable at /devices, because no Razor
/// markup declares the route.
/// </summary>
[Route("/devices")]
public class Devices : ComponentBase, IDisposable
{
    /// <summary>
    /// Supplies every visible label through T and raises CultureChanged, which OnInitializedAsync
    /// subscribes to and Dispose unsubscribes from.
    /// </summary>
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Builds a device client from a stored DeviceController. Caps calls it on every render, and
    /// Run and CheckStatus call it again for each action, so no client is kept between calls.
    /// </summary>
    [Inject] private ILedDeviceClientFactory Factory { get; set; } = null!;
    /// <summary>
    /// The injected context used for every read and write on this page. Refresh, AddDraft,
    /// ToggleEnabled and Delete all share it.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    /// <summary>
    /// Snapshot of the stored controllers ordered by Id. Refresh replaces it after each change so
    /// the cards match the database.
    /// </summary>
    private List<DeviceController> devices = new();
    /// <summary>
    /// The entity the add form edits directly. Once saved it becomes the stored row and is replaced
    /// with a fresh instance.
    /// </summary>
    private DeviceController draft = new();
    /// <summary>
    /// Assigned by the component reference capture at the end of BuildRenderTree, so it is only
    /// usable after the first render.
    /// </summary>
    private ConfirmDialog confirm = null!;
    /// <summary>
    /// Last known status per device Id, filled only by CheckStatus. A device with no entry shows no
    /// online or offline badge.
    /// </summary>
    private readonly Dictionary<int, DeviceStatus> statusById = new();
    /// <summary>
    /// Slider positions per device Id, kept only on this page. A missing entry reads as 100 in
    /// GetBrightness.
    /// </summary>
    private readonly Dictionary<int, int> brightnessById = new();
    /// <summary>
    /// Validation message from AddDraft. Null hides the red alert under the form.
    /// </summary>
    private string? formError;
    /// <summary>
    /// Outcome of the last Run per device Id. The nullable value type lets the card test HasValue
    /// and skip the message when nothing has run yet.
    /// </summary>
    private readonly Dictionary<int, (bool Ok, string Message)?> resultById = new();

    /// <summary>
    /// Sequence numbers are fixed literals per source position so the renderer can diff frames.
    /// Inside the device loop the same numbers repeat for every card, which means cards are matched
    /// by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The page title takes a RenderFragment as its child content, so the localized title is
        // passed through a lambda instead of plain text.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.devices"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L.T("page.devices"));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "text-muted");
        builder.AddContent(9, L.T("devices.intro"));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n");

        // New device form
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "card mb-4");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-header");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, L.T("devices.add_new"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n    ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card-body");
        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "row g-2 align-items-end");

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "col-md-3");
        builder.OpenElement(24, "label");
        builder.AddAttribute(25, "class", "form-label small");
        builder.AddContent(26, L.T("devices.name"));
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n                ");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "class", "form-control");
        builder.AddAttribute(30, "placeholder", L.T("devices.name_ph"));
        builder.AddAttribute(31, "value", BindConverter.FormatValue(draft.Name));
        // CreateBinder writes the typed name into draft.Name on the change event, and
        // SetUpdatesAttributeName tells the renderer that this event also updates value, so a
        // re-render does not overwrite what the user typed.
        builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Name = value, draft.Name));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n            ");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "col-md-2");
        builder.OpenElement(36, "label");
        builder.AddAttribute(37, "class", "form-label small");
        builder.AddContent(38, L.T("devices.vendor"));
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n                ");
        builder.OpenElement(40, "select");
        builder.AddAttribute(41, "class", "form-select");
        // The select binds to an enum. Each option carries a DeviceVendor member so the binder can
        // turn the chosen value back into draft.Vendor.
        builder.AddAttribute(42, "value", BindConverter.FormatValue<DeviceVendor>(draft.Vendor));
        builder.AddAttribute(43, "onchange", EventCallback.Factory.CreateBinder<DeviceVendor>(this, value => draft.Vendor = value, draft.Vendor));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(44, "option");
        builder.AddAttribute(45, "value", DeviceVendor.Aoto);
        builder.AddContent(46, L.T("devices.vendor_aoto"));
        builder.CloseElement();
        builder.AddMarkupContent(47, "\n                    ");
        builder.OpenElement(48, "option");
        builder.AddAttribute(49, "value", DeviceVendor.Novastar);
        builder.AddContent(50, L.T("devices.vendor_novastar"));
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n                    ");
        builder.OpenElement(52, "option");
        builder.AddAttribute(53, "value", DeviceVendor.Colorlight);
        builder.AddContent(54, L.T("devices.vendor_colorlight"));
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                    ");
        builder.OpenElement(56, "option");
        builder.AddAttribute(57, "value", DeviceVendor.Manual);
        builder.AddContent(58, L.T("devices.vendor_manual"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n            ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "col-md-3");
        builder.OpenElement(62, "label");
        builder.AddAttribute(63, "class", "form-label small");
        builder.AddContent(64, L.T("devices.host"));
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n                ");
        builder.OpenElement(66, "input");
        builder.AddAttribute(67, "class", "form-control");
        builder.AddAttribute(68, "placeholder", "192.168.1.2");
        // Manual devices have no network endpoint, so host, port and the HTTPS box are disabled
        // for them. Values already entered stay on draft and are saved with it.
        builder.AddAttribute(69, "disabled", draft.Vendor == DeviceVendor.Manual);
        builder.AddAttribute(70, "value", BindConverter.FormatValue(draft.Host));
        builder.AddAttribute(71, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Host = value, draft.Host));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(72, "\n            ");

        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "col-md-1");
        builder.OpenElement(75, "label");
        builder.AddAttribute(76, "class", "form-label small");
        builder.AddContent(77, L.T("devices.port"));
        builder.CloseElement();
        builder.AddMarkupContent(78, "\n                ");
        builder.OpenElement(79, "input");
        builder.AddAttribute(80, "type", "number");
        builder.AddAttribute(81, "min", "1");
        builder.AddAttribute(82, "max", "65535");
        builder.AddAttribute(83, "class", "form-control");
        builder.AddAttribute(84, "disabled", draft.Vendor == DeviceVendor.Manual);
        // Invariant culture keeps the port digits free of locale group separators both when they
        // are shown and when they are parsed back into draft.Port.
        builder.AddAttribute(85, "value", BindConverter.FormatValue(draft.Port, CultureInfo.InvariantCulture));
        builder.AddAttribute(86, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Port = value, draft.Port, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n            ");

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "col-md-1");
        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "class", "form-label small");
        builder.AddContent(92, L.T("devices.https"));
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n                ");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "form-check mt-1");
        builder.OpenElement(96, "input");
        builder.AddAttribute(97, "type", "checkbox");
        builder.AddAttribute(98, "class", "form-check-input");
        builder.AddAttribute(99, "disabled", draft.Vendor == DeviceVendor.Manual);
        // A checkbox binds through checked, not value, so the updates-attribute name below is
        // checked as well.
        builder.AddAttribute(100, "checked", BindConverter.FormatValue(draft.UseHttps));
        builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.UseHttps = value, draft.UseHttps));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n            ");

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "col-md-2");
        builder.OpenElement(105, "button");
        builder.AddAttribute(106, "class", "btn btn-success w-100");
        // The button is also disabled while the name is blank. AddDraft repeats that check, so a
        // click that slips through still saves nothing.
        builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDraft));
        builder.AddAttribute(108, "disabled", string.IsNullOrWhiteSpace(draft.Name));
        builder.AddContent(109, L.T("btn.add"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The credentials row is left out of the tree for Manual devices. Switching the vendor
        // back brings it back with whatever draft.Username and draft.Password still hold.
        if (draft.Vendor != DeviceVendor.Manual)
        {
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "row g-2 mt-2");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "col-md-3");
            builder.OpenElement(114, "label");
            builder.AddAttribute(115, "class", "form-label small");
            builder.AddContent(116, L.T("devices.username"));
            builder.CloseElement();
            builder.AddMarkupContent(117, "\n                    ");
            builder.OpenElement(118, "input");
            builder.AddAttribute(119, "class", "form-control");
            builder.AddAttribute(120, "autocomplete", "off");
            builder.AddAttribute(121, "value", BindConverter.FormatValue(draft.Username));
            builder.AddAttribute(122, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Username = value, draft.Username));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                ");

            builder.OpenElement(124, "div");
            builder.AddAttribute(125, "class", "col-md-3");
            builder.OpenElement(126, "label");
            builder.AddAttribute(127, "class", "form-label small");
            builder.AddContent(128, L.T("devices.password"));
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n                    ");
            builder.OpenElement(130, "input");
            builder.AddAttribute(131, "type", "password");
            builder.AddAttribute(132, "class", "form-control");
            // new-password asks the browser not to fill a saved password into a device credential
            // field.
            builder.AddAttribute(133, "autocomplete", "new-password");
            builder.AddAttribute(134, "value", BindConverter.FormatValue(draft.Password));
            builder.AddAttribute(135, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.Password = value, draft.Password));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // Only Aoto devices ask for a maximum luminance. The cards use it to turn the
            // brightness percentage into an approximate nits figure.
            if (draft.Vendor == DeviceVendor.Aoto)
            {
                builder.OpenElement(136, "div");
                builder.AddAttribute(137, "class", "col-md-3");
                builder.OpenElement(138, "label");
                builder.AddAttribute(139, "class", "form-label small");
                builder.AddContent(140, L.T("devices.max_nits"));
                builder.CloseElement();
                builder.AddMarkupContent(141, "\n                        ");
                builder.OpenElement(142, "input");
                builder.AddAttribute(143, "type", "number");
                builder.AddAttribute(144, "min", "1");
                builder.AddAttribute(145, "max", "20000");
                builder.AddAttribute(146, "class", "form-control");
                builder.AddAttribute(147, "value", BindConverter.FormatValue(draft.MaxBrightnessNits, CultureInfo.InvariantCulture));
                builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, value => draft.MaxBrightnessNits = value, draft.MaxBrightnessNits, CultureInfo.InvariantCulture));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(149, "div");
        builder.AddAttribute(150, "class", "form-text small mt-2");
        // Only Aoto gets its own hint. Novastar, Colorlight and Manual all show the manual hint
        // text.
        builder.AddContent(151, draft.Vendor == DeviceVendor.Aoto ? L.T("devices.aoto_hint") : L.T("devices.manual_hint"));
        builder.CloseElement();

        // Set only by AddDraft when a non-manual device has no host. It is cleared at the start of
        // every AddDraft call.
        if (formError != null)
        {
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "class", "alert alert-danger mt-2 mb-0");
            builder.AddContent(154, formError);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n\n");

        // Existing devices
        builder.OpenElement(156, "h5");
        builder.AddContent(157, L.T("devices.existing"));
        builder.AddContent(158, " (");
        // The count comes from the last Refresh, so it matches the number of cards rendered below.
        builder.AddContent(159, devices.Count);
        builder.AddContent(160, ")");
        builder.CloseElement();

        if (devices.Count == 0)
        {
            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "class", "alert alert-secondary small");
            builder.AddContent(163, L.T("devices.empty"));
            builder.CloseElement();
        }
        else
        {
            foreach (var d in devices)
            {
                // Caps builds a client only to read its capabilities. It runs for every device on
                // every render, including renders caused by a culture change.
                var caps = Caps(d);
                // Both lookups yield null when the device has never been checked or acted on,
                // which suppresses the badge and the result message.
                var status = statusById.TryGetValue(d.Id, out var s) ? s : null;
                var result = resultById.TryGetValue(d.Id, out var r) ? r : null;

                builder.OpenElement(164, "div");
                builder.AddAttribute(165, "class", "card mb-3");
                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "card-header d-flex justify-content-between align-items-center flex-wrap gap-2");
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "d-flex align-items-center gap-2");
                builder.OpenElement(170, "strong");
                builder.AddContent(171, d.Name);
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n                    ");
                builder.OpenElement(173, "span");
                builder.AddAttribute(174, "class", "badge bg-secondary");
                builder.AddContent(175, VendorName(d.Vendor));
                builder.CloseElement();

                // Manual devices have no endpoint to show, so the scheme, host and port are only
                // written for the other vendors.
                if (d.Vendor != DeviceVendor.Manual)
                {
                    builder.OpenElement(176, "span");
                    builder.AddAttribute(177, "class", "text-muted small");
                    builder.AddContent(178, d.UseHttps ? "https" : "http");
                    builder.AddContent(179, "://");
                    builder.AddContent(180, d.Host);
                    builder.AddContent(181, ":");
                    builder.AddContent(182, d.Port);
                    builder.CloseElement();
                }

                // The badge reflects the last CheckStatus call, not the live state. Online picks
                // green, otherwise red, and any status message is shown beside it.
                if (status is not null)
                {
                    builder.OpenElement(183, "span");
                    builder.AddAttribute(184, "class", "badge " + (status.Online ? "bg-success" : "bg-danger"));
                    builder.AddContent(185, status.Online ? L.T("devices.status_online") : L.T("devices.status_offline"));
                    builder.CloseElement();
                    if (!string.IsNullOrEmpty(status.Message))
                    {
                        builder.OpenElement(186, "span");
                        builder.AddAttribute(187, "class", "text-muted small");
                        builder.AddContent(188, status.Message);
                        builder.CloseElement();
                    }
                }
                builder.CloseElement();
                builder.AddMarkupContent(189, "\n                ");

                builder.OpenElement(190, "div");
                builder.AddAttribute(191, "class", "d-flex align-items-center gap-3");
                builder.OpenElement(192, "div");
                builder.AddAttribute(193, "class", "form-check form-switch m-0");
                builder.OpenElement(194, "input");
                builder.AddAttribute(195, "type", "checkbox");
                builder.AddAttribute(196, "class", "form-check-input");
                builder.AddAttribute(197, "checked", d.IsEnabled);
                // The switch's change event carries a bool for a checkbox, which is cast and
                // passed to ToggleEnabled. That saves the flag and reloads the list.
                builder.AddAttribute(198, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleEnabled(d, (bool)e.Value!)));
                builder.CloseElement();
                builder.AddMarkupContent(199, "\n                        ");
                builder.OpenElement(200, "label");
                builder.AddAttribute(201, "class", "form-check-label small");
                builder.AddContent(202, L.T("devices.enabled"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(203, "\n                    ");
                builder.OpenElement(204, "button");
                builder.AddAttribute(205, "class", "btn btn-sm btn-outline-danger");
                // Delete first asks the shared ConfirmDialog and does nothing unless the user
                // confirms.
                builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Delete(d)));
                builder.AddContent(207, L.T("btn.delete"));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(208, "\n            ");

                builder.OpenElement(209, "div");
                builder.AddAttribute(210, "class", "card-body");
                // The disabled check comes first, so a disabled device hides its controls even if
                // its client reports capabilities.
                if (!d.IsEnabled)
                {
                    builder.OpenElement(211, "div");
                    builder.AddAttribute(212, "class", "text-muted small");
                    builder.AddContent(213, L.T("devices.disabled_hint"));
                    builder.CloseElement();
                }
                else if (caps.Equals(DeviceCapabilities.None))
                {
                    builder.OpenElement(214, "div");
                    builder.AddAttribute(215, "class", "text-muted small");
                    builder.AddContent(216, L.T("devices.manual_hint"));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(217, "div");
                    builder.AddAttribute(218, "class", "row g-3 align-items-end");

                    if (caps.Brightness)
                    {
                        builder.OpenElement(219, "div");
                        builder.AddAttribute(220, "class", "col-md-4");
                        builder.OpenElement(221, "label");
                        builder.AddAttribute(222, "class", "form-label small");
                        builder.AddContent(223, L.T("devices.brightness"));
                        builder.AddContent(224, ": ");
                        // GetBrightness is the locally held slider value, or 100 before the slider
                        // has been moved. It is not read back from the device.
                        builder.AddContent(225, GetBrightness(d.Id));
                        builder.AddMarkupContent(226, "%\n");
                        if (d.Vendor == DeviceVendor.Aoto)
                        {
                            builder.OpenElement(227, "span");
                            builder.AddAttribute(228, "class", "text-muted");
                            builder.AddMarkupContent(229, "(≈");
                            // Estimated nits equal percent divided by 100 times the Aoto maximum.
                            // For example, 60% of 1500 gives 900. Math.Max keeps the multiplier at
                            // least 1, so a stored maximum of 0 shows 60% as round(0.6) = 1.
                            builder.AddContent(230, (int)Math.Round(GetBrightness(d.Id) / 100d * Math.Max(1, d.MaxBrightnessNits)));
                            builder.AddContent(231, " nits)");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(232, "\n                                ");
                        builder.OpenElement(233, "div");
                        builder.AddAttribute(234, "class", "d-flex gap-2 align-items-center");
                        builder.OpenElement(235, "input");
                        builder.AddAttribute(236, "type", "range");
                        builder.AddAttribute(237, "class", "form-range flex-grow-1");
                        builder.AddAttribute(238, "min", "0");
                        builder.AddAttribute(239, "max", "100");
                        builder.AddAttribute(240, "step", "1");
                        builder.AddAttribute(241, "value", GetBrightness(d.Id));
                        // The change event fires when the slider is released. SetBrightnessLocal
                        // only records the value, and nothing reaches the device until Apply is
                        // clicked.
                        builder.AddAttribute(242, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetBrightnessLocal(d.Id, e.Value)));
                        builder.CloseElement();
                        builder.AddMarkupContent(243, "\n                                    ");
                        builder.OpenElement(244, "button");
                        builder.AddAttribute(245, "class", "btn btn-sm btn-primary");
                        // GetBrightness is read inside the lambda, so Apply sends the slider value
                        // as it stands at click time, not at render time.
                        builder.AddAttribute(246, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SetBrightnessAsync(GetBrightness(d.Id)))));
                        builder.AddContent(247, L.T("devices.apply"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    if (caps.Power)
                    {
                        builder.OpenElement(248, "div");
                        builder.AddAttribute(249, "class", "col-md-3");
                        builder.OpenElement(250, "label");
                        builder.AddAttribute(251, "class", "form-label small d-block");
                        builder.AddContent(252, L.T("devices.power"));
                        builder.CloseElement();
                        builder.AddMarkupContent(253, "\n                                ");
                        builder.OpenElement(254, "div");
                        builder.AddAttribute(255, "class", "btn-group");
                        builder.OpenElement(256, "button");
                        builder.AddAttribute(257, "class", "btn btn-sm btn-outline-success");
                        // Both power buttons go through Run, so success or failure shows up as the
                        // device's result message.
                        builder.AddAttribute(258, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SetPowerAsync(true))));
                        builder.AddContent(259, L.T("devices.power_on"));
                        builder.CloseElement();
                        builder.AddMarkupContent(260, "\n                                    ");
                        builder.OpenElement(261, "button");
                        builder.AddAttribute(262, "class", "btn btn-sm btn-outline-secondary");
                        builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SetPowerAsync(false))));
                        builder.AddContent(264, L.T("devices.power_off"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    if (caps.Blackout)
                    {
                        builder.OpenElement(265, "div");
                        builder.AddAttribute(266, "class", "col-md-2");
                        builder.OpenElement(267, "label");
                        builder.AddAttribute(268, "class", "form-label small d-block");
                        builder.AddContent(269, L.T("devices.blackout"));
                        builder.CloseElement();
                        builder.AddMarkupContent(270, "\n                                ");
                        builder.OpenElement(271, "div");
                        builder.AddAttribute(272, "class", "btn-group");
                        builder.OpenElement(273, "button");
                        builder.AddAttribute(274, "class", "btn btn-sm btn-outline-dark");
                        // Blackout on and off are sent as separate calls with true or false, and
                        // no blackout state is tracked on this page.
                        builder.AddAttribute(275, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SetBlackoutAsync(true))));
                        builder.AddContent(276, L.T("devices.blackout_on"));
                        builder.CloseElement();
                        builder.AddMarkupContent(277, "\n                                    ");
                        builder.OpenElement(278, "button");
                        builder.AddAttribute(279, "class", "btn btn-sm btn-outline-secondary");
                        builder.AddAttribute(280, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SetBlackoutAsync(false))));
                        builder.AddContent(281, L.T("devices.blackout_off"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    if (caps.FeedSwitch)
                    {
                        builder.OpenElement(282, "div");
                        builder.AddAttribute(283, "class", "col-md-3");
                        builder.OpenElement(284, "label");
                        builder.AddAttribute(285, "class", "form-label small d-block");
                        builder.AddContent(286, L.T("devices.feed"));
                        builder.CloseElement();
                        builder.AddMarkupContent(287, "\n                                ");
                        builder.OpenElement(288, "div");
                        builder.AddAttribute(289, "class", "btn-group");
                        builder.OpenElement(290, "button");
                        builder.AddAttribute(291, "class", "btn btn-sm btn-outline-primary");
                        // The feed buttons pick a fixed DisplayFeed value each. The page does not
                        // show which feed is currently active.
                        builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SwitchFeedAsync(DisplayFeed.Primary))));
                        builder.AddContent(293, L.T("devices.feed_primary"));
                        builder.CloseElement();
                        builder.AddMarkupContent(294, "\n                                    ");
                        builder.OpenElement(295, "button");
                        builder.AddAttribute(296, "class", "btn btn-sm btn-outline-info");
                        builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Run(d, c => c.SwitchFeedAsync(DisplayFeed.Secondary))));
                        builder.AddContent(298, L.T("devices.feed_secondary"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(299, "div");
                    builder.AddAttribute(300, "class", "mt-3 d-flex align-items-center gap-2");
                    // Refresh only appears when the client reports status support. Without it the
                    // status badge can never be set for that device.
                    if (caps.Status)
                    {
                        builder.OpenElement(301, "button");
                        builder.AddAttribute(302, "class", "btn btn-sm btn-outline-secondary");
                        builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CheckStatus(d)));
                        builder.AddContent(304, L.T("devices.refresh"));
                        builder.CloseElement();
                    }
                    // Shows the last Run outcome, green for success and red for either failure
                    // path in Run.
                    if (result.HasValue)
                    {
                        builder.OpenElement(305, "span");
                        builder.AddAttribute(306, "class", "small " + (result.Value.Ok ? "text-success" : "text-danger"));
                        builder.AddContent(307, result.Value.Message);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        // The dialog is rendered once outside the loop, and the reference capture stores it in
        // confirm for Delete to await.
        builder.OpenComponent<ConfirmDialog>(308);
        builder.AddComponentReferenceCapture(309, value => confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// The subscription happens before the first load, so a culture change during loading still
    /// triggers a redraw.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await Refresh();
    }

    /// <summary>
    /// InvokeAsync moves the StateHasChanged call onto the component's dispatcher, because the
    /// culture event may be raised outside a render context. The returned task is not awaited.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Unsubscribing stops the localization service from calling back into this component after the
    /// page is gone.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    private async Task Refresh()
    {
        // Ordering by Id keeps cards in creation order, so positional diffing of the card loop
        // stays stable across reloads.
        devices = await Db.DeviceControllers.OrderBy(d => d.Id).ToListAsync();
    }

    /// <summary>
    /// Capabilities come from a freshly built client, so they depend on the stored vendor and
    /// settings and not on any earlier call.
    /// </summary>
    private DeviceCapabilities Caps(DeviceController d) => Factory.Create(d).Capabilities;

    /// <summary>
    /// Any vendor value outside the three named ones falls back to the manual label.
    /// </summary>
    private string VendorName(DeviceVendor v) => v switch
    {
        DeviceVendor.Aoto => L.T("devices.vendor_aoto"),
        DeviceVendor.Novastar => L.T("devices.vendor_novastar"),
        DeviceVendor.Colorlight => L.T("devices.vendor_colorlight"),
        _ => L.T("devices.vendor_manual")
    };

    /// <summary>
    /// Devices whose slider has not been touched report 100, which is also what Apply would send
    /// for them.
    /// </summary>
    private int GetBrightness(int id) => brightnessById.TryGetValue(id, out var v) ? v : 100;

    private void SetBrightnessLocal(int id, object? raw)
    {
        // Values that do not parse as an integer are ignored and keep the old entry. Parsed values
        // are clamped, so 150 becomes 100 and -5 becomes 0.
        if (int.TryParse(raw?.ToString(), out var v)) brightnessById[id] = Math.Clamp(v, 0, 100);
    }

    /// <summary>
    /// The order matters: the error is cleared first, a blank name returns silently, and a
    /// non-manual device without a host stops with a message, all before anything is saved.
    /// </summary>
    private async Task AddDraft()
    {
        formError = null;
        if (string.IsNullOrWhiteSpace(draft.Name)) return;
        if (draft.Vendor != DeviceVendor.Manual && string.IsNullOrWhiteSpace(draft.Host))
        {
            formError = L.T("devices.err_host");
            return;
        }
        // CreatedAt is stamped in UTC just before saving, so it records the moment of the add, not
        // when the form was opened.
        draft.CreatedAt = DateTimeOffset.UtcNow;
        // The draft object itself becomes the added entity, so it must be replaced after saving.
        // Otherwise further typing in the form would edit the stored row.
        Db.DeviceControllers.Add(draft);
        await Db.SaveChangesAsync();
        draft = new DeviceController();
        await Refresh();
    }

    private async Task ToggleEnabled(DeviceController d, bool on)
    {
        // The row is looked up again by Id and the method stops quietly if it no longer exists,
        // for example after another session deleted it.
        var row = await Db.DeviceControllers.FindAsync(d.Id);
        if (row is null) return;
        row.IsEnabled = on;
        await Db.SaveChangesAsync();
        // Reloading re-renders the switch from the stored flag, so the card shows what was
        // actually saved.
        await Refresh();
    }

    private async Task Delete(DeviceController d)
    {
        // The localized confirmation text is a format string whose placeholder is filled with the
        // device name. Cancelling leaves everything untouched.
        if (!await confirm.ShowAsync(string.Format(L.T("devices.del_confirm"), d.Name))) return;
        var row = await Db.DeviceControllers.FindAsync(d.Id);
        if (row is null) return;
        Db.DeviceControllers.Remove(row);
        await Db.SaveChangesAsync();
        // The cached status and result for the removed Id are dropped along with the row.
        statusById.Remove(d.Id);
        resultById.Remove(d.Id);
        await Refresh();
    }

    /// <summary>
    /// Any exception, whether from building the client or from the status call, is turned into an
    /// offline status carrying the exception message. The red badge then shows the reason.
    /// </summary>
    private async Task CheckStatus(DeviceController d)
    {
        try
        {
            var client = Factory.Create(d);
            statusById[d.Id] = await client.GetStatusAsync();
        }
        catch (Exception x) { statusById[d.Id] = DeviceStatus.Offline(x.Message); }
    }

    /// <summary>
    /// Every device command goes through here. The action receives a fresh client, and its outcome
    /// is stored per Id for the card's result line.
    /// </summary>
    private async Task Run(DeviceController d, Func<ILedDeviceClient, Task> action)
    {
        try
        {
            // Building the client sits inside the try, so a factory failure is reported the same
            // way as a failed command.
            var client = Factory.Create(d);
            await action(client);
            // Success is only recorded after the awaited action completes without throwing.
            resultById[d.Id] = (true, L.T("devices.action_ok"));
        }
        catch (DeviceControlException x) { resultById[d.Id] = (false, x.Message); }
        catch (Exception x) { resultById[d.Id] = (false, string.Format(L.T("devices.action_failed"), x.Message)); }
    }
}
