using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Groups findings that share one cause, without losing from view that they have several.
///
/// <para>Nori judges controls independently, and two of them can both trace to the same
/// absent file. That is the tool being precise, not being wrong — but a developer who renders
/// the report reasonably asks why <c>SEC-0005</c> and <c>INT-0004</c> state a hard failure
/// from the same line. The answer is "they are two different objectives", which is true and
/// not the question.</para>
///
/// <para>What is missing is the cause. Grouping findings that reference the same file into a
/// single issue with both objectives attached answers that question — and lets the developer
/// fix the cause once. It does not hide the objectives: grouping to make a report readable
/// while discarding what it showed about a run would be the same kind of dishonesty the
/// outcome resolver exists to prevent in the other direction.</para>
/// </summary>
public static class RootCauseConsolidator
{
    /// <summary>
    /// Groups active findings by their evidential class and, within that, by the thing they
    /// are about. Only findings that belong to a claim the run actually made are grouped —
    /// one for a control that could not be judged is never a defect to consolidate.
    ///
    /// <para>A code inference in file A and a code inference in file B are two judgements,
    /// not one: merging them by a shared reason reads as more evidence than either has, so code
    /// findings merge only on an identical file, line and claim. "Missing artifact" and
    /// "missing CI gate" are observations, so the same absent artifact reached by two controls
    /// is one fix.</para>
    /// </summary>
    public static List<RootCause> Consolidate(IEnumerable<ControlFindingsFile> findings)
    {
        // Keys are already normalised, so ordinal comparison is enough.
        var groups = new Dictionary<string, RootCause>(StringComparer.Ordinal);
        // Holds grouped and standalone causes in first-seen order. groups only indexes the same
        // objects, so later Occurrences.Add calls reach these entries.
        var output = new List<RootCause>();

        foreach (var file in findings)
        {
            // A control that was not assessed has no findings by definition (nori records the
            // absence of proof as a question, not as a defect) — but skipping the record
            // outright is the cheaper guarantee than re-deriving that here.
            if (ControlOutcomeResolver.Resolve(file) == ControlOutcome.NotAssessed)
            {
                continue;
            }

            foreach (var f in file.Findings)
            {
                // Inactive findings never form or join a cause.
                if (!ControlOutcomeResolver.IsActive(f))
                {
                    continue;
                }

                // Exact grouping only (#598): we group findings whose key is identical, full
                // stop. No path proximity, no message similarity, no shared directory. Each of
                // those is an inference about relatedness, and the cost of a wrong one is a
                // report that tells a developer two unrelated gaps are one.
                var occurrence = new Occurrence(file.ControlId, f.Id, f.Severity, f.ObjectiveId, f.Location);
                // A null key gives the finding a cause of its own, so it is never dropped.
                string? key = GroupingKey(f);
                if (key == null)
                {
                    // Not an observation we can merge — record it as its own cause so it is
                    // never hidden, only not coalesced.
                    var single = new RootCause
                    {
                        EvidenceClass = f.EvidenceClass,
                        File = f.File,
                        Title = f.Title,
                    };
                    single.Occurrences.Add(occurrence);
                    output.Add(single);
                    continue;
                }

                // The first finding with a key fixes Title, File and EvidenceClass. Later ones
                // only add occurrences, so the shown title keeps the first finding's casing.
                if (!groups.TryGetValue(key, out var rc))
                {
                    rc = new RootCause
                    {
                        EvidenceClass = f.EvidenceClass,
                        File = f.File,
                        Title = f.Title,
                    };
                    groups[key] = rc;
                    output.Add(rc);
                }
                rc.Occurrences.Add(occurrence);
            }
        }

        // Failure ranks above Warning, which ranks above anything else. Ties go by occurrence
        // count, then title. LINQ ordering is stable, so full ties keep first-seen order.
        return output
            .OrderByDescending(c => c.Severity == "Failure" ? 2 : c.Severity == "Warning" ? 1 : 0)
            .ThenByDescending(c => c.Occurrences.Count)
            .ThenBy(c => c.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The exact key two findings must share to be one cause. Null means "do not merge" — the
    /// finding stands alone. Each key starts with its grouping kind, so different grouping
    /// kinds can never collide (#598).
    /// </summary>
    private static string? GroupingKey(FindingItemDto f)
    {
        // MissingArtifact and CodeFinding without a file return null and stand alone.
        // MissingCiGate and UnverifiableExternal merge on title regardless of file.
        return f.EvidenceClass switch
        {
            FindingEvidenceClass.MissingArtifact when !string.IsNullOrWhiteSpace(f.File)
                => "artifact::" + FileKey(f.File!),
            FindingEvidenceClass.MissingCiGate
                => "cigate::" + Normalize(f.Title),
            // Code findings merge only when they share a file AND the same claim (title)
            // AND the same line. A finding about one statement and a finding about another
            // statement in the same file are two observations, not one (#598).
            FindingEvidenceClass.CodeFinding when !string.IsNullOrWhiteSpace(f.File)
                => $"code::{FileKey(f.File!)}::{f.Line}::{Normalize(f.Title)}",
            // Findings about something nori could not verify merge by their claim alone.
            FindingEvidenceClass.UnverifiableExternal
                => "external::" + Normalize(f.Title),
            _ => null,
        };
    }

    /// <summary>Platform-correct file identity without a brittle shared-path token.</summary>
    private static string FileKey(string file)
    {
        // Separators are unified so that `src\a.cs` and `src/a.cs` share a key.
        var normalized = file.Replace('\\', '/');
        // Case-insensitive only on a case-insensitive filesystem. Forcing lower-casing on
        // Unix would merge `SECURITY.md` and `security.md` — two genuinely different files.
        return OperatingSystem.IsWindows() ? normalized.ToLowerInvariant() : normalized;
    }

    /// <summary>
    /// Null becomes empty. Each pair of spaces becomes one in a single pass, so three spaces become
    /// two.
    /// </summary>
    private static string Normalize(string s) => (s ?? "").Trim().ToLowerInvariant().Replace("  ", " ");

    /// <summary>
    /// One cause, which may affect several controls and several objectives.
    ///
    /// <para>The evidential class is deliberately not flattened away: a root cause built only
    /// from code inferences is an inference about one file, and rendering it as if it were a
    /// build observation would overstate it.</para>
    /// </summary>
    public sealed class RootCause
    {
        public string Title { get; init; } = string.Empty;
        public FindingEvidenceClass EvidenceClass { get; init; }
        public string? File { get; init; }
        /// <summary>
        /// The property is get-only, but the list is mutable. Consolidate fills it after
        /// construction.
        /// </summary>
        public List<Occurrence> Occurrences { get; } = new();

        /// <summary>
        /// Case-insensitive distinct and sorted, so `SEC-0005` and `sec-0005` list once.
        /// </summary>
        public IReadOnlyList<string> AffectedControls =>
            Occurrences.Select(o => o.ControlId).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Occurrences with an empty objective contribute nothing here.
        /// </summary>
        public IReadOnlyList<string> AffectedObjectives =>
            Occurrences.Select(o => o.ObjectiveId).Where(o => !string.IsNullOrEmpty(o)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(o => o, StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>The strongest effect any occurrence has — a cause is no less serious for
        /// being shared.</summary>
        public string Severity =>
            Occurrences.Any(o => o.Severity == "Failure") ? "Failure" :
            Occurrences.Any(o => o.Severity == "Warning") ? "Warning" :
            Occurrences.FirstOrDefault()?.Severity ?? "Info";

        /// <summary>
        /// Distinct uses the default ordinal comparer, unlike the case-insensitive control list.
        /// </summary>
        public IReadOnlyList<string> Aliases => Occurrences.Select(o => o.FindingId).Distinct().ToList();
    }

    public sealed record Occurrence(string ControlId, string FindingId, string Severity, string ObjectiveId, string? Location);
}
