/*
 * Connects a SignalR client to the player hub, registers it as one display, and turns each handled
 * hub call into a short text line on a channel. WaitForAsync reads that channel in arrival order
 * until the wanted line appears. Handlers are attached in the constructor, before StartAsync opens
 * the connection, so no message is missed.
 */
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;

namespace LedPlayer.Tests;

/// <summary>
/// Stands in for the /player page on one display: registers through the player hub and records the
/// commands it is sent ("LoadPlaylist 3", "Pause", "SetBrightness 0.7", …).
/// </summary>
public sealed class TestPlayer : IAsyncDisposable
{
    /// <summary>
    /// Unbounded, so TryWrite from hub callbacks never blocks or fails.
    /// </summary>
    private readonly Channel<string> _got = Channel.CreateUnbounded<string>();

    public HubConnection Hub { get; }

    private TestPlayer(HubConnection hub)
    {
        Hub = hub;
        void Rec(string s) => _got.Writer.TryWrite(s);
        // The long argument is ignored; only the playlist id is recorded.
        hub.On<int, long>("LoadPlaylist", (id, _) => Rec($"LoadPlaylist {id}"));
        hub.On<int>("PreloadPlaylist", id => Rec($"PreloadPlaylist {id}"));
        hub.On<long>("TakePlaylist", _ => Rec("TakePlaylist"));
        hub.On<int, long>("TriggerQuickAction", (id, _) => Rec($"TriggerQuickAction {id}"));
        // "0.##" turns 0.7 into "SetBrightness 0.7" and 1.0 into "SetBrightness 1".
        hub.On<double>("SetBrightness", v => Rec($"SetBrightness {v:0.##}"));
        // Only the ticker text is recorded.
        hub.On<int, string, int, int, bool>("ShowTicker", (_, text, _, _, _) => Rec($"ShowTicker {text}"));
        foreach (var name in new[] { "PlaylistChanged", "SceneChanged", "HideTicker" })
            hub.On<int>(name, id => Rec($"{name} {id}"));
        foreach (var name in new[] { "EndQuickAction", "Pause", "Resume", "Stop", "ShowCabinetTest", "LocksChanged" })
            hub.On(name, () => Rec(name));
    }

    public static async Task<TestPlayer> StartAsync(LedPlayerFactory app, int displayId)
    {
        var player = new TestPlayer(app.PlayerHub());
        await player.Hub.StartAsync();
        await player.Hub.InvokeAsync("RegisterAsPlayer", displayId);
        return player;
    }

    /// <summary>Waits for <paramref name="command"/>, skipping whatever else came first.</summary>
    public async Task WaitForAsync(string command)
    {
        // One 10-second deadline covers all reads, not each read separately.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Every line read is consumed, so skipped commands are gone for later waits as well.
        try { while (await _got.Reader.ReadAsync(timeout.Token) != command) { } }
        catch (OperationCanceledException) { Xunit.Assert.Fail($"The player was not sent \"{command}\"."); }
    }

    public ValueTask DisposeAsync() => Hub.DisposeAsync();
}
