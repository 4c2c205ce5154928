using System.Text.RegularExpressions;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Repo-state taxonomy for finding locations: decides whether a finding's named file and line are
/// evidenced by the reviewed checkout.
/// </summary>
public static class FindingTaxonomy
{
    // Case-insensitive ordinal comparison on Windows, case-sensitive ordinal elsewhere.
    private static readonly StringComparison PathComparison = OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    // Both separator spellings, so the provenance check does not hard-code one platform's family.
    private static readonly char[] DirectorySeparators =
        [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];

    // A trailing "path:line" or "path:line:column" location suffix.
    private static readonly Regex TrailingLineRegex = new(
        @"^(?<file>.*?):(?<line>\d+)(?::\d+)?$",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    /// <summary>
    /// Maps a finding's evidence profile onto the repo-state taxonomy.
    ///
    /// A declared class other than Unknown stands when its backing holds: a declared MissingArtifact
    /// requires the named file to be verifiably absent, and a declared CodeFinding requires a real
    /// code location; otherwise it drops to Unknown. Without a declared class the taxonomy is derived
    /// from the probes: a named file without a line (line 0) that does not exist is MissingArtifact,
    /// a line on a file present inside the project is CodeFinding, and everything else is Unknown.
    ///
    /// <paramref name="projectRootPath"/> is the reviewed project. Without it nothing can be proven
    /// about the file's existence.
    /// </summary>
    public static (FindingEvidenceClass Class, bool DeclaredClassKept) Classify(
        FindingItemDto finding,
        string? projectRootPath,
        FindingEvidenceClass? declared = null)
    {
        // A declared class is judged first and is never re-derived from the probes. A declared
        // class that fails its backing falls to Unknown, even when the probes would have supported
        // the other class.
        if (declared is { } stored and not FindingEvidenceClass.Unknown)
        {
            // This is null when there is no project root, no file, or a path that cannot be
            // validated. A declared MissingArtifact therefore needs an exact false.
            var resolves = PathResolves(finding.File, projectRootPath);

            // A declared MissingArtifact needs the named file to be verifiably absent; "could not
            // resolve/check" or "present" is Unknown.
            if (stored == FindingEvidenceClass.MissingArtifact && resolves != false)
            {
                return (FindingEvidenceClass.Unknown, false);
            }

            // A declared CodeFinding needs a real location inside the reviewed checkout.
            if (stored == FindingEvidenceClass.CodeFinding && !IsRealCodeLocation(finding, projectRootPath))
            {
                return (FindingEvidenceClass.Unknown, false);
            }

            // This is the only return that reports the declared class as kept.
            return (stored, true);
        }

        if (string.IsNullOrWhiteSpace(finding.File))
        {
            // No file named — nothing checkable.
            return (FindingEvidenceClass.Unknown, false);
        }

        var fileResolves = PathResolves(finding.File, projectRootPath);
        // The null case covers a missing or nonexistent root, a path outside the root, a link
        // leading outside, and an invalid spelling.
        if (fileResolves is null)
        {
            // Cannot check (no project root, or unvalidatable path). Do not guess a category.
            return (FindingEvidenceClass.Unknown, false);
        }

        // A named file without a line that does not exist.
        if (finding.Line is 0 && fileResolves is false)
        {
            return (FindingEvidenceClass.MissingArtifact, false);
        }

        // A directory also resolves true, but IsRealCodeLocation requires File.Exists. So a
        // directory named with a line ends as Unknown.
        if (finding.Line is > 0 && fileResolves is true
            && IsRealCodeLocation(finding, projectRootPath))
        {
            return (FindingEvidenceClass.CodeFinding, false);
        }

        return (FindingEvidenceClass.Unknown, false);
    }

    /// <summary>
    /// True when a finding's line location is evidenced against the reviewed checkout: a positive
    /// line is claimed, the file resolves INSIDE the project root (see <see cref="PathResolves"/>),
    /// and the file exists there.
    /// </summary>
    private static bool IsRealCodeLocation(FindingItemDto finding, string? projectRootPath)
    {
        // PathResolves is re-run here so a declared CodeFinding gets the same root and link checks
        // as a derived one.
        if (finding.Line is not > 0
            || PathResolves(finding.File, projectRootPath) != true)
        {
            return false;
        }

        try
        {
            // The root is non-null here because PathResolves returns true only for a non-empty,
            // existing root.
            var normalizedRoot = NormalizeRoot(projectRootPath!);
            var full = Path.IsPathRooted(finding.File)
                ? Path.GetFullPath(finding.File)
                : Path.GetFullPath(Path.Combine(normalizedRoot, finding.File));
            // This excludes directories, which PathResolves accepts.
            return File.Exists(full);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True/false when the named file state is known; <c>null</c> when the state cannot be checked.
    ///
    /// The path must lie under <paramref name="projectRootPath"/> on a segment boundary, and no
    /// already-present segment may be a link that resolves outside the root. A path failing either
    /// check, or an invalid path spelling, reports <c>null</c>.
    /// </summary>
    internal static bool? PathResolves(string file, string? projectRootPath)
    {
        if (string.IsNullOrWhiteSpace(file)) return null;
        // A root that does not exist makes every file unknowable, not absent.
        if (string.IsNullOrWhiteSpace(projectRootPath) || !Directory.Exists(projectRootPath)) return null;

        try
        {
            var root = NormalizeRoot(projectRootPath!);
            // A rooted file path is taken as given and must still pass the root check below.
            var full = Path.IsPathRooted(file) ? Path.GetFullPath(file) : Path.GetFullPath(Path.Combine(root, file));

            if (!IsUnderRoot(full, root))
            {
                return null;
            }

            // A symlink named inside the root must not redirect the probe to files outside it.
            if (!RealPathStaysUnderRoot(full, root)) return null;

            return File.Exists(full) || Directory.Exists(full);
        }
        catch
        {
            // Invalid path spelling (reserved names, control bytes, overlong) or transient I/O.
            return null;
        }
    }

    private static string NormalizeRoot(string root)
    {
        var full = Path.GetFullPath(root);
        var trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Example: "C:\" trims to "C:" (length 2), which is shorter than its path root "C:\"
        // (length 3), so the untrimmed form is kept.
        if (trimmed.Length > 0 && trimmed.Length < (Path.GetPathRoot(full)?.Length ?? 0))
        {
            // Never cut a bare drive root (C:\), only a trailing separator on a plain folder.
            return full;
        }

        // Example: "/" trims to "" and stays "/"; "/work/dev/" becomes "/work/dev".
        return trimmed.Length == 0 ? full : trimmed;
    }

    private static bool IsUnderRoot(string fullPath, string root)
    {
        if (fullPath.Equals(root, PathComparison))
        {
            return true;
        }

        // Segment boundary, never raw prefix: "C:/work/dev/featurex" shares the prefix of
        // "C:/work/dev/feature" but is NOT inside it.
        var boundary = root.EndsWith(Path.DirectorySeparatorChar)
                       || root.EndsWith(Path.AltDirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

        // The alternate separator is accepted too, because a rooted input path may spell it that
        // way.
        return fullPath.StartsWith(boundary, PathComparison)
               || fullPath.StartsWith(root + Path.AltDirectorySeparatorChar, PathComparison);
    }

    /// <summary>
    /// True only when every already-present segment of the path stays under the root after its link
    /// targets are followed. Path.GetFullPath does not dereference symbolic links, so textual
    /// confinement alone would accept a link that redirects outside the root.
    /// </summary>
    private static bool RealPathStaysUnderRoot(string fullPath, string root)
    {
        if (!IsUnderRoot(fullPath, root))
        {
            return false;
        }

        // For the root itself GetRelativePath yields ".", which must not be probed as a segment.
        var relative = Path.GetRelativePath(root, fullPath);
        if (relative == ".")
        {
            relative = "";
        }

        var current = root;
        foreach (var segment in relative.Split(DirectorySeparators))
        {
            if (segment.Length == 0)
            {
                continue;
            }

            current = Path.Combine(current, segment);
            var dir = new DirectoryInfo(current);
            var file = new FileInfo(current);
            // The directory view is asked first, then the file view, because the segment's kind is
            // not known yet.
            var link = SafeLinkTarget(dir) ?? SafeLinkTarget(file);
            if (link is null)
            {
                if (!dir.Exists && !file.Exists)
                {
                    // An absent segment cannot be a link, and nothing beneath it exists to be
                    // followed.
                    return true; // first not-yet-existing suffix — the rest cannot have been followed
                }

                continue;
            }

            // Link: resolve its target and re-validate membership. Bounded against link cycles.
            var seen = 0;
            while (link is not null)
            {
                // At most 16 hops are followed. A cycle such as A→B→A exhausts this and is
                // rejected rather than looping.
                if (++seen > 16)
                {
                    return false; // pathological link chain — reject, never walk unboundedly
                }

                // A relative link target resolves against the folder holding the link, not against
                // the root.
                var target = Path.GetFullPath(Path.IsPathRooted(link)
                    ? link
                    : Path.Combine(Path.GetDirectoryName(current) ?? root, link));
                if (!IsUnderRoot(target, root))
                {
                    return false;
                }

                // Later segments are appended to the resolved target, so the walk continues
                // through the real location.
                current = target;
                link = SafeLinkTarget(new DirectoryInfo(current)) ?? SafeLinkTarget(new FileInfo(current));
            }
        }

        return true;
    }

    /// <summary>
    /// The link target of <paramref name="info"/>, or null when it is not a link or the probe throws.
    /// </summary>
    private static string? SafeLinkTarget(FileSystemInfo info)
    {
        try
        {
            return info.LinkTarget;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Splits a rendered location ("path:line" / "path:line:col") into its file part and pointed-at
    /// line. <c>line</c> is null when the location names no line or no file part.
    /// </summary>
    internal static (string File, int? Line) SplitLocation(string? location)
    {
        if (string.IsNullOrWhiteSpace(location))
        {
            // File is null here despite the non-nullable tuple element, so callers must check it.
            return (null!, null);
        }

        var trimmed = location.Trim();
        var m = TrailingLineRegex.Match(trimmed);
        if (!m.Success)
        {
            return (trimmed, null);
        }

        var file = m.Groups["file"].Value;
        if (string.IsNullOrWhiteSpace(file))
        {
            // A bare ":42" location has no file part; keep it whole with no line.
            return (trimmed, null);
        }

        // A line too large for int gives a null line but keeps the split file part.
        return (file, int.TryParse(m.Groups["line"].Value, out var parsedLine) ? parsedLine : (int?)null);
    }

    /// <summary>
    /// Renders a (file, line) pair back to the <c>path:line</c> form.
    /// </summary>
    internal static string JoinLocation(string file, int? line)
    {
        // A blank file is returned unchanged and its line is dropped.
        return string.IsNullOrWhiteSpace(file) ? file! : line is null ? file : $"{file}:{line}";
    }

}
