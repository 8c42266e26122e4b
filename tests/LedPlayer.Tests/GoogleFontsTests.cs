using System.Net;
using System.Text;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

public class GoogleFontsTests
{
    [Fact]
    public async Task CatalogIsParsedAndEachDownloadedFaceIsStoredAndServed()
    {
        var handler = new FakeGoogle();
        using var app = new LedPlayerFactory
        {
            TestServices = s => s.AddHttpClient(nameof(GoogleFontsService)).ConfigurePrimaryHttpMessageHandler(() => handler)
        };
        using var scope = app.Services.CreateScope();
        var fonts = scope.ServiceProvider.GetRequiredService<GoogleFontsService>();

        var catalog = await fonts.GetCatalogAsync(force: true);
        var fam = Assert.Single(catalog);
        Assert.Equal(("Test Sans", "Sans Serif"), (fam.Family, fam.Category));
        Assert.Equal(new[] { 400, 700 }, fam.Weights);

        var (faces, summary) = await fonts.DownloadAsync("Test Sans", new List<int> { 700, 400 });
        Assert.Equal("/css2?family=Test%20Sans:wght@400;700&display=block", handler.CssQuery);
        Assert.Equal(new[] { "test-sans-400-0.ttf", "test-sans-400-1.ttf", "test-sans-700-latin.ttf" }, faces.Select(f => f.FileName));
        Assert.Equal(new[] { "[0]", "[1]", "latin" }, faces.Select(f => f.Subset));
        Assert.Equal("U+0400-04FF", faces[1].UnicodeRange);
        Assert.Equal((3, 3L * "font /s/a.ttf".Length), (summary.FaceCount, summary.TotalBytes));
        var storage = app.Services.GetRequiredService<MediaStorageService>();
        Assert.Equal("font /s/b.ttf", File.ReadAllText(storage.FontPath("test-sans-400-1.ttf")));

        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        db.AppFonts.AddRange(faces);
        await db.SaveChangesAsync();
        var client = app.CreateClient();
        Assert.Contains($"src: url(/api/fonts/file/{faces[2].Id}) format('truetype')", await client.GetStringAsync("/api/fonts/fonts.css"));
        Assert.Equal("font /s/c.ttf", await client.GetStringAsync($"/api/fonts/file/{faces[2].Id}"));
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
            CssQuery = query;
            string Face(string subset, int weight, string file, string range) =>
                $"/* {subset} */\n@font-face {{\n  font-family: 'Test Sans';\n  font-style: normal;\n  font-weight: {weight};\n" +
                $"  src: url(/s/{file}) format('truetype');\n  unicode-range: {range};\n}}\n";
            return Face("[0]", 400, "a.ttf", "U+0000-00FF") + Face("[1]", 400, "b.ttf", "U+0400-04FF") + Face("latin", 700, "c.ttf", "U+0000-00FF");
        }
    }
}
