using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>
/// Every file <c>App</c> and the pages link is served from the built app — on a fresh install too,
/// where RequireLoginMiddleware sends every other path to /welcome.
/// </summary>
public class StaticFilesTests(LedPlayerFactory app) : IClassFixture<LedPlayerFactory>
{
    /// <summary>
    /// Redirects are not followed, so a file that is missing or caught by the login redirect fails
    /// here instead of passing on /welcome's 200.
    /// </summary>
    private HttpClient Http() => app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    [Fact]
    public async Task WhatTheWelcomePageAndTheStylesheetsReferenceIsServed()
    {
        var http = Http();
        var html = await http.GetStringAsync("/welcome");
        // Relative and rooted references both become rooted paths: "app.css" becomes "/app.css".
        var urls = Regex.Matches(html, @"<(?:link|script)\b[^>]*\b(?:href|src)=""([^""]+)""").Select(m => "/" + m.Groups[1].Value.TrimStart('/')).ToList();
        Assert.Contains(urls, u => u.StartsWith("/_framework/blazor.web."));
        // url(...) in the stylesheets: app.css imports outlined.css, which loads the Material Symbols font
        foreach (var css in new[] { "/app.css", "/lib/material-symbols/outlined.css" })
            foreach (Match m in Regex.Matches(await http.GetStringAsync(css), @"url\([""']?([^""')]+)"))
                urls.Add(new Uri(new Uri("http://x" + css), m.Groups[1].Value).AbsolutePath);

        var failed = new List<string>();
        foreach (var url in urls.Distinct())
        {
            var res = await http.GetAsync(url);
            if (res.StatusCode != HttpStatusCode.OK) failed.Add($"{(int)res.StatusCode} {url}");
        }

        Assert.Empty(failed);
        // Proves the url() scan reached the font, since an empty scan would pass every check
        // above.
        Assert.Contains("/lib/material-symbols/material-symbols-outlined.woff2", urls);
    }
}
