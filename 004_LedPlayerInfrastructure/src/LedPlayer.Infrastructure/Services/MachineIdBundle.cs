namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Wire format for the multi-source, source-namespaced component list
/// recorded as <c>License.MachineIdBundle</c>, kept in one flat string.
///
/// <para>Format:
/// <code>
///     uuid:&lt;32 hex&gt;,board:&lt;32 hex&gt;,mac:&lt;32 hex&gt;
/// </code>
/// Each component is <c>&lt;source&gt;:&lt;fingerprint&gt;</c>;
/// components are separated by a single <c>,</c>. That is unambiguous
/// because neither the source token nor the fingerprint contains a comma.</para>
/// </summary>
public static class MachineIdBundle
{
    /// <summary>Hard cap on bundle size — guards against an abusive client
    /// inflating the column.</summary>
    public const int MaxComponents = 8;

    /// <summary>Encodes a component list to the wire format.
    /// Skips blank sources and bad fingerprints.</summary>
    public static string Encode(IEnumerable<MachineIdComponent> components)
    {
        var sb = new System.Text.StringBuilder();
        var n = 0;
        foreach (var c in components)
        {
            // The cap counts only components actually written, not skipped ones.
            if (n >= MaxComponents) break;
            if (string.IsNullOrWhiteSpace(c.Source)) continue;
            if (!IsFp(c.Fingerprint)) continue;
            // A comma goes only between written components, so there is never a leading or
            // trailing comma.
            if (n > 0) sb.Append(',');
            // Source is written as given. Parse lower-cases it on the way back.
            sb.Append(c.Source).Append(':').Append(c.Fingerprint.ToUpperInvariant());
            n++;
        }
        return sb.ToString();
    }

    /// <summary>Parses an <see cref="Encode"/>d string back to a component list,
    /// dedup'ing and dropping malformed pieces. The result is ordered
    /// strongest-first by source strength.</summary>
    public static List<MachineIdComponent> Parse(string? raw)
    {
        var result = new List<MachineIdComponent>();
        if (string.IsNullOrWhiteSpace(raw)) return result;
        // Empty pieces and surrounding spaces are discarded before parsing.
        foreach (var piece in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The cap applies in input order, before the strength sort. An oversized bundle keeps
            // its first 8 valid pieces, not its strongest.
            if (result.Count >= MaxComponents) break;
            var colon = piece.IndexOf(':');
            // Rejects an empty source (colon first) or an empty fingerprint (colon last). Only the
            // first colon splits.
            if (colon <= 0 || colon >= piece.Length - 1) continue;
            var source = piece[..colon].Trim().ToLowerInvariant();
            var fp = piece[(colon + 1)..].Trim().ToUpperInvariant();
            // Bound the source length.
            if (source.Length is > 16 or 0) continue;
            if (!IsFp(fp)) continue;
            // The fingerprint is already upper-cased, so this exact compare is case-insensitive in
            // effect.
            if (result.Any(c => c.Fingerprint == fp)) continue;
            result.Add(new MachineIdComponent(source, fp));
        }
        // OrderByDescending is stable, so components of equal strength keep their input order.
        return result.OrderByDescending(c => (int)MachineIdSource.StrengthOf(c.Source)).ToList();
    }

    /// <summary>The component of the highest source strength (the first among
    /// equals). Returns null for an empty bundle.</summary>
    public static MachineIdComponent? Strongest(IEnumerable<MachineIdComponent> components)
        => components.OrderByDescending(c => (int)MachineIdSource.StrengthOf(c.Source)).FirstOrDefault();

    /// <summary>The strongest non-weak component — the only kind an issuer may
    /// seal against. Returns null when the bundle has only weak sources.</summary>
    public static MachineIdComponent? StrongestForSeal(IEnumerable<MachineIdComponent> components)
        => components.Where(c => !MachineIdSource.IsWeak(c.Source))
                     .OrderByDescending(c => (int)MachineIdSource.StrengthOf(c.Source))
                     .FirstOrDefault();

    /// <summary>True iff the two component sets share ANY fingerprint
    /// (compared case-insensitively).</summary>
    public static bool Overlaps(IEnumerable<MachineIdComponent> a, IEnumerable<MachineIdComponent> b)
    {
        // Either input empty gives false.
        var aSet = b.Select(c => c.Fingerprint).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return a.Any(c => aSet.Contains(c.Fingerprint));
    }

    /// <summary>Unions <paramref name="existing"/> into <paramref name="incoming"/>,
    /// keeping the incoming components first, then appending any component from
    /// existing that isn't already there — and re-encodes, capping at
    /// <see cref="MaxComponents"/>.</summary>
    public static string Merge(string? existing, string incoming)
    {
        var seen = new List<MachineIdComponent>();
        // Incoming comes first, so on a duplicate fingerprint the incoming source name is kept.
        // Each half is already strength-sorted, but the combined list is not.
        foreach (var c in Parse(incoming).Concat(Parse(existing)))
        {
            // The cap can drop existing components entirely once incoming already has 8.
            if (seen.Count >= MaxComponents) break;
            if (!seen.Any(m => m.Fingerprint.Equals(c.Fingerprint, StringComparison.OrdinalIgnoreCase)))
                seen.Add(c);
        }
        return Encode(seen);
    }

    /// <summary>True for a 32-character hex fingerprint. Anything else is
    /// rejected.</summary>
    private static bool IsFp(string? fp)
        => fp is { Length: 32 } && fp.All(ch =>
            (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'F') || (ch >= 'a' && ch <= 'f'));
}
