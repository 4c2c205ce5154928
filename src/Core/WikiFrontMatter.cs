using System.Text.RegularExpressions;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Minimal YAML front-matter reader for nori wiki pages. Surface tiny: one regex block
/// match and one line-scan that pulls a single scalar value. No YAML library, no full
/// parse, no roundtrip — the only field callers need is the producing run id.
/// </summary>
public static class WikiFrontMatter
{
    /// <summary>
    /// The lazy group stops at the first closing --- line. That fence needs a trailing newline, so
    /// a page ending right after --- has no match. The \s* absorbs \r, so CRLF fences still match.
    /// </summary>
    internal static readonly Regex FrontMatterBlock = new(
        @"^\s*---\s*\n(?<yaml>[\s\S]*?)\n---\s*\n",
        RegexOptions.Compiled,
        matchTimeout: TimeSpan.FromSeconds(2));

    /// <summary>
    /// Reads the <c>runId</c> field from a wiki page's leading YAML front matter.
    /// Returns null if no front matter block is present, the field is absent, or the
    /// value is empty. Strips surrounding double or single quotes. Never throws.
    /// </summary>
    public static string? TryReadRunId(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        Match match;
        try
        {
            match = FrontMatterBlock.Match(content);
        }
        catch (RegexMatchTimeoutException)
        {
            // A timeout counts as no front matter, which keeps the never-throws promise.
            return null;
        }

        if (!match.Success)
        {
            return null;
        }

        var yaml = match.Groups["yaml"].Value;
        foreach (var rawLine in yaml.Split('\n'))
        {
            // Splitting on \n leaves \r on CRLF lines, which would otherwise end up in the value.
            var line = rawLine.TrimEnd('\r');
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var key = line[..colon].Trim();
            if (!key.Equals("runId", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = line[(colon + 1)..].Trim();
            if (value.Length >= 2
                && ((value[0] == '"' && value[^1] == '"') || (value[0] == '\'' && value[^1] == '\'')))
            {
                value = value[1..^1];
            }

            // The first runId line decides, so an empty value returns null without checking later
            // lines.
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }

        return null;
    }
}
