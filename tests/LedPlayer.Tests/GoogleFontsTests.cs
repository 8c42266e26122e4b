/*
 * Installs a font family through the fonts page, with the font service's HTTP traffic answered by
 * FakeGoogle. FakeGoogle is swapped in as the primary handler of the service's named client. The
 * test then checks the stored faces, the generated fonts.css, and that each face URL in it serves
 * the bytes fetched for it. FakeGoogle's font bodies are "font " plus the requested path, so each
 * served file reveals which source file it came from.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Bunit;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Pages;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static LedPlayer.Tests.FieldTemplateTests;

namespace LedPlayer.Tests;

public class GoogleFontsTests
{
    /// <summary>On /fonts: the catalog refreshed and searched, a family installed; its faces are in fonts.css and served.</summary>
    [Fact]
    public async Task CatalogSearchedAndAFamilyInstalledOnTheFontsPageAreServed()
    {
        var handler = new FakeGoogle();
        using var app = new LedPlayerFactory
        {
            TestServices = s => s.AddHttpClient(nameof(GoogleFontsService)).ConfigurePrimaryHttpMessageHandler(() => handler)
        };
        using (var scope = app.Services.CreateScope())
        using (var ctx = Context(scope))
        {
            var page = ctx.Render<Fonts>();
            page.WaitForAssertion(() => Assert.DoesNotContain("No font matches", page.Markup));   // the catalog has loaded
            await Button(page, "Refresh catalog").ClickAsync(new());
            page.Find("input[placeholder='Font name...']").Input("test s");
            // The search "test s" finds "Test Sans", so the match ignores case.
            page.WaitForAssertion(() => Assert.Contains("1 families found", page.Markup));
            Assert.Contains("Sans Serif · 400 700", page.Markup);

            Button(page, "Install").Click();                    // of the default weights 400, 500, 700, those it offers
            page.WaitForAssertion(() => Assert.Contains("\"Test Sans\" installed: 3 files", page.Markup));
            // Only 400 and 700 reach the css2 query: 500 is not in the catalog entry, and 400i is
            // not requested.
            Assert.Equal("/css2?family=Test%20Sans:wght@400;700&display=block", handler.CssQuery);
        }
        using (var scope = app.Services.CreateScope())
        {
            var faces = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>().AppFonts.OrderBy(f => f.FileName).ToList();
            // Each face file is named from the family, weight and subset. The brackets of "[0]"
            // and "[1]" are dropped from the file name but kept in the Subset column.
            Assert.Equal(new[] { "test-sans-400-0.ttf [0]", "test-sans-400-1.ttf [1]", "test-sans-700-latin.ttf latin" }, faces.Select(f => $"{f.FileName} {f.Subset}"));
        }
        var client = app.CreateClient();
        var css = await client.GetStringAsync("/api/fonts/fonts.css");
        Assert.Contains("unicode-range: U+0400-04FF", css);
        var urls = Regex.Matches(css, @"src: url\((/api/fonts/file/\d+)\) format\('truetype'\)").Select(m => m.Groups[1].Value);
        // Sorting makes the check independent of the order in which the faces appear in the css.
        Assert.Equal(new[] { "font /s/a.ttf", "font /s/b.ttf", "font /s/c.ttf" }, (await Task.WhenAll(urls.Select(client.GetStringAsync))).Order());
    }

    /// <summary>Answers as fonts.google.com / the css2 API / the font host do.</summary>
    private sealed class FakeGoogle : HttpMessageHandler
    {
        public string? CssQuery { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            string body = path switch
            {
                "/metadata/fonts" => ")]}'\n{\"familyMetadataList\":[{\"family\":\"Test Sans\",\"category\":\"Sans Serif\"," +
                                     "\"fonts\":{\"400\":{},\"400i\":{},\"700\":{}}}]}",
                "/css2" => Css(request.RequestUri.PathAndQuery),
                _ => "font " + path,
            };
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.ASCII) });
        }

        private string Css(string query)
        {
            // Kept so the test can check which weights the install asked for.
            CssQuery = query;
            string Face(string subset, int weight, string file, string range) =>
                $"/* {subset} */\n@font-face {{\n  font-family: 'Test Sans';\n  font-style: normal;\n  font-weight: {weight};\n" +
                $"  src: url(/s/{file}) format('truetype');\n  unicode-range: {range};\n}}\n";
            // Two 400 faces with different unicode ranges plus one 700 face give the three files
            // that the install reports.
            return Face("[0]", 400, "a.ttf", "U+0000-00FF") + Face("[1]", 400, "b.ttf", "U+0400-04FF") + Face("latin", 700, "c.ttf", "U+0000-00FF");
        }
    }
}
