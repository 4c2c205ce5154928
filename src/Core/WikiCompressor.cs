using System.Text;
using System.Text.RegularExpressions;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Deterministic text compression tuned for wiki pages the LLM holds in context.
/// Removes transitional words, articles, auxiliary verbs, and filler phrases from prose.
/// Code blocks, table rows, and YAML front-matter are preserved verbatim — those are
/// information-dense and any characters there carry semantic weight.
///
/// The compressor is a static, allocation-light utility.
/// </summary>
public static partial class WikiCompressor
{
    /// <summary>
    /// Compress wiki content for hot-context injection. No-op for empty / null input.
    /// </summary>
    public static string Compress(string content)
    {
        // Null, empty or whitespace-only content comes back unchanged, not trimmed.
        if (string.IsNullOrWhiteSpace(content))
        {
            return content;
        }

        // Splits on '\n' only, and each line's '\r' is stripped below. CRLF input therefore comes
        // out with AppendLine's line endings.
        var lines = content.Split('\n');
        var result = new StringBuilder(content.Length / 2);
        var inCodeBlock = false;
        var inFrontMatter = false;
        var firstFrontMatterDone = false;
        var skipBlanks = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.TrimEnd('\r');

            // Front-matter fence handling — preserve YAML verbatim.
            if (line.TrimStart() == "---")
            {
                // Only a "---" seen before any non-blank line opens front matter, and a later one
                // closes it only while inside. So "---", "title: x", "---" all stay verbatim, and
                // any later "---" is kept as a rule.
                if (!firstFrontMatterDone)
                {
                    inFrontMatter = true;
                    firstFrontMatterDone = true;
                }
                else if (inFrontMatter)
                {
                    inFrontMatter = false;
                }
                result.AppendLine(line);
                skipBlanks = false;
                continue;
            }
            if (inFrontMatter)
            {
                result.AppendLine(line);
                skipBlanks = false;
                continue;
            }

            // Front matter only opens the page: past its first line of content, "---" is a rule.
            if (!string.IsNullOrWhiteSpace(line)) firstFrontMatterDone = true;

            // Code fences (triple backticks) — preserve verbatim, including opening/closing.
            if (line.TrimStart().StartsWith("```"))
            {
                // Any line starting with ``` toggles the state, so an unclosed fence keeps the
                // rest of the page verbatim.
                inCodeBlock = !inCodeBlock;
                result.AppendLine(line);
                skipBlanks = false;
                continue;
            }
            if (inCodeBlock)
            {
                result.AppendLine(line);
                skipBlanks = false;
                continue;
            }

            // Markdown headers — preserve the leading hashes, then compress the rest.
            if (line.TrimStart().StartsWith('#'))
            {
                // The prefix regex does not take '#', but no rule removes it either. "# The Access
                // Policy" becomes "# Access Policy".
                var header = CompressLine(line);
                result.AppendLine(header);
                skipBlanks = false;
                continue;
            }

            // Collapse runs of consecutive blank lines to at most one.
            if (string.IsNullOrWhiteSpace(line))
            {
                // Every kept line resets skipBlanks, so collapsing only merges blank lines that
                // are actually adjacent in the output.
                if (!skipBlanks)
                {
                    result.AppendLine();
                    skipBlanks = true;
                }
                continue;
            }

            // Boilerplate introductory/concluding sentences are redundant in context.
            if (IsBoilerplateLine(line))
            {
                // Dropped without leaving a blank line, and skipBlanks is left as it was.
                continue;
            }

            // Table rows, JSON, YAML mappings — preserve verbatim. They carry structural data.
            if (IsStructuredLine(line))
            {
                result.AppendLine(line);  // Keep structured lines verbatim
                skipBlanks = false;
                continue;
            }

            // Plain prose — apply the compression rules.
            var compressed = CompressLine(line);
            // A prose line reduced to nothing is dropped without resetting skipBlanks, so the
            // blank lines around it still collapse to one.
            if (!string.IsNullOrWhiteSpace(compressed))
            {
                result.AppendLine(compressed);
                skipBlanks = false;
            }
        }

        // Removes the newline the last AppendLine added, along with any trailing blank line.
        return result.ToString().TrimEnd();
    }

    private static string CompressLine(string line)
    {
        // The regex always matches, possibly with an empty result. For "  * 3. text" it captures "
        // * 3. ", so indentation and list markers survive the Trim below.
        var leading = LeadingWhitespaceRegex().Match(line).Value;
        var text = line[leading.Length..];

        // Skip lines that look like path/URL/code-only — those can't be compressed safely.
        if (IsPathOrCodeLine(text))
        {
            // The whole line comes back unchanged, trailing whitespace included.
            return line;
        }

        text = CompressText(text);
        text = MultipleSpacesRegex().Replace(text, " ").Trim();

        return leading + text;
    }

    private static string CompressText(string text)
    {
        // Phrases first (longer matches win).
        text = Replace(text, "it is worth noting that ", "");
        text = Replace(text, "it should be noted that ", "");
        // Longer phrases must run before their prefixes. If "it is important to " ran first, "it
        // is important to note that x" would leave "note that x".
        text = Replace(text, "it is important to note that ", "");
        text = Replace(text, "it is important to ", "");
        text = Replace(text, "this means that ", "");
        text = Replace(text, "this indicates that ", "");
        text = Replace(text, "this suggests that ", "");
        text = Replace(text, "this ensures that ", "");
        text = Replace(text, "this demonstrates that ", "");
        // Matching ignores case but the replacement is lowercase, so "In order to" at a sentence
        // start becomes "to".
        text = Replace(text, "in order to ", "to ");
        text = Replace(text, "as well as ", "and ");
        text = Replace(text, "due to the fact that ", "because ");
        text = Replace(text, "for the purpose of ", "for ");
        text = Replace(text, "in the context of ", "in ");
        text = Replace(text, "with respect to ", "for ");
        text = Replace(text, "on the other hand ", "");
        text = Replace(text, "as a result ", "");
        text = Replace(text, "in addition to ", "besides ");
        text = Replace(text, "by means of ", "via ");
        text = Replace(text, "in terms of ", "for ");
        text = Replace(text, "a number of ", "several ");
        // Runs after "due to the fact that ", which has already become "because ".
        text = Replace(text, "the fact that ", "");
        text = Replace(text, "there is no ", "no ");
        text = Replace(text, "there are no ", "no ");
        text = Replace(text, "does not appear to ", "doesn't ");
        text = Replace(text, "do not appear to ", "don't ");

        // Articles (lookaround so we don't match "the" inside "other").
        text = ArticlesRegex().Replace(text, " ");

        // Auxiliary verbs.
        text = AuxiliaryVerbsRegex().Replace(text, " ");

        // Transitional words (single-word, together with a following comma).
        text = TransitionWordsRegex().Replace(text, "");

        // Relative pronouns.
        text = RelativePronounsRegex().Replace(text, " ");

        // Standalone demonstratives mid-sentence.
        text = DemonstrativeRegex().Replace(text, " ");

        return text;
    }

    // ---------- Line-shape predicates ----------

    private static bool IsPathOrCodeLine(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.StartsWith('`') && trimmed.EndsWith('`'))
        {
            return true;
        }
        if (trimmed.StartsWith("http://") || trimmed.StartsWith("https://"))
        {
            return true;
        }
        if (trimmed.Contains(":\\") || trimmed.Contains(":/"))
        {
            return true; // Windows path
        }
        if (trimmed.StartsWith('/') || trimmed.StartsWith("~/") || trimmed.StartsWith("\\\\"))
        {
            return true;
        }
        // Lines that are mostly code fragments or shell commands
        if (trimmed.Count(c => c == '`') > 4)
        {
            return true;
        }

        return false;
    }

    private static bool IsBoilerplateLine(string line)
    {
        var lower = line.Trim().ToLowerInvariant();
        // The text is trimmed and lowercased first, so "In Summary:" matches as well.
        return lower == "in summary:"
            || lower == "in conclusion:"
            || lower == "to summarize:"
            || lower.StartsWith("overall, the ")
            || lower.StartsWith("in summary, the ")
            || lower.StartsWith("to summarize, the ");
    }

    private static bool IsStructuredLine(string line)
    {
        var trimmed = line.TrimStart();

        // Markdown table row — has | separators, or is divider | --- | --- |
        if (trimmed.StartsWith('|') && trimmed.EndsWith('|'))
        {
            // A row must both start and end with '|'. A row without the closing pipe is compressed
            // as prose.
            return true;
        }

        // HTML/XML tag
        if (trimmed.StartsWith('<') && (trimmed.EndsWith('>') || trimmed.Contains("</")))
        {
            return true;
        }

        // JSON / YAML mapping
        if (trimmed.StartsWith('{') || trimmed.StartsWith('}')
            || trimmed.StartsWith('[') || trimmed.StartsWith(']')
            || trimmed.StartsWith("\"\""))
        {
            return true;
        }

        // Known nori-specific structured prefixes
        if (trimmed.StartsWith("OUTPUT RULES"))
        {
            return true;
        }

        // Numbered list (e.g. "1. Foo") — keep these as they're structural
        if (trimmed.Length > 2 && char.IsDigit(trimmed[0]) && trimmed[1] == '.')
        {
            // Only a single digit before the dot counts. "10. Foo" falls through to prose, where
            // the prefix regex still keeps "10. " intact.
            return true;
        }

        // Mustache/template placeholders
        if (trimmed.Contains("{{") && trimmed.Contains("}}"))
        {
            return true;
        }

        return false;
    }

    // ---------- Regex helpers ----------

    private static string Replace(string source, string oldValue, string newValue) =>
        Regex.Replace(source, Regex.Escape(oldValue), newValue, RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));

    [GeneratedRegex(@"^(\s*[-*+]?\s*\d*\.?\s*)")]
    private static partial Regex LeadingWhitespaceRegex();

    /// <summary>
    /// Collapses the runs of two or more spaces that removals leave behind. Tabs are not touched.
    /// </summary>
    [GeneratedRegex(@"  +")]
    private static partial Regex MultipleSpacesRegex();

    /// <summary>
    /// The lookbehind needs whitespace, so an article at the very start of the text stays.
    /// IgnoreCase also lets [a-z] accept capitals: "use the Key" becomes "use  Key" before spaces
    /// collapse.
    /// </summary>
    [GeneratedRegex(@"(?<=\s)(the|a|an) (?=[a-z])", RegexOptions.IgnoreCase)]
    private static partial Regex ArticlesRegex();

    /// <summary>
    /// The verb goes together with one following space. "has been" and "have been" are removed as a
    /// unit.
    /// </summary>
    [GeneratedRegex(@"\b(is|are|was|were|been|being|has been|have been)\b ", RegexOptions.IgnoreCase)]
    private static partial Regex AuxiliaryVerbsRegex();

    /// <summary>
    /// Removes the word, an optional comma and all whitespace after it: "However, the rule" becomes
    /// "the rule" before articles are stripped.
    /// </summary>
    [GeneratedRegex(@"\b(however|therefore|furthermore|additionally|moreover|consequently|essentially|basically|generally|typically|specifically|particularly|ultimately|certainly|obviously|clearly)\b[,]?\s*", RegexOptions.IgnoreCase)]
    private static partial Regex TransitionWordsRegex();

    [GeneratedRegex(@"\b(which|that|who)\b ", RegexOptions.IgnoreCase)]
    private static partial Regex RelativePronounsRegex();

    /// <summary>
    /// As with articles, the lookbehind leaves a demonstrative at the very start of the text alone.
    /// </summary>
    [GeneratedRegex(@"(?<=\s)(this|these|those)\b ", RegexOptions.IgnoreCase)]
    private static partial Regex DemonstrativeRegex();
}
