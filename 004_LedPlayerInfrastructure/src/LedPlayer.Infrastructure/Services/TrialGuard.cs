using System.Security.Cryptography;
using System.Text;
using LedPlayer.Domain;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Trial state that survives database deletion because it's stored *outside* the application's own
/// folder: under ProgramData, the local profile and the roaming profile.
///
/// Each line of the file holds a normalized fingerprint and its start time, HMAC-signed so a
/// hand-edited or replayed line is ignored, never "repaired".
/// </summary>
public sealed class TrialGuard : ITrialGuard
{
    private const string Seed = "TRIAL_GUARD_HMAC_KEY_PLACEHOLDER";
    private const string FileName = ".lpmeta";

    /// <summary>
    /// Order is ProgramData, local profile, roaming profile. A folder that throws or resolves empty
    /// is skipped, and each copy is read independently.
    /// </summary>
    private static IEnumerable<string> Paths()
    {
        foreach (var special in new[]
                 {
                     Environment.SpecialFolder.CommonApplicationData,
                     Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolder.ApplicationData,
                 })
        {
            string folder;
            try { folder = Environment.GetFolderPath(special); }
            catch { continue; }
            if (!string.IsNullOrEmpty(folder)) yield return Path.Combine(folder, "LedPlayer", FileName);
        }
    }

    public bool IsConsumed(IReadOnlyCollection<string> fingerprints) => TryReadConsumed(fingerprints, out _);

    public bool TryReadConsumed(IReadOnlyCollection<string> fingerprints, out DateTimeOffset startedAt)
    {
        // Normalised exactly as on write, so "abc " matches a stored "ABC".
        var wanted = NormalizeAll(fingerprints);
        DateTimeOffset? earliest = null;
        foreach (var path in Paths())
            try
            {
                if (!File.Exists(path)) continue;
                // The earliest valid time across all copies wins. A copy with a later time cannot
                // push the start forward.
                if (TryParseStart(File.ReadAllText(path), wanted, out var at)
                    && (earliest is null || at < earliest.Value))
                    earliest = at;
            }
            catch { /* a copy we cannot read just isn't evidence */ }
        // Stays default when nothing is found; callers must use the return value.
        startedAt = earliest ?? default;
        return earliest.HasValue;
    }

    public void MarkConsumed(IReadOnlyCollection<string> fingerprints, DateTimeOffset startedAt)
    {
        var wanted = NormalizeAll(fingerprints);
        // With no usable fingerprint nothing is written. No line could ever match a read anyway.
        if (wanted.Count == 0) return;
        // One line per fingerprint, all with the same time. Each copy's previous content is
        // overwritten.
        var file = string.Join('\n', wanted.Select(fp => Serialize(fp, startedAt)));
        foreach (var path in Paths())
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, file);
                try { File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden); }
                catch { /* cosmetic */ }
            }
            catch { /* one location failing must not deny the write to the rest */ }
    }

    private static HashSet<string> NormalizeAll(IReadOnlyCollection<string> fps)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var fp in fps ?? Array.Empty<string>())
        {
            // Trimmed, upper-cased and compared ordinally. Empty entries are dropped and
            // duplicates such as " ab" and "AB" collapse to one.
            var norm = (fp ?? "").Trim().ToUpperInvariant();
            if (norm.Length > 0) set.Add(norm);
        }
        return set;
    }

    private static string Serialize(string fp, DateTimeOffset at)
    {
        // Format: FP|<unix ms>|<64 lowercase hex HMAC of "FP|<unix ms>">.
        var body = $"{fp}|{at.ToUnixTimeMilliseconds()}";
        return body + "|" + Sign(body);
    }

    /// <summary>
    /// The earliest *valid* consumption time for any of [fps] in [text]. Invalid lines are skipped,
    /// never "repaired".
    /// </summary>
    private static bool TryParseStart(string text, HashSet<string> fps, out DateTimeOffset startedAt)
    {
        startedAt = default;
        DateTimeOffset? earliest = null;
        // Trim in TryParseLine strips a trailing '\r', so CRLF files still parse.
        foreach (var line in text.Split('\n'))
            if (TryParseLine(line, fps, out var at) && (earliest is null || at < earliest.Value))
                earliest = at;
        if (earliest is null) return false;
        startedAt = earliest.Value;
        return true;
    }

    private static bool TryParseLine(string line, HashSet<string> fps, out DateTimeOffset startedAt)
    {
        startedAt = default;
        var parts = line.Trim().Split('|');
        // A '|' inside a fingerprint splits into more than three parts, so such a line never
        // validates.
        if (parts.Length != 3) return false;
        var body = parts[0] + "|" + parts[1];
        var expected = Sign(body);
        // The signature is checked first, in fixed time. Sign emits lowercase hex, so an
        // upper-cased signature fails.
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(parts[2]))) return false;
        if (!fps.Contains(parts[0])) return false;
        if (!long.TryParse(parts[1], out var ms)) return false;
        startedAt = DateTimeOffset.FromUnixTimeMilliseconds(ms);
        return true;
    }

    private static string Sign(string body)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Seed));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
    }
}
