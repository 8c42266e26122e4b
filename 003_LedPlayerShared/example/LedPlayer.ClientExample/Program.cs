using LedPlayer.Shared;

// The host app's part of driving a LedPlayMeter server with LedPlayMeterClient:
//   dotnet run --project 003_LedPlayerShared/example/LedPlayer.ClientExample -- <serverUrl> <pairingCode> [playlistId]
// The pairing code is the six digits the server's /mobile page shows (valid 5 minutes, single use).

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: LedPlayer.ClientExample <serverUrl> <pairingCode> [playlistId]");
    return 2;
}
var serverUrl = args[0].TrimEnd('/');
var code = args[1];
int? playlistArg = args.Length > 2 && int.TryParse(args[2], out var pid) ? pid : null;

using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

// 1. Discovery: is this a LedPlayMeter server?
var hello = await LedPlayMeterClient.HelloAsync(http, serverUrl);
if (hello is null)
{
    Console.WriteLine($"hello: {serverUrl} is not a reachable LedPlayMeter server");
    return 1;
}
Console.WriteLine($"hello: {hello.App} {hello.Version} on {hello.ServerName}, {hello.Displays} display(s)");

// 2. Pairing: the code buys a device id and a shared secret; the host app keeps them.
IConnectionStore store = new InMemoryConnectionStore("ClientExample", "console");
var pair = await LedPlayMeterClient.PairAsync(http, serverUrl, code, store.DeviceName, store.Platform);
if (pair is null)
{
    Console.WriteLine("pair: refused (wrong, expired or already used code)");
    return 1;
}
await store.SaveAsync(new StoredConnection(serverUrl, pair.DeviceId, pair.Secret, pair.ServerName));
Console.WriteLine($"pair: device #{pair.DeviceId} on {pair.ServerName} {pair.Version}, connection saved");

// 3. Signed control through the stored connection; a learned backup URL is stored too.
var conn = (await store.LoadAsync())!;
await using var client = new LedPlayMeterClient(http);
client.UseConnection(conn.BaseUrl, conn.DeviceId, conn.Secret, conn.PeerUrl);
client.LinkChanged += s => Console.WriteLine($"event link: {s}");
client.StatusChanged += s => Console.WriteLine($"event status: {Describe(s)}");
client.ServerSwitched += onPeer => Console.WriteLine($"event switched: now on {(onPeer ? "backup" : "primary")} {client.BaseUrl}");
client.PeerLearned += peer =>
{
    Console.WriteLine($"event peer: backup at {peer}");
    _ = store.SaveAsync(conn with { PeerUrl = peer });
};

var boot = await client.BootstrapAsync();
if (!boot.Ok || boot.Value is null)
{
    Console.WriteLine($"bootstrap: failed ({boot.Error})");
    return 1;
}
var b = boot.Value;
Console.WriteLine($"bootstrap: {b.ServerName} {b.Version}, multi-region {b.MultiRegion}, default display {b.DefaultDisplayId?.ToString() ?? "-"}");
foreach (var d in b.Displays)
    Console.WriteLine($"  display #{d.Id} {d.Name} ({d.Kind}, {d.TotalCabinets} cabinets, {d.BrightnessPct}%)");
foreach (var p in b.Playlists)
    Console.WriteLine($"  playlist #{p.Id} {p.Name} ({p.ItemCount} item(s){(p.IsQuickAction ? ", quick action" : "")})");
Console.WriteLine($"  {b.Tickers.Count} ticker(s), {b.MatchTimers.Count} match timer(s)");

var status = await client.StatusAsync();
Console.WriteLine(status.Ok ? $"status: {Describe(status.Value!)}" : $"status: failed ({status.Error})");

// The stream: a signed hub handshake, then Status pushes (or 2 s polling when the hub is down).
await client.StartStreamAsync();

var playlistId = playlistArg ?? b.Playlists.FirstOrDefault(p => !p.IsQuickAction)?.Id;
if (playlistId is null)
    Console.WriteLine("play: no playlist on the server (create one with a scene in the panel)");
else
{
    var play = await client.PlayAsync(b.DefaultDisplayId, playlistId.Value);
    Console.WriteLine(play.Ok ? $"play: playlist #{playlistId} started"
        : play.Error == ApiError.PlayerOffline ? $"play: 409 PlayerOffline (no /player page is connected for the display)"
        : $"play: failed ({play.Error})");
}

await Task.Delay(TimeSpan.FromSeconds(5));    // let a few stream events arrive
await client.StopStreamAsync();
return 0;

static string Describe(ControlStatusDto s)
{
    var displays = s.Displays.Count == 0 ? "no display state"
        : string.Join("; ", s.Displays.Select(d =>
            $"#{d.DisplayId} {(d.Online ? "online" : "offline")}, " +
            (d.PlaylistName is null ? "idle" : $"{d.PlaylistName} {d.Index + 1}/{d.Size}{(d.IsPaused ? " paused" : "")}")));
    return $"player {(s.AnyPlayerOnline ? "online" : "offline")}, {displays}" +
           (s.PeerUrl is null ? "" : $", backup {s.PeerUrl}") + (s.TakenOver ? ", backup has taken over" : "");
}
