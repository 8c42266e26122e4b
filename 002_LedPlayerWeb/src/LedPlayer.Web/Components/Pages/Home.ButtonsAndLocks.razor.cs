/*
 * Stores key/value UI settings, restores the dashboard panel layout, renders the layout-edit
 * controls and manages panel locks for the Home page. Layout restore tries the UiSettings rows
 * first and falls back to lpLayout.get only when none exist. The order arrows and drag handle are
 * produced only while layoutEdit is on, and they read shared state such as panelDragOver and
 * panelHidden. Each lock handler loads the tracked row with FindAsync, changes it and saves it. It
 * then refreshes or patches allLocks and ends in BroadcastAndFlash, which notifies through
 * Cmd.LocksChanged and briefly marks the lock as saved.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Shared;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

public partial class Home : ComponentBase, IDisposable
{
    // UiSetting dictionary — tek bir KEY/VALUE tablo, çok yerde benzer kalıp tekrarlanmasını önler.
    async Task UpsertUiAsync(string key, string value)
    {
        // Only stages the change: nothing here calls SaveChangesAsync, so the caller has to save
        // afterwards for the value to persist. If several rows share a key, only the first one
        // found is updated.
        var row = await Db.UiSettings.FirstOrDefaultAsync(u => u.Key == key);
        if (row is null)
        {
            Db.UiSettings.Add(new UiSetting { Key = key, Value = value });
        }
        else
        {
            row.Value = value;
        }
    }

    // UI_Setting'deki kaydedilmiş panel yerleşimini (sıra/genişlik/gizli) tek sorguda yükler.
    async Task<bool> LoadPanelLayoutFromDbAsync()
    {
        // ToDictionaryAsync throws on a duplicate key, and RestorePanelLayout's catch then treats
        // the load as failed. Any of the three keys that has no row comes through as null from
        // GetValueOrDefault.
        var rows = await Db.UiSettings.AsNoTracking()
            .Where(u => u.Key == UiKeyOrder || u.Key == UiKeySize || u.Key == UiKeyHidden)
            .ToDictionaryAsync(u => u.Key, u => u.Value);
        // No stored rows returns false, which makes the caller fall back to the browser-side
        // values.
        if (rows.Count == 0)
        {
            return false;
        }
        ApplyLayoutStrings(rows.GetValueOrDefault(UiKeyOrder), rows.GetValueOrDefault(UiKeySize), rows.GetValueOrDefault(UiKeyHidden));
        return true;
    }

    // Restore the dashboard panel order/size/hidden state — DB'den (UiSetting) veya tarayıcıdaki localStorage'dan.
    async Task RestorePanelLayout()
    {
        var restored = false;
        // Any exception counts as "not restored" rather than breaking page load.
        try { restored = await LoadPanelLayoutFromDbAsync(); } catch { }
        if (!restored)
        {
            try
            {
                // The three reads run one after another, and a failure in any of them skips
                // ApplyLayoutStrings entirely, leaving the current layout unchanged.
                var order = await JS.InvokeAsync<string?>("lpLayout.get", UiKeyOrder);
                var size = await JS.InvokeAsync<string?>("lpLayout.get", UiKeySize);
                var hidden = await JS.InvokeAsync<string?>("lpLayout.get", UiKeyHidden);
                ApplyLayoutStrings(order, size, hidden);
            }
            catch { }
        }
    }

    /// <summary>
    /// Arrows appear only in layout-edit mode and only when there is something to swap with,
    /// meaning at least two playlists.
    /// </summary>
    RenderFragment? ButtonOrderArrows(List<Playlist> list, Playlist p)
        => layoutEdit && list.Count > 1 ? RenderOrderArrows(list, p) : null;

    static string? ValidColor(Playlist p)
    {
        var c = p.ButtonColor;
        // Accepts only a 7-character value starting with '#', such as "#1E40AF". "#FFF" or an
        // empty value returns null, so no custom colour is applied. The hex digits are not checked
        // here; ContrastOn's catch covers bad digits.
        return string.IsNullOrWhiteSpace(c) || c.Length != 7 || c[0] != '#' ? null : c;
    }

    static string? ButtonStyle(Playlist p)
    {
        var c = ValidColor(p);
        // A null result leaves the button without a style attribute, so it keeps its default theme
        // colours.
        return c is null ? null : $"background:{c};color:{ContrastOn(c)}";
    }

    /// <summary>
    /// Dark text means the colour is light, so the badge gets a dark translucent tint; otherwise it
    /// gets a light one.
    /// </summary>
    static string BadgeTint(string hex) => ContrastOn(hex) == "#111827" ? "rgba(17,24,39,.14)" : "rgba(255,255,255,.22)";

    /// <summary>
    /// Longer names get smaller text: a 20-character name gives "11px", a 40-character name gives
    /// "10px" and a 16-character name stays "12.5px".
    /// </summary>
    static string ShortcutNameSize(string name) => name.Length > 34 ? "10px" : name.Length > 16 ? "11px" : "12.5px";

    /// <summary>Koyu/açık ton seç — rozet okunaklı kalsın diye.</summary>
    static string ContrastOn(string hex)
    {
        // Uses weighted brightness with green counting most. For "#1E40AF" (30, 64, 175) the sum
        // is about 66.5, which is at most 150, so light text "#f8fafc" is chosen. For "#FFD700" it
        // is about 202.5, which gives dark "#111827". Unparsable digits also fall back to light
        // text.
        try
        {
            var r = Convert.ToInt32(hex[1..3], 16);
            var g = Convert.ToInt32(hex[3..5], 16);
            var b = Convert.ToInt32(hex[5..7], 16);
            var lum = 0.299 * r + 0.587 * g + 0.114 * b;
            return lum > 150 ? "#111827" : "#f8fafc";
        }
        catch { return "#f8fafc"; }
    }

    /// <summary>
    /// The sequence numbers are fixed constants so the renderer can diff this fragment between
    /// renders.
    /// </summary>
    RenderFragment RenderOrderArrows(List<Playlist> list, Playlist p) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "absolute top-1 end-1 z-40 flex items-center gap-0.5");

        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        builder.AddAttribute(4, "class", "lp-btn lp-btn-outline !px-1 !py-0 bg-surface-container disabled:opacity-30");
        // The first item cannot move back and the last cannot move forward, matching the range
        // check in MoveButton.
        builder.AddAttribute(5, "disabled", list.IndexOf(p) <= 0);
        builder.AddAttribute(6, "title", L.T("home.btn_move_up"));
        builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveButton(list, p, -1)));
        // Stops the click from bubbling to the element this overlay sits on, so pressing an arrow
        // only reorders.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.AddMarkupContent(9, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_back</span>");
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n        ");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "lp-btn lp-btn-outline !px-1 !py-0 bg-surface-container disabled:opacity-30");
        builder.AddAttribute(14, "disabled", list.IndexOf(p) >= list.Count - 1);
        builder.AddAttribute(15, "title", L.T("home.btn_move_down"));
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MoveButton(list, p, +1)));
        builder.AddEventStopPropagationAttribute(17, "onclick", true);
        builder.AddMarkupContent(18, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">arrow_forward</span>");
        builder.CloseElement();

        builder.CloseElement();
    };

    async Task MoveButton(List<Playlist> list, Playlist p, int dir)
    {
        // An item not in the list (index -1), or a move past either end, does nothing.
        var i = list.IndexOf(p);
        var j = i + dir;
        if (i < 0 || j < 0 || j >= list.Count)
        {
            return;
        }

        // Swaps in a copy and then renumbers every entry 0..n-1 instead of only the two swapped
        // ones, which also closes gaps or duplicates in PanelOrder. Example: [A, B, C] with C
        // moved by -1 becomes [A, C, B] with orders 0, 1, 2.
        var ordered = new List<Playlist>(list);
        (ordered[i], ordered[j]) = (ordered[j], ordered[i]);
        for (var k = 0; k < ordered.Count; k++)
        {
            var t = await Db.Playlists.FindAsync(ordered[k].Id);
            if (t is not null)
            {
                t.PanelOrder = k;
            }
            // Updates the in-memory item as well as the tracked row, so the sort below sees the
            // new order without a reload.
            ordered[k].PanelOrder = k;
        }
        // A single save covers all renumbered rows.
        await Db.SaveChangesAsync();
        // Rebuilds playlists sorted by PanelOrder, with Name breaking ties.
        playlists = [.. playlists.OrderBy(x => x.PanelOrder).ThenBy(x => x.Name)];
    }

    RenderFragment? PanelDragHandle(string id)
        => layoutEdit ? RenderDragHandle(id) : null;

    RenderFragment RenderDragHandle(string id) => builder =>
    {
        builder.OpenElement(0, "div");
        // The panel currently dragged over gets a tertiary highlight; the others show the plain
        // edit-mode ring.
        builder.AddAttribute(1, "class", "absolute inset-0 z-30 rounded-xl cursor-move flex items-start justify-end p-sm transition-colors " + (panelDragOver == id ? "ring-2 ring-tertiary bg-tertiary/15" : "ring-2 ring-primary/50 bg-primary/5"));
        builder.AddAttribute(2, "draggable", "true");
        builder.AddAttribute(3, "ondragstart", EventCallback.Factory.Create<DragEventArgs>(this, () => PanelDragStart(id)));
        builder.AddAttribute(4, "ondragend", EventCallback.Factory.Create<DragEventArgs>(this, PanelDragEnd));
        // Records the hover target, which drives the highlight above on the next render.
        builder.AddAttribute(5, "ondragenter", EventCallback.Factory.Create<DragEventArgs>(this, () => { panelDragOver = id; }));
        // Cancelling dragover is what lets the browser accept a drop on this element under HTML
        // drag and drop.
        builder.AddEventPreventDefaultAttribute(6, "ondragover", true);
        builder.AddAttribute(7, "ondrop", EventCallback.Factory.Create<DragEventArgs>(this, () => PanelDrop(id)));
        // Also cancels the browser's default drop handling so only PanelDrop reacts.
        builder.AddEventPreventDefaultAttribute(8, "ondrop", true);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "flex items-center gap-0.5");

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "lp-btn lp-btn-outline !px-1 !py-0 bg-surface-container");
        // Item2 of PanelDim drives the vertical toggle and Item1 drives the horizontal one. A
        // value of 2 shows the button highlighted with the "shrink" title; any other value shows
        // the "grow" title.
        builder.AddAttribute(14, "style", PanelDim(id).Item2 == 2 ? "color:rgb(var(--tertiary));border-color:rgb(var(--tertiary) / .6)" : null);
        builder.AddAttribute(15, "title", PanelDim(id).Item2 == 2 ? L.T("home.layout_shrink_h") : L.T("home.layout_grow_h"));
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePanelH(id)));
        builder.AddEventStopPropagationAttribute(17, "onclick", true);
        builder.AddMarkupContent(18, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">swap_vert</span>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n            ");

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "button");
        builder.AddAttribute(22, "class", "lp-btn lp-btn-outline !px-1 !py-0 bg-surface-container");
        builder.AddAttribute(23, "style", PanelDim(id).Item1 == 2 ? "color:rgb(var(--tertiary));border-color:rgb(var(--tertiary) / .6)" : null);
        builder.AddAttribute(24, "title", PanelDim(id).Item1 == 2 ? L.T("home.layout_shrink_w") : L.T("home.layout_grow_w"));
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePanelW(id)));
        builder.AddEventStopPropagationAttribute(26, "onclick", true);
        builder.AddMarkupContent(27, "<span class=\"material-symbols-outlined\" style=\"font-size:16px\">swap_horiz</span>");
        builder.CloseElement();
        builder.AddMarkupContent(28, "\n            ");

        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "type", "button");
        builder.AddAttribute(31, "class", "lp-btn lp-btn-outline !px-1 !py-0 bg-surface-container");
        // Hidden panels show the error colour, the "show" title and the visibility_off icon, so
        // the toggle reflects its current state.
        builder.AddAttribute(32, "style", panelHidden.Contains(id) ? "color:rgb(var(--error));border-color:rgb(var(--error) / .6)" : null);
        builder.AddAttribute(33, "title", panelHidden.Contains(id) ? L.T("home.layout_show") : L.T("home.layout_hide"));
        builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TogglePanelHidden(id)));
        builder.AddEventStopPropagationAttribute(35, "onclick", true);
        builder.OpenElement(36, "span");
        builder.AddAttribute(37, "class", "material-symbols-outlined");
        builder.AddAttribute(38, "style", "font-size:16px");
        builder.AddContent(39, panelHidden.Contains(id) ? "visibility_off" : "visibility");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n            ");

        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "material-symbols-outlined text-primary bg-surface-container rounded px-1 select-none");
        builder.AddAttribute(43, "style", "font-size:20px");
        builder.AddAttribute(44, "title", L.T("home.layout_drag"));
        builder.AddContent(45, "drag_indicator");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    };

    async Task ReloadLocks()
    {
        // Read without tracking and ordered by PerimeterConfigId, then StartCabinet. Editing these
        // objects does not save anything, so handlers change the tracked row from FindAsync and
        // patch or reload this list separately.
        allLocks = await Db.PanelLocks.AsNoTracking()
            .OrderBy(l => l.PerimeterConfigId).ThenBy(l => l.StartCabinet)
            .ToListAsync();
    }

    /// <summary>Çalışan maç sayacı için anlık toplam (birikmiş süre + çalışıyorsa geçen süre).</summary>
    string MatchDisplay(PanelLock l)
    {
        // Total elapsed time is the stored seconds plus the whole seconds since MatchRunningSince
        // while running. Example: start 2700, accumulated 600 and running for 30 s gives 630.
        // Counting up shows 55:30 and counting down shows 34:30. Minutes are not capped, so 6000 s
        // shows "100:00".
        var total = l.MatchAccumulatedSeconds;
        if (l.MatchRunningSince is { } since)
        {
            var live = (int)Math.Max(0, (DateTimeOffset.UtcNow - since).TotalSeconds);
            total += live;
        }
        var show = l.MatchDirection == MatchTimerDirection.CountDown
            ? Math.Max(0, l.MatchStartSeconds - total)
            : l.MatchStartSeconds + total;
        if (show < 0) { show = 0; }
        return $"{show / 60:00}:{show % 60:00}";
    }

    string ClockDisplay(PanelLock l)
    {
        // ClockFormat is used as a .NET date format string on the local time of the running
        // process; an invalid format throws and falls back to "HH:mm".
        var format = string.IsNullOrWhiteSpace(l.ClockFormat) ? "HH:mm" : l.ClockFormat;
        try { return DateTime.Now.ToString(format); }
        catch { return DateTime.Now.ToString("HH:mm"); }
    }

    void OpenLockSettings(PanelLock l)
    {
        // Setting lockSettingsId marks which lock the form edits. The start value is split for the
        // form fields, so 125 s becomes "2" and "5".
        lockSettingsId = l.Id;
        lockFormName = l.Name;
        lockFormMin = (l.MatchStartSeconds / 60).ToString();
        lockFormSec = (l.MatchStartSeconds % 60).ToString();
    }

    /// <summary>
    /// Clears only the id; the form fields keep their values until the next OpenLockSettings.
    /// </summary>
    void CancelLockSettings() => lockSettingsId = null;

    async Task SaveLockSettings()
    {
        // Does nothing when no lock is selected. If the lock has since been deleted, the form just
        // closes.
        if (lockSettingsId is not { } id) { return; }
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is null) { lockSettingsId = null; return; }

        // A blank name keeps the existing one.
        if (!string.IsNullOrWhiteSpace(lockFormName)) { l.Name = lockFormName.Trim(); }
        if (l.Kind == PanelLockKind.MatchTimer)
        {
            // An unparsable or negative field counts as 0, so minutes "45" and seconds "abc" give
            // 2700. Saving also stops the clock and clears its elapsed time, so it restarts from
            // the new start value.
            l.MatchStartSeconds = (int.TryParse(lockFormMin, out var mi) ? Math.Max(0, mi) : 0) * 60
                                  + (int.TryParse(lockFormSec, out var si) ? Math.Max(0, si) : 0);
            l.MatchAccumulatedSeconds = 0;
            l.MatchRunningSince = null;
        }
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playout, "log.lock_updated",
            $"#{l.Id} \"{l.Name}\" ({l.Kind})" + (l.Kind == PanelLockKind.MatchTimer ? $" · başlangıç {l.MatchStartSeconds / 60:00}:{l.MatchStartSeconds % 60:00}" : ""));
        // The form is closed before the reload and broadcast so the next render shows the
        // refreshed list.
        lockSettingsId = null;
        await ReloadLocks();
        await BroadcastAndFlash(id);
    }

    async Task DeleteLockFromSettings()
    {
        if (lockSettingsId is not { } id) { return; }
        // The name for the prompt comes from the cached list and is empty if the lock is missing
        // there.
        var name = allLocks.FirstOrDefault(x => x.Id == id)?.Name ?? "";
        // Declining the confirmation leaves the form open and changes nothing.
        if (!await confirm.ShowAsync(L.T("home.panel_delete_confirm").Replace("{name}", name),
                L.T("home.panel_delete"), danger: true)) { return; }
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is not null)
        {
            Db.PanelLocks.Remove(l);
            await Db.SaveChangesAsync();
            SysLog.Warn(SystemLogCategory.Playout, "log.lock_deleted", $"#{id} \"{l.Name}\" · kabin {l.StartCabinet}+{l.CabinetCount}");
        }
        // The form is closed even when the row was already gone. Cmd.LocksChanged is called
        // directly because there is no remaining lock to flash.
        lockSettingsId = null;
        await ReloadLocks();
        await Cmd.LocksChanged();
    }

    async Task UpdateLockText(int id, string newText)
    {
        var l = await Db.PanelLocks.FindAsync(id);
        // Only Text-kind locks accept text; any other id returns quietly.
        if (l is null || l.Kind != PanelLockKind.Text) { return; }
        l.Text = newText;
        await Db.SaveChangesAsync();
        var cachedLock = allLocks.FirstOrDefault(x => x.Id == id);
        // Patches the cached copy instead of reloading the whole list.
        if (cachedLock is not null) { cachedLock.Text = newText; }
        SysLog.Info(SystemLogCategory.Playout, "log.lock_text", $"#{id} \"{l.Name}\" → \"{PlayoutCommands.Trim(newText, 60)}\"");
        await BroadcastAndFlash(id);
    }

    async Task ToggleLockActive(int id, bool active)
    {
        // Only switching on requires a connected player; switching off is always allowed.
        // StateHasChanged makes the warning render at once.
        if (active && !PlayerConnected) { ShowPlayWarning(); StateHasChanged(); return; }
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is null) { return; }
        l.IsActive = active;
        await Db.SaveChangesAsync();
        var cachedLock = allLocks.FirstOrDefault(x => x.Id == id);
        if (cachedLock is not null) { cachedLock.IsActive = active; }
        SysLog.Log(SystemLogCategory.Playout, active ? SystemLogLevel.Success : SystemLogLevel.Warning,
            active ? "log.lock_on" : "log.lock_off", $"#{id} \"{l.Name}\" ({l.Kind}) · kabin {l.StartCabinet}+{l.CabinetCount}");
        await BroadcastAndFlash(id);
    }

    // ───────── MatchClock kontrolleri ─────────
    async Task MatchStart(int id)
    {
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is null || l.Kind != PanelLockKind.MatchTimer) { return; }
        // Starting an already running clock does nothing, so a double click cannot reset its start
        // instant.
        if (l.MatchRunningSince is not null) { return; }
        l.MatchRunningSince = DateTimeOffset.UtcNow;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playout, "log.match_clock_start", $"#{id} \"{l.Name}\"");
        await ReloadLocks();
        await BroadcastAndFlash(id);
    }

    async Task MatchPause(int id)
    {
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is null || l.Kind != PanelLockKind.MatchTimer) { return; }
        if (l.MatchRunningSince is not { } since) { return; }
        // Adds the whole seconds since the start to the accumulated total, dropping the fraction
        // (90.8 s adds 90), and stops the clock. The clamp at 0 guards against a start instant
        // that lies in the future.
        var sec = (int)Math.Max(0, (DateTimeOffset.UtcNow - since).TotalSeconds);
        l.MatchAccumulatedSeconds += sec;
        l.MatchRunningSince = null;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playout, "log.match_clock_pause", $"#{id} \"{l.Name}\" · {l.MatchAccumulatedSeconds / 60:00}:{l.MatchAccumulatedSeconds % 60:00}");
        await ReloadLocks();
        await BroadcastAndFlash(id);
    }

    async Task MatchReset(int id)
    {
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is null || l.Kind != PanelLockKind.MatchTimer) { return; }
        // Clears elapsed time and stops the clock, so the display returns to MatchStartSeconds.
        l.MatchAccumulatedSeconds = 0;
        l.MatchRunningSince = null;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playout, "log.match_clock_reset", $"#{id} \"{l.Name}\"");
        await ReloadLocks();
        await BroadcastAndFlash(id);
    }

    async Task MatchSet(int id, string mmss)
    {
        if (string.IsNullOrWhiteSpace(mmss)) { return; }
        var l = await Db.PanelLocks.FindAsync(id);
        if (l is null || l.Kind != PanelLockKind.MatchTimer) { return; }
        // Accepts "mm:ss" or plain seconds, and seconds above 59 are allowed, so "1:75" gives 135.
        // Any other shape, such as three parts, returns without change.
        var parts = mmss.Trim().Split(':');
        int total = 0;
        if (parts.Length == 2 && int.TryParse(parts[0], out var m) && int.TryParse(parts[1], out var s))
        {
            total = Math.Max(0, m * 60 + s);
        }
        else if (parts.Length == 1 && int.TryParse(parts[0], out var t))
        {
            total = Math.Max(0, t);
        }
        else { return; }

        // Works backwards from the wanted display value to the stored elapsed seconds. Counting
        // down from 2700, "30:00" stores 900, which displays 1800. Counting up from 0, "12:30"
        // stores 750. A count-up value below the start clamps to 0 and shows the start.
        if (l.MatchDirection == MatchTimerDirection.CountDown)
        {
            l.MatchAccumulatedSeconds = Math.Max(0, l.MatchStartSeconds - total);
        }
        else
        {
            l.MatchAccumulatedSeconds = Math.Max(0, total - l.MatchStartSeconds);
        }
        // Setting a value always leaves the clock stopped.
        l.MatchRunningSince = null;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Playout, "log.match_clock_set", $"#{id} \"{l.Name}\" → {mmss}");
        await ReloadLocks();
        await BroadcastAndFlash(id);
    }

    async Task BroadcastAndFlash(int id)
    {
        // Broadcasts the change first, then marks this lock as saved for 1.4 s. The reset runs off
        // the render thread, so it re-renders through InvokeAsync.
        await Cmd.LocksChanged();
        lockSavedId = id;
        StateHasChanged();
        _ = Task.Run(async () => { await Task.Delay(1400); lockSavedId = null; _ = InvokeAsync(StateHasChanged); });
    }

    void OnPlayerStateChanged()
    {
        // A change in connection state drops any preview override. Once connected, the launch
        // message, launching flag and play-warning flag are cleared.
        if (_prevPlayerConnected != PlayerConnected)
        {
            _prevPlayerConnected = PlayerConnected;
            _previewOverride = null;
        }
        if (PlayerConnected) { _launching = false; launchMsg = null; _playWarningShown = false; }
        // The state change can arrive from outside the render context, so the re-render goes
        // through InvokeAsync.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Re-renders so the translated texts follow the new culture.
    /// </summary>
    void OnCultureChanged() => _ = InvokeAsync(StateHasChanged);

}
