/*
 * Fetches the Google Fonts family catalog and downloads chosen faces to disk. GetCatalogAsync
 * parses the metadata JSON into families with sorted weights and keeps the list in a static cache
 * shared by all instances. DownloadAsync asks the css2 API for a stylesheet and fetches each
 * @font-face url it contains. It then writes each file to the path that
 * MediaStorageService.FontPath gives and returns AppFont objects with a size summary for the
 * caller. Both methods go through Client(), which sets a browser user agent and a 30 second
 * timeout.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using LedPlayer.Domain;
using Microsoft.Extensions.Configuration;

namespace LedPlayer.Infrastructure.Services;

/// <summary>A family of the Google Fonts catalog and the weights it offers.</summary>
public sealed record GoogleFontFamily(string Family, string Category, IReadOnlyList<int> Weights);

/// <summary>What one family download brought: faces stored and their total size.</summary>
public sealed record FontDownloadSummary(int FaceCount, long TotalBytes);

/// <summary>
/// Google Fonts catalog and downloads for the brand-font library (/fonts). The catalog comes from
/// <c>GoogleFonts:MetadataUrl</c> and the faces from the css2 API at <c>GoogleFonts:CssUrl</c>; each face
/// file is stored under the font folder and served by the font API. Offline, a small built-in list is returned.
/// </summary>
public class GoogleFontsService
{
    /// <summary>
    /// Returned when a non-forced catalog fetch throws.
    /// </summary>
    private static readonly GoogleFontFamily[] BuiltIn =
    {
        new("Roboto", "sans-serif", new[] { 300, 400, 500, 700 }),
        new("Open Sans", "sans-serif", new[] { 300, 400, 500, 600, 700 }),
        new("Montserrat", "sans-serif", new[] { 300, 400, 500, 600, 700 }),
        new("Oswald", "sans-serif", new[] { 300, 400, 500, 600, 700 }),
        new("Bebas Neue", "display", new[] { 400 }),
        new("Roboto Mono", "monospace", new[] { 300, 400, 500, 600, 700 }),
    };

    /// <summary>
    /// Static, so it survives across instances and never expires; only a forced call replaces it.
    /// </summary>
    private static IReadOnlyList<GoogleFontFamily>? _cache;
    private readonly IHttpClientFactory _http;
    private readonly MediaStorageService _storage;
    private readonly string _metadataUrl;
    private readonly string _cssUrl;

    public GoogleFontsService(IHttpClientFactory http, MediaStorageService storage, IConfiguration config)
    {
        _http = http;
        _storage = storage;
        // Missing configuration keys fall back to the public Google endpoints.
        _metadataUrl = config["GoogleFonts:MetadataUrl"] ?? "https://fonts.google.com/metadata/fonts";
        _cssUrl = config["GoogleFonts:CssUrl"] ?? "https://fonts.googleapis.com/css2";
    }

    /// <summary>File-name-safe form of a family name ("Open Sans" → "open-sans").</summary>
    public static string Slug(string family) =>
        Regex.Replace(family.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');

    public async Task<IReadOnlyList<GoogleFontFamily>> GetCatalogAsync(bool force)
    {
        // A forced call skips the cache, and it also lets any failure reach the caller instead of
        // falling back to BuiltIn.
        if (!force && _cache is { } cached) return cached;
        try
        {
            var text = await Client().GetStringAsync(_metadataUrl);
            // Text before the first brace is cut off. When the brace is at index 0 or absent, the
            // whole text is parsed as is.
            var start = text.IndexOf('{');
            using var doc = JsonDocument.Parse(start > 0 ? text[start..] : text);
            var list = new List<GoogleFontFamily>();
            // A missing familyMetadataList throws, which lands in the catch below.
            foreach (var f in doc.RootElement.GetProperty("familyMetadataList").EnumerateArray())
            {
                var weights = new SortedSet<int>();
                // Face keys have a trailing i stripped before parsing, so "400", "400i" and "700"
                // give weights 400 and 700.
                if (f.TryGetProperty("fonts", out var fonts))
                    foreach (var face in fonts.EnumerateObject())
                        if (int.TryParse(face.Name.TrimEnd('i'), out var w)) weights.Add(w);
                // A null family or a missing category becomes an empty string. A family with no
                // parsable weight gets 400.
                list.Add(new GoogleFontFamily(f.GetProperty("family").GetString() ?? "",
                    f.TryGetProperty("category", out var c) ? c.GetString() ?? "" : "",
                    weights.Count > 0 ? weights.ToList() : new List<int> { 400 }));
            }
            return _cache = list;
        }
        catch (Exception) when (!force)
        {
            return BuiltIn;
        }
    }

    public async Task<(List<AppFont> faces, FontDownloadSummary summary)> DownloadAsync(string family, List<int> weights)
    {
        var http = Client();
        // For "Open Sans" with weights [700, 400], this gives
        // ?family=Open%20Sans:wght@400;700&display=block.
        var url = $"{_cssUrl}?family={Uri.EscapeDataString(family)}:wght@{string.Join(";", weights.OrderBy(w => w))}&display=block";
        var css = await http.GetStringAsync(url);

        var faces = new List<AppFont>();
        long total = 0;
        foreach (Match m in Regex.Matches(css, @"(?:/\*\s*(?<subset>[\w\[\]-]+)\s*\*/\s*)?@font-face\s*\{(?<body>[^}]*)\}"))
        {
            var body = m.Groups["body"].Value;
            // Only the first url() counts, with its quotes stripped. A face with no url is
            // skipped.
            var src = Regex.Match(body, @"url\((?<u>[^)]+)\)").Groups["u"].Value.Trim('\'', '"');
            if (src.Length == 0) continue;
            var style = Regex.Match(body, @"font-style:\s*(\w+)").Groups[1].Value == "italic" ? "italic" : "normal";
            var weight = int.TryParse(Regex.Match(body, @"font-weight:\s*(\d+)").Groups[1].Value, out var w) ? w : 400;
            var range = Regex.Match(body, @"unicode-range:\s*([^;]+);").Groups[1].Value.Trim();
            var subset = m.Groups["subset"].Success ? m.Groups["subset"].Value : null;
            // src is resolved against the stylesheet URL, so relative and absolute sources both
            // work; .woff2 is used when the path has no extension.
            var ext = Path.GetExtension(new Uri(new Uri(url), src).AbsolutePath);
            // Open Sans, weight 700, italic, subset latin-ext and .woff2 give
            // "open-sans-700i-latin-ext.woff2". Faces that match on all of these share a name, so
            // the later write replaces the file.
            var name = $"{Slug(family)}-{weight}{(style == "italic" ? "i" : "")}{(subset is null ? "" : "-" + Slug(subset))}{(ext.Length > 0 ? ext : ".woff2")}";

            var bytes = await http.GetByteArrayAsync(new Uri(new Uri(url), src));
            await File.WriteAllBytesAsync(_storage.FontPath(name), bytes);
            total += bytes.Length;
            faces.Add(new AppFont
            {
                Family = family, Weight = weight, Style = style, Subset = subset,
                UnicodeRange = range.Length > 0 ? range : null,
                FileName = name, Source = "google", SizeBytes = bytes.Length,
            });
        }
        // Throws when the stylesheet yields no face with a url, in which case nothing was written.
        if (faces.Count == 0) throw new InvalidOperationException($"No font faces found for {family}.");
        return (faces, new FontDownloadSummary(faces.Count, total));
    }

    private HttpClient Client()
    {
        // The factory hands out a new HttpClient on each call, so the headers set here stay on
        // this instance.
        var c = _http.CreateClient(nameof(GoogleFontsService));
        // css2 answers woff2 faces only to a modern browser.
        c.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36");
        c.Timeout = TimeSpan.FromSeconds(30);
        return c;
    }
}
