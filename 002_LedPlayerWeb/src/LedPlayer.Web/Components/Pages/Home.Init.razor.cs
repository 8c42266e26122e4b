/*
 * Sets up the Home page: it subscribes handlers to player, schedule, culture, redundancy and sync
 * events, loads displays, playlists, scene details and ticker presets, chooses a default target,
 * reloads locks and starts a one-second refresh timer.
 */
using LedPlayer.Domain;
using LedPlayer.Shared;
using LedPlayer.Web.Services;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    protected override async Task OnInitializedAsync()
    {
        PlayerState.StateChanged += OnPlayerStateChanged;
        Sched.Changed += OnSchedChanged;
        L.CultureChanged += OnCultureChanged;
        Redundancy.Changed += OnRedundancyChanged;
        Sync.HotStateSynced += OnHotStateSynced;
        Sync.ContentSynced += OnContentSyncedHome;
        _prevPlayerConnected = PlayerConnected;

        displays = await Db.PerimeterConfigs.AsNoTracking()
            .Include(c => c.Segments)
            .OrderBy(c => c.Kind)
            .ThenBy(c => c.Id)
            .ToListAsync();
        // ToDictionary throws if two configs share an Id.
        displayNames = displays.ToDictionary(c => c.Id, c => c.Name);
        // With multi-region off the primary region is always the target; with it on, a single
        // display is picked automatically and otherwise targetId is left unset here.
        if (!FeatureFlags.MultiRegion)
        {
            targetId = PrimaryRegionId;
        }
        else if (displays.Count == 1)
        {
            targetId = displays[0].Id;
        }
        playlists = await Db.Playlists.AsNoTracking()
            .Include(p => p.Items)
            .OrderBy(p => p.PanelOrder)
            .ThenBy(p => p.Name)
            .ToListAsync();
        // Only three columns are queried, then an Id lookup to (Name, DurationSeconds) is built in
        // memory.
        sceneInfo = (await Db.Scenes.AsNoTracking()
            .Select(s => new { s.Id, s.Name, s.DurationSeconds })
            .ToListAsync())
            .ToDictionary(x => x.Id, x => (x.Name, x.DurationSeconds));
        tickerPresets = await Db.TickerPresets
            .OrderBy(t => t.Order).ThenBy(t => t.Id)
            .ToListAsync();

        await ReloadLocks();
        // The callback runs on a thread-pool thread, so InvokeAsync moves the work onto the
        // component's dispatcher; the two exceptions thrown around disposal are ignored.
        _matchRefreshTimer = new Timer(async _ =>
        {
            try
            {
                await InvokeAsync(() => { RotateNowPlaying(); StateHasChanged(); });
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }, null, 1000, 1000);
    }
}
