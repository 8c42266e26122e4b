/*
 * Checks that English text exists for every localization key the web and infrastructure sources
 * use. It scans their .cs and .razor files under the solution root for L.T literals and "log."
 * codes, and counts a key as missing when Localization.T returns it unchanged. A second test
 * renders Welcome with Localization registered and checks that the heading and markup are resolved
 * English rather than raw keys.
 */
using System.Text.RegularExpressions;
using Bunit;
using LedPlayer.Web.Components.Pages;
using LedPlayer.Web.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

public class LocalizationTests
{
    // Literal keys passed to L.T, plus the "log.*" codes the system log stores and its page shows through L.T.
    private static readonly Regex KeyLiteral = new(@"\bL\.T\(""([^""]+)""\)|""(log\.[a-z0-9_]*[a-z0-9])""");

    [Fact]
    public void EveryKeyInTheSourcesHasEnglishText()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Combine(root.FullName, "LedPlayer.sln"))) root = root.Parent;
        Assert.NotNull(root);

        var l = new Localization();
        l.SetCulture("en");
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var part in new[] { "002_LedPlayerWeb", "004_LedPlayerInfrastructure" })
        {
            // Files under bin, obj or node_modules path segments are skipped, so build and package
            // copies are not scanned.
            var files = Directory.EnumerateFiles(Path.Combine(root.FullName, part), "*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".cs") || f.EndsWith(".razor"))
                .Where(f => !f.Split(Path.DirectorySeparatorChar).Any(d => d is "bin" or "obj" or "node_modules"));
            foreach (var file in files)
                foreach (Match m in KeyLiteral.Matches(File.ReadAllText(file)))
                {
                    // Only one alternative of the pattern can match, so either group 1 (an L.T
                    // argument) or group 2 (a log code) holds the key.
                    var key = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                    if (l.T(key) == key) missing.Add(key);
                }
        }

        Assert.Empty(missing);
    }

    [Fact]
    public void WelcomePageRendersItsEnglishHeading()
    {
        using var ctx = new BunitContext();
        ctx.Services.AddScoped<ILocalization, Localization>();

        var page = ctx.Render<Welcome>();

        Assert.Equal("Welcome to LedPlayMeter", page.Find("h1").TextContent);
        // The h1 check alone would miss an untranslated key elsewhere on the page.
        Assert.DoesNotContain("welcome.", page.Markup);
    }
}
