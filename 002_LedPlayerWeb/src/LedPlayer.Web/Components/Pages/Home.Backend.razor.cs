/*
 * Loads playlists with their items, scene names and durations, and displays with their segments
 * into component fields, builds Id-keyed lookups, and rerenders only if every query succeeds.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Control home page.
/// </summary>
public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Each query is awaited before the next one starts, so they run in sequence.
    /// </summary>
    private async Task LoadFromBackend()
    {
        try
        {
            // Load playlists directly from DB.
            playlists = await Db.Playlists
                .AsNoTracking()
                .Include(p => p.Items)
                .OrderBy(p => p.PanelOrder)
                .ThenBy(p => p.Name)
                .ToListAsync();

            // Scene metadata lookup (name + duration).
            var scenes = await Db.Scenes
                .AsNoTracking()
                .Select(s => new { s.Id, s.Name, s.DurationSeconds })
                .ToListAsync();
            // ToDictionary throws on a duplicate Id, and the catch swallows it; fields assigned
            // before that point keep their new values.
            sceneInfo = scenes.ToDictionary(
                s => s.Id,
                s => (s.Name, s.DurationSeconds));

            // Load displays from perimeter configs.
            displays = await Db.PerimeterConfigs
                .AsNoTracking()
                .Include(c => c.Segments)
                .OrderBy(c => c.Kind)
                .ThenBy(c => c.Id)
                .ToListAsync();
            displayNames = displays.ToDictionary(d => d.Id, d => d.Name);

            // Requests a rerender so the new data shows, and is skipped whenever any query throws.
            StateHasChanged();
        }
        catch (Exception)
        {
            // Preserve current state on error.
        }
    }
}
