/*
 * Sends playout commands and content notifications to players over a SignalR hub. Most methods
 * first write a system-log entry whose detail names the target display, an optional item name and
 * the command source, then send a named message. A null display id targets the shared "players"
 * group, and a number targets that display's group. Some messages carry a UTC millisecond
 * timestamp from NowMs. Player state is read only to decide whether a playlist change gets a log
 * entry.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.AspNetCore.SignalR;

namespace LedPlayer.Web.Services;

/// <summary>
/// Panel'in oynatıcıya gönderdiği komutlar.
///
/// Her gönderim "sistem günlüğü"ne de düşer (info/warn/debug): hangi kata
/// ne gittiği ve komutun kaynağı aynı ekranda okunur.
/// </summary>
public class PlayoutCommands
{
    /// <summary>Günlük detayında komutun kaynağını belirtmek için sabitler.</summary>
    public const string SrcPanel = "panel";
    /// <summary>
    /// Callers pass these as src, and they appear verbatim after "kaynak:" in the log detail.
    /// </summary>
    public const string SrcMobile = "mobil kumanda";
    public const string SrcScheduler = "zamanlayıcı";

    /// <summary>
    /// A hub context lets this service send to groups from outside a hub method.
    /// </summary>
    private readonly IHubContext<PlayerHub> _hub;
    private readonly SystemLogService _syslog;
    /// <summary>
    /// Only IsOnAir reads this, so only PlaylistChanged logging depends on it.
    /// </summary>
    private readonly PlayerStateService _state;

    public const int SafeEditLeadSeconds = 5;

    public PlayoutCommands(IHubContext<PlayerHub> hub, SystemLogService syslog, PlayerStateService state)
    {
        _hub = hub;
        _syslog = syslog;
        _state = state;
    }

    /// <summary>"Yayın listesi · kat #2 · kaynak: panel"</summary>
    private static string Detail(int? displayId, string? name, string src)
    {
        // For example, displayId 2, name "Liste" and src "panel" give "Liste · kat #2 · kaynak:
        // panel", while a null displayId gives "tüm katlar".
        var dest = displayId is { } d ? $"kat #{d}" : "tüm katlar";
        // A null or whitespace name drops the name segment, leaving "kat #2 · kaynak: panel".
        return string.IsNullOrWhiteSpace(name) ? $"{dest} · kaynak: {src}" : $"{name} · {dest} · kaynak: {src}";
    }

    /// <summary>Komutlarla gönderilen zaman damgası (UTC ms).</summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Komut hangi SignalR grubuna gider.</summary>
    public static string GroupFor(int? displayId) =>
        displayId is { } id ? PlayerHub.DisplayGroup(id) : "players";

    /// <summary>
    /// With a null display id, the command reaches every member of the "players" group and not just
    /// one display.
    /// </summary>
    private IClientProxy To(int? displayId) => _hub.Clients.Group(GroupFor(displayId));

    public Task LoadPlaylist(int? displayId, int playlistId, string? name = null, string src = SrcPanel)
    {
        // Without a name, the log shows the id, for example "#12" for playlist 12. The message
        // carries the id and the current UTC ms timestamp.
        _syslog.Info(SystemLogCategory.Sync, "log.play_started", Detail(displayId, name ?? $"#{playlistId}", src));
        return To(displayId).SendAsync("LoadPlaylist", playlistId, NowMs());
    }

    public Task PreloadPlaylist(int? displayId, int playlistId, string? name = null, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Sync, "log.play_cued", Detail(displayId, name ?? $"#{playlistId}", src));
        // Unlike LoadPlaylist, this sends no timestamp.
        return To(displayId).SendAsync("PreloadPlaylist", playlistId);
    }

    public Task TakePlaylist(int? displayId, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Sync, "log.play_take", Detail(displayId, null, src));
        // Carries only a timestamp and no playlist id.
        return To(displayId).SendAsync("TakePlaylist", NowMs());
    }

    public Task TriggerQuickAction(int? displayId, int playlistId, string? name = null, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Sync, "log.quick_action", Detail(displayId, name ?? $"#{playlistId}", src));
        return To(displayId).SendAsync("TriggerQuickAction", playlistId, NowMs());
    }

    public Task EndQuickAction(int? displayId, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Sync, "log.quick_action_end", Detail(displayId, null, src));
        // Carries no arguments and no playlist id.
        return To(displayId).SendAsync("EndQuickAction");
    }

    public Task Pause(int? displayId, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Sync, "log.play_paused", Detail(displayId, null, src));
        return To(displayId).SendAsync("Pause");
    }

    public Task Resume(int? displayId, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Sync, "log.play_resumed", Detail(displayId, null, src));
        return To(displayId).SendAsync("Resume");
    }

    /// <summary>Oynatmayı durdurur ve bu kattaki bantları da gizler.</summary>
    public async Task Stop(int? displayId, string src = SrcPanel)
    {
        // Logged at warn level, while the other playback commands log at info.
        _syslog.Warn(SystemLogCategory.Sync, "log.play_stopped", Detail(displayId, null, src));
        // Awaited in sequence, so Stop is sent before HideAllTickers to the same group.
        await To(displayId).SendAsync("Stop");
        await To(displayId).SendAsync("HideAllTickers");
    }

    /// <summary>Kat başına parlaklık (0..1).</summary>
    public Task SetBrightness(int displayId, double value, string src = SrcPanel)
    {
        // Value 0.75 formats as "%75". The detail is built inline here, not through Detail,
        // because displayId is never null for this method.
        _syslog.Log(SystemLogCategory.Sync, SystemLogLevel.Debug, "log.brightness",
            $"%{value * 100:0} · kat #{displayId} · kaynak: {src}", TimeSpan.FromSeconds(10));
        // Takes a non-nullable display id, so brightness is never broadcast to all players.
        return _hub.Clients.Group(PlayerHub.DisplayGroup(displayId)).SendAsync("SetBrightness", value);
    }

    public Task ShowTicker(int? displayId, TickerPreset t, string src = SrcPanel)
    {
        _syslog.Log(SystemLogCategory.Ticker, SystemLogLevel.Debug, "log.ticker_shown",
            $"#{t.Id} \"{Trim(t.Text)}\" · {Detail(displayId, null, src)}", TimeSpan.FromSeconds(30));
        // The preset fields go as positional arguments, so their order must match what the
        // receiver expects.
        return To(displayId).SendAsync("ShowTicker", t.Id, t.Text, t.Speed, t.SegmentIndex, t.PauseUnder);
    }

    public Task HideTicker(int? displayId, int tickerId, string src = SrcPanel)
    {
        _syslog.Info(SystemLogCategory.Ticker, "log.ticker_hidden", $"#{tickerId} · {Detail(displayId, null, src)}");
        return To(displayId).SendAsync("HideTicker", tickerId);
    }

    /// <summary>Günlükte bant metni kalabalık yapmasın diye kesilir.</summary>
    internal static string Trim(string? text, int max = 60)
    {
        // Line breaks become spaces before trimming. A 70-character text becomes its first 60
        // characters plus "…", and null becomes an empty string.
        text = (text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return text.Length <= max ? text : text[..max] + "…";
    }

    /// <summary>
    /// Always goes to all players, with no log entry.
    /// </summary>
    public Task LocksChanged() =>
        _hub.Clients.Group("players").SendAsync("LocksChanged");

    /// <summary>Bir medya dosyası yenilendiğinde tüm oynatıcılara bildirilir.</summary>
    public Task MediaRefreshed(int mediaAssetId) =>
        _hub.Clients.Group("players").SendAsync("MediaRefreshed", mediaAssetId);

    /// <summary>Şu an bu listeyi yayında oynatan bir oynatıcı var mı?</summary>
    private bool IsOnAir(int playlistId) =>
        _state.States.Values.Any(s => s.PlaylistId == playlistId);

    /// <summary>Liste değişikliğini tüm oynatıcılara bildirir.</summary>
    public Task PlaylistChanged(int playlistId, string? name = null)
    {
        // Yalnız canlıysa not düş — yayınlanmayan listeler günlükte
        // gürültü olmasın.
        if (IsOnAir(playlistId))
            _syslog.Log(SystemLogCategory.Content, SystemLogLevel.Debug, "log.playlist_hot_update",
                (name ?? $"#{playlistId}") + " · yayındaki kopya bir sonraki sahnede güncellenir",
                TimeSpan.FromSeconds(20));
        // The message is sent whether or not the playlist is on air. Only the log entry depends on
        // IsOnAir.
        return _hub.Clients.Group("players").SendAsync("PlaylistChanged", playlistId);
    }

    /// <summary>Sahne değişikliğini tüm oynatıcılara bildirir.</summary>
    public Task SceneChanged(int sceneId, string? name = null)
    {
        _syslog.Log(SystemLogCategory.Content, SystemLogLevel.Debug, "log.scene_hot_update",
            (name ?? $"#{sceneId}") + " · yayındaysa bir sonraki turda geçerli",
            TimeSpan.FromSeconds(20));
        // Logged unconditionally, unlike PlaylistChanged, because no on-air check is made for
        // scenes.
        return _hub.Clients.Group("players").SendAsync("SceneChanged", sceneId);
    }

    /// <summary>
    /// Aktif ve metni dolu bantları oynatıcıya yeniden gönderir.
    /// </summary>
    public async Task ResendActiveTickers(int? displayId, IEnumerable<TickerPreset> presets)
    {
        // Skips inactive presets and ones with blank text. Each is sent in turn with the default
        // panel source.
        foreach (var t in presets.Where(t => t.IsActive && !string.IsNullOrWhiteSpace(t.Text)))
            await ShowTicker(displayId, t);
    }
}
