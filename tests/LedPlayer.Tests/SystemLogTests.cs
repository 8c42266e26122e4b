/*
 * Seeds three log rows once into the shared fixture's database and checks them two ways. The
 * theory calls SystemLogApi.BuildQuery directly with each filter. The export test fetches the same
 * filters over HTTP, once as CSV and once as an Excel-typed HTML table.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace LedPlayer.Tests;

/// <summary>The system log filters (<see cref="SystemLogApi.BuildQuery"/>) and the export that applies them.</summary>
public class SystemLogTests : IClassFixture<LedPlayerFactory>
{
    /// <summary>
    /// The seeded rows sit at 12:00, 13:00 and 14:00 UTC on this day.
    /// </summary>
    private static readonly DateTimeOffset Day = new(2030, 5, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly LedPlayerFactory _app;

    public SystemLogTests(LedPlayerFactory app)
    {
        _app = app;
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // xUnit builds a new instance per test but shares the fixture, so the seed is skipped once
        // t.a exists.
        if (db.SystemLogs.Any(l => l.Code == "t.a")) return;
        db.SystemLogs.AddRange(
            new SystemLog { Code = "t.a", At = Day, Category = SystemLogCategory.Campaign, Level = SystemLogLevel.Info, Detail = "Acme, summer", Machine = "pc1" },
            new SystemLog { Code = "t.b", At = Day.AddHours(1), Category = SystemLogCategory.Backup, Level = SystemLogLevel.Warning, Detail = "zip", Machine = "pc2" },
            new SystemLog { Code = "t.c", At = Day.AddHours(2), Category = SystemLogCategory.Backup, Level = SystemLogLevel.Error, Machine = "pc1" });
        db.SaveChanges();
    }

    /// <summary>
    /// In the last case, the window 12:30–14:00 keeps t.b at 13:00 and t.c at 14:00, so the upper
    /// bound includes its end.
    /// </summary>
    [Theory]
    [InlineData(13, null, null, null, null, "t.a")]                    // category
    [InlineData(null, 1, null, null, null, "t.b t.c")]                 // warning means warning and above
    [InlineData(null, 2, null, null, null, "t.c")]                     // error only
    [InlineData(null, null, "acme", null, null, "t.a")]                // search
    [InlineData(null, null, "t.", "2030-05-01T12:30:00Z", "2030-05-01T14:00:00Z", "t.b t.c")]   // UTC bounds
    public async Task FiltersPickTheRows(int? cat, int? level, string? q, string? from, string? to, string codes)
    {
        using var scope = _app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<LedPlayerDbContext>();
        // The shared database may hold rows other than the seeded t. ones, so those are filtered
        // out.
        var found = await SystemLogApi.BuildQuery(db, cat, level, q, from, to).Where(l => l.Code.StartsWith("t."))
            .OrderBy(l => l.Code).Select(l => l.Code).ToListAsync();
        Assert.Equal(codes, string.Join(' ', found));
    }

    [Fact]
    public async Task ExportWritesTheFilteredRowsAsCsvOrSheet()
    {
        var http = _app.CreateClient();
        // Setup without a password gets past the first-run redirect to /welcome, so the export
        // answers.
        await http.PostAsync("/auth/setup-nopass", new FormUrlEncodedContent([new("accept", "on")]));

        // The BOM and trailing newline are stripped, so only the header and the one matching row
        // remain.
        var csv = (await http.GetStringAsync("/api/systemlog/export?format=csv&cat=13&q=acme")).TrimStart('\uFEFF').TrimEnd().Split('\n');
        Assert.Equal(2, csv.Length);
        Assert.Equal("Time,Level,Category,Event,Machine", csv[0]);
        Assert.EndsWith(",Info,Campaigns,\"t.a — Acme, summer\",pc1 · Standalone", csv[1]);   // detail with a comma quoted

        var xls = await http.GetAsync("/api/systemlog/export?format=xls&level=2");
        // level=2 keeps only the Error row, so t.b, a Warning, must not appear.
        Assert.Equal("application/vnd.ms-excel", xls.Content.Headers.ContentType!.MediaType);
        var html = await xls.Content.ReadAsStringAsync();
        Assert.Contains("<td>Error</td><td>Backup</td><td>t.c</td>", html);
        Assert.DoesNotContain("t.b", html);
    }
}
