using System.Net;

namespace LedPlayer.Web.Services;

/// <summary>
/// İçerik alanı için tek HTML sayfa derleyici: aynı Tailwind yardımcı seti,
/// aynı gömülü fontlar.
/// </summary>
public static class PageComposer
{
    /// <param name="w">İçerik alanı genişliği (piksel)</param>
    /// <param name="h">İçerik alanı yüksekliği (piksel)</param>
    /// <param name="extraHead">Ek meta/stil eklentileri</param>
    public static string Compose(
        string title, string body, int w, int h, string? extraHead = null) =>
        $$"""
        <!doctype html>
        <html>
        <head>
        <meta charset="utf-8">
        <title>{{WebUtility.HtmlEncode(title)}}</title>
        <link rel="stylesheet" href="/tailwind.css">
        <link rel="stylesheet" href="/api/fonts/fonts.css">
        <style>
          html, body { margin:0; padding:0; width:{{w}}px; height:{{h}}px; overflow:hidden;
                       background:#000; color:#fff; }
          * { box-sizing:border-box; }
          /* İçerik kabı: widget'lar dikeyde ortalanmış bir bant varsayabilir. */
          .lpm-stage { width:{{w}}px; height:{{h}}px; display:flex; align-items:center; }
          img, video { max-height:100%; }
        </style>
        {{extraHead}}
        </head>
        <body><div class="lpm-stage">{{body}}</div></body>
        </html>
        """;
}
