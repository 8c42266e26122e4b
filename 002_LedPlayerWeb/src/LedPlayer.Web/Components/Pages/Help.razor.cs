/*
 * Builds the /help page directly in a render tree: a page title, a heading and intro text, then a
 * grid holding a sidebar table of contents and a content card. The card hosts a help component
 * picked from the localization service's current culture, plus a note for Spanish and a feedback
 * line with a contact link. The page subscribes to the service's culture-change event on init,
 * re-renders when it fires, and unsubscribes on dispose. Each sidebar button runs browser
 * JavaScript to scroll to the element whose id matches that entry.
 */
using System;
using System.Threading.Tasks;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using LedPlayer.Web.Components.Pages.HelpContent;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Yardım sayfası: sol menüden bölümlere kaydırır. İçerik <see cref="ILocalization.CurrentCulture"/> ile
/// seçilen dile özel <code>HelpXx</code> bileşeni ile gösterilir; İspanyolca için İngilizce içerik ve bir not,
/// bilinmeyen dillerde Türkçe içerik gösterilir.
/// </summary>
[Route("/help")]
public class Help : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled in by the framework's injection before OnInitialized runs; the null! only satisfies
    /// nullable analysis.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ILocalization L { get; set; } = null!;

    /// <summary>Sol menü → bölüm kimliği eşlemesi.</summary>
    private static readonly (string Id, string Section, int Num)[] TocItems =
    {
        ("kurulum", "setup", 1), ("medya", "media", 2), ("sahne", "scenes", 3), ("playlist", "playlists", 4),
        ("oynatma", "playback", 5), ("qa", "qa", 6), ("sabit", "locks", 7), ("ticker", "ticker", 8),
        ("html", "html", 9), ("grafik", "graphics", 10), ("kampanya", "campaigns", 11), ("kanit", "proof", 12),
        ("mac", "matches", 13), ("plan", "schedule", 14), ("mobil", "mobile", 15), ("yedek", "backup", 16),
        ("yedeklilik", "redundancy", 17), ("gunluk", "systemlog", 18), ("lisans", "license", 19),
        ("fiyat", "pricing", 20), ("sorun", "troubleshoot", 21),
    };

    /// <summary>
    /// Emitted as raw markup on every render; scroll-margin-top keeps 80px above a section when
    /// scrollIntoView brings it to the top.
    /// </summary>
    private const string HelpStyles =
        "<style>\n    /* Yardım içeriği (HelpTr/En/… eski Bootstrap işaretlemesi) koyu temada okunur olsun. */\n    .help-body { color: rgb(var(--on-surface-variant)); }\n    .help-body section { margin-bottom: 1.25rem; scroll-margin-top: 80px; }\n    .help-body h2, .help-body h3 { color: rgb(var(--on-surface)); font-weight: 600; margin: .25rem 0 .5rem; }\n    .help-body p, .help-body li, .help-body td { color: rgb(var(--on-surface-variant)); }\n    .help-body a { color: rgb(var(--primary)); text-decoration: underline; }\n    .help-body strong { color: rgb(var(--on-surface)); }\n    .help-body code, .help-body kbd { background: rgb(var(--surface-container-high)); color: rgb(var(--on-surface)); padding: 1px 6px; border-radius: 4px; font-size: .85em; }\n    .help-body ul, .help-body ol { padding-inline-start: 1.25rem; }\n</style>\n\n";

    private const string SpanishNotice =
        "<div class=\"lp-card p-sm text-body-sm text-on-surface-variant mt-md\" style=\"border-color:rgb(var(--secondary) / .4)\">\n                Esta página de ayuda se muestra actualmente en inglés. Traducción al español en preparación.\n            </div>";

    private const string ContactLink =
        "<a href=\"mailto:contact@support.example\" class=\"text-primary underline\">contact@support.example</a>";

    protected override void OnInitialized()
    {
        L.CultureChanged += OnCultureChanged;
    }

    /// <summary>
    /// The event may be raised outside the renderer's synchronization context, so StateHasChanged
    /// is dispatched through InvokeAsync rather than called directly.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Detaches the handler so the localization service no longer holds or re-renders this
    /// component after it is gone.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    /// <summary>
    /// Builds the key from a TocItems section name, e.g. "media" becomes "help.toc.media".
    /// </summary>
    private string TocLabel(string section) => L.T("help.toc." + section);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The title text is supplied as a ChildContent fragment with its own builder, so its
        // sequence number 2 belongs to that nested fragment.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.help"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, HelpStyles);

        builder.OpenElement(5, "h1");
        builder.AddAttribute(6, "class", "lp-page-title mt-sm mb-xs");
        builder.AddContent(7, L.T("page.help"));
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");

        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "text-body-sm text-on-surface-variant mb-md max-w-3xl");
        builder.AddContent(11, L.T("help.intro"));
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n\n");

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "grid grid-cols-1 lg:grid-cols-12 gap-gutter");
        // RenderToc uses sequence numbers 15–35 and RenderContent 37–53, so the split methods keep
        // one fixed, increasing numbering for the diff.
        RenderToc(builder);
        builder.AddMarkupContent(36, "\n\n    ");
        RenderContent(builder);
        builder.CloseElement();
    }

    private void RenderToc(RenderTreeBuilder builder)
    {
        builder.OpenElement(15, "aside");
        builder.AddAttribute(16, "class", "lg:col-span-3 lg:sticky lg:top-20 self-start");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "lp-card overflow-hidden");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "lp-label p-md border-b border-outline-variant");
        builder.AddContent(21, L.T("help.toc"));
        builder.CloseElement();
        builder.AddMarkupContent(22, "\n            ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "flex flex-col p-xs gap-0.5");
        // Each TocItems tuple becomes one button: Num is the shown number, Section picks the label
        // key and Id is the scroll target. For ("medya", "media", 2) it shows "2", the text for
        // "help.toc.media", and scrolls to id "medya". Reusing sequence numbers 25–35 on every
        // pass is the normal pattern for loops. Each lambda captures that iteration's id.
        foreach (var (id, section, num) in TocItems)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "type", "button");
            builder.AddAttribute(27, "class", "flex items-center gap-sm text-start px-sm py-2 rounded-lg text-body-sm text-on-surface-variant hover:bg-surface-container-high hover:text-on-surface transition-colors");
            builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ScrollTo(id)));

            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "font-data-md text-[11px] text-on-surface-variant/70 w-5 shrink-0");
            builder.AddContent(31, num);
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                        ");

            builder.OpenElement(33, "span");
            builder.AddAttribute(34, "class", "truncate");
            builder.AddContent(35, TocLabel(section));
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(37, "section");
        builder.AddAttribute(38, "class", "lg:col-span-9 lp-card p-lg help-body");

        // The type passed at sequence 39 changes with the culture. After a culture switch, the old
        // help component is dropped and a new one of the other type is created.
        builder.OpenComponent(39, HelpComponentFor(L.CurrentCulture));
        builder.CloseComponent();

        // İspanyolca henüz çevrilmedi; İngilizce içeriğin altında bilgi notu gösterilir.
        if (L.CurrentCulture == "es")
        {
            builder.AddMarkupContent(47, SpanishNotice);
        }

        builder.AddMarkupContent(48, "<hr class=\"border-outline-variant my-md\">\n        ");
        builder.OpenElement(49, "p");
        builder.AddAttribute(50, "class", "text-body-sm text-on-surface-variant");
        builder.AddContent(51, L.T("help.feedback"));
        builder.AddContent(52, " ");
        builder.AddMarkupContent(53, ContactLink);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The match is exact and case-sensitive: "es" shares HelpEn with "en", while any other value,
    /// such as "pt" or "EN", falls through to HelpTr.
    /// </summary>
    private static Type HelpComponentFor(string culture) => culture switch
    {
        "en" or "es" => typeof(HelpEn),
        "de" => typeof(HelpDe),
        "fr" => typeof(HelpFr),
        "it" => typeof(HelpIt),
        "ru" => typeof(HelpRu),
        "ar" => typeof(HelpAr),
        _ => typeof(HelpTr),
    };

    private async Task ScrollTo(string id)
    {
        try
        {
            // The id is spliced into the script text. The doubled braces emit literal braces for
            // the options object. The ?. makes the call do nothing when no element has that id.
            await JS.InvokeVoidAsync("eval", $"document.getElementById('{id}')?.scrollIntoView({{behavior:'smooth',block:'start'}})");
        }
        catch { /* istemci ayrılmışsa yutulur */ }
    }
}
