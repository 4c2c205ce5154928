using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Utils;

/// <summary>
/// Reads an agent's reply into a <see cref="SubAgentFinding"/>. An evaluating phase answers with
/// the JSON object of its output rules (<c>findings</c> and <c>objectives</c>), bare or fenced; a
/// summarize phase answers with markdown. A reply that is not the expected JSON becomes an
/// errored finding, never an exception.
/// </summary>
public static class VerdictParser
{
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static SubAgentFinding ParseFinding(string agentName, AgentPhase phase, string raw)
    {
        var finding = new SubAgentFinding
        {
            AgentName = agentName,
            Phase = phase.ToString(),
            RawResponse = raw ?? string.Empty,
        };

        if (string.IsNullOrWhiteSpace(raw))
            return Errored(finding, "The agent returned an empty response.");

        // Summarize replies are never parsed as JSON, and Score is left unset.
        if (phase == AgentPhase.Summarize)
        {
            finding.OutputMarkdown = raw.Trim();
            finding.Findings = new List<FindingItemDto>();
            return finding;
        }

        var json = ExtractJsonObject(raw);
        if (json is null)
            return Errored(finding, "The response holds no JSON object: " + Preview(raw));

        try
        {
            // "findings" must be an array, while a missing or non-array "objectives" just gives an
            // empty list.
            if (JsonNode.Parse(json) is not JsonObject root || root["findings"] is not JsonArray)
                return Errored(finding, "The response's JSON has no 'findings' array: " + Preview(raw));

            finding.Findings = root["findings"].Deserialize<List<FindingItemDto>>(Options) ?? new();
            finding.Objectives = root["objectives"] is JsonArray objectives
                ? objectives.Deserialize<List<ObjectiveAssessmentDto>>(Options) ?? new()
                : new List<ObjectiveAssessmentDto>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return Errored(finding, "The response's JSON could not be read: " + ex.Message);
        }

        var failures = finding.Findings.Count(f => f.Severity == "Failure");
        var warnings = finding.Findings.Count(f => f.Severity == "Warning");
        // Example: 1 failure and 2 warnings give 100 − 20 − 10 = 70, floored at 0.
        finding.Score = Math.Max(0, 100 - failures * 20 - warnings * 5);
        return finding;
    }

    /// <summary>
    /// The JSON object of a reply: the body of a ```json fence when there is one, else the text
    /// from the first '{' to the last '}'.
    /// </summary>
    internal static string? ExtractJsonObject(string raw)
    {
        var text = raw;
        var fence = text.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
        if (fence >= 0)
        {
            // Only the first fence is used, and its body starts after the newline that follows it.
            // Without a closing fence, the whole reply is searched for braces.
            var bodyStart = text.IndexOf('\n', fence);
            var close = bodyStart < 0 ? -1 : text.IndexOf("```", bodyStart, StringComparison.Ordinal);
            if (close > bodyStart)
                text = text[(bodyStart + 1)..close];
        }

        var start = text.IndexOf('{');
        // The span runs to the last '}' in the text. A '}' in prose after the object is taken too,
        // and the parse then fails, giving an errored finding.
        var end = text.LastIndexOf('}');
        return start >= 0 && end > start ? text[start..(end + 1)] : null;
    }

    private static SubAgentFinding Errored(SubAgentFinding finding, string message)
    {
        finding.DidError = true;
        finding.ErrorMessage = message;
        finding.Findings = new List<FindingItemDto>();
        return finding;
    }

    private static string Preview(string raw)
        => raw.Length <= 200 ? raw.Trim() : raw[..200].Trim() + "…";
}
