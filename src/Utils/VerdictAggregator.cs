/*
 * Folds per-phase agent results into one control verdict. Findings from the evaluation phases are
 * collected and user feedback is applied by id. Duplicate ids are made unique and failures and
 * warnings are recounted by effective status into a score. The narrative comes from the summary
 * phase. With no evaluation-phase result, everything except the summary markdown is replaced by a
 * single insufficient-evidence warning. Token, cost and turn totals are summed over every phase in
 * both paths.
 */
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Utils;

public static class VerdictAggregator
{
    public static ControlVerdict Aggregate(List<SubAgentFinding> findings, List<FeedbackItemDto>? feedback)
    {
        var verdict = new ControlVerdict { Score = 100 };
        // Computed up front because the insufficient-evidence branch below depends on it even when
        // the list is null or empty.
        var hasEvaluationResult = findings != null && findings.Any(f => IsEvaluationPhase(f.Phase));

        if (findings != null && findings.Any())
        {
            verdict.Findings = findings
                .Where(f => f.Phase is "Evaluate" or "Analyze" or "Scan")
                .Where(f => f.Findings != null)
                .SelectMany(f => f.Findings!)
                .ToList();

            if (feedback != null && verdict.Findings.Any())
            {
                foreach (var item in verdict.Findings)
                {
                    // Matching is case-insensitive and uses the first feedback item per id; it
                    // runs before renaming, so every duplicate of an id gets that same feedback.
                    var fb = feedback.FirstOrDefault(f => string.Equals(f.FindingId, item.Id, StringComparison.OrdinalIgnoreCase));
                    if (fb != null)
                    {
                        item.StatusOverride = fb.StatusOverride;
                        item.FeedbackComment = fb.Comment;
                    }
                }
            }

            // Null ids become "UNKNOWN-1". Repeats get a running suffix, so ids A, A, A become A,
            // A_2, A_3.
            var idCounts = new Dictionary<string, int>();
            foreach (var item in verdict.Findings)
            {
                var baseId = item.Id ?? "UNKNOWN-1";
                if (idCounts.ContainsKey(baseId))
                {
                    idCounts[baseId]++;
                    item.Id = $"{baseId}_{idCounts[baseId]}";
                }
                else
                {
                    idCounts[baseId] = 1;
                    item.Id = baseId;
                }
            }

            // Recalculate counts by EFFECTIVE status. A finding the user has overridden to
            // FalsePositive / AcceptedRisk / Mitigated must not keep its raw "Failure" count —
            // that would leave FailureCount > 0 next to a SatisfactionLevel of Satisfied.
            int newFailureCount = 0;
            int newWarningCount = 0;
            foreach (var f in verdict.Findings)
            {
                // Overridden findings stay in the list but are not counted; the status comparisons
                // are exact and case-sensitive.
                var status = f.StatusOverride;
                if (status == "FalsePositive" || status == "AcceptedRisk" ||
                    status == "Mitigated" || status == "NotApplicable") continue;

                if (f.Severity == "Failure") newFailureCount++;
                else if (f.Severity == "Warning") newWarningCount++;
            }
            verdict.FailureCount = newFailureCount;
            verdict.WarningCount = newWarningCount;
            // Each failure costs 20 and each warning 5, floored at zero. For example, 2 failures
            // and 3 warnings give 45, and 6 failures give 0.
            verdict.Score = Math.Max(0, 100 - (newFailureCount * 20) - (newWarningCount * 5));

            // The first finding with any of the three summary phase labels supplies the markdown;
            // with none, the markdown is empty.
            var summaryFinding = findings.FirstOrDefault(f => f.Phase == "Summarize" || f.Phase == "AgentPhase.Summarize" || f.Phase == "2");
            if (summaryFinding != null)
            {
                verdict.MarkdownContent = summaryFinding.OutputMarkdown;
            }
            else
            {
                verdict.MarkdownContent = string.Empty;
            }
        }

        // Overrides all earlier counts and findings. Score stays 100 but one warning is reported,
        // and summary markdown is kept if present, otherwise host-authored text is used.
        if (!hasEvaluationResult)
        {
            verdict.GateOutcome = Core.ControlGateOutcome.InsufficientEvidence;
            verdict.EvaluationIncomplete = true;
            verdict.GateReason = Core.ControlGateReason.EvaluationIncomplete;
            verdict.Score = 100;
            verdict.FailureCount = 0;
            verdict.WarningCount = 1;
            verdict.Findings = new List<FindingItemDto>
            {
                new FindingItemDto
                {
                    Id = "NO-AGENT-RESULT",
                    Title = "Insufficient Evidence",
                    Description = "No evaluator produced a result for this control, so it could not be assessed. This is not a pass — re-run the control and check the run log for agent errors.",
                    Severity = "Warning"
                }
            };
            if (string.IsNullOrWhiteSpace(verdict.MarkdownContent))
            {
                verdict.MarkdownContent = "## Insufficient Evidence\n\nNo evaluator produced a result for this control.";
                verdict.NarrativeIsHostAuthored = true;
            }
        }

        // Totals include every phase, summary included, and are zero when findings is null.
        verdict.PromptTokens = findings != null ? findings.Sum(f => f.PromptTokens) : 0;
        verdict.CompletionTokens = findings != null ? findings.Sum(f => f.CompletionTokens) : 0;
        verdict.CacheReadTokens = findings != null ? findings.Sum(f => f.CacheReadTokens) : 0;
        verdict.CacheCreationTokens = findings != null ? findings.Sum(f => f.CacheCreationTokens) : 0;
        verdict.CostUsd = findings != null ? findings.Sum(f => f.CostUsd) : 0.0;
        verdict.NumTurns = findings != null ? findings.Sum(f => f.NumTurns) : 0;
        verdict.EstimatedPromptTokens = findings != null ? findings.Sum(f => f.EstimatedPromptTokens) : 0;
        verdict.EstimatedCompletionTokens = findings != null ? findings.Sum(f => f.EstimatedCompletionTokens) : 0;
        verdict.CostReportedByProvider = findings != null ? findings.Any(f => f.CostReportedByProvider) : false;
        verdict.TurnsReportedByProvider = findings != null ? findings.Any(f => f.TurnsReportedByProvider) : false;

        return verdict;
    }

    private static bool IsEvaluationPhase(string phase)
        => phase is "Evaluate" or "Analyze" or "Scan";
}
