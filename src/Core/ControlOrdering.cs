using Calsatix.Nori.Cli.Generated;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Run-scoped knobs for <see cref="ControlOrdering"/>. The default is category round-robin.
/// </summary>
public sealed record ControlOrderingOptions(
    ControlOrderingMode Mode,
    IReadOnlyList<string> PriorityCategories)
{
    /// <summary>Category round-robin, no priority categories.</summary>
    public static readonly ControlOrderingOptions Default =
        new(ControlOrderingMode.CategoryRoundRobin, Array.Empty<string>());
}

/// <summary>
/// The order in which a run reviews the selected controls.
///
/// <para><b>What it does.</b> Groups controls by <see cref="PolicyControlLightDto.Category"/> and
/// takes one from each category per pass: the first N controls reach N distinct categories before
/// any category gets a second clause, so a run limited to its first controls still spans the policy.</para>
///
/// <para><b>Determinism.</b> Categories are walked in ordinal order and controls inside a category by
/// <see cref="CompareIdentifiers"/>, so the same policy file yields the same order on every run.
/// Nothing here touches the data directory.</para>
/// </summary>
public static class ControlOrdering
{
    public const string UncategorizedCategory = "Uncategorized";

    /// <summary>
    /// Whitespace around a category is trimmed, so " Access" and "Access" fall into the same group.
    /// A blank or missing category joins any control literally named Uncategorized.
    /// </summary>
    public static string CategoryOf(PolicyControlLightDto control) =>
        string.IsNullOrWhiteSpace(control.Category) ? UncategorizedCategory : control.Category.Trim();

    public static List<PolicyControlLightDto> Order(
        IReadOnlyList<PolicyControlLightDto> controls,
        ControlOrderingOptions options)
    {
        switch (options.Mode)
        {
            case ControlOrderingMode.PolicyOrder:
                // Verbatim source order.
                return controls.ToList();
            case ControlOrderingMode.CategoryFirst:
                return CategoryFirst(controls, options.PriorityCategories);
            // Any mode other than the two named above falls back to round-robin.
            default:
                return RoundRobin(controls);
        }
    }

    private static List<PolicyControlLightDto> RoundRobin(IEnumerable<PolicyControlLightDto> controls)
    {
        var groups = GroupByCategory(controls).Values.Select(g => g.ToArray()).ToArray();
        var next = new int[groups.Length];
        var ordered = new List<PolicyControlLightDto>(groups.Sum(g => g.Length));
        // Each pass takes the next control from every group that still has one, and the loop ends
        // after a pass that adds nothing. A (a1,a2,a3) and B (b1) yield a1,b1,a2,a3; empty input
        // yields an empty list.
        bool advanced;
        do
        {
            advanced = false;
            for (var i = 0; i < groups.Length; i++)
            {
                if (next[i] >= groups[i].Length) continue;
                ordered.Add(groups[i][next[i]++]);
                advanced = true;
            }
        } while (advanced);
        return ordered;
    }

    private static List<PolicyControlLightDto> CategoryFirst(
        IReadOnlyList<PolicyControlLightDto> controls,
        IReadOnlyList<string> priorityCategories)
    {
        var byCategory = GroupByCategory(controls);
        var ordered = new List<PolicyControlLightDto>();
        var taken = new HashSet<string>(StringComparer.Ordinal);

        // Every priority category in full first, then the remaining categories round-robin.
        foreach (var wanted in priorityCategories.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim()))
            foreach (var actual in byCategory.Keys.Where(k => string.Equals(k, wanted, StringComparison.OrdinalIgnoreCase)))
            {
                // A category listed twice among the priorities is emitted only once.
                if (!taken.Add(actual)) continue;
                ordered.AddRange(byCategory[actual]);
            }

        // Leftover controls are regrouped by the same CategoryOf key that filled taken.
        ordered.AddRange(RoundRobin(controls.Where(c => !taken.Contains(CategoryOf(c)))));
        return ordered;
    }

    private static SortedDictionary<string, List<PolicyControlLightDto>> GroupByCategory(
        IEnumerable<PolicyControlLightDto> controls)
    {
        var groups = new SortedDictionary<string, List<PolicyControlLightDto>>(StringComparer.Ordinal);
        // Grouping is ordinal and case-sensitive, so "Access" and "access" stay separate groups.
        foreach (var group in controls.GroupBy(CategoryOf, StringComparer.Ordinal))
            groups[group.Key] = group
                .OrderBy(c => c.ControlIdentifier, IdentifierComparer)
                .ToList();
        return groups;
    }

    /// <summary>
    /// Component-wise identifier order: digit runs compare as numbers, so <c>8.2.7</c> precedes
    /// <c>8.2.10</c>, which ordinal comparison gets wrong.
    /// </summary>
    private static readonly IComparer<string?> IdentifierComparer =
        Comparer<string?>.Create(CompareIdentifiers);

    /// <summary>
    /// Compares identifiers component by component: digit runs by numeric value, other characters
    /// case-insensitively. A digit orders before a letter at the same position, so <c>8.14.3.1</c>
    /// precedes <c>8.14.3.A.1.2</c>.
    ///
    /// <para>When one identifier is a prefix of another the SHORTER goes first —
    /// <c>ISMS-1060</c> precedes <c>ISMS-1060-G-8</c>. Remaining ties are broken ordinally.</para>
    /// </summary>
    public static int CompareIdentifiers(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // Null sorts before any string.
        if (x is null) return -1;
        if (y is null) return 1;

        var ix = 0;
        var iy = 0;
        while (ix < x.Length && iy < y.Length)
        {
            var nx = char.IsAsciiDigit(x[ix]);
            var ny = char.IsAsciiDigit(y[iy]);
            if (nx && ny)
            {
                var ex = ix;
                while (ex < x.Length && char.IsAsciiDigit(x[ex])) ex++;
                var ey = iy;
                while (ey < y.Length && char.IsAsciiDigit(y[ey])) ey++;
                // Compare the magnitudes, not the digit strings: `8.08` and `08.9` must sort as
                // 8 then 9, which a string comparison gets exactly backwards.
                var sx = ix;
                while (sx < ex - 1 && x[sx] == '0') sx++;
                var sy = iy;
                while (sy < ey - 1 && y[sy] == '0') sy++;
                // After zero-stripping, a longer digit run is the larger number. This compares
                // magnitudes without parsing, so arbitrarily long runs cannot overflow.
                var byLength = (ex - sx).CompareTo(ey - sy);
                if (byLength != 0) return byLength;
                // Runs of equal length compare ordinally, which matches numeric order.
                var byDigits = string.CompareOrdinal(x, sx, y, sy, ex - sx);
                if (byDigits != 0) return byDigits;
                ix = ex;
                iy = ey;
            }
            else
            {
                // After upper-casing, the digits '0' to '9' sit below 'A' to 'Z', so a digit sorts
                // before a letter. '.' and '-' sort below digits.
                var cx = char.ToUpperInvariant(x[ix]);
                var cy = char.ToUpperInvariant(y[iy]);
                if (cx != cy) return cx.CompareTo(cy);
                ix++;
                iy++;
            }
        }

        // Whichever string has characters left sorts after, so a prefix comes first.
        var byTail = (x.Length - ix).CompareTo(y.Length - iy);
        // Case is a tie-break only, so `a` and `A` order deterministically without inverting the
        // position-by-position case-insensitive result above.
        return byTail != 0 ? byTail : string.CompareOrdinal(x, y);
    }
}
