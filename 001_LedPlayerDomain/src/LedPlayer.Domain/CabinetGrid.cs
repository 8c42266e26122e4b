/*
 * Turns an operator's 1-based list of blind cabinet positions into zero-based grid slots and back,
 * then lays cabinets onto the slots that are left. ParseBlind reads text into a sorted set and
 * FormatBlind writes the set back out in compact form. SlotOf places each cabinet in the next slot
 * that is not blind. SlotCount and Rows build on SlotOf to give the width of the grid and how many
 * rows it takes at a given row length. None of these methods keeps state between calls.
 */
using System.Text.RegularExpressions;

namespace LedPlayer.Domain;

/// <summary>Blind (unused) cabinet positions on a panel: parsing the 1-based
/// list an operator types, formatting it back, and mapping cabinets to slots.</summary>
public static class CabinetGrid
{
    /// <summary>
    /// Largest 1-based position ParseBlind accepts, alone or as the end of a range.
    /// </summary>
    public const int MaxSlot = 100000;

    /// <summary>Parses "3, 7-9" into zero-based slots. The first token that
    /// can't be read is returned in <paramref name="error"/>.</summary>
    public static SortedSet<int> ParseBlind(string? text, out string? error)
    {
        error = null;
        var slots = new SortedSet<int>();
        if (string.IsNullOrWhiteSpace(text))
            return slots;

        // Strips the spaces around a hyphen or en dash and leaves a plain "-", so "7 – 9" stays
        // one token and is not broken apart by the space separator.
        var normalized = Regex.Replace(text, "\\s*[-–]\\s*", "-");
        var tokens = normalized.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in tokens)
        {
            var token = raw.Trim();
            var dash = token.IndexOf('-');
            // The dash must come after the first character, so "-5" goes to the single-number
            // branch instead. There it parses as -5, fails the ">= 1" test, and is reported as the
            // error.
            if (dash > 0)
            {
                // A range needs 1 <= from <= to <= MaxSlot and may cover at most 10000 positions.
                // "7-9" adds slots 6, 7 and 8. A token that has a dash but fails these tests goes
                // straight to the error and is never read as a single number.
                if (int.TryParse(token.Substring(0, dash), out var from)
                    && int.TryParse(token.Substring(dash + 1), out var to)
                    && from >= 1 && to >= from && to <= MaxSlot && to - from < 10000)
                {
                    for (var slot = from; slot <= to; slot++)
                        slots.Add(slot - 1);
                    continue;
                }
            }
            else if (int.TryParse(token, out var single) && single >= 1 && single <= MaxSlot)
            {
                slots.Add(single - 1);
                continue;
            }

            // Only the first bad token is kept as the error, and parsing carries on. The valid
            // tokens are still returned with it.
            if (error == null)
                error = token;
        }
        return slots;
    }

    /// <summary>Formats zero-based slots as a 1-based list with ranges collapsed.</summary>
    public static string FormatBlind(IEnumerable<int> blindSlots)
    {
        // Negative slots are dropped, and duplicates are removed before sorting.
        var sorted = blindSlots.Where(s => s >= 0).Distinct().OrderBy(s => s).ToList();
        if (sorted.Count == 0)
            return "";

        var parts = new List<string>();
        var start = sorted[0];
        var end = start;
        // The loop runs one step past the end so that the last run is written out when i equals
        // Count. For example, [2, 6, 7, 8] becomes "3, 7-9".
        for (var i = 1; i <= sorted.Count; i++)
        {
            if (i < sorted.Count && sorted[i] == end + 1)
            {
                end = sorted[i];
            }
            else
            {
                parts.Add(start == end ? $"{start + 1}" : $"{start + 1}-{end + 1}");
                if (i < sorted.Count)
                {
                    start = sorted[i];
                    end = start;
                }
            }
        }
        return string.Join(", ", parts);
    }

    /// <summary>The grid slot each cabinet lands in, skipping blind slots.</summary>
    public static int[] SlotOf(int totalCabinets, IReadOnlySet<int> blindSlots)
    {
        // A zero or negative total gives an empty array.
        var count = Math.Max(0, totalCabinets);
        var result = new int[count];
        var slot = 0;
        for (var cabinet = 0; cabinet < count; cabinet++)
        {
            // Passes over every blind slot before placing the cabinet. With 3 cabinets and blind
            // {1}, the result is [0, 2, 3].
            while (blindSlots.Contains(slot))
                slot++;
            result[cabinet] = slot++;
        }
        return result;
    }

    public static int SlotCount(int totalCabinets, IReadOnlySet<int> blindSlots)
    {
        if (totalCabinets <= 0)
            return 0;
        if (blindSlots.Count == 0)
            return totalCabinets;
        var slots = SlotOf(totalCabinets, blindSlots);
        // The last occupied slot plus one, so blind gaps between cabinets count toward the width
        // and blind slots after the last cabinet do not. The example above gives 4.
        return slots[slots.Length - 1] + 1;
    }

    public static int Rows(int totalCabinets, int cabinetsPerRow, IReadOnlySet<int> blindSlots)
    {
        // Row length is raised to at least 1, and the result is always at least 1 row. With 4
        // slots and 3 per row, Ceiling(4/3) gives 2 rows.
        var perRow = Math.Max(1, cabinetsPerRow);
        return Math.Max(1, (int)Math.Ceiling((double)SlotCount(totalCabinets, blindSlots) / perRow));
    }
}
