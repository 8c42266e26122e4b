/*
 * Formats a duration in seconds as short localized text, picking seconds, minutes and seconds, or
 * hours and minutes by size.
 */
using LedPlayer.Infrastructure.Services;

namespace LedPlayer.Web.Services;

/// <summary>Süreyi yerelleştirilmiş kısaltmayla insan okunur yapar (mobil/dashboard).</summary>
public static class DurationText
{
    public static string Format(double sec, ILocalization L, string zero = "—")
    {
        string sh = L.T("unit.sec_short");
        if (sec <= 0) return zero;
        if (sec < 60) return $"{sec:0}{sh}";
        var t = TimeSpan.FromSeconds(sec);
        string min = L.T("unit.min_short");
        // E.g. 125 seconds gives 2 and 5 with the minute and second abbreviations, and 3725 gives
        // 1 hour 2 minutes, dropping seconds.
        return t.TotalHours < 1
            ? $"{t.Minutes}{min} {t.Seconds}{sh}"
            : $"{(int)t.TotalHours}{L.T("unit.hour_short")} {t.Minutes}{min}";
    }
}
