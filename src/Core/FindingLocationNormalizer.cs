using System.Text;
using System.Text.RegularExpressions;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Shapes free-form finding location strings into clean repo-relative paths before they surface in
/// reports / the suggested-fixes artifact. A review model authoring a <c>file</c> string freely may
/// leave backslashes, <c>./</c> prefixes, <c>../</c> segments, or fully-resolved absolute paths in
/// the string, which are hostile to the operator-facing artifacts we promise to be readable.
///
/// This is a pure view normalizer: normalization is a presentation concern only.
/// </summary>
public sealed class FindingLocationNormalizer
{
    // One directory segment of an embedded path; single inner spaces are allowed.
    private const string PathSegment = @"[^\s'"":<>|\\/]+(?: +[^\s'"":<>|\\/]+)*";

    // The last segment of an embedded path.
    private const string FinalSegment = @"[^\s'"":<>|\\/]+";

    // A path that starts with a Windows drive, a UNC path, or a POSIX root.
    private static readonly Regex AbsolutePathRegex = new Regex(
        @"^([A-Za-z]:|\\{1,2}|/)", RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    // A trailing line or line-range annotation, e.g. "Foo.cs:27", "Foo.cs:12-19".
    private static readonly Regex TrailingLineRegex = new Regex(
        @":\d+(?:[-,]\d+)*$", RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    // A standalone token that looks like a line or line range, used to keep "12-19" attached to its
    // file when a comma-separated list is split.
    private static readonly Regex LineRangeRegex = new Regex(
        @"^\d+(-\d+)?$", RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    private static readonly char[] PathSegmentSeparators = ['/', '\\'];

    // Scans free text for an embedded `file:///…` URI so it can be collapsed to its last segment.
    private static readonly Regex EmbeddedFileUriRegex = new Regex(
        @"\bfile:/{1,3}[^\s'"":<>|)\]]*", RegexOptions.IgnoreCase | RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));

    // Scans free text (finding title/rationale) for embedded absolute host paths — drive,
    // drive-relative, UNC, or POSIX — so a path leaked into prose is collapsed to its last segment
    // instead of an opaque machine location. Segments may contain single spaces, so a space-bearing
    // directory (Program Files) matches whole.
    private static readonly Regex EmbeddedAbsolutePathRegex = new Regex(
        @"(?<![:\w/.])" +
        @"(?:" +
        // Windows drive: C:\… or C:/…
        @"[A-Za-z]:[\\/](?:" + PathSegment + @"[\\/])*(?:" + FinalSegment + @")?" +
        @"|" +
        // Drive-relative: C:dir/…
        @"[A-Za-z]:(?:" + PathSegment + @"[\\/])+(?:" + FinalSegment + @")?" +
        @"|" +
        // UNC: \\server\share\…
        @"\\\\(?:" + PathSegment + @"[\\/])*(?:" + FinalSegment + @")?" +
        @"|" +
        // POSIX: at least one directory segment, so a bare "/word" stays literal prose.
        @"/(?:" + PathSegment + @"/)+(?:" + FinalSegment + @")?" +
        @")",
        RegexOptions.Compiled, TimeSpan.FromSeconds(2));

    // Static helpers for free-text sanitization (no normalizer instance needed).
    public static string SanitizeFreeText(string text)
    {
        // Null becomes ""; whitespace-only text is returned as given.
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";

        // Bounded: the regexes carry a match timeout. On timeout the text is withheld rather than
        // returned unchecked.
        try
        {
            // Resolve file:///URI tokens FIRST (before the generic path pass eats the scheme).
            text = EmbeddedFileUriRegex.Replace(text, static m =>
            {
                // A file URI is reduced to its last segment only.
                var segs = m.Value.Replace('\\', '/').TrimEnd('/').Split('/');
                var last = segs.LastOrDefault();
                return string.IsNullOrWhiteSpace(last) ? "<path>" : last;
            });

            // Resolve generic embedded absolute host paths.
            return EmbeddedAbsolutePathRegex.Replace(text, static m =>
            {
                // Strip trailing sentence-joiners (period / comma / semicolon, unbalanced closing
                // brackets) that physically abut the path in prose; only the basename matters anyway.
                var raw = m.Value;
                var trailing = new StringBuilder();
                while (raw.Length > 0)
                {
                    var ch = raw[^1];
                    // Closing brackets are peeled only while unbalanced. "(see /tmp/x/a.py)."
                    // yields "a.py)." and keeps the paren for the prose, while "C:\d\f(1)" keeps
                    // its own ")".
                    if (ch is '.' or ',' or ';'
                        || (ch == ')' && Count(raw, ')') > Count(raw, '('))
                        || (ch == ']' && Count(raw, ']') > Count(raw, '[')))
                    {
                        // Insert at 0 keeps the peeled characters in their original order when
                        // re-appended after the basename.
                        trailing.Insert(0, ch);
                        raw = raw[..^1];
                        continue;
                    }
                    break;
                }

                // The path ends at the last segment; surface that as the basename.
                var segs = raw.Replace('\\', '/').TrimEnd('/').Split('/');
                var last = segs.LastOrDefault();
                var basename = string.IsNullOrWhiteSpace(last) ? "<path>" : last;
                return basename + trailing;
            });
        }
        catch (RegexMatchTimeoutException)
        {
            // The whole text is replaced, not just the part already rewritten. A timeout can never
            // leak a partly sanitized string.
            return "_(text withheld: it could not be checked for machine paths within the time limit)_";
        }
    }

    private static int Count(string s, char c)
    {
        var n = 0;
        foreach (var x in s)
            if (x == c) n++;
        return n;
    }

    private readonly string[] _rootPrefixes;

    private FindingLocationNormalizer(string[] rootPrefixes)
    {
        _rootPrefixes = rootPrefixes;
    }

    /// <summary>
    /// Builds a normalizer keyed to the reviewed project. Absolute candidate paths under the project
    /// root, and under the parent directory of the data directory, are stripped to their
    /// repo-relative form.
    /// </summary>
    public static FindingLocationNormalizer ForProject(string? rootDirectory, string? dataDirectory)
    {
        var candidates = new List<string>();

        // A relative root is never a candidate: only absolute finding paths are stripped against a
        // root.
        if (!string.IsNullOrWhiteSpace(rootDirectory) && AbsolutePathRegex.IsMatch(rootDirectory!.Trim()))
        {
            // Trailing separators are trimmed so the remainder under this root always starts with
            // a separator, which the sibling check in NormalizePathToken relies on.
            candidates.Add(rootDirectory!.Trim().TrimEnd('/', '\\'));
        }

        if (!string.IsNullOrWhiteSpace(dataDirectory))
        {
            // Deliberately NOT the data directory itself: its basename ("data") can collide with a
            // segment of the reviewed paths. Its PARENT is the install directory.
            try
            {
                // Example: "/opt/nori/data/" trims to "/opt/nori/data", whose parent "/opt/nori"
                // becomes the candidate. GetFullPath may throw on a malformed path, hence the
                // catch.
                var serverParent = Path.GetDirectoryName(Path.GetFullPath(dataDirectory).TrimEnd('/', '\\'));
                if (!string.IsNullOrWhiteSpace(serverParent))
                {
                    candidates.Add(serverParent.TrimEnd('/', '\\'));
                }
            }
            catch
            {
                // Best-effort only; a project-root candidate still normalizes the common case.
            }
        }

        // Duplicates are compared ignoring case, matching the case-insensitive prefix test used
        // when stripping.
        return new FindingLocationNormalizer(candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            // Longest prefix first, so a finding under the exact project root is matched there rather
            // than by a shorter, less specific candidate.
            .OrderByDescending(r => r.Length)
            .ToArray());
    }

    /// <summary>
    /// Normalizes a raw <c>file</c> value. Multi-target values (a comma-separated list such as
    /// <c>"A.cs, B.cs:9-12"</c>) are split, normalized per path, and rejoined with <c>", "</c> so every
    /// target's backslash separators, <c>./</c> prefixes, and <c>../</c> segments reduce to canonical
    /// <c>/</c> form.
    /// </summary>
    public string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return raw ?? "";

        // A comma segment that is just a line/line-range annotation belongs to the PRECEDING file —
        // "12-19" is not a path.
        var pieces = new List<string>();
        foreach (var segment in raw.Split(','))
        {
            var trimmed = segment.Trim();
            // Example: "A.cs:12-19, 30, B.cs" becomes ["A.cs:12-19,30", "B.cs"]. A range as the
            // very first piece has nothing to attach to and stays on its own.
            if (pieces.Count > 0 && LineRangeRegex.IsMatch(trimmed))
            {
                pieces[^1] = pieces[^1] + "," + trimmed;
                continue;
            }

            pieces.Add(trimmed);
        }

        // Each comma is split, so a path that itself contains a comma is treated as two targets.
        return string.Join(", ", pieces.Select(NormalizePathToken));
    }

    private string NormalizePathToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return token;

        var trailingLines = "";
        // The line suffix is cut off first and re-appended on every return, so ":27" never reaches
        // the prefix, leaf or dot-folding logic.
        var lineMatch = TrailingLineRegex.Match(token);
        if (lineMatch.Success)
        {
            trailingLines = lineMatch.Value;
            token = token[..^trailingLines.Length];
        }

        var path = token.Trim();

        // file: URI form — resolve to the local path and let the prefix-strip below anchor it.
        if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            // If the URI does not parse as a file URI, only the scheme and leading slashes are
            // dropped.
            path = Uri.TryCreate(path, UriKind.Absolute, out var fileUri) && fileUri.IsFile
                ? fileUri.LocalPath
                : path["file:".Length..].TrimStart('/');
        }

        // Fold ./ and ../ segments BEFORE anchoring, so "<root>/../Probe/a.py" resolves to the path
        // it denotes.
        path = CollapseDotSegments(path);

        // Under a known root prefix, the remainder is the repo-relative form.
        foreach (var prefix in _rootPrefixes)
        {
            // Both sides use '/' for the comparison only. Replace is one-for-one per character, so
            // prefix.Length still indexes the original path.
            if (path.Replace('\\', '/').StartsWith(prefix.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))
            {
                var remainder = path[prefix.Length..];
                // Example: root "/repo" against "/repo2/a.py" leaves "2/a.py", which is not under
                // the root. A path equal to the root leaves an empty remainder and returns just
                // the line suffix.
                if (remainder.Length > 0 && remainder[0] != '/' && remainder[0] != '\\')
                {
                    // Not actually under this root (sibling-prefix collision); leave for other cases.
                    continue;
                }

                return remainder.TrimStart('/', '\\').Replace('\\', '/') + trailingLines;
            }
        }

        // Still absolute, or a relative path climbing above its start: only the leaf name survives;
        // the directory spelling is discarded as untrusted.
        if (AbsolutePathRegex.IsMatch(path) || StartsWithParentSegment(path))
        {
            var normalized = path.Replace('\\', '/').TrimEnd('/');
            var lastSlash = normalized.LastIndexOf('/');
            var leaf = lastSlash >= 0 ? normalized[(lastSlash + 1)..] : normalized;
            return leaf + trailingLines;
        }

        return path.Replace('\\', '/') + trailingLines;
    }


    private static bool StartsWithParentSegment(string path)
        => path.StartsWith("../", StringComparison.Ordinal)
           || path.StartsWith(@"..\", StringComparison.Ordinal)
           || path == "..";

    /// <summary>
    /// Folds <c>.</c> and <c>..</c> segments lexically so equivalent spellings of a path collapse to
    /// one form. Symbolic links are never followed. Under an absolute prefix (drive, UNC, or "/"),
    /// ".." may not climb past the root; a relative leading ".." run is kept intact.
    /// </summary>
    internal static string CollapseDotSegments(string path)
    {
        // A path with no '.' cannot hold "." or ".." segments, so it is returned as given,
        // including any doubled or trailing separators.
        if (!path.Contains('.')) return path;

        var prefixMatch = AbsolutePathRegex.Match(path);
        var prefix = prefixMatch.Success ? prefixMatch.Value : "";
        var rest = path[prefix.Length..];
        // A drive prefix keeps its root separator as part of the prefix.
        if (prefix.EndsWith(':') && rest.Length > 0 && (rest[0] == '/' || rest[0] == '\\'))
        {
            prefix = prefix + rest[0];
            rest = rest[1..];
        }
        var segments = rest.Split(PathSegmentSeparators);

        var stack = new List<string>();
        foreach (var segment in segments)
        {
            // Empty segments are dropped, so "a//b/" folds to "a/b".
            if (segment.Length == 0 || segment == ".")
            {
                continue;
            }

            if (segment == "..")
            {
                // ".." cancels the previous real segment but never a kept "..", so "../../x" keeps
                // both.
                if (stack.Count > 0 && stack[^1] != "..")
                {
                    stack.RemoveAt(stack.Count - 1);
                }
                else if (prefix.Length == 0)
                {
                    // Relative leading run survives intact:
                    // "../x" → "../x", "../../Probe/x.py" → "../../Probe/x.py".
                    stack.Add("..");
                }
                // else: absolute prefix — ".." may not climb past the root: "/../x" folds to "/x".
                continue;
            }

            stack.Add(segment);
        }

        // Re-join with backslashes only when the spelling used backslashes exclusively.
        var family = path.Contains('\\') && !path.Contains('/') ? '\\' : '/';
        // Example: "C:\repo\..\x\a.py" gives prefix "C:\" and stack [x, a.py], so the result is
        // "C:\x\a.py". "\\srv\share\..\a" becomes "\\srv\a".
        return prefix + string.Join(family, stack);
    }
}
