/*
 * Reads a build date once from an AssemblyMetadata attribute keyed "BuildDate", checking the entry
 * assembly before this library's assembly.
 */
using System.Globalization;
using System.Reflection;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Derlemenin tarihi: `BuildDate` assembly-metadata'sından (`yyyy-MM-dd`) okunur.
/// Bulunamazsa null döner.
/// </summary>
public static class BuildStamp
{
    /// <summary>
    /// Lazy runs Read at most once, and a null result is cached as well.
    /// </summary>
    private static readonly Lazy<DateTimeOffset?> _date = new(Read);

    public static DateTimeOffset? Date => _date.Value;

    private static DateTimeOffset? Read()
    {
        // GetEntryAssembly can be null, and that case is skipped.
        foreach (var asm in new[] { Assembly.GetEntryAssembly(), typeof(BuildStamp).Assembly })
        {
            if (asm is null) continue;
            foreach (var meta in asm.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (!string.Equals(meta.Key, "BuildDate", StringComparison.OrdinalIgnoreCase)) continue;
                // The value must match yyyy-MM-dd exactly after trimming; a non-matching entry is
                // passed over, and a match becomes midnight UTC.
                if (DateTime.TryParseExact(meta.Value?.Trim(), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                        out var d))
                {
                    return new DateTimeOffset(d, TimeSpan.Zero);
                }
            }
        }
        return null;
    }
}
