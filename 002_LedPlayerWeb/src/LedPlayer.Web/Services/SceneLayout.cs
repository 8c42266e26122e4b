namespace LedPlayer.Web.Services;

/// <summary>Band arithmetic of the scene editor: free space between pinned items and proportional fill.</summary>
public static class SceneLayout
{
    /// <summary>
    /// Widths that fill <paramref name="length"/> pixels with the clips in cycle, each stretched in
    /// proportion to its own width: the cycle is repeated as often as it fits (at least once) and the
    /// rounding remainder goes to the last item, so the widths add up to exactly <paramref name="length"/>.
    /// </summary>
    public static int[] ProportionalWidths(int length, List<int> widths)
    {
        var total = widths.Sum();
        if (length <= 0 || widths.Count == 0 || total <= 0) return Array.Empty<int>();
        var cycles = Math.Max(1, (int)Math.Round((double)length / total));
        var result = new int[widths.Count * cycles];
        var scale = (double)length / (total * cycles);
        for (var i = 0; i < result.Length; i++)
            result[i] = (int)Math.Floor(widths[i % widths.Count] * scale);
        result[^1] += length - result.Sum();
        return result;
    }

    /// <summary>The gaps of [0, bandWidth) that the occupied spans leave free, left to right.</summary>
    public static List<(int, int)> FreeRegions(int bandWidth, IEnumerable<(int start, int end)> occupied)
    {
        var free = new List<(int, int)>();
        var x = 0;
        foreach (var (start, end) in occupied.Where(o => o.end > o.start).OrderBy(o => o.start))
        {
            var s = Math.Clamp(start, 0, bandWidth);
            if (s > x) free.Add((x, s));
            x = Math.Max(x, Math.Clamp(end, 0, bandWidth));
        }
        if (x < bandWidth) free.Add((x, bandWidth));
        return free;
    }
}
