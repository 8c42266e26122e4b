namespace LedPlayer.Web.Components.Pages;

public partial class Home
{
    /// <summary>
    /// Applies a saved dashboard layout, in the form <c>SavePanelLayout</c> writes it:
    /// order "qa,shortcuts,…", sizes "locks:2x1,…", hidden "ticker,…". Unknown panels are
    /// dropped and panels missing from the saved order keep their default place at the end.
    /// </summary>
    private void ApplyLayoutStrings(string? order, string? size, string? hidden)
    {
        if (!string.IsNullOrWhiteSpace(order))
        {
            var saved = order.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(DefaultPanelOrder.Contains).Distinct().ToList();
            panelOrder = saved.Concat(DefaultPanelOrder.Except(saved)).ToList();
        }
        if (size is not null)
        {
            var sizes = DefaultPanelSizes();
            foreach (var part in size.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = part.Split(':');
                var wh = kv.Length == 2 ? kv[1].Split('x') : Array.Empty<string>();
                if (wh.Length == 2 && DefaultPanelOrder.Contains(kv[0])
                    && int.TryParse(wh[0], out var w) && int.TryParse(wh[1], out var h))
                    sizes[kv[0]] = (Math.Clamp(w, 1, 2), Math.Clamp(h, 1, 2));
            }
            panelSize = sizes;
        }
        if (hidden is not null)
            panelHidden = hidden.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(DefaultPanelOrder.Contains).ToHashSet();
    }

    /// <summary>Per-second tick of the now-playing card: elapsed time and match clocks are computed
    /// at render time from the player state, so the tick only has to re-render.</summary>
    private void RotateNowPlaying() { }
}
