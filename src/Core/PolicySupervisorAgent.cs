using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Supervisor agent that aggregates a set of <see cref="ControlVerdict"/> objects into the overall run score
/// and run log.
/// </summary>
public static class PolicySupervisorAgent
{
    /// <summary>
    /// Aggregates a list of named verdicts into <see cref="RunSummaryJsonType"/>.
    /// The verdicts are tuples of (ControlId, Verdict).
    /// </summary>
    public static Task<RunSummaryJsonType> AggregateAsync(
        List<(string ControlId, ControlVerdict Verdict)> verdicts)
    {
        if (verdicts is not { Count: > 0 })
            return Task.FromResult(new RunSummaryJsonType());

        var assessed = verdicts
            .Where(v => v.Verdict.GateOutcome is null
                        && (v.Verdict.ScopeDisputeCount == 0 || v.Verdict.FailureCount > 0))
            .ToList();
        var disputed = verdicts
            .Where(v => v.Verdict.GateOutcome is null
                        && v.Verdict.ScopeDisputeCount > 0
                        && v.Verdict.FailureCount == 0)
            .ToList();

        int? overallScore = assessed.Count == 0
            ? null // every control was disputed or declined: no figure exists
            : ScoreRounding.Round(assessed.Average(v => v.Verdict.Score));

        // Gate-derived outcomes are reported as counts with a meaning, not as
        // synthetic passes or failures.
        var notApplicableCount = verdicts.Count(v => v.Verdict.GateOutcome == ControlGateOutcome.NotApplicable);
        var insufficientEvidenceCount = verdicts.Count(v => v.Verdict.GateOutcome == ControlGateOutcome.InsufficientEvidence);

        var failingControls = assessed
            .Where(v => v.Verdict.FailureCount > 0)
            .Select(v => v.ControlId)
            .ToList();

        var runLog = new List<string>();

        if (failingControls.Any())
            runLog.Add("The following controls failed compliance checks: " +
                       string.Join(", ", failingControls));
        else if (assessed.Any())
            runLog.Add("All assessed controls passed successfully.");

        if (disputed.Any())
            runLog.Add(
                $"{disputed.Count} control(s) contradict this project's recorded classification and are not " +
                "scored — re-run the guided triage before relying on this figure.");
        if (notApplicableCount > 0)
            runLog.Add($"{notApplicableCount} control(s) not applicable to this project (excluded from scoring).");
        if (insufficientEvidenceCount > 0)
            runLog.Add(
                $"{insufficientEvidenceCount} control(s) could not be assessed — required evidence missing: " +
                string.Join(", ", verdicts.Where(v => v.Verdict.GateOutcome == ControlGateOutcome.InsufficientEvidence).Select(v => v.ControlId)) + ".");

        return Task.FromResult(new RunSummaryJsonType
        {
            OverallScore  = overallScore,
            RunLog        = runLog
        });
    }

    /// <summary>
    /// Records the run's coverage and publishes its score: a complete run carries
    /// the assessed mean as its overall score, an incomplete run carries it only
    /// as a partial score and has no overall score.
    /// </summary>
    /// <param name="runState">The run being settled; its <see cref="AnalysisRunState.Coverage"/>
    /// is set from the counted coverage.</param>
    /// <param name="assessedMean">The mean of the controls that produced a verdict,
    /// or <c>null</c> when none did.</param>
    public static void PublishRunScore(AnalysisRunState runState, int? assessedMean)
    {
        var coverage = RunCoverage.CountManifest(runState);
        runState.Coverage = coverage;

        if (coverage.IsComplete)
        {
            runState.OverallScore = assessedMean;
            runState.PartialScore = null;
        }
        else
        {
            runState.OverallScore = null;
            runState.PartialScore = assessedMean;
        }
    }
}
