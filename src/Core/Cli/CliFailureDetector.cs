using System.Text;
using System.Text.Json;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Reads a failed CLI turn: whether the provider's usage limit ended it, and the message a
/// failure is reported with.
/// </summary>
public static class CliFailureDetector
{
    private static readonly string[] UsageLimitPhrases =
    [
        "usage limit",
        "rate limit",
        "rate_limit",
        "limit reached",
        "limit will reset",
        "resets at",
        "quota exceeded",
        "exceeded your current quota",
        "insufficient_quota",
        "too many requests",
        "429",
    ];

    /// <summary>
    /// Whether a failed turn was stopped by the provider's usage or rate limit. Only an error
    /// is judged: a successful answer that merely mentions a limit is not one.
    /// </summary>
    public static bool IsUsageLimitFailure(bool isError, string? stdout, string? stderr)
    {
        if (!isError)
            return false;
        return Mentions(stdout) || Mentions(stderr);

        static bool Mentions(string? text)
            => !string.IsNullOrWhiteSpace(text)
               && UsageLimitPhrases.Any(p => text.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Drops the JSON event lines that only echo the prompt back (user messages), so a failure
    /// log carries the CLI's own output rather than the prompt.
    /// </summary>
    public static string StripPromptEvents(string? stdout)
    {
        if (string.IsNullOrEmpty(stdout))
            return string.Empty;

        var kept = new StringBuilder();
        foreach (var line in stdout.Split('\n'))
        {
            if (!IsPromptEvent(line))
                kept.Append(line).Append('\n');
        }
        return kept.ToString().TrimEnd('\n');
    }

    private static bool IsPromptEvent(string line)
    {
        var trimmed = line.Trim();
        if (!trimmed.StartsWith('{'))
            return false;
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            var root = doc.RootElement;
            return root.ValueKind == JsonValueKind.Object
                   && ((root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == "user")
                       || (root.TryGetProperty("role", out var role) && role.ValueKind == JsonValueKind.String && role.GetString() == "user"));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>The first <paramref name="max"/> characters, marked when cut.</summary>
    public static string Truncate(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        return text.Length <= max ? text : text[..max] + "…[truncated]";
    }

    /// <summary>The last <paramref name="max"/> characters, marked when cut.</summary>
    public static string TruncateTail(string? text, int max)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;
        return text.Length <= max ? text : "[truncated]…" + text[^max..];
    }

    /// <summary>The message a failed CLI turn is reported with: the exit code and what the CLI said.</summary>
    public static string BuildCliFailureMessage(string provider, int exitCode, string? stdout, string? stderr)
    {
        var detail = !string.IsNullOrWhiteSpace(stderr)
            ? stderr.Trim()
            : StripPromptEvents(stdout).Trim();
        return string.IsNullOrWhiteSpace(detail)
            ? $"{provider} CLI exited with code {exitCode} and no output."
            : $"{provider} CLI exited with code {exitCode}: {TruncateTail(detail, 2000)}";
    }
}
