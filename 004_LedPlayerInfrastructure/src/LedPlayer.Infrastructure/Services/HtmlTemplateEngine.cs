/*
 * Expands a small mustache-like template into a string from header fields and an optional list of
 * rows. Render hands the template to RenderInto, which copies literal text and handles each
 * {{...}} tag in turn. A # tag cuts out its body with TakeBlock and renders it recursively, once
 * per row for rows, or once when there are no rows for empty. Value lookups check the current row
 * first and then the header fields.
 */
using System.Text;

namespace LedPlayer.Infrastructure.Services;

/// <summary>HTML alanı şablonu için render verisi: üstbilgi alanları + isteğe bağlı satır
/// listesi (<c>{{#rows}}</c> bölümleri).</summary>
public sealed record TemplateData(
    IReadOnlyDictionary<string, string> Fields,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Rows)
{
    /// <summary>
    /// With no fields and no rows, a {{#rows}} section outputs nothing, and an {{#empty}} block is
    /// always shown.
    /// </summary>
    public static readonly TemplateData Empty =
        new(new Dictionary<string, string>(), Array.Empty<IReadOnlyDictionary<string, string>>());
}

/// <summary>
/// Küçük, mustache benzeri şablon motoru; render tamamen yerelde çalışır:
/// <c>{{alan}}</c> HTML-kaçışlı değer, <c>{{&amp;alan}}</c> ham (güvenilir HTML üretimi için),
/// <c>{{#rows}}…{{/rows}}</c> satır bölümü (her satır için alanlar + <c>_i</c>/<c>_n</c>),
/// <c>{{#empty}}…{{/empty}}</c> satır yokken gösterilecek blok.
/// </summary>
public static class HtmlTemplateEngine
{
    public static string Render(string template, TemplateData data)
    {
        if (string.IsNullOrEmpty(template)) return "";
        var sb = new StringBuilder(template.Length + 256);
        RenderInto(sb, template, data, null);
        return sb.ToString();
    }

    private static void RenderInto(StringBuilder sb, string tpl, TemplateData data, IReadOnlyDictionary<string, string>? row)
    {
        var i = 0;
        while (i < tpl.Length)
        {
            // A {{ with no matching }} after it is copied to the output as plain text, along with
            // everything that follows it.
            var open = tpl.IndexOf("{{", i, StringComparison.Ordinal);
            if (open < 0) { sb.Append(tpl, i, tpl.Length - i); return; }
            sb.Append(tpl, i, open - i);
            var close = tpl.IndexOf("}}", open + 2, StringComparison.Ordinal);
            if (close < 0) { sb.Append(tpl, open, tpl.Length - open); return; }

            var tag = tpl[(open + 2)..close].Trim();
            i = close + 2;

            if (tag.StartsWith('#'))
            {
                // Only the names rows and empty produce output. A block with any other name, or an
                // empty block when rows exist, is consumed and dropped.
                var name = tag[1..].Trim();
                // İçindeki blok gövdesini (iç içe olanlar dahil) dengele
                var (body, end) = TakeBlock(tpl, i, name);
                i = end;
                if (name == "rows")
                {
                    // Each row's body is rendered with that row, not the outer one, as the lookup
                    // scope. A nested {{#rows}} inside it loops over data.Rows again.
                    for (var n = 0; n < data.Rows.Count; n++)
                        RenderInto(sb, body, data, WithIndex(data.Rows[n], n + 1, data.Rows.Count));
                }
                else if (name == "empty" && data.Rows.Count == 0)
                {
                    // The body keeps the surrounding row scope, so inside a rows section the
                    // current row's values still resolve.
                    RenderInto(sb, body, data, row);
                }
            }
            else if (tag.StartsWith('&'))
            {
                sb.Append(Lookup(tag[1..].Trim(), data, row));
            }
            else if (tag.StartsWith('/'))
            {
                // eşleşmeyen kapanış işareti — yut, çıktıya sızdırma
            }
            else
            {
                AppendEscaped(sb, Lookup(tag, data, row));
            }
        }
    }

    /// <summary>{{#ad}} açılışından sonra gelen ve eşleşen {{/ad}} ile kapanan gövdeyi verir
    /// (aynı ad tekrarı iç içe durumunu sayarak dengeler).</summary>
    private static (string Body, int EndIndex) TakeBlock(string tpl, int start, string name)
    {
        var open = "{{#" + name + "}}";
        var close = "{{/" + name + "}}";
        // For "{{#rows}}a{{#rows}}b{{/rows}}c{{/rows}}", depth goes 1→2→1→0, so the body is
        // "a{{#rows}}b{{/rows}}c". The search uses the exact text {{#name}}, so a nested opener
        // written with spaces is not counted.
        var depth = 1;
        var i = start;
        while (i < tpl.Length)
        {
            var nextOpen = tpl.IndexOf(open, i, StringComparison.Ordinal);
            var nextClose = tpl.IndexOf(close, i, StringComparison.Ordinal);
            if (nextClose < 0) break;
            if (nextOpen >= 0 && nextOpen < nextClose)
            {
                depth++;
                i = nextOpen + open.Length;
            }
            else
            {
                depth--;
                if (depth == 0) return (tpl[start..nextClose], nextClose + close.Length);
                i = nextClose + close.Length;
            }
        }
        // If no closing tag balances the block, the body runs to the end of the template.
        return (tpl[start..], tpl.Length);
    }

    private static string Lookup(string key, TemplateData data, IReadOnlyDictionary<string, string>? row)
    {
        // A row value hides a header field with the same key. A key found in neither gives an
        // empty string.
        if (row is not null && row.TryGetValue(key, out var rv)) return rv ?? "";
        return data.Fields.TryGetValue(key, out var v) ? v ?? "" : "";
    }

    private static IReadOnlyDictionary<string, string> WithIndex(IReadOnlyDictionary<string, string> row, int index, int total)
    {
        // The row is copied with case-insensitive keys, and _i/_n overwrite same-named keys. The
        // second of three rows gets _i=2 and _n=3.
        return new Dictionary<string, string>(row, StringComparer.OrdinalIgnoreCase)
        {
            ["_i"] = index.ToString(), // 1'den başlayan satır sıra no
            ["_n"] = total.ToString()
        };
    }

    /// <summary>
    /// Only &lt;, &gt;, &amp; and " are replaced with entities. Every other character is appended
    /// unchanged.
    /// </summary>
    private static void AppendEscaped(StringBuilder sb, string s)
    {
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '&': sb.Append("&amp;"); break;
                case '"': sb.Append("&quot;"); break;
                default: sb.Append(ch); break;
            }
        }
    }
}
