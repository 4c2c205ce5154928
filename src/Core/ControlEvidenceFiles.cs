using Calsatix.Nori.Cli.Models;
using Calsatix.Nori.Cli.Utils;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The sorted, distinct set of repository-relative files carrying evidence for a control: normalized
/// and de-duplicated — the ground truth for the reviewed-files list the report prints.
/// </summary>
public static class ControlEvidenceFiles
{
    /// <summary>
    /// Null lists read as empty. The result is ordinal-sorted and distinct, so "a.cs" and "A.cs"
    /// are kept as two entries.
    /// </summary>
    public static List<string> From(
        List<FindingItemDto> findings,
        List<ObjectiveAssessmentDto> objectives,
        string projectRootPath,
        string? dataDirectory = null)
    {
        var normalizer = FindingLocationNormalizer.ForProject(projectRootPath, dataDirectory);
        var files = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var finding in findings ?? new List<FindingItemDto>())
        {
            // Only code findings claim "reviewed": a policy-document finding must not make its
            // document read as code-covered.
            if (finding.EvidenceClass == FindingEvidenceClass.CodeFinding)
                Add(files, normalizer, finding.File);
        }
        foreach (var objective in objectives ?? new List<ObjectiveAssessmentDto>())
            foreach (var item in objective.Evidence)
                // Only found evidence whose file resolves under the project root counts as reviewed.
                if (item.Status == EvidenceClaimStatus.ClaimedAndPresent && IsFileInsideRoot(item.Path, projectRootPath))
                    Add(files, normalizer, item.Path);
        return files.ToList();
    }

    // A claim counts only when its path resolves for the project and the file exists.
    private static bool IsFileInsideRoot(string? raw, string projectRootPath)
    {
        // A blank path or a blank project root never counts as inside.
        if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(projectRootPath)) return false;
        var file = FindingTaxonomy.SplitLocation(raw).File;
        if (string.IsNullOrWhiteSpace(file)) return false;
        // PathResolves returns a nullable result, and only an explicit true passes; null is
        // treated as not resolving.
        if (FindingTaxonomy.PathResolves(file, projectRootPath) != true) return false;
        try
        {
            // A rooted path is used as given. A relative one is resolved against the full project
            // root, not the current directory.
            var full = Path.IsPathRooted(file)
                ? Path.GetFullPath(file)
                : Path.GetFullPath(Path.Combine(Path.GetFullPath(projectRootPath), file));
            return File.Exists(full);
        }
        catch
        {
            // Any path error, such as bad characters or an overlong path, counts as outside rather
            // than failing the whole list.
            return false;
        }
    }

    /// <summary>
    /// Drops silently when the raw location, its file part or the normalized form is blank, so no
    /// empty entry reaches the list.
    /// </summary>
    private static void Add(SortedSet<string> files, FindingLocationNormalizer normalizer, string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return;
        var file = FindingTaxonomy.SplitLocation(raw).File;
        if (string.IsNullOrWhiteSpace(file)) return;
        var normalized = normalizer.Normalize(file);
        if (!string.IsNullOrWhiteSpace(normalized))
            files.Add(normalized);
    }
}
