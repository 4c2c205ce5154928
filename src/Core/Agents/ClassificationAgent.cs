/*
 * Builds the triage prompt for a model and turns the model's reply into either a follow-up
 * question or a classification proposal. ComposePrompt writes fixed instructions, the JSON shape a
 * proposal must take, the decision path, any attached summaries and the full transcript. ParseTurn
 * reads that shape back by deserialising the first fenced json block into ClassificationProposal.
 * Field names in the prompt's example therefore have to stay in line with the proposal's
 * properties, matched case-insensitively.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsatix.Nori.Cli.Core.Classification;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core.Agents;

/// <summary>
/// The triage agent's prompt shape + output parser.
/// </summary>
public static class ClassificationAgent
{
    /// <summary>
    /// The prompt is rebuilt from scratch on each call and carries the whole transcript, so nothing
    /// from earlier turns is kept between calls.
    /// </summary>
    public static string ComposePrompt(
        string decisionPathKnowledge,
        IReadOnlyList<ClassificationChatMessage> transcript,
        IReadOnlyList<string> attachedSummaries)
    {
        var sb = new StringBuilder();
        sb.AppendLine("You are a compliance triage assistant. Interview the user to classify their system under the policy below,");
        sb.AppendLine("then map that to which obligations apply. Rules:");
        sb.AppendLine("- Follow the decision path in order. Ask ONE focused question at a time for any detail you are missing.");
        sb.AppendLine("- You may READ the repository (read-only) to inform the classification; you cannot modify anything.");
        sb.AppendLine("- Only propose a classification once you are confident. Never guess a scope you can resolve by asking.");
        sb.AppendLine();
        sb.AppendLine("When you still need input, reply in plain language with your next question.");
        // ParseTurn only recognises a block fenced with ```json, so changing the fence wording
        // here would turn every proposal into a question.
        sb.AppendLine("When (and only when) you are ready to propose, reply with a single fenced json block of exactly this shape:");
        sb.AppendLine("```json");
        sb.AppendLine("{");
        sb.AppendLine("  \"kind\": \"proposal\",");
        sb.AppendLine("  \"summary\": \"one paragraph\",");
        sb.AppendLine("  \"confidence\": \"Low|Medium|High\",");
        sb.AppendLine("  \"outcomes\": [\"OutOfScope|Prohibited|HighRisk|HighRiskDerogated|Transparency|GpaiModel|GpaiSystemicRisk|MinimalRisk\"],");
        sb.AppendLine("  \"roles\": [\"Provider|Deployer|Importer|Distributor\"],");
        sb.AppendLine("  \"triggers\": [\"the trigger-fact ids you established, verbatim from the decision path; omit one only because the answer was NO\"],");
        sb.AppendLine("  \"exclusionBasis\": \"REQUIRED if and only if outcomes contains OutOfScope: the single legal ground, verbatim from the decision path\",");
        sb.AppendLine("  \"rationale\": [ { \"step\": \"...\", \"article\": \"...\", \"determination\": \"...\", \"explanation\": \"...\" } ]");
        sb.AppendLine("}");
        sb.AppendLine("```");
        sb.AppendLine();
        sb.AppendLine("=== DECISION PATH ===");
        sb.AppendLine(decisionPathKnowledge);
        sb.AppendLine();
        // When there are no attachments, the whole section and its heading are left out rather
        // than printed empty.
        if (attachedSummaries.Count > 0)
        {
            sb.AppendLine("=== ATTACHED DOCUMENTS (summaries) ===");
            foreach (var d in attachedSummaries)
            {
                sb.AppendLine(d);
                sb.AppendLine("---");
            }
            sb.AppendLine();
        }
        sb.AppendLine("=== CONVERSATION SO FAR ===");
        // Only the exact, case-sensitive role "assistant" is labelled Assistant; any other value,
        // such as "Assistant" or "system", is shown as User.
        foreach (var m in transcript) sb.AppendLine($"{(m.Role == "assistant" ? "Assistant" : "User")}: {m.Content}");
        sb.AppendLine();
        sb.AppendLine("Respond now (a question, or the proposal json block).");
        return sb.ToString();
    }

    /// <summary>
    /// Parses the final assistant text. If it carries a ```json proposal block that deserialises to a proposal with
    /// at least one outcome, that is the Proposal; otherwise it's a Question carrying that plain text.
    /// </summary>
    public static ClassificationTurnResult ParseTurn(string? assistantText)
    {
        // A null reply becomes an empty string and ends up as a Question with an empty message.
        assistantText ??= string.Empty;
        // Only the first match is used. Because the body match is lazy, it stops at the first "}"
        // that is followed by the closing fence, so nested rationale objects stay inside the body.
        var match = JsonBlock.Match(assistantText);
        if (match.Success)
        {
            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var proposal = JsonSerializer.Deserialize<ClassificationProposal>(match.Groups["body"].Value, options);
                // If the block parses but has no outcomes, control falls through to the Question
                // path, and the raw block stays in that message.
                if (proposal != null && proposal.Outcomes.Count > 0)
                {
                    // Surrounding prose becomes the human-facing Message; the summary keeps its own field.
                    var residual = assistantText.Remove(match.Index, match.Length).Trim();
                    // When the block was the whole reply, the residual text is empty and the
                    // proposal's summary becomes the message.
                    return new ClassificationTurnResult
                    {
                        Kind = ClassificationTurnKind.Proposal,
                        Message = string.IsNullOrWhiteSpace(residual) ? proposal.Summary : residual,
                        Proposal = proposal
                    };
                }
            }
            catch (JsonException) { /* fall through to a plain-text question */ }
        }
        return new ClassificationTurnResult { Kind = ClassificationTurnKind.Question, Message = assistantText.Trim() };
    }

    /// <summary>
    /// Singleline lets the body span newlines. The two-second timeout throws
    /// RegexMatchTimeoutException, which the JsonException handler in ParseTurn does not catch.
    /// </summary>
    private static readonly Regex JsonBlock = new(
        @"```json\s*(?<body>\{.*?\})\s*```",
        RegexOptions.Singleline | RegexOptions.Compiled,
        TimeSpan.FromSeconds(2));
}
