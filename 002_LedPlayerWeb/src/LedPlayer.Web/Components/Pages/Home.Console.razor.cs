/*
 * Drives the operator console on the home page. It derives the live playback view (current
 * playlist, scene and playlist progress, transport label and colour) from per-region player state,
 * filters playlists and tickers to the selected target region, and handles region choice, player
 * launch and close, preview toggling, takeover messages and panel layout. Almost every value is a
 * computed property, so each render recalculates it from PlayerState; SceneElapsed alone keeps its
 * last result in _elapsedFreeze, keyed by scene. The region choice is stored in browser
 * localStorage under "lp-region" and restored once after the first render, after which active
 * tickers are resent to that region. Every panel order, size or visibility change calls
 * SavePanelLayout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR;
using Microsoft.JSInterop;
using LedPlayer.Domain;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Components.Pages
{
    public partial class Home
    {
        // === Çok-bölge hedefi ===
        // FeatureFlags.MultiRegion = true: seçili bölgenin (targetId) ve bölgeye atanmamış akışlar gösterilir.
        // MultiRegion = false: tüm akışlar gösterilir.
        private List<Playlist> RegionPlaylists =>
            !FeatureFlags.MultiRegion
                ? playlists.ToList()
                : playlists.Where(p => p.PerimeterConfigId is not int id || id == targetId).ToList();
        // Birincil bölge: ilk periferik bölge, yoksa ilk bölge.
        private int? PrimaryRegionId =>
            (displays.FirstOrDefault(d => d.Kind == PerimeterKind.Field)
                 ?? displays.FirstOrDefault())?.Id;
        /// <summary>
        /// Each of these lists filters RegionPlaylists again on every access, so the tabs follow
        /// the current playlists without any caching. A playlist flagged as both shortcut and quick
        /// action shows up in both lists but never in others.
        /// </summary>
        private List<Playlist> shortcuts  => RegionPlaylists.Where(p => p.IsShortcut).ToList();
        private List<Playlist> quickActions => RegionPlaylists.Where(p => p.IsQuickAction).ToList();
        // Diğer akışlar: ne kısayol ne hızlı aksiyon olanlar
        private List<Playlist> others     => RegionPlaylists.Where(p => !p.IsShortcut && !p.IsQuickAction).ToList();
        // Seçili hedef bölge (atama paneli başlığı)
        private PerimeterConfig? Region
            => displays.FirstOrDefault(d => d.Id == targetId);
        // Player'ın bu bölgeden canlı (hub'daki) durumu — Ana Sayfa konsolu buna bakar.
        private PlayerState? LiveState
            => targetId is int tid ? PlayerState.StateFor(tid) : null;
        // Player'ın bu bölgedeki sahne hazırlama (preload) bilgisi.
        private PreloadInfo? LivePreload
            => targetId is int tid ? PlayerState.PreloadFor(tid) : null;
        /// <summary>
        /// ConsoleState prefers live player state and falls back to this preview state, so the
        /// console can still show progress when no player is reporting.
        /// </summary>
        private PlayerState? PreviewState
            => targetId is int tid ? PlayerState.PreviewStateFor(tid) : null;
        private PlayerState? ConsoleState => LiveState ?? PreviewState;
        /// <summary>
        /// With no explicit override, preview is on exactly when no player is connected.
        /// TogglePreview sets the override, and LaunchPlayer resets it to null when a single
        /// monitor blocks the launch.
        /// </summary>
        private bool previewEnabled => _previewOverride ?? !PlayerConnected;
        /// <summary>
        /// A region counts as online if it reports either a live state or preload info, even when
        /// nothing is playing yet.
        /// </summary>
        private bool Online => LiveState is not null || LivePreload is not null;
        /// <summary>
        /// In multi-region mode only the selected target is checked, so with no target selected
        /// this is false.
        /// </summary>
        private bool PlayerConnected
            => FeatureFlags.MultiRegion
                ? targetId is int pid && PlayerState.IsOnline(pid)
                : PlayerState.AnyOnline;   // tek bölge: herhangi bir Player bağlı mı
        /// <summary>
        /// Only active presets with non-blank text count; ResendActiveTickers applies the same
        /// filter.
        /// </summary>
        private List<TickerPreset> ActiveTickers => regionTickers.Where(t => t.IsActive && !string.IsNullOrWhiteSpace(t.Text)).ToList();
        /// <summary>
        /// Any tab value other than the three named ones, including an empty one, shows the
        /// playlists that are neither shortcuts nor quick actions.
        /// </summary>
        private List<Playlist> VisiblePlaylists => activeTab switch
        {
            "shortcut" => shortcuts,
            "qa"       => quickActions,
            "all"      => RegionPlaylists,
            _          => others
        };

        // === Canlı oynatma konsolü (global durumdan türetilir; herkes aynı değeri görür) ===
        private Playlist? LivePlaylist
            => ConsoleState?.PlaylistId is int pid
               ? playlists.FirstOrDefault(p => p.Id == pid) : null;
        /// <summary>
        /// Durations are ordered by item Order, so a position in this list matches the player's
        /// PlaylistIndex, which PlaylistElapsedSec relies on.
        /// </summary>
        private List<int> LiveSceneDurations
            => LivePlaylist is { } lp
               ? lp.Items.OrderBy(i => i.Order)
                         .Select(i => sceneInfo.GetValueOrDefault(i.SceneId).Secs).ToList()
               : new();
        // Sahne kalan süresi — player'ın SceneEndsAtMs değerinden, şu anki UTC zamanına göre.
        private double? SceneLeft
            => ConsoleState?.SceneEndsAtMs is { } end
               ? Math.Max(0, (end - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) / 1000.0)
               : null;
        // Kalan süre yokken değerin 0'a zıplamasını önlemek için son hesaplanan değer,
        // sahne anahtarıyla birlikte tutulur ve kalan süre gelene kadar gösterilir.
        private int SceneElapsed
        {
            get
            {
                var cs = ConsoleState;
                if (cs is null) return 0;
                // The key prefers SceneId and falls back to PlaylistIndex, which ties the frozen
                // value to one scene.
                var key = cs.SceneId ?? cs.PlaylistIndex;
                // When the player reports both a duration and an end time, elapsed is the duration
                // minus the time left, clamped to 0..duration and truncated. For example, 20 s
                // with 6.4 s left gives 13. The value is stored with its key, so later renders
                // without SceneEndsAtMs keep showing it instead of dropping to 0.
                if (cs.SceneDuration > 0 && SceneLeft is double left)
                {
                    _elapsedFreeze = (int)Math.Clamp(cs.SceneDuration - left, 0, cs.SceneDuration);
                    _elapsedFreezeKey = key;
                    return _elapsedFreeze;
                }
                return _elapsedFreezeKey == key ? _elapsedFreeze : 0;   // sahne değiştiyse eski değer sızmaz
            }
        }
        private int SceneProgressPct
        {
            get
            {
                var cs = ConsoleState;
                // A zero or negative duration gives 0% instead of dividing by zero; 13 of 20
                // seconds gives 65.
                return cs is null || cs.SceneDuration <= 0 ? 0
                     : (int)Math.Clamp(SceneElapsed * 100.0 / cs.SceneDuration, 0, 100);
            }
        }
        private int PlaylistTotalSec => LiveSceneDurations.Sum();
        /// <summary>
        /// Sums the durations of the scenes before the current index, then adds SceneElapsed. For
        /// example, durations [10, 20, 15] at index 2 with 5 s elapsed give 10+20+5 = 35 of 45,
        /// which PlaylistProgressPct shows as 77%. The index is clamped, so an out-of-range value
        /// counts either all scenes or none.
        /// </summary>
        private int PlaylistElapsedSec
            => ConsoleState is not { } cs ? 0
             : LiveSceneDurations.Take(Math.Clamp(cs.PlaylistIndex, 0, LiveSceneDurations.Count)).Sum() + SceneElapsed;
        private int PlaylistProgressPct
            => PlaylistTotalSec <= 0 ? 0 : (int)Math.Clamp(PlaylistElapsedSec * 100.0 / PlaylistTotalSec, 0, 100);

        /// <summary>
        /// Negative seconds show as 00:00. Minutes do not wrap into hours: 125 gives "02:05" and
        /// 3725 gives "62:05".
        /// </summary>
        private static string Mmss(int sec) => $"{Math.Max(0, sec) / 60:00}:{Math.Max(0, sec) % 60:00}";

        /// <summary>
        /// Without live state the label reads playing when preload info exists, shows the preview
        /// label when only preview state exists, and otherwise reads stopped. TransportColorVar
        /// follows the same branches and returns a colour name instead.
        /// </summary>
        private string TransportLabel => LiveState is not { } s
            ? (LivePreload is not null ? L.T("home.transport_playing")
               : PreviewState is not null ? L.T("home.preview_toggle")
               : L.T("home.transport_stopped"))
            : s.IsPaused ? L.T("home.transport_paused") : L.T("home.transport_playing");
        private string TransportColorVar => LiveState is not { } s
            ? (LivePreload is not null ? "tertiary"
               : PreviewState is not null ? "primary" : "error")
            : s.IsPaused ? "secondary" : "tertiary";

        private void LogEvent(string label, string colorVar)
        {
            // The newest event goes to the front, and the list is cut to eight entries by dropping
            // the oldest.
            _events.Insert(0, new EventEntry(label, colorVar, DateTime.Now.ToString("HH:mm:ss")));
            if (_events.Count > 8) _events.RemoveRange(8, _events.Count - 8);
        }
        private void ClearEvents() => _events.Clear();

        private static string AgoText(DateTimeOffset t)
        {
            // Timestamps in the future are clamped to 0. Each unit is truncated, so 5400 seconds
            // gives "1h" and 59 seconds gives "59s".
            var d = (DateTimeOffset.UtcNow - t).TotalSeconds;
            if (d < 0) d = 0;
            return d < 60 ? $"{(int)d}s" : d < 3600 ? $"{(int)(d / 60)}m" : d < 86400 ? $"{(int)(d / 3600)}h" : $"{(int)(d / 86400)}d";
        }

        private async Task TakeOver()
        {
            await Takeover.TakeOverAsync();
            ShowTakeoverMsg(L.T("red.takeover_done"));
        }

        private bool CtrlLocked => Redundancy.IsSlave && !Redundancy.MirrorOverride;   // Slave iken (ayna geçersiz kılınmadıysa) kontroller kilitli

        private async Task ResumeMirroring()
        {
            // A positive count from ResumeMirroringAsync picks the message variant that mentions
            // syncing.
            var n = await Takeover.ResumeMirroringAsync();
            ShowTakeoverMsg(n > 0 ? L.T("red.resume_mirror_done_sync") : L.T("red.resume_mirror_done"));
        }

        private void ShowTakeoverMsg(string msg)
        {
            takeoverMsg = msg;
            StateHasChanged();
            // A background task clears the message after four seconds and uses InvokeAsync to get
            // back onto the component's context before re-rendering. FlashFor uses the same
            // pattern with 2.6 seconds.
            _ = Task.Run(async () =>
            {
                await Task.Delay(4000);
                await InvokeAsync(() => { takeoverMsg = null; StateHasChanged(); });
            });
        }

        private void FlashFor(string label)
        {
            _flash = label;
            StateHasChanged();
            _ = Task.Run(async () =>
            {
                await Task.Delay(2600);
                await InvokeAsync(() => { _flash = null; StateHasChanged(); });
            });
        }

        // 'Oynat' asla engellenmez; Player bağlı değilse ilk basışta bilgilendirme
        // gösterilir, operatör yine de oynatır.

        private void ShowPlayWarning()
        {
            playWarning = L.T("home.player_offline");
            StateHasChanged();
        }
        private void DismissPlayWarning() => playWarning = null;

        // Uyarı penceresindeki Player başlatma butonu
        private void LaunchFromModal()
        {
            playWarning = null;
            // The launch uses the current target; with no target selected, nothing is started.
            if (targetId is int id) LaunchPlayer(id);
        }

        private bool EnsurePlayerOnline()
        {
            // The result is always true, so playing is never blocked. While disconnected the
            // warning appears once and stays silent until a connected check resets
            // _playWarningShown.
            if (PlayerConnected) { _playWarningShown = false; return true; }  // bağlı → OK, uyarıyı sıfırla

            // Bağlı değil — bir kez uyarır, sonra susar ama ENGELLEMEZ
            if (!_playWarningShown)
            {
                _playWarningShown = true;
                ShowPlayWarning();
            }
            return true;   // her durumda oynat
        }

        // Aktif bölgenin ticker'ları; bölgeye atanmamış olanlar her bölgede geçerli
        private List<TickerPreset> regionTickers
            => tickerPresets.Where(t => t.PerimeterConfigId is not int id || id == targetId).ToList();

        // Sistemdeki monitör sayısı (GetSystemMetrics(SM_CMONITORS)); Windows dışında 2 varsayılır
        private static int MonitorCount()
        {
            // On Windows at least 1 is returned, even if the call reports 0. On other systems, or
            // if the call throws, 2 is assumed so that LaunchPlayer is not blocked.
            try { return OperatingSystem.IsWindows() ? Math.Max(1, GetSystemMetrics(SM_CMONITORS)) : 2; }
            catch { return 2; }
        }

        private void DismissSingleMonitor() => singleMonitorWarning = false;

        private async Task TogglePreview()
        {
            if (previewEnabled)
            {
                // Açıkken → kapat
                _previewOverride = false;
            }
            else
            {
                // Player bağlıyken önizlemeyi açmak önce onay ister.
                if (PlayerConnected)
                {
                    var msg = L.T("home.preview_enable_warn").Replace("{n}", PreviewCabinets.ToString());
                    // If the operator declines this danger-styled confirmation, the override stays
                    // as it was. The {n} placeholder receives PreviewCabinets.
                    if (!await confirm.ShowAsync(msg, L.T("home.preview_enable_title"), L.T("home.preview_enable_ok"), danger: true)) return;
                }
                _previewOverride = true;
            }
        }

        private void LaunchPlayer(int regionId)
        {
            // A launch still pending or a player already connected prevents a second start.
            // _launching is set only after Process.Start returns.
            if (_launching || PlayerConnected) return;   // zaten açık
            launchMsg = null;
            // Tek monitörde Player başlatılmaz; uyarı gösterilir.
            if (MonitorCount() <= 1)
            {
                SysLog.Warn(SystemLogCategory.Player, "log.player_launch_blocked", "tek monitör");
                singleMonitorWarning = true;
                _previewOverride = null;   // güvenli duruma dön
                return;
            }
            try
            {
                var script = Path.Combine(AppContext.BaseDirectory, "run-player.ps1");
                // A missing script is logged and reported in launchMsg, and the method returns
                // instead of throwing.
                if (!File.Exists(script)) { SysLog.Error(SystemLogCategory.Player, "log.player_launch_fail", "run-player.ps1 bulunamadı"); launchMsg = "run-player.ps1 bulunamadı (yeniden publish gerek)."; return; }
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{script}\" -Region {regionId} -OneToOne",
                    UseShellExecute  = false,
                    CreateNoWindow   = true,
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                System.Diagnostics.Process.Start(psi);
                _launching = true;
                SysLog.Info(SystemLogCategory.Player, "log.player_launch_requested", $"kat #{regionId}");
                launchMsg = L.T("home.launch_pick_monitor") + " " + L.T("home.kiosk_close_hint");
                // Fire-and-forget: if no player has connected after 30 seconds, the launching flag
                // and message are cleared so the button works again.
                _ = ResetLaunchingAfter(30);
            }
            catch (Exception ex) { SysLog.Error(SystemLogCategory.Player, "log.player_launch_fail", ex.Message); launchMsg = "Player açılamadı: " + ex.Message; }
        }

        private async Task ResetLaunchingAfter(int seconds)
        {
            await Task.Delay(seconds * 1000);
            // If the player connected in the meantime, _launching stays true; LaunchPlayer's
            // PlayerConnected check blocks further launches anyway.
            if (_launching && !PlayerConnected)
            {
                _launching = false;
                launchMsg = null;
                await InvokeAsync(StateHasChanged);
            }
        }

        // Kapat butonu: önce onay istenir.
        private void AskClosePlayer() { _confirmClose = true; StateHasChanged(); }
        private void CancelClosePlayer() { _confirmClose = false; }
        private async Task ConfirmClosePlayer()
        {
            _confirmClose = false;
            SysLog.Warn(SystemLogCategory.Player, "log.player_quit_panel", "operatör onayıyla");
            // Quit goes to every connection in the "players" group, not only to the target region.
            await Hub.Clients.Group("players").SendAsync("Quit");   // Player'lara kapanma komutu
            LogEvent(L.T("home.evt_player_closed"), "error");
        }

        // Sahne hazırlaması hazır (Ready) olan bölgeler; hedef seçiliyse yalnız o bölge.
        private List<PerimeterConfig> CuedReady =>
            targetId is int tid
                ? displays.Where(d => d.Id == tid && (PlayerState.PreloadFor(d.Id)?.Ready ?? false)).ToList()
                : displays.Where(d => PlayerState.PreloadFor(d.Id)?.Ready ?? false).ToList();

        private string DisplayLabel(PerimeterConfig d)
            => d.Kind == PerimeterKind.Field ? d.Name + " (" + L.T("setup.kind_field") + ")" : d.Name;

        // Hedef bölgenin ticker segmentleri (Order sırasıyla) — hedef ticker'ın
        // hangi alanda aktığı buradan okunur.
        private List<Segment> TickerSegments
            => (targetId is int tid
                    ? displays.FirstOrDefault(d => d.Id == tid)
                    : displays.FirstOrDefault())
               ?.Segments.OrderBy(s => s.Order).ToList() ?? new();

        // Segment etiketi: isim + (Position varsa) Ön/Arka/Sol/Sağ
        private string SegLabel(Segment s)
        {
            var pos = s.Position switch
            {
                SegmentPosition.FrontLong => L.T("setup.pos_front"),
                SegmentPosition.BackLong  => L.T("setup.pos_back"),
                SegmentPosition.LeftShort  => L.T("setup.pos_left"),
                SegmentPosition.RightShort => L.T("setup.pos_right"),
                _                     => (string?)null
            };
            if (!string.IsNullOrWhiteSpace(s.Label) && pos is not null)
                return $"{s.Label} ({pos})";
            if (!string.IsNullOrWhiteSpace(s.Label)) return s.Label;
            // Falls back from label plus position to label alone, then to position alone, and
            // finally to the 1-based order; for example, Order 0 with neither label nor position
            // gives "#1".
            return pos ?? $"#{s.Order + 1}";
        }

        /// <summary>
        /// A null SegmentIndex, or one outside the target's segment list, means the ticker runs
        /// across all segments.
        /// </summary>
        private string TickerPosLabel(TickerPreset t, List<Segment> tsegs)
            => t.SegmentIndex is >= 0 && t.SegmentIndex < tsegs.Count
               ? SegLabel(tsegs[t.SegmentIndex])
               : L.T("home.ticker_scope_all");

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The restore runs only on the first render, and _regionRestored keeps it from running
            // a second time.
            if (!firstRender || _regionRestored) return;
            _regionRestored = true;
            await RestorePanelLayout();
            if (!FeatureFlags.MultiRegion) return;                    // bölge seçimi yok (tek hedef)
            if (targetId is not null || displays.Count <= 1) return;  // hedef zaten belli
            try
            {
                // The stored id is used only if it parses and still matches a known display.
                // Storage or interop failures are ignored, leaving no target selected.
                var s = await JS.InvokeAsync<string?>("localStorage.getItem", "lp-region");
                if (int.TryParse(s, out var id) && displays.Any(d => d.Id == id))
                {
                    targetId = id;
                    await ResendActiveTickers();
                    StateHasChanged();
                }
            }
            catch { }
        }

        private async Task SelectRegion(int id)  // bölge kartı tıklama
        {
            targetId = id;
            // A storage failure is ignored, so the selected region still takes effect for this
            // session.
            try { await JS.InvokeVoidAsync("localStorage.setItem", "lp-region", id.ToString()); } catch { }
            await ResendActiveTickers();
        }

        private async Task ChangeRegion()        // "Bölge değiştir" linki
        {
            // Clearing the target returns the page to region selection and forgets the stored
            // choice.
            targetId = null;
            try { await JS.InvokeVoidAsync("localStorage.removeItem", "lp-region"); } catch { }
        }

        // Bölge seçilince aktif ticker'lar bu bölgeye yeniden gönderilir.
        private async Task ResendActiveTickers()
        {
            foreach (var t in regionTickers.Where(t => t.IsActive && !string.IsNullOrWhiteSpace(t.Text)))
                await SendTicker(t);
        }

        // === Panel yerleşimi (operatör özelleştirmesi: sıra, boyut, gizlilik kaydedilir) ===
        private static Dictionary<string, (int W, int H)> DefaultPanelSizes() => new()
        {
            ["locks"] = (2, 1),   // varsayılan olarak iki sütun genişliğinde
        };

        /// <summary>
        /// Panels missing from panelOrder get 99, so their CSS order places them after the listed
        /// ones.
        /// </summary>
        private int PanelOrd(string id) { var i = panelOrder.IndexOf(id); return i >= 0 ? i : 99; }
        // Panelin CSS grid genişliği+yüksekliği (col-span×row-span); kayıt yoksa 1x1
        private (int W, int H) PanelDim(string id) => panelSize.TryGetValue(id, out var s) ? s : (1, 1);
        private string PanelSlot(string id)
        {
            var (w, h) = PanelDim(id);
            var s = $"order:{PanelOrd(id)};grid-column:span {w};grid-row:span {h}";
            // While the layout is being edited, hidden panels stay faded but visible so they can
            // be unhidden; otherwise they are not displayed.
            if (panelHidden.Contains(id)) s += layoutEdit ? ";opacity:.35" : ";display:none";
            return s;
        }
        // Panel genişliği: her panel için tek tık genişlik toggle'ı (1 col ⇄ 2 cols)
        private async Task TogglePanelW(string id)
        {
            var (w, h) = PanelDim(id);
            // A width of 1 becomes 2, and any other stored width becomes 1; TogglePanelH handles
            // height the same way.
            panelSize[id] = (w == 1 ? 2 : 1, h);
            await SavePanelLayout();
        }
        // Panel yüksekliği: her panel için tek tık yükseklik toggle'ı (1 row ⇄ 2 rows)
        private async Task TogglePanelH(string id)
        {
            var (w, h) = PanelDim(id);
            panelSize[id] = (w, h == 1 ? 2 : 1);
            await SavePanelLayout();
        }
        private async Task TogglePanelHidden(string id)
        {
            // Remove returns false when the id is absent, so this one line toggles membership.
            if (!panelHidden.Remove(id)) panelHidden.Add(id);
            await SavePanelLayout();
        }
        /// <summary>
        /// Entering or leaving edit mode drops any drag in progress.
        /// </summary>
        private void ToggleLayoutEdit() { layoutEdit = !layoutEdit; panelDragId = null; panelDragOver = null; }
        // Sürükle-bırak ile yeniden sıralama (HTML5 draggable) — üzerine bırakılan panelin YERİNE takılır
        private void PanelDragStart(string id) => panelDragId = id;
        private void PanelDragEnd() { panelDragId = null; panelDragOver = null; }
        private async Task PanelDrop(string targetPanelId)
        {
            // Drag state is cleared first, so an ignored drop leaves no stale highlight.
            var src = panelDragId; panelDragId = null; panelDragOver = null;
            if (src is null || src == targetPanelId) return;
            panelOrder.Remove(src);
            // The source is removed first and then inserted at the target's index, so it takes the
            // target's place and pushes the target one step back. For example, dropping d on b in
            // [a,b,c,d] gives [a,d,b,c]. An unknown target puts the source at the end.
            var idx = panelOrder.IndexOf(targetPanelId); if (idx < 0) idx = panelOrder.Count;
            panelOrder.Insert(idx, src);
            await SavePanelLayout();
        }
        private async Task ResetPanelOrder()
        {
            // A copy of DefaultPanelOrder is used, so later reordering leaves the default
            // untouched.
            panelOrder = new(DefaultPanelOrder);
            panelSize  = DefaultPanelSizes();
            panelHidden.Clear(); await SavePanelLayout();
        }
        private string LayoutOrderStr()  => string.Join(",", panelOrder);
        /// <summary>
        /// Sizes are saved as "id:WxH" pairs, for example "locks:2x1"; the order and hidden lists
        /// are plain comma-joined ids.
        /// </summary>
        private string LayoutSizeStr()   => string.Join(",", panelSize.Select(kv => $"{kv.Key}:{kv.Value.W}x{kv.Value.H}"));
        private string LayoutHiddenStr() => string.Join(",", panelHidden);
        private async Task SavePanelLayout()
        {
            try
            {
                // All three keys are upserted and then saved with one SaveChangesAsync. If this
                // fails, a warning is logged with a five-minute TimeSpan argument, and the
                // in-memory layout keeps its changes.
                await UpsertUiAsync(UiKeyOrder,  LayoutOrderStr());
                await UpsertUiAsync(UiKeySize,   LayoutSizeStr());
                await UpsertUiAsync(UiKeyHidden, LayoutHiddenStr());
                await Db.SaveChangesAsync();
            }
            catch (Exception ex) { SysLog.Warn(SystemLogCategory.General, "log.ui_layout_save_fail", ex.Message, TimeSpan.FromMinutes(5)); }
        }
    }
}
