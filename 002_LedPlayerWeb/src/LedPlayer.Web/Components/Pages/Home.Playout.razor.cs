/*
 * Handles the playout side of the dashboard page. Operator actions (play, cue, take, quick action,
 * pause, resume, stop, brightness and live tickers) become PlayoutCommands calls for the display
 * in targetId, each tagged with the source "panel". Loading, taking or triggering content goes
 * through ResendActiveTickers so that live tickers are sent out again. Ticker presets are edited
 * as entities of the injected Db context and saved before they are pushed live. Sync and
 * redundancy events redraw the page through InvokeAsync, and Dispose detaches those handlers and
 * disposes the refresh timer so a closed page stops reacting.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.SignalR;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services.Redundancy;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// Sync raises HotStateSynced and ContentSynced, which are handled by OnHotStateSynced and
    /// OnContentSyncedHome below.
    /// </summary>
    [Inject] private RedundancySyncService Sync { get; set; } = null!;
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private TakeoverService Takeover { get; set; } = null!;
    [Inject] private RedundancyRuntime Redundancy { get; set; } = null!;
    [Inject] private SchedulerState Sched { get; set; } = null!;
    [Inject] private PlayerStateService PlayerState { get; set; } = null!;
    [Inject] private PlayoutCommands Cmd { get; set; } = null!;
    [Inject] private IHubContext<PlayerHub> Hub { get; set; } = null!;
    [Inject] private SystemLogService SysLog { get; set; } = null!;
    /// <summary>
    /// The ticker Save methods change properties on a preset and then call SaveChangesAsync, so a
    /// change is written only when that preset is tracked by this context, as the ones added in
    /// AddTicker are.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    private List<PerimeterConfig> displays = new();
    private Dictionary<int, string> displayNames = new();
    /// <summary>
    /// Play, Cue and Trigger look up names here by id; an id not in the list sends a null name to
    /// the command.
    /// </summary>
    private List<Domain.Playlist> playlists = new();
    /// <summary>Playlist id → (sahne adı, süre snn).</summary>
    private Dictionary<int, (string Name, int Secs)> sceneInfo = new();
    /// <summary>Elapsed kare için kaydedilen anlık görüntünün tur anahtarı
    /// (PlaylistLengthSeconds + IterationCount). Bir sonraki karede değer
    /// değişirse yeni snapshot alınır; aksi halde önceki değer olduğu gibi
    /// gösterilir — panel anlık rakamlarda titreşim kalmaz.</summary>
    private int _elapsedFreezeKey = int.MinValue;
    private readonly List<EventEntry> _events = new();
    private string activeTab = "other";     // sol sütun: oynatma listeleri sekmeleri
    /// <summary>Saha operatörü paneli — çekmece gibi açılıp kapanır:
    /// "control" (varsayılan, anlık durum) | "playlists" (liste seçimi)
    /// | "ticker" (anlık alt yazı) | "events" (olaylar kronolojisi).</summary>
    private string panelTab = "control";
    /// <summary>
    /// Color holds the style key passed to LogEvent ("primary", "secondary", "tertiary" or "error"
    /// in this file).
    /// </summary>
    private record EventEntry(string Label, string Color, string Time);

    /// <summary>Anlık alt yazı şablonları — her biri tek tıkla AltYazı girdisine yolanır.</summary>
    private List<TickerPreset> tickerPresets = new();

    // ---------- Operasyon sekmeleri ----------
    private List<PanelLock> allLocks = new();
    /// <summary>Operasyon çıktıları paneli görünüm sırası / boyut / gizli kartlar.</summary>
    private List<string> panelOrder = new(DefaultPanelOrder);
    private Dictionary<string, (int W, int H)> panelSize = DefaultPanelSizes();
    private HashSet<string> panelHidden = new();
    /// <summary>
    /// The lock form values are kept as raw input text; LockFormMin and LockFormSec fall back to
    /// "0" when the input value is null.
    /// </summary>
    private string lockFormName = "";
    private string lockFormMin = "0";
    private string lockFormSec = "0";
    /// <summary>
    /// panelOrder starts as a new list built from these five keys, so reordering it leaves this
    /// array unchanged.
    /// </summary>
    private static readonly string[] DefaultPanelOrder =
    {
        "qa", "shortcuts", "preview", "locks", "ticker"
    };

    /// <summary>Sıcak durum eşlendi → panel yerleşimini veritabanından yeniden oku;
    /// değiştiyse yeniden çiz.</summary>
    private void OnHotStateSynced() => InvokeAsync(async () =>
    {
        // Exceptions are swallowed so a failed layout read does not fault the dispatched task, and
        // the page redraws only when the load reports a change.
        try
        {
            if (await LoadPanelLayoutFromDbAsync()) StateHasChanged();
        }
        catch (Exception)
        {
        }
    });

    private void OnContentSyncedHome(string reason) => InvokeAsync(async () =>
    {
        // AsNoTracking gives a fresh read ordered by PanelOrder and then by Name, and the cached
        // list is replaced rather than merged.
        playlists = await Db.Playlists.AsNoTracking()
            .OrderBy(p => p.PanelOrder).ThenBy(p => p.Name).ToListAsync();
        await SortOpenManager.RefreshIfSceneOpen(JS);
    });

    /// <summary>
    /// Each unsubscription mirrors a handler on an injected service; a missed one would keep
    /// calling into this component after the page is gone.
    /// </summary>
    public void Dispose()
    {
        PlayerState.StateChanged -= OnPlayerStateChanged;
        Sched.Changed -= OnSchedChanged;
        L.CultureChanged -= OnCultureChanged;
        Redundancy.Changed -= OnRedundancyChanged;
        Sync.HotStateSynced -= OnHotStateSynced;
        Sync.ContentSynced -= OnContentSyncedHome;
        _matchRefreshTimer?.Dispose();
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, which the renderer requires
    /// when the event comes from a service.
    /// </summary>
    private void OnSchedChanged() => InvokeAsync(StateHasChanged);

    /// <summary>RedundancyRuntime.Changed (master/slave değişimi) → yeniden çiz.</summary>
    private void OnRedundancyChanged() => InvokeAsync(StateHasChanged);

    // ---------- Playout ----------
    private async Task Play(int id)
    {
        if (!EnsurePlayerOnline()) return;
        var p = playlists.FirstOrDefault(x => x.Id == id);
        // Loads the playlist on the target display; the ticker resend that follows then goes out
        // after the new content.
        await Cmd.LoadPlaylist(targetId, id, p?.Name, "panel");
        // Önceden gönderilmiş AKTİF ticker'lar tıkanırsa yeni listenin hep
        // altında kalırdı → şu an AÇIK olan ticker'ları yeniden yolla.
        await ResendActiveTickers();
        // Recorded only after the load succeeds, so PlayOrResume can restart this playlist when no
        // content is present.
        lastPlayedId = id;
        LogEvent(p?.Name ?? L.T("home.btn_play"), "primary");
    }
    /// <summary>Durumlar: duraklıyor→resume, içerik yok → son çalınanı başlat.</summary>
    private async Task PlayOrResume()
    {
        if (!EnsurePlayerOnline()) return;
        // Live state wins over preview. If it is paused, Resume runs; if there is no state and
        // lastPlayedId is 7, Play(7) runs; if content is playing and not paused, nothing happens.
        var live = LiveState ?? PreviewState;
        if (live?.IsPaused == true) await Resume();
        else if (live == null && lastPlayedId is int last) await Play(last);
    }
    /// <summary>Listeyi PLAY etmez, sadece hazır bekletir (ön-izleme).</summary>
    private async Task Cue(int id)
    {
        if (!EnsurePlayerOnline()) return;
        await Cmd.PreloadPlaylist(targetId, id,
            playlists.FirstOrDefault(x => x.Id == id)?.Name, "panel");
    }
    /// <summary>"Çal" → önceden hazırlanmış listeyi çıktıya al.</summary>
    private async Task TakeOn(int displayId)
    {
        // Unlike Play, this path makes no EnsurePlayerOnline check before taking the preloaded
        // list to output.
        await Cmd.TakePlaylist(displayId, "panel");
        // Altyazılar kaybolmasın → aktif ticker'ları yeniden yolla.
        await ResendActiveTickers();
    }
    /// <summary>
    /// Takes to targetId directly and does not resend tickers, unlike TakeOn.
    /// </summary>
    private Task TakeTarget() => Cmd.TakePlaylist(targetId, "panel");
    private async Task Trigger(int id)
    {
        if (!EnsurePlayerOnline()) return;
        var p = playlists.FirstOrDefault(x => x.Id == id);
        // Falls back to the localized quick-action label when the id is not in playlists, and that
        // name is used for both the log and the flash.
        var name = p?.Name ?? L.T("home.tab_qa");
        await Cmd.TriggerQuickAction(targetId, id, p?.Name, "panel");
        await ResendActiveTickers();
        LogEvent(name, "tertiary");
        FlashFor(name);
    }
    /// <summary>⚡ Q/A anlık tetik açık mı + adı? Önce çıktı (canlı), yoksa ön-izleme kanalı.</summary>
    private bool QaOnAir => (LiveState ?? PreviewState)?.IsQuickAction == true;
    private string QaOnAirName => (LiveState ?? PreviewState)?.PlaylistName ?? "";
    private async Task EndQuickAction()
    {
        // Does nothing when no quick action is on air, so no command is sent and no log entry is
        // made.
        if (!QaOnAir) return;
        if (!EnsurePlayerOnline()) return;
        // The name is captured before the command so the log shows the action that was ended, even
        // if the state changes during the await.
        var name = QaOnAirName;
        await Cmd.EndQuickAction(targetId, "panel");
        // A name of "Goal" logs as the end text plus " · Goal"; a blank name logs the end text
        // alone.
        LogEvent(L.T("home.qa_end") + (string.IsNullOrWhiteSpace(name) ? "" : " · " + name), "error");
    }

    private async Task Pause()
    {
        if (!EnsurePlayerOnline()) return;
        await Cmd.Pause(targetId, "panel");
        LogEvent(L.T("home.transport_paused"), "secondary");
    }
    private async Task Resume()
    {
        if (!EnsurePlayerOnline()) return;
        await Cmd.Resume(targetId, "panel");
        LogEvent(L.T("home.evt_resumed"), "tertiary");
    }
    private async Task Stop()
    {
        // Stop needs a confirmation dialog and returns on cancel; it makes no EnsurePlayerOnline
        // check.
        if (!await confirm.ShowAsync(L.T("home.stop_confirm"), L.T("home.stop_confirm_title"), danger: true)) return;
        await Cmd.Stop(targetId, "panel");
        LogEvent(L.T("home.evt_stopped"), "error");
    }

    /// <summary>🧹 Hazırlanmış (preview) listeyi bırakır.</summary>
    private Task CancelPreload(int displayId)
    {
        // Clears only the local preload state for that display; no command is sent to the player.
        PlayerState.UpdatePreload(displayId, null);
        return Task.CompletedTask;
    }

    /// <summary>Parlaklık: %5–%100 arasına sıkıştırılır, kaydedilir ve çıktıya iletilir.</summary>
    private async Task OnDisplayBrightness(PerimeterConfig d,
        Microsoft.AspNetCore.Components.ChangeEventArgs e)
    {
        // Input that is not an integer is ignored and nothing is changed.
        if (!int.TryParse(e.Value?.ToString(), out var v)) return;
        // The slider percent becomes a 0.05–1.0 fraction: 60 gives 0.6, 3 gives 0.05 and 150 gives
        // 1.0.
        var value = Math.Clamp(v / 100.0, 0.05, 1.0);
        // The tracked row is looked up by id; if it is not found, the value is not saved but is
        // still applied to d and sent.
        var tracked = await Db.PerimeterConfigs.FindAsync(d.Id);
        if (tracked != null)
        {
            tracked.Brightness = value;
            await Db.SaveChangesAsync();
        }
        // Updates the in-memory display so the UI shows the new value without a reload.
        d.Brightness = value;
        await Cmd.SetBrightness(d.Id, value, "panel");
    }

    // ---------- Anlık alt yazı ----------
    private Task SendTicker(TickerPreset t) => Cmd.ShowTicker(targetId, t, "panel");
    private async Task AddTicker()
    {
        // Creates a blank preset at 120 px/s over the whole band (SegmentIndex -1), with Order set
        // to the end of the list; a null targetId is logged as all floors.
        var t = new TickerPreset
        {
            PerimeterConfigId = targetId, Text = "", Speed = 120,
            SegmentIndex = -1, Order = tickerPresets.Count
        };
        Db.TickerPresets.Add(t);
        // The preset is saved before it is added to the list and logged, so the log line reads
        // t.Id after the save.
        await Db.SaveChangesAsync();
        tickerPresets.Add(t);
        SysLog.Info(SystemLogCategory.Ticker, "log.ticker_created", $"#{t.Id}" + (targetId is int floor ? $" · kat #{floor}" : " · tüm katlar"));
    }
    private async Task SaveTickerText(TickerPreset t, string text)
    {
        // The text is trimmed before it is saved, and an active preset pushes it to output at
        // once.
        t.Text = text.Trim();
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Ticker, "log.ticker_text", $"#{t.Id} → \"{PlayoutCommands.Trim(t.Text, 60)}\"");
        if (t.IsActive) await SendTicker(t);
    }
    private async Task SaveTickerSeg(TickerPreset t, string v)
    {
        // Text that does not parse gives -1, which the log reports as the whole band.
        t.SegmentIndex = int.TryParse(v, out var i) ? i : -1;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Ticker, "log.ticker_updated", $"#{t.Id} · kenar: {(t.SegmentIndex < 0 ? "tüm bant" : $"segment {t.SegmentIndex}")}");
        if (t.IsActive) await SendTicker(t);
    }
    private async Task SaveTickerSpeed(TickerPreset t, string v)
    {
        // Text that does not parse resets the speed to the default of 120.
        t.Speed = int.TryParse(v, out var s) ? s : 120;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Ticker, "log.ticker_updated", $"#{t.Id} · hız: {t.Speed} px/sn");
        if (t.IsActive) await SendTicker(t);
    }
    private async Task SaveTickerPause(TickerPreset t, bool v)
    {
        t.PauseUnder = v;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Ticker, "log.ticker_updated", $"#{t.Id} · altındaki içeriği duraklat: {(t.PauseUnder ? "açık" : "kapalı")}");
        if (t.IsActive) await SendTicker(t);
    }
    private async Task ToggleTicker(TickerPreset t)
    {
        // Turning a ticker on needs a connected player and shows a warning otherwise; turning it
        // off is always allowed.
        if (!t.IsActive && !PlayerConnected) { ShowPlayWarning(); return; }
        t.IsActive = !t.IsActive;
        await Db.SaveChangesAsync();
        SysLog.Log(SystemLogCategory.Ticker, t.IsActive ? SystemLogLevel.Info : SystemLogLevel.Warning, t.IsActive ? "log.ticker_on" : "log.ticker_off", $"#{t.Id} \"{PlayoutCommands.Trim(t.Text, 60)}\"");
        if (t.IsActive)
        {
            // When nothing is on output, the active flag is only saved, so no ticker command is
            // sent.
            if (LiveState != null) await SendTicker(t);   // çıktıda yoksa kayıt yeterli
        }
        else await Cmd.HideTicker(targetId, t.Id, "panel");
    }
    private async Task DeleteTicker(TickerPreset t)
    {
        // An active ticker is hidden on the player before its row is removed.
        if (t.IsActive) await Cmd.HideTicker(targetId, t.Id, "panel");
        Db.TickerPresets.Remove(t);
        await Db.SaveChangesAsync();
        tickerPresets.Remove(t);
        SysLog.Warn(SystemLogCategory.Ticker, "log.ticker_deleted", $"#{t.Id} \"{PlayoutCommands.Trim(t.Text, 60)}\"");
    }

    // ---------- Sayfa olayları ----------
    private void PageTitleContent(RenderTreeBuilder builder) => builder.AddContent(2, L.T("page.dashboard"));
    /// <summary>
    /// These wrappers read targetId.Value, so they assume a target display is selected.
    /// </summary>
    private void LaunchTarget() => LaunchPlayer(targetId.Value);
    private void GoToSetup() => Nav.NavigateTo("/setup", false, false);
    private void ShowPanelTab(string key) => panelTab = key;
    private Task TakeOnTarget() => TakeOn(targetId.Value);
    private Task CancelTargetPreload() => CancelPreload(targetId.Value);
    private Task OnRegionBrightness(ChangeEventArgs e) => OnDisplayBrightness(Region, e);

    private bool IsTargetLock(PanelLock l) => l.PerimeterConfigId == targetId;

    private bool EditingLock(PanelLock x) => x.Id == lockSettingsId;

    private bool IsTargetDisplay(PerimeterConfig d) => d.Id == targetId;

    private void LockFormName(ChangeEventArgs e) => lockFormName = e.Value?.ToString() ?? "";
    private void LockFormMin(ChangeEventArgs e) => lockFormMin = e.Value?.ToString() ?? "0";
    private void LockFormSec(ChangeEventArgs e) => lockFormSec = e.Value?.ToString() ?? "0";

    // ---------- Formatlayıcılar ----------
    private static string Hhmm(int minutes)
    {
        // Wraps any minute count into 0–1439 before formatting: -30 becomes 1410, shown as
        // "23:30", and 1500 becomes 60, shown as "01:00".
        minutes = ((minutes % 1440) + 1440) % 1440;
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }

    // ---------- Sekmeler ----------
    private void ShowOther() => activeTab = "other";
    private void ShowShortcut() => activeTab = "shortcut";
    private void ShowQa() => activeTab = "qa";
    private void ShowAll() => activeTab = "all";
}
