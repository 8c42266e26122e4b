/*
 * Serves GET /api/graphic/page, which returns a complete HTML page showing one graphic. A saved
 * preset is loaded, or a default is built, and then URL query values are laid over it. The
 * template file is located and its parameters are merged, and the team, player and background
 * image are loaded. BuildData then reduces everything to bounded, validated strings, and
 * HtmlTemplateEngine renders them with a browser-side fit script added. Any failure after the size
 * is known still returns a page of that size, with a red note in place of the graphic.
 */
using Microsoft.EntityFrameworkCore;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.FileProviders;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LedPlayer.Web.Api;

/// <summary>
/// Hazır bir grafiğin (ön-izleme seçimi ve paneldeki canlı önizleme) HTML
/// gövdesi.
/// </summary>
public static class GraphicApi
{
    /// <summary>
    /// This is the upper bound for the repeat count in both BuildData and DeriveRepeats, and both
    /// also apply a lower bound of 2.
    /// </summary>
    private const int MaxRepeats = 60;
    /// <summary>
    /// Used as the background whenever zemin is "grad", empty or missing.
    /// </summary>
    private const string GradientCss = "linear-gradient(95.1deg, #20364d 0%, #131f31 11%, #0a1622 22%)";

    // Render bittikten sonra hücre sayısı düşürülür ve metin sığacak kadar
    // küçültülür.
    private const string FitScript = """
        <script>
        (function () {
          function px(v) { return parseFloat(v) || 0; }

          function fit() {
            var band = document.querySelector('.g-band');
            if (!band) return;
            var names = [].slice.call(band.querySelectorAll('.g-name'));
            if (!names.length) return;

            var bcs = getComputedStyle(band);
            var avail = band.clientWidth - px(bcs.paddingLeft) - px(bcs.paddingRight);

            // ── 1) Metin tam boyda sığsın diye hücre sayısını düşür ──
            var badges = band.querySelectorAll('.g-badge');
            var badgeW = badges.length ? badges[0].getBoundingClientRect().width : 0;
            var first = names[0], fspan = first.firstElementChild;
            var ncs = getComputedStyle(first);
            var cell = badgeW + (fspan ? fspan.scrollWidth : 0)
                     + px(ncs.paddingLeft) + px(ncs.paddingRight);

            if (cell > 0 && avail > 0) {
              // Sondaki rozet döngü dışında duruyor → onun genişliği ayrı düşülür.
              var fits = Math.floor((avail - badgeW) / cell);
              if (fits < 1) fits = 1;
              for (var i = names.length - 1; i >= fits; i--) {
                var nm = names[i], bg = nm.previousElementSibling;
                if (bg && bg.parentNode === band) band.removeChild(bg);
                if (nm.parentNode === band) band.removeChild(nm);
              }
              names = [].slice.call(band.querySelectorAll('.g-name'));
            }

            // ── 2) Hâlâ taşıyorsa: isim VE kulüp yazısı aynı oranda küçülür ──
            var marks = [].slice.call(band.querySelectorAll('.g-mark'));
            var scale = 1;
            for (var k = 0; k < names.length; k++) {
              var slot = names[k], span = slot.firstElementChild;
              if (!span) continue;
              var cs = getComputedStyle(slot);
              var room = slot.clientWidth - px(cs.paddingLeft) - px(cs.paddingRight);
              var need = span.scrollWidth;
              if (need > 0 && room > 0 && need > room) scale = Math.min(scale, room / need);
            }
            if (scale >= 1) return;

            for (var a = 0; a < names.length; a++) {
              var s = names[a].firstElementChild;
              if (s) s.style.fontSize = Math.max(8, px(getComputedStyle(s).fontSize) * scale) + 'px';
            }
            for (var b = 0; b < marks.length; b++) {
              marks[b].style.fontSize = Math.max(8, px(getComputedStyle(marks[b]).fontSize) * scale) + 'px';
            }
          }

          if (document.fonts && document.fonts.ready) document.fonts.ready.then(fit);
          else fit();
        })();
        </script>
        """;

    /// <summary>
    /// Minimal APIs inject the handler's HttpRequest, DbContext, asset service and host
    /// environment.
    /// </summary>
    public static void MapGraphicApi(this WebApplication app)
    {
        app.MapGet("/api/graphic/page", GetPageAsync);
    }

    private static async Task<IResult> GetPageAsync(HttpRequest req,
                                                    LedPlayerDbContext db,
                                                    GraphicAssetService svc,
                                                    IWebHostEnvironment env)
    {
        var q = req.Query;

        // precedence: URL query param > preset > sensible default
        int presetId = ParseInt(q["preset"]) ?? 0;
        // The database is only queried when the id is positive.
        GraphicPreset? preset = presetId > 0
            ? await db.GraphicPresets.AsNoTracking().FirstOrDefaultAsync(p => p.Id == presetId)
            : null;
        // A positive id that matches no row gives 404 instead of falling back. An id of 0, a
        // negative id or a missing id uses an unsaved default preset with an empty name and the
        // catalog's default template.
        if (presetId > 0 && preset is null) return Results.NotFound();
        // The preset is read with AsNoTracking, and this method never saves, so the overrides
        // below only change this in-memory copy.
        preset ??= new GraphicPreset { Name = "", TemplateKey = GraphicTemplateCatalog.Default.Key };

        // sihirbaz, uygulanmış bir şablonu önizlerken URL'yle değiştirir; bunlara bakmadan
        // kaydedilmiş TemplateKey'e düşerse önizleme eski şablonda kalıyordu.
        if (q["tpl"].ToString() is { Length: > 0 } tplOverride) preset.TemplateKey = tplOverride;
        // team=0 or a negative value clears the team. A non-numeric value leaves the preset's team
        // unchanged.
        if (ParseInt(q["team"]) is { } teamOverride) preset.TeamId = teamOverride > 0 ? teamOverride : null;
        if (q["font"].ToString() is { Length: > 0 } fontOverride) preset.FontFamily = fontOverride;
        if (ParseInt(q["weight"]) is { } weightOverride) preset.FontWeight = weightOverride;
        // Width and height are only overridden by positive values. Zero or negative values keep
        // the preset's size.
        if (ParseInt(q["w"]) is { } wOverride && wOverride > 0) preset.WidthPx = wOverride;
        if (ParseInt(q["h"]) is { } hOverride && hOverride > 0) preset.HeightPx = hOverride;

        (int w, int h) = await svc.ResolveSizeAsync(preset);

        string inner;
        try
        {
            // An unknown TemplateKey silently falls back to the default template.
            var tpl = GraphicTemplateCatalog.Find(preset.TemplateKey) ?? GraphicTemplateCatalog.Default;
            string? template = await ReadTemplateAsync(env, tpl.File);
            // A missing template file still produces a page at the resolved w×h, showing the note.
            if (template == null) return Page(Note("Şablon dosyası yok: " + tpl.File));

            // kaydedilmiş değerlerin üzerine URL'den gelen değerler; renk denemeleri için
            var p = GraphicTemplateCatalog.ReadParams(tpl, preset.ParamsJson);
            // A query key replaces a value only if the template already declares that parameter
            // and the key is not reserved. For example, ?renk=ff0000 replaces renk, but ?w=500
            // never reaches a template parameter called w.
            foreach (var o in q)
            {
                if (!Reserved.Contains(o.Key) && p.ContainsKey(o.Key)) p[o.Key] = o.Value.ToString();
            }

            Team? team = preset.TeamId is int tid
                ? await db.Teams.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tid)
                : null;
            // The player is looked up by id alone, with no check against the chosen team.
            TeamPlayer? player = ParseInt(q["player"]) is int pid && pid > 0
                ? await db.TeamPlayers.AsNoTracking().FirstOrDefaultAsync(p => p.Id == pid)
                : null;

            // Only returns a file when the merged parameters select an image background.
            string? bgFile = await ResolveBackgroundAsync(db, p);

            var data = BuildData(tpl, p, team, player,
                nameOverride: q["isim"].ToString(), w: w, h: h, preset: preset, bgFile: bgFile);
            // FitScript waits for fonts to load and then removes trailing name cells, together
            // with their preceding badge, that don't fit the band. If the names still overflow, it
            // shrinks names and club marks by the same factor, never below 8px.
            inner = HtmlTemplateEngine.Render(template, data) + FitScript;
        }
        catch (Exception ex)
        {
            // Any exception from the file read, the queries or the render becomes a note. The page
            // still uses the w and h resolved before the try block.
            inner = Note("Grafik çizilemedi: " + ex.Message);
        }
        return Page(inner);

        // This local function captures preset, w and h. The page title falls back to "grafik" when
        // the preset has no name.
        IResult Page(string body)
            => Results.Content(PageComposer.Compose(preset.Name.Length > 0 ? preset.Name : "grafik",
                body, w, h), "text/html", Encoding.UTF8);
    }

    /// <summary>
    /// Builds the case-insensitive value map for the template and a list of empty rows whose length
    /// sets how many times the repeating block appears.
    /// </summary>
    private static TemplateData BuildData(GraphicTemplate tpl, Dictionary<string, string> p,
                                          Team? team, TeamPlayer? player, string nameOverride,
                                          int w, int h, GraphicPreset preset, string? bgFile = null)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The accent and number colors fall back to the main color, and only the main color falls
        // back to white.
        string color = Color(Get(p, "renk"), "#ffffff");
        d["renk"] = color;
        d["vurgu_renk"] = Color(Get(p, "vurgu_renk"), color);
        d["numara_renk"] = Color(Get(p, "numara_renk"), color);
        d["zemin_css"] = Background(Get(p, "zemin"), Get(p, "zemin_renk"), bgFile, Get(p, "zemin_gorsel_sig"));
        // Num parses and clamps values. For example, "120" becomes "100" and "abc" becomes "86".
        d["rozet_boy"] = Num(Get(p, "rozet_boy"), 86, 10, 100);
        d["bosluk"] = Num(Get(p, "bosluk"), 26, 0, 400);
        d["yazi_boy"] = Num(Get(p, "yazi_boy"), 84, 10, 100);
        string clubSize = Num(Get(p, "kulup_boy"), 0, 0, 100);
        // A kulup_boy of 0 or a missing value means the club text follows yazi_boy.
        d["kulup_boy"] = clubSize == "0" ? d["yazi_boy"] : clubSize;
        d["harf_aralik"] = Num(Get(p, "harf_aralik"), 2, -20, 40);
        d["yon"] = Direction(Get(p, "yon"));
        // The band direction is "ltr" for both "ltr" and "auto".
        d["bant_yon"] = d["yon"] == "rtl" ? "rtl" : "ltr";
        d["yazi_tipi"] = FontStack(preset.FontFamily);
        d["yazi_agirlik"] = Num(preset.FontWeight.ToString(CultureInfo.InvariantCulture), 500, 100, 900);
        d["w"] = w.ToString(CultureInfo.InvariantCulture);
        d["h"] = h.ToString(CultureInfo.InvariantCulture);
        // This is the logo's width-to-height ratio. A 300×200 logo gives "1.5", and missing or
        // zero dimensions give 1.
        double aspect = team is not null && team.LogoWidthPx > 0 && team.LogoHeightPx > 0
            ? (double)team.LogoWidthPx / team.LogoHeightPx
            : 1;
        d["aspect"] = aspect.ToString("0.####", CultureInfo.InvariantCulture);
        d["rozet"] = BadgeHtml(team, color);
        d["takim"] = Bidi(team?.Name);
        d["takim_kisa"] = Bidi(team?.ShortName ?? team?.Name);
        // The name comes from the first available source in this order: the isim query value, the
        // player's name, then the metin parameter (banner template only). Otherwise it is empty.
        string name = !string.IsNullOrWhiteSpace(nameOverride) ? nameOverride.Trim()
            : player is not null ? player.Name
            : tpl.Key == "banner" ? Get(p, "metin") : "";
        // Invariant casing makes 'i' become 'I' regardless of the server culture.
        d["isim"] = Bidi(name).ToUpperInvariant();
        d["oyuncu"] = Bidi(player?.Name);
        d["mevki"] = Bidi(player?.Position);
        d["numara"] = player?.Number?.ToString(CultureInfo.InvariantCulture) ?? "";
        d["ust_metin"] = Bidi(Get(p, "ust_metin"));
        d["metin"] = Bidi(Get(p, "metin"));
        // The number markup appears only when numara_goster is exactly "1" and the player has a
        // number.
        d["numara_html"] = Get(p, "numara_goster") == "1" && player?.Number is int number
            ? "<i>" + number.ToString(CultureInfo.InvariantCulture) + "</i>"
            : "";
        foreach (var kv in p)
        {
            // Remaining template parameters are copied raw, but computed keys are never
            // overwritten, so validated values win over user input.
            if (!d.ContainsKey(kv.Key)) d[kv.Key] = kv.Value;
        }

        // An explicit tekrar value is used when it is positive. Otherwise the count is derived
        // from the size, and either way it is clamped to 2 through MaxRepeats.
        int repeats = ParseInt(Get(p, "tekrar")) ?? 0;
        if (repeats <= 0) repeats = DeriveRepeats(w, h);
        repeats = Math.Clamp(repeats, 2, MaxRepeats);
        // Builds repeats−1 empty rows. For example, a repeat count of 4 gives 3 rows.
        var rows = Enumerable.Range(0, repeats - 1)
            .Select(_ => (IReadOnlyDictionary<string, string>)new Dictionary<string, string>())
            .ToList();
        return new TemplateData(d, rows);
    }

    /// <summary>
    /// For 1920×64: 1920 / (64×7.75) = 3.87, which rounds to 4. A height of 0 or less returns 2 so
    /// there is no division by zero.
    /// </summary>
    private static int DeriveRepeats(int w, int h)
    {
        if (h <= 0) return 2;
        int n = (int)Math.Round(w / (h * 7.75)); // iskelet: genişlik = yükseklik x 27/3.48
        return Math.Clamp(n, 2, MaxRepeats);
    }

    // İskelet şablonunun rozeti: logo varsa onu, yoksa kulüp adının kısaltmasını koyar.
    private static string BadgeHtml(Team? team, string color)
    {
        if (team is null) return "";
        // The logo file name is URL-encoded into a /media/ path.
        if (!string.IsNullOrWhiteSpace(team.LogoFileName))
            return "<img src=\"/media/" + WebUtility.UrlEncode(team.LogoFileName) + "\" alt=\"\">";
        // Bidi control characters are removed before upper-casing and HTML-encoding. An empty
        // result gives no badge.
        string m = WebUtility.HtmlEncode(Bidi(team.ShortName ?? team.Name).ToUpperInvariant());
        return m.Length > 0 ? "<span class=\"g-mark\">" + m + "</span>" : "";
    }
    // ── kontrol değerlerini CSS'ye güvenli parçalara indirir ──

    /// <summary>Zemin türünden CSS arka plan değeri; görsel zeminde renk alt katman olur.</summary>
    private static string Background(string? kind, string? custom, string? bgFile, string? fit)
    {
        // If "image" is chosen but no file was resolved, only the underlay color is returned.
        string? k = kind?.Trim().ToLowerInvariant();
        if (k == "image")
        {
            string under = Color(custom, "#111e2f");
            if (string.IsNullOrEmpty(bgFile)) return under;
            string url = "/media/" + WebUtility.UrlEncode(bgFile);
            // "contain" and "stretch" are recognised, and anything else means "cover".
            string size = fit?.Trim().ToLowerInvariant() switch
            { "contain" => "contain", "stretch" => "100% 100%", _ => "cover" };
            return $"url('{url}') center center / {size} no-repeat, {under}";
        }
        // An unrecognised kind is itself tried as a color. For example, "d85c2b" gives "#d85c2b",
        // and if that fails the custom color or #111e2f is used.
        return k switch
        {
            "solid" => Color(custom, "#111e2f"),
            "grad" or "" or null => GradientCss,
            _ => Color(kind, Color(custom, "#111e2f")),
        };
    }

    /// <summary>Zemin "image" ise seçili görselin kayıtlı dosya adı; yoksa <c>null</c>.</summary>
    private static async Task<string?> ResolveBackgroundAsync(LedPlayerDbContext db,
        Dictionary<string, string> fields)
    {
        // The zemin comparison ignores case. A missing, non-numeric or non-positive zemin_gorsel
        // gives null.
        if (!string.Equals(Get(fields, "zemin"), "image", StringComparison.OrdinalIgnoreCase))
            return null;
        if (!int.TryParse(Get(fields, "zemin_gorsel"), NumberStyles.Integer,
                          CultureInfo.InvariantCulture, out int id) || id <= 0)
            return null;
        // Only media rows of kind Image count. A matching row with a blank stored name also yields
        // null.
        string? file = await db.MediaAssets.AsNoTracking()
            .Where(a => a.Id == id && a.Kind == MediaKind.Image)
            .Select(a => a.StoredFileName)
            .FirstOrDefaultAsync();
        return string.IsNullOrWhiteSpace(file) ? null : file;
    }

    // ── küçük yardımcılar ──
    private static string Get(Dictionary<string, string> p, string key)
        => p.TryGetValue(key, out var v) ? (v ?? "") : "";
    /// <summary>
    /// Accepts 3, 6 or 8 hex digits, with or without a leading '#'. Anything else returns the
    /// fallback.
    /// </summary>
    private static string Color(string? value, string fallback)
    {
        string v = value?.Trim() ?? "";
        if (v.Length > 0 && v[0] != '#' && ColorRx.IsMatch("#" + v)) v = "#" + v; // d85c2b → #d85c2b
        return ColorRx.IsMatch(v) ? v : fallback;
    }
    /// <summary>
    /// Parsing uses the invariant culture. Unparseable, NaN or infinite input uses the fallback,
    /// which is also clamped. Output keeps at most three decimals, so "12.34567" becomes "12.346".
    /// </summary>
    private static string Num(string? value, double fallback, double min, double max)
    {
        bool ok = double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d);
        if (!ok || double.IsNaN(d) || double.IsInfinity(d)) d = fallback;
        return Math.Clamp(d, min, max).ToString("0.###", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Any value other than ltr or rtl becomes "auto".
    /// </summary>
    private static string Direction(string? value) => value?.Trim().ToLowerInvariant() switch
    { "ltr" => "ltr", "rtl" => "rtl", _ => "auto" };

    /// <summary>Seçili yazı tipi yığının başına — kurulu değilse sırasıyla bir sonrakine
    /// düşüyor, asla ham bir tırnak ya da noktalı virgül girmiyor.</summary>
    private static string FontStack(string? family)
    {
        // Characters that could end the quoted name or the CSS declaration are removed before the
        // name is wrapped in single quotes.
        string f = new string((family ?? "")
            .Where(c => c is not ('"' or '\'' or ';' or '<' or '>' or '{' or '}'))
            .ToArray()).Trim();
        return f.Length > 0
            ? "'" + f + "', Inter, 'Segoe UI', 'Noto Sans Arabic', 'Noto Naskh Arabic', Arial, sans-serif"
            : "Inter, 'Segoe UI', 'Noto Sans Arabic', 'Noto Naskh Arabic', Arial, sans-serif";
    }

    /// <summary>
    /// Trims the input. Null, blank or non-integer text gives null rather than 0.
    /// </summary>
    private static int? ParseInt(string? s)
        => int.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Removes the embedding, override and isolate control characters. When none are present, the
    /// original string is returned without allocating a new one.
    /// </summary>
    private static string Bidi(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        bool any = false;
        foreach (char c in s) if (IsBidiOverride(c)) { any = true; break; }
        if (!any) return s;
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) if (!IsBidiOverride(c)) sb.Append(c);
        return sb.ToString();
    }

    private static bool IsBidiOverride(char c) => c is
        '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E'
        or '\u2066' or '\u2067' or '\u2068' or '\u2069';

    /// <summary>
    /// The message is HTML-encoded, so exception text is shown literally.
    /// </summary>
    internal static string Note(string message)
        => "<div style=\"padding:12px;font:600 20px Inter,sans-serif;color:#f87171\">" + WebUtility.HtmlEncode(message) + "</div>";

    // Şablon wwwroot/graphic-templates (HTML alanlarında html-templates) altındaki dosya.
    internal static async Task<string?> ReadTemplateAsync(IWebHostEnvironment env, string fileName, string folder = "graphic-templates")
    {
        // The web root file provider is tried first. After that, three disk roots are tried in
        // order, and null is returned if none contains the file.
        string relative = folder + "/" + fileName;

        if (env.WebRootFileProvider?.GetFileInfo(relative) is { Exists: true } f)
        {
            await using var s = f.CreateReadStream();
            using var sr = new StreamReader(s, Encoding.UTF8);
            return await sr.ReadToEndAsync();
        }

        foreach (string root in new[] { env.WebRootPath, Path.Combine(env.ContentRootPath, "wwwroot"), Path.Combine(AppContext.BaseDirectory, "wwwroot") })
        {
            // A root that is null or empty, such as an unset WebRootPath, is skipped.
            if (string.IsNullOrEmpty(root)) continue;
            string p = Path.Combine(root, folder, fileName);
            if (File.Exists(p)) return await File.ReadAllTextAsync(p, Encoding.UTF8);
        }
        return null;
    }

    // tpl/team/isim/w/h query'de gelene göre override ediliyor, gerisi şablon parametresi
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    { "preset", "player", "tpl", "team", "isim", "w", "h", "font", "weight", "v" };

    /// <summary>
    /// Anchored at both ends, so a value must be only '#' followed by 3, 6 or 8 hex digits.
    /// </summary>
    private static readonly Regex ColorRx = new("^#(?:[0-9a-fA-F]{3}|[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$", RegexOptions.Compiled);
}
