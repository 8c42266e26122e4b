namespace LedPlayer.Web.Components.Pages
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.SignalR;
    using global::Microsoft.EntityFrameworkCore;
    using global::Microsoft.JSInterop;
    using global::LedPlayer.Domain;
    using global::LedPlayer.Infrastructure.Data;
    using global::LedPlayer.Infrastructure.Services;
    using global::LedPlayer.Web.Components.Shared;
    using global::LedPlayer.Web.Hubs;
    using global::LedPlayer.Web.Services;

    #pragma warning disable 1591
    #pragma warning disable 0472
    #pragma warning disable CA1050
    #pragma warning disable 219
    #pragma warning disable 8618
    #pragma warning disable 8625
    #pragma warning disable BL0006

    #nullable restore
    [global::Microsoft.AspNetCore.Components.RouteAttribute("/locks")]
    public partial class PanelLocks : global::Microsoft.AspNetCore.Components.ComponentBase, global::System.IDisposable
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.PageTitle>(0);
            __builder.AddAttribute(1, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(2, L.T("page.locks"));
            }
            ));
            __builder.CloseComponent();
            __builder.AddMarkupContent(3, "\r\n\r\n");
            __builder.OpenComponent<global::LedPlayer.Web.Components.Shared.SlaveLockOverlay>(4);
            __builder.CloseComponent();
            __builder.AddMarkupContent(5, "\r\n\r\n");
            __builder.OpenElement(6, "h1");
#nullable restore
#line (10,10)-(10,30) 16431 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(7, L.T("page.locks"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n");
            __builder.OpenElement(9, "p");
            __builder.AddAttribute(10, "class", "text-muted");
#nullable restore
#line (12,10)-(12,43) 16497 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(11, L.T("locks.intro"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 14 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (config == null)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "alert alert-warning");
#nullable restore
#line (16,14)-(16,42) 16591 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(14, L.T("locks.no_template"));

#line default
#line hidden
#nullable disable
            __builder.AddContent(15, " ");
            __builder.OpenElement(16, "a");
            __builder.AddAttribute(17, "href", "/setup");
#nullable restore
#line (16,68)-(16,88) 16651 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(18, L.T("nav.setup"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 17 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
else
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "card mb-3");
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "card-header d-flex justify-content-between align-items-center");
            __builder.OpenElement(23, "strong");
#nullable restore
#line 20 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(24, editingId == null ? L.T("locks.add_new") : L.T("locks.edit_title") + ": " + editingName);

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n            ");
            __builder.OpenElement(26, "span");
            __builder.AddAttribute(27, "class", "text-muted small");
#nullable restore
#line (22,13)-(23,130) 17005 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(28, string.Format(L.T("locks.summary"), totalCabinets, config.CabinetWidthPx, config.CabinetHeightPx));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(29, "\r\n        ");
            __builder.OpenElement(30, "div");
            __builder.AddAttribute(31, "class", "card-body");
            __builder.OpenElement(32, "div");
            __builder.AddAttribute(33, "class", "row g-2 align-items-end");
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "col-md-3");
            __builder.OpenElement(36, "label");
            __builder.AddAttribute(37, "class", "form-label small");
#nullable restore
#line (26,52)-(26,69) 17355 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(38, L.T("locks.lock_name"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(39, "\r\n                    ");
            __builder.OpenElement(40, "input");
            __builder.AddAttribute(41, "class", "form-control");
            __builder.AddAttribute(42, "placeholder", 
#nullable restore
#line (27,61)-(27,92) 17464 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
L.T("locks.lock_name_placeholder")

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(43, "value", 
#nullable restore
#line (27,94)-(27,104) 17496 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.Name

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(44, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.Name = __value, draft.Name));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\r\n                ");
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "col-md-2");
            __builder.OpenElement(48, "label");
            __builder.AddAttribute(49, "class", "form-label small");
#nullable restore
#line (29,52)-(29,67) 17605 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(50, L.T("common.type"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(51, "\r\n                    ");
            __builder.OpenElement(52, "select");
            __builder.AddAttribute(53, "class", "form-select");
            __builder.AddAttribute(54, "value", 
#nullable restore
#line 30 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                           draft.Kind

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(55, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<global::LedPlayer.Domain.PanelLockKind>(this, __value => draft.Kind = __value, draft.Kind));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(56, "option");
            __builder.AddAttribute(57, "value", 
#nullable restore
#line (32,54)-(32,78) 17869 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
PanelLockKind.Media

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (32,40)-(32,63) 17855 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(58, L.T("locks.kind_media"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(59, "\r\n                        ");
            __builder.OpenElement(60, "option");
            __builder.AddAttribute(61, "value", 
#nullable restore
#line (33,54)-(33,77) 17949 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
PanelLockKind.Text

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (33,40)-(33,62) 17935 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(62, L.T("locks.kind_text"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(63, "\r\n                        ");
            __builder.OpenElement(64, "option");
            __builder.AddAttribute(65, "value", 
#nullable restore
#line (34,54)-(34,77) 18029 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
PanelLockKind.Clock

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (34,40)-(34,64) 18015 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(66, L.T("locks.kind_clock"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(67, "\r\n                        ");
            __builder.OpenElement(68, "option");
            __builder.AddAttribute(69, "value", 
#nullable restore
#line (35,54)-(35,83) 18111 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
PanelLockKind.MatchTimer

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (35,40)-(35,75) 18097 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(70, L.T("locks.kind_match_timer"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(71, "\r\n                ");
            __builder.OpenElement(72, "div");
            __builder.AddAttribute(73, "class", "col-md-2");
            __builder.OpenElement(74, "label");
            __builder.AddAttribute(75, "class", "form-label small");
#nullable restore
#line (38,52)-(38,74) 18217 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(76, L.T("locks.start_cabinet"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(77, "\r\n                    ");
            __builder.OpenElement(78, "input");
            __builder.AddAttribute(79, "type", "number");
            __builder.AddAttribute(80, "min", "0");
            __builder.AddAttribute(81, "max", 
#nullable restore
#line (39,75)-(39,97) 18343 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
totalCabinets - 1

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(82, "class", "form-control");
            __builder.AddAttribute(83, "value", 
#nullable restore
#line (39,142)-(39,160) 18410 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.StartCabinet

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(84, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.StartCabinet = __value, draft.StartCabinet, global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(85, "\r\n                ");
            __builder.OpenElement(86, "div");
            __builder.AddAttribute(87, "class", "col-md-2");
            __builder.OpenElement(88, "label");
            __builder.AddAttribute(89, "class", "form-label small");
#nullable restore
#line (42,52)-(42,76) 18581 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(90, L.T("locks.cabinet_count"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(91, "\r\n                    ");
            __builder.OpenElement(92, "input");
            __builder.AddAttribute(93, "type", "number");
            __builder.AddAttribute(94, "min", "1");
            __builder.AddAttribute(95, "class", "form-control");
            __builder.AddAttribute(96, "value", 
#nullable restore
#line (43,103)-(43,122) 18754 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.CabinetCount

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(97, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.CabinetCount = __value, draft.CabinetCount, global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(98, "\r\n                ");
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "col-md-2 d-flex gap-1");
            __builder.OpenElement(101, "button");
            __builder.AddAttribute(102, "class", "btn btn-success w-100");
            __builder.AddAttribute(103, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveDraft));
            __builder.AddAttribute(104, "disabled", 
#nullable restore
#line (46,42)-(46,79) 18961 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
string.IsNullOrWhiteSpace(draft.Name)

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (46,20)-(46,26) 18939 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(105, editingId == null ? L.T("btn.add") : L.T("btn.save"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (47,22)-(47,34) 19039 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (editingId != null)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(106, "button");
            __builder.AddAttribute(107, "class", "btn btn-outline-secondary");
            __builder.AddAttribute(108, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelEdit));
#nullable restore
#line (47,85)-(47,105) 19102 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(109, L.T("btn.cancel"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 47 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                               
}

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line (50,20)-(50,36) 19158 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (draft.Kind == PanelLockKind.Media)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(110, "div");
            __builder.AddAttribute(111, "class", "row g-2 mt-2");
            __builder.OpenElement(112, "div");
            __builder.AddAttribute(113, "class", "col-md-12");
            __builder.OpenElement(114, "label");
            __builder.AddAttribute(115, "class", "form-label small");
#nullable restore
#line (53,52)-(53,78) 19295 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(116, L.T("locks.media_select"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(117, "\r\n                        ");
            __builder.OpenElement(118, "select");
            __builder.AddAttribute(119, "class", "form-select");
            __builder.AddAttribute(120, "value", 
#nullable restore
#line 54 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                               draft.MediaAssetId

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(121, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.MediaAssetId = __value, draft.MediaAssetId));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(122, "option");
            __builder.AddAttribute(123, "value");
#nullable restore
#line (56,55)-(56,88) 19664 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(124, L.T("common.none_selected"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (57,28)-(57,45) 19709 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 foreach (var m in mediaList)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(125, "option");
            __builder.AddAttribute(126, "value", 
#nullable restore
#line (58,56)-(58,59) 19784 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
m.Id

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (58,61)-(58,84) 19785 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(127, m.OriginalFileName);

#line default
#line hidden
#nullable disable
            __builder.AddContent(128, " (");
#nullable restore
#line (58,86)-(58,93) 19811 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(129, m.Kind);

#line default
#line hidden
#nullable disable
            __builder.AddContent(130, ", ");
#nullable restore
#line (58,97)-(58,107) 19823 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(131, m.WidthPx);

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(132, "×");
#nullable restore
#line (58,108)-(59,48) 19862 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(133, m.HeightPx);

#line default
#line hidden
#nullable disable
            __builder.AddContent(134, ")");
            __builder.CloseElement();
#nullable restore
#line 60 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 62 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
else if (draft.Kind == PanelLockKind.Text)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(135, "div");
            __builder.AddAttribute(136, "class", "row g-2 mt-2");
            __builder.OpenElement(137, "div");
            __builder.AddAttribute(138, "class", "col-md-5");
            __builder.OpenElement(139, "label");
            __builder.AddAttribute(140, "class", "form-label small");
#nullable restore
#line (64,52)-(64,75) 20042 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(141, L.T("locks.text_input"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(142, "\r\n                        ");
            __builder.OpenElement(143, "input");
            __builder.AddAttribute(144, "class", "form-control");
            __builder.AddAttribute(145, "placeholder", 
#nullable restore
#line (65,59)-(65,85) 20164 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
L.T("locks.text_placeholder")

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(146, "value", 
#nullable restore
#line (65,87)-(65,96) 20190 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.Text

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(147, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.Text = __value, draft.Text));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(148, "\r\n                    ");
            __builder.OpenElement(149, "div");
            __builder.AddAttribute(150, "class", "col-md-2");
            __builder.OpenElement(151, "label");
            __builder.AddAttribute(152, "class", "form-label small");
#nullable restore
#line (67,52)-(67,76) 20344 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(153, L.T("locks.text_color"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(154, "\r\n                        ");
            __builder.OpenElement(155, "input");
            __builder.AddAttribute(156, "type", "color");
            __builder.AddAttribute(157, "class", "form-control form-control-color");
            __builder.AddAttribute(158, "value", 
#nullable restore
#line (68,113)-(68,131) 20523 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.TextColor

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(159, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.TextColor = __value, draft.TextColor));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(160, "\r\n                    ");
            __builder.OpenElement(161, "div");
            __builder.AddAttribute(162, "class", "col-md-2");
            __builder.OpenElement(163, "label");
            __builder.AddAttribute(164, "class", "form-label small");
#nullable restore
#line (70,52)-(70,74) 20679 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(165, L.T("locks.bg_color"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(166, "\r\n                        ");
            __builder.OpenElement(167, "input");
            __builder.AddAttribute(168, "type", "color");
            __builder.AddAttribute(169, "class", "form-control form-control-color");
            __builder.AddAttribute(170, "value", 
#nullable restore
#line (71,113)-(71,129) 20851 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.BgColor

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(171, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.BgColor = __value, draft.BgColor));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(172, "\r\n                    ");
            __builder.OpenElement(173, "div");
            __builder.AddAttribute(174, "class", "col-md-3");
            __builder.OpenElement(175, "label");
            __builder.AddAttribute(176, "class", "form-label small");
#nullable restore
#line (73,52)-(73,74) 21004 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(177, L.T("locks.font_size"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(178, "\r\n                        ");
            __builder.OpenElement(179, "input");
            __builder.AddAttribute(180, "type", "number");
            __builder.AddAttribute(181, "min", "20");
            __builder.AddAttribute(182, "max", "100");
            __builder.AddAttribute(183, "class", "form-control");
            __builder.AddAttribute(184, "value", 
#nullable restore
#line (74,99)-(74,116) 21177 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.FontSizePct

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(185, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.FontSizePct = __value, draft.FontSizePct, global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 77 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
else if (draft.Kind == PanelLockKind.Clock)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(186, "div");
            __builder.AddAttribute(187, "class", "row g-2 mt-2");
            __builder.OpenElement(188, "div");
            __builder.AddAttribute(189, "class", "col-md-5");
            __builder.OpenElement(190, "label");
            __builder.AddAttribute(191, "class", "form-label small");
#nullable restore
#line (79,52)-(79,73) 21361 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(192, L.T("locks.clock_format"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(193, "\r\n                        ");
            __builder.OpenElement(194, "select");
            __builder.AddAttribute(195, "class", "form-select");
            __builder.AddAttribute(196, "value", 
#nullable restore
#line 80 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                               draft.ClockFormat

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(197, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.ClockFormat = __value, draft.ClockFormat));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(198, "option");
            __builder.AddAttribute(199, "value", "HH:mm");
            __builder.AddContent(200, "HH:mm  (14:32)");
            __builder.CloseElement();
            __builder.AddMarkupContent(201, "\r\n                            ");
            __builder.OpenElement(202, "option");
            __builder.AddAttribute(203, "value", "HH:mm:ss");
            __builder.AddContent(204, "HH:mm:ss  (14:32:08)");
            __builder.CloseElement();
            __builder.AddMarkupContent(205, "\r\n                            ");
            __builder.OpenElement(206, "option");
            __builder.AddAttribute(207, "value", "mm:ss");
            __builder.AddContent(208, "mm:ss  (32:08)");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(209, "\r\n                        ");
            __builder.OpenElement(210, "div");
            __builder.AddAttribute(211, "class", "form-text small");
#nullable restore
#line (83,76)-(83,95) 21721 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(212, L.T("locks.clock_help"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(213, "\r\n                    ");
            __builder.OpenElement(214, "div");
            __builder.AddAttribute(215, "class", "col-md-2");
            __builder.OpenElement(216, "label");
            __builder.AddAttribute(217, "class", "form-label small");
#nullable restore
#line (85,52)-(85,76) 21798 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(218, L.T("locks.text_color"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(219, "\r\n                        ");
            __builder.OpenElement(220, "input");
            __builder.AddAttribute(221, "type", "color");
            __builder.AddAttribute(222, "class", "form-control form-control-color");
            __builder.AddAttribute(223, "value", 
#nullable restore
#line (86,113)-(86,131) 22007 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.TextColor

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(224, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.TextColor = __value, draft.TextColor));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(225, "\r\n                    ");
            __builder.OpenElement(226, "div");
            __builder.AddAttribute(227, "class", "col-md-2");
            __builder.OpenElement(228, "label");
            __builder.AddAttribute(229, "class", "form-label small");
#nullable restore
#line (88,52)-(88,74) 22163 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(230, L.T("locks.bg_color"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(231, "\r\n                        ");
            __builder.OpenElement(232, "input");
            __builder.AddAttribute(233, "type", "color");
            __builder.AddAttribute(234, "class", "form-control form-control-color");
            __builder.AddAttribute(235, "value", 
#nullable restore
#line (89,113)-(89,129) 22335 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.BgColor

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(236, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.BgColor = __value, draft.BgColor));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(237, "\r\n                    ");
            __builder.OpenElement(238, "div");
            __builder.AddAttribute(239, "class", "col-md-3");
            __builder.OpenElement(240, "label");
            __builder.AddAttribute(241, "class", "form-label small");
#nullable restore
#line (91,52)-(91,74) 22488 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(242, L.T("locks.font_size"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(243, "\r\n                        ");
            __builder.OpenElement(244, "input");
            __builder.AddAttribute(245, "type", "number");
            __builder.AddAttribute(246, "min", "20");
            __builder.AddAttribute(247, "max", "100");
            __builder.AddAttribute(248, "class", "form-control");
            __builder.AddAttribute(249, "value", 
#nullable restore
#line (92,99)-(92,116) 22661 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.FontSizePct

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(250, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.FontSizePct = __value, draft.FontSizePct, global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 95 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
else
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(251, "div");
            __builder.AddAttribute(252, "class", "row g-2 mt-2");
            __builder.OpenElement(253, "div");
            __builder.AddAttribute(254, "class", "col-md-3");
            __builder.OpenElement(255, "label");
            __builder.AddAttribute(256, "class", "form-label small");
#nullable restore
#line (97,52)-(97,80) 22843 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(257, L.T("locks.match_direction"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(258, "\r\n                        ");
            __builder.OpenElement(259, "select");
            __builder.AddAttribute(260, "class", "form-select");
            __builder.AddAttribute(261, "value", 
#nullable restore
#line 98 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                               draft.MatchDirection

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(262, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder<global::LedPlayer.Domain.MatchTimerDirection>(this, __value => draft.MatchDirection = __value, draft.MatchDirection));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(263, "option");
            __builder.AddAttribute(264, "value", 
#nullable restore
#line (100,54)-(100,78) 23158 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
MatchTimerDirection.CountUp

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (100,40)-(100,70) 23144 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(265, L.T("locks.match_dir_up"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(266, "\r\n                            ");
            __builder.OpenElement(267, "option");
            __builder.AddAttribute(268, "value", 
#nullable restore
#line (101,54)-(101,80) 23232 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
MatchTimerDirection.CountDown

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line (101,40)-(101,72) 23218 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(269, L.T("locks.match_dir_down"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(270, "\r\n                    ");
            __builder.OpenElement(271, "div");
            __builder.AddAttribute(272, "class", "col-md-2");
            __builder.OpenElement(273, "label");
            __builder.AddAttribute(274, "class", "form-label small");
#nullable restore
#line (104,52)-(104,97) 23346 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(275, L.T("locks.match_start"));

#line default
#line hidden
#nullable disable
            __builder.AddContent(276, " (mm:ss)");
            __builder.CloseElement();
            __builder.AddMarkupContent(277, "\r\n                        ");
            __builder.OpenElement(278, "input");
            __builder.AddAttribute(279, "class", "form-control");
            __builder.AddAttribute(280, "placeholder", "00:00");
            __builder.AddAttribute(281, "value", 
#nullable restore
#line (105,63)-(105,110) 23640 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
FormatMmSs(draft.MatchStartSeconds)

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(282, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line (105,112)-(105,201) 23689 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
e => draft.MatchStartSeconds = ParseMmSs(e.Value?.ToString())

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(283, "\r\n                    ");
            __builder.OpenElement(284, "div");
            __builder.AddAttribute(285, "class", "col-md-2");
            __builder.OpenElement(286, "label");
            __builder.AddAttribute(287, "class", "form-label small");
#nullable restore
#line (107,52)-(107,76) 23834 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(288, L.T("locks.text_color"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(289, "\r\n                        ");
            __builder.OpenElement(290, "input");
            __builder.AddAttribute(291, "type", "color");
            __builder.AddAttribute(292, "class", "form-control form-control-color");
            __builder.AddAttribute(293, "value", 
#nullable restore
#line (108,113)-(108,131) 23993 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.TextColor

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(294, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.TextColor = __value, draft.TextColor));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(295, "\r\n                    ");
            __builder.OpenElement(296, "div");
            __builder.AddAttribute(297, "class", "col-md-2");
            __builder.OpenElement(298, "label");
            __builder.AddAttribute(299, "class", "form-label small");
#nullable restore
#line (110,52)-(110,74) 24149 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(300, L.T("locks.bg_color"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(301, "\r\n                        ");
            __builder.OpenElement(302, "input");
            __builder.AddAttribute(303, "type", "color");
            __builder.AddAttribute(304, "class", "form-control form-control-color");
            __builder.AddAttribute(305, "value", 
#nullable restore
#line (111,113)-(111,129) 24321 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.BgColor

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(306, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.BgColor = __value, draft.BgColor));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(307, "\r\n                    ");
            __builder.OpenElement(308, "div");
            __builder.AddAttribute(309, "class", "col-md-3");
            __builder.OpenElement(310, "label");
            __builder.AddAttribute(311, "class", "form-label small");
#nullable restore
#line (113,52)-(113,74) 24474 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(312, L.T("locks.font_size"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(313, "\r\n                        ");
            __builder.OpenElement(314, "input");
            __builder.AddAttribute(315, "type", "number");
            __builder.AddAttribute(316, "min", "20");
            __builder.AddAttribute(317, "max", "100");
            __builder.AddAttribute(318, "class", "form-control");
            __builder.AddAttribute(319, "value", 
#nullable restore
#line (114,99)-(114,116) 24647 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
draft.FontSizePct

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(320, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => draft.FontSizePct = __value, draft.FontSizePct, global::System.Globalization.CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(321, "\r\n                ");
            __builder.OpenElement(322, "div");
            __builder.AddAttribute(323, "class", "form-text small mt-1");
#nullable restore
#line (116,48)-(116,76) 24854 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(324, L.T("locks.match_help"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 117 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line (120,18)-(120,33) 24957 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (errorMsg != null)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(325, "div");
            __builder.AddAttribute(326, "class", "alert alert-danger");
#nullable restore
#line (122,26)-(122,39) 25024 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(327, errorMsg);

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 123 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.OpenElement(328, "h5");
            __builder.AddAttribute(329, "class", "mt-4");
#nullable restore
#line (125,46)-(125,66) 25082 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(330, L.T("locks.existing"));

#line default
#line hidden
#nullable disable
            __builder.AddContent(331, " (");
#nullable restore
#line (125,84)-(125,96) 25120 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(332, locks.Count);

#line default
#line hidden
#nullable disable
            __builder.AddContent(333, ")");
            __builder.CloseElement();
#nullable restore
#line (126,18)-(126,44) 25153 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (locks.Count == 0)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(334, "div");
            __builder.AddAttribute(335, "class", "alert alert-secondary small");
#nullable restore
#line (128,26)-(128,46) 25227 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(336, L.T("locks.empty"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 129 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
else
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(337, "table");
            __builder.AddAttribute(338, "class", "table table-sm align-middle");
            __builder.OpenElement(339, "thead");
            __builder.OpenElement(340, "tr");
            __builder.OpenElement(341, "th");
#nullable restore
#line (132,24)-(132,47) 25429 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(342, L.T("locks.col_active"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(343, "\r\n                    ");
            __builder.OpenElement(344, "th");
#nullable restore
#line (133,24)-(133,45) 25495 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(345, L.T("locks.lock_name"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(346, "\r\n                    ");
            __builder.OpenElement(347, "th");
#nullable restore
#line (134,24)-(134,39) 25555 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(348, L.T("common.type"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(349, "\r\n                    ");
            __builder.OpenElement(350, "th");
#nullable restore
#line (135,24)-(135,47) 25607 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(351, L.T("locks.col_range"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(352, "\r\n                    ");
            __builder.OpenElement(353, "th");
#nullable restore
#line (136,24)-(136,50) 25665 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(354, L.T("locks.col_content"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(355, "\r\n                    <th></th>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(356, "\r\n            ");
            __builder.OpenElement(357, "tbody");
#nullable restore
#line (139,24)-(139,77) 25788 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 foreach (var l in locks.OrderBy(x => x.StartCabinet))
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(358, "tr");
            __builder.AddAttribute(359, "class", 
#nullable restore
#line (139,84)-(139,157) 25848 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
editingId == l.Id ? "table-active" : null

#line default
#line hidden
#nullable disable
            );
            __builder.OpenElement(360, "td");
            __builder.OpenElement(361, "input");
            __builder.AddAttribute(362, "type", "checkbox");
            __builder.AddAttribute(363, "class", "form-check-input");
            __builder.AddAttribute(364, "checked", 
#nullable restore
#line (141,82)-(141,91) 26021 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
l.IsActive

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(365, "onchange", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.ChangeEventArgs>(this, 
#nullable restore
#line 141 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                  e => ToggleActive(l, (bool)e.Value!)

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(366, "\r\n                        ");
            __builder.OpenElement(367, "td");
#nullable restore
#line (143,28)-(143,34) 26157 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(368, l.Name);

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(369, "\r\n                        ");
            __builder.OpenElement(370, "td");
#nullable restore
#line (144,28)-(150,35) 26191 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (l.Kind == PanelLockKind.Media)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(371, "span");
            __builder.AddAttribute(372, "class", "badge bg-info");
#nullable restore
#line (146,40)-(146,63) 26262 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(373, L.T("locks.kind_media"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (147,30)-(147,73) 26324 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 }
                else if (l.Kind == PanelLockKind.Text)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(374, "span");
            __builder.AddAttribute(375, "class", "badge bg-warning text-dark");
#nullable restore
#line (149,40)-(149,62) 26475 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(376, L.T("locks.kind_text"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (150,30)-(150,75) 26536 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 }
                else if (l.Kind == PanelLockKind.Clock)
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(377, "span");
            __builder.AddAttribute(378, "class", "badge bg-primary");
            __builder.AddMarkupContent(379, "⏱ ");
#nullable restore
#line (152,32)-(152,56) 26662 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(380, L.T("locks.kind_clock"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (153,30)-(156,35) 26774 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 }
                else
                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(381, "span");
            __builder.AddAttribute(382, "class", "badge bg-success");
            __builder.AddMarkupContent(383, "⏲ ");
#nullable restore
#line (154,32)-(154,62) 26861 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(384, L.T("locks.kind_match_timer"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (155,30)-(155,36) 26917 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(385, "\r\n                        ");
            __builder.OpenElement(386, "td");
            __builder.AddContent(387, "#");
#nullable restore
#line (157,31)-(157,50) 26972 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(388, l.StartCabinet);

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(389, " → #");
#nullable restore
#line (157,59)-(157,102) 27019 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(390, l.StartCabinet + l.CabinetCount - 1);

#line default
#line hidden
#nullable disable
            __builder.AddContent(391, " (");
#nullable restore
#line (157,106)-(157,123) 27066 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(392, l.CabinetCount);

#line default
#line hidden
#nullable disable
            __builder.AddContent(393, " ");
#nullable restore
#line (157,125)-(157,156) 27089 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(394, L.T("scenes.cabinet_word"));

#line default
#line hidden
#nullable disable
            __builder.AddContent(395, ")");
            __builder.CloseElement();
            __builder.AddMarkupContent(396, "\r\n                        ");
            __builder.OpenElement(397, "td");
            __builder.AddAttribute(398, "class", "small");
#nullable restore
#line (158,68)-(167,47) 27172 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
if (l.Kind == PanelLockKind.Media)
{

#line default
#line hidden
#nullable disable
#nullable restore
#line (159,36)-(160,112) 27235 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(399, l.MediaAsset?.OriginalFileName ?? L.T("locks.no_media_selected"));

#line default
#line hidden
#nullable disable
#nullable restore
#line (160,38)-(161,55) 27342 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
                                else if (l.Kind == PanelLockKind.Text)
                                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(400, "code");
            __builder.AddAttribute(401, "style", "background:" + (
#nullable restore
#line 162 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                             l.BgColor ?? "#000"

#line default
#line hidden
#nullable disable
            ) + ";color:" + (
#nullable restore
#line 162 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                                              l.TextColor ?? "#fff"

#line default
#line hidden
#nullable disable
            ) + ";padding:2px 6px;border-radius:3px;");
#nullable restore
#line (162,48)-(162,56) 27575 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(402, l.Text);

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (163,38)-(164,55) 27631 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
                                else if (l.Kind == PanelLockKind.Clock)
                                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(403, "code");
            __builder.AddAttribute(404, "style", "background:" + (
#nullable restore
#line 165 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                             l.BgColor ?? "#000"

#line default
#line hidden
#nullable disable
            ) + ";color:" + (
#nullable restore
#line 165 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                                              l.TextColor ?? "#fff"

#line default
#line hidden
#nullable disable
            ) + ";padding:2px 6px;border-radius:3px;");
#nullable restore
#line (165,48)-(165,84) 27895 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(405, l.ClockFormat ?? "HH:mm");

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 166 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}
                                else
                                {

#line default
#line hidden
#nullable disable
            __builder.OpenElement(406, "code");
            __builder.AddAttribute(407, "style", "background:" + (
#nullable restore
#line 168 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                             l.BgColor ?? "#000"

#line default
#line hidden
#nullable disable
            ) + ";color:" + (
#nullable restore
#line 168 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
                                                                                              l.TextColor ?? "#fff"

#line default
#line hidden
#nullable disable
            ) + ";padding:2px 6px;border-radius:3px;");
#nullable restore
#line (168,48)-(169,37) 28204 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(408, l.MatchDirection == MatchTimerDirection.CountDown ? "↓" : "↑");

#line default
#line hidden
#nullable disable
            __builder.AddMarkupContent(409, "\r\n                                    ");
#nullable restore
#line (169,40)-(169,75) 28279 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(410, FormatMmSs(l.MatchStartSeconds));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (170,34)-(173,31) 28367 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(411, "\r\n                        ");
            __builder.OpenElement(412, "td");
            __builder.AddAttribute(413, "class", "text-end");
            __builder.OpenElement(414, "button");
            __builder.AddAttribute(415, "class", "btn btn-sm btn-outline-secondary me-1");
            __builder.AddAttribute(416, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (175,32)-(175,48) 28463 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
() => StartEdit(l)

#line default
#line hidden
#nullable disable
            ));
#nullable restore
#line (175,75)-(175,86) 28506 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(417, L.T("btn.edit"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.AddMarkupContent(418, "\r\n                            ");
            __builder.OpenElement(419, "button");
            __builder.AddAttribute(420, "class", "btn btn-sm btn-outline-danger");
            __builder.AddAttribute(421, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line (176,87)-(176,103) 28602 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
() => Delete(l)

#line default
#line hidden
#nullable disable
            ));
#nullable restore
#line (176,104)-(176,129) 28619 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(422, L.T("btn.delete"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line (178,14)-(178,21) 28670 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 181 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.OpenElement(423, "div");
            __builder.AddAttribute(424, "class", "d-flex gap-2 mt-3");
            __builder.OpenElement(425, "button");
            __builder.AddAttribute(426, "class", "btn btn-primary");
            __builder.AddAttribute(427, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, BroadcastRefresh));
#nullable restore
#line (184,114)-(184,138) 28878 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(428, L.T("locks.broadcast"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (185,20)-(185,32) 28928 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
 if (refreshSent)
{

#line default
#line hidden
#nullable disable
            __builder.OpenElement(429, "span");
            __builder.AddAttribute(430, "class", "text-success align-self-center");
#nullable restore
#line (187,28)-(187,50) 29012 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
__builder.AddContent(431, L.T("locks.sent"));

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 188 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line (190,12)-(190,19) 29077 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
}

#line default
#line hidden
#nullable disable
            __builder.OpenComponent<global::LedPlayer.Web.Components.Shared.ConfirmDialog>(432);
            __builder.AddComponentReferenceCapture(433, (__value) => {
#nullable restore
#line (192,10)-(192,38) 29117 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
confirm = (global::LedPlayer.Web.Components.Shared.ConfirmDialog)__value;

#line default
#line hidden
#nullable disable
            }
            );
            __builder.CloseComponent();
        }
        #pragma warning restore 1998
#nullable restore
#line 194 "..\..\src\LedPlayer.Web\Components\Pages\PanelLocks.razor"
           
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private IHubContext<PlayerHub> Hub { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    static string FormatMmSs(int totalSec)
    {
        var s = Math.Max(0, totalSec);
        return $"{s / 60:00}:{s % 60:00}";
    }

    /// <summary>"mm:ss" veya düz saniye girdisini toplam saniyeye çevirir — geçersizse 0.</summary>
    static int ParseMmSs(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return 0;
        var trimmed = input.Trim();
        var parts = trimmed.Split(':');
        if (parts.Length == 2 && int.TryParse(parts[0], out var m) && int.TryParse(parts[1], out var s))
            return Math.Max(0, m * 60 + s);
        if (parts.Length == 1 && int.TryParse(parts[0], out var raw))
            return Math.Max(0, raw);
        return 0;
    }

    private PerimeterConfig? config;
    private List<PanelLock> locks = new();
    private List<MediaAsset> mediaList = new();
    private ConfirmDialog? confirm;

    private PanelLock draft = new()
    {
        Name = "",
        Kind = PanelLockKind.Media,
        StartCabinet = 0,
        CabinetCount = 1,
        FontSizePct = 70,
        TextColor = "#ffffff",
        BgColor = "#000000",
        ClockFormat = "HH:mm",
        MatchDirection = MatchTimerDirection.CountUp,
        MatchStartSeconds = 0
    };
    private string editingName = "";
    private int totalCabinets;
    private string? errorMsg;
    private bool refreshSent;
    private int? editingId;

    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await Refresh();
    }

    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        L.CultureChanged -= OnCultureChanged;
    }

    private async Task Refresh()
    {
        config = await Db.PerimeterConfigs.AsNoTracking().Include(c => c.Segments)
            .Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id).FirstOrDefaultAsync();
        if (config == null) return;
        totalCabinets = config.Segments.Sum(s => s.CabinetCount);

        locks = await Db.PanelLocks.Include(l => l.MediaAsset)
            .Where(l => l.PerimeterConfigId == config.Id)
            .OrderBy(l => l.StartCabinet)
            .ToListAsync();

        mediaList = await Db.MediaAssets.AsNoTracking()
            .Where(m => m.NormalizationCompleted)
            .OrderBy(m => m.OriginalFileName)
            .ToListAsync();
    }

    private void StartEdit(PanelLock l)
    {
        editingId = l.Id;
        editingName = l.Name;
        errorMsg = null;
        draft = new PanelLock
        {
            Name = l.Name,
            Kind = l.Kind,
            StartCabinet = l.StartCabinet,
            CabinetCount = l.CabinetCount,
            MediaAssetId = l.MediaAssetId,
            Text = l.Text,
            TextColor = l.TextColor ?? "#ffffff",
            BgColor = l.BgColor ?? "#000000",
            FontSizePct = l.FontSizePct,
            ClockFormat = l.ClockFormat ?? "HH:mm",
            MatchDirection = l.MatchDirection,
            MatchStartSeconds = l.MatchStartSeconds
        };
    }

    private void CancelEdit()
    {
        editingId = null;
        editingName = "";
        errorMsg = null;
        draft = new PanelLock
        {
            Name = "",
            Kind = PanelLockKind.Media,
            StartCabinet = 0,
            CabinetCount = 1,
            FontSizePct = 70,
            TextColor = "#ffffff",
            BgColor = "#000000",
            ClockFormat = "HH:mm",
            MatchDirection = MatchTimerDirection.CountUp,
            MatchStartSeconds = 0
        };
    }

    private async Task SaveDraft()
    {
        errorMsg = null;
        if (config == null) { RejectSave(L.T("locks.err_no_perimeter")); return; }
        if (draft.StartCabinet < 0 || draft.StartCabinet >= totalCabinets)
        {
            RejectSave(string.Format(L.T("locks.err_start_range"), totalCabinets - 1));
            return;
        }
        if (draft.CabinetCount < 1)
        {
            RejectSave(L.T("locks.err_count_min"));
            return;
        }
        if (draft.StartCabinet + draft.CabinetCount > totalCabinets)
        {
            RejectSave(string.Format(L.T("locks.err_overflow"), totalCabinets));
            return;
        }
        if (draft.Kind == PanelLockKind.Media)
        {
            if (draft.MediaAssetId == null)
            {
                RejectSave(L.T("locks.err_no_media"));
                return;
            }
        }
        if (draft.Kind == PanelLockKind.Text && string.IsNullOrWhiteSpace(draft.Text))
        {
            RejectSave(L.T("locks.err_no_text"));
            return;
        }

        if (editingId != null)
        {
            // Edit mode
            var existing = await Db.PanelLocks.FindAsync(editingId.Value);
            if (existing == null)
            {
                CancelEdit();
                await Refresh();
                return;
            }
            existing.Name = draft.Name;
            existing.Kind = draft.Kind;
            existing.StartCabinet = draft.StartCabinet;
            existing.CabinetCount = draft.CabinetCount;
            existing.MediaAssetId = draft.Kind == PanelLockKind.Media ? draft.MediaAssetId : null;
            existing.Text = draft.Text;
            existing.TextColor = draft.TextColor;
            existing.BgColor = draft.BgColor;
            existing.FontSizePct = draft.FontSizePct;
            existing.ClockFormat = draft.ClockFormat;
            existing.MatchDirection = draft.MatchDirection;
            existing.MatchStartSeconds = draft.MatchStartSeconds;
            await Db.SaveChangesAsync();
            SysLog.Info(SystemLogCategory.Playout, "log.lock_updated", DescribeLock(existing));
            CancelEdit();
            await Refresh();
            await NotifyPlayer();
            return;
        }

        draft.PerimeterConfigId = config.Id;
        draft.IsActive = true;
        draft.CreatedAt = DateTimeOffset.UtcNow;
        Db.PanelLocks.Add(draft);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playout, "log.lock_created", DescribeLock(draft));
        draft = new PanelLock
        {
            Name = "",
            Kind = draft.Kind,
            StartCabinet = 0,
            CabinetCount = 1,
            FontSizePct = draft.FontSizePct,
            TextColor = draft.TextColor,
            BgColor = draft.BgColor,
            ClockFormat = draft.ClockFormat ?? "HH:mm",
            MatchDirection = draft.MatchDirection,
            MatchStartSeconds = draft.MatchStartSeconds
        };
        await Refresh();
        await NotifyPlayer();
    }

    private async Task ToggleActive(PanelLock l, bool active)
    {
        var tracked = await Db.PanelLocks.FindAsync(l.Id);
        if (tracked == null) return;
        tracked.IsActive = active;
        await Db.SaveChangesAsync();
        SysLog.Log(SystemLogCategory.Playout, active ? SystemLogLevel.Info : SystemLogLevel.Warning,
            active ? "log.lock_on" : "log.lock_off", DescribeLock(tracked));
        await NotifyPlayer();
    }

    private async Task Delete(PanelLock l)
    {
        if (!await confirm!.ShowAsync(string.Format(L.T("locks.del_confirm"), l.Name)))
            return;
        var existing = await Db.PanelLocks.FindAsync(l.Id);
        if (existing == null) return;
        SysLog.Warn(SystemLogCategory.Playout, "log.lock_deleted", DescribeLock(existing));
        Db.PanelLocks.Remove(existing);
        await Db.SaveChangesAsync();
        if (editingId == l.Id) CancelEdit();
        await Refresh();
        await NotifyPlayer();
    }

    private async Task BroadcastRefresh()
    {
        await NotifyPlayer();
        refreshSent = true;
        await Task.Delay(2000);
        refreshSent = false;
    }

    private Task NotifyPlayer() => Hub.Clients.Group("players").SendAsync("LocksChanged");

    private void RejectSave(string reason)
    {
        errorMsg = reason;
        SysLog.Warn(SystemLogCategory.Playout, "log.save_rejected", "Sabit panel — " + reason);
    }

    private static string DescribeLock(PanelLock l)
    {
        var extra = l.Kind == PanelLockKind.Text && !string.IsNullOrWhiteSpace(l.Text)
            ? $" · \"{PlayoutCommands.Trim(l.Text!, 60)}\"" : "";
        var media = l.Kind == PanelLockKind.Media && l.MediaAssetId != null ? $" · medya #{l.MediaAssetId}" : "";
        return $"#{l.Id} \"{l.Name}\" ({l.Kind}) · kabin {l.StartCabinet}–{l.StartCabinet + l.CabinetCount - 1}{extra}{media}";
    }
}
}
#pragma warning restore 1591
