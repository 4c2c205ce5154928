using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// How much of the requested scope a run actually produced evidence for, and how the
/// requested scope compares to the policy. Every headline ("pass rate", "compliant")
/// is computed over a denominator the reader can see, because a partial run that says
/// "Pass" with a 100% pass rate and no other context is indistinguishable from a full
/// compliance assessment.
///
/// The five buckets partition the requested scope exactly once each, so the categories
/// always sum to <see cref="RequestedCount"/>:
/// <list type="bullet">
///   <item><see cref="NotApplicableCount"/> — the scope selector already decided no: the
///         control's gate evaluated false against the repo's profile. Counted before any
///         analysis runs. These drop out of the denominator; they are not gaps.</item>
///   <item><see cref="EvaluatedCount"/> — the control ran and produced a result of its
///         own accord (a gate that ran and said no, or had no gate).</item>
///   <item><see cref="MissingEvidenceCount"/> — the control ran but evidence was
///         uncollectable: a dependency unmet, a probe failed, the agent was sandbox-
///         restricted, a source failed to open — not a deliberate scope decline.</item>
///   <item><see cref="ExecutionErrorCount"/> — the engine could not complete the control
///         at all: agent acquisition, filesystem setup, or a crashed run with no explicit
///         skip reason.</item>
///   <item><see cref="OtherUnassessedCount"/> — a control file exists but carries neither
///         a result, a skip reason, nor an integrity hold: an inconsistent record this
///         engine cannot explain, and does not guess at.</item>
/// </list>
///
/// Requested scope is the repository's profile slice of the policy when that slice was
/// resolved; <c>--objectives</c> then narrows that slice further. Without a profile the
/// requested scope is every control the policy declares.
/// </summary>
public sealed class RunCoverage
{
    /// <summary>Every control the selected policy declares — the full catalog it was drawn from.</summary>
    public int PolicyControlCount { get; init; }

    /// <summary>
    /// Controls this run's request covered — <c>--objectives</c> applied within the
    /// profile scope when one was resolved, otherwise every control
    /// <see cref="PolicyControlCount"/>. This is the denominator of <see cref="RequestedCoveragePercent"/>:
    /// the per-run completeness figure, comparable only among runs of the same request.
    /// It is NOT the control-catalog denominator, which is <see cref="ProfileApplicableCount"/> for the profile slice.
    /// </summary>
    public int RequestedCount { get; init; }

    /// <summary>
    /// Controls that apply to this repository's profile as the resolver selected them —
    /// its applicability gate alone, independent of <c>--objectives</c>. The denominator
    /// of the central completeness figure (<see cref="ApplicableCoveragePercent"/>): how
    /// much of what applies here was assessed (nori 0.9.80, B2/B3). Null for an
    /// ungated or unresolvable run, which has no profile scope and no such figure.
    /// </summary>
    public int? ProfileApplicableCount { get; init; }

    /// <summary>
    /// Controls this request kept of <see cref="ProfileApplicableCount"/> — narrowed by
    /// <c>--objectives</c>. Null exactly when <see cref="ProfileApplicableCount"/> is.
    /// Compared against it by <see cref="IsSubsetRun"/>: the honest basis for "complete"
    /// when <c>--objectives</c> narrows the run, which the catalog-wide
    /// 75%-not-applicable heuristic cannot be (nori 0.9.81's audit finding).
    /// </summary>
    public int? RequestedApplicableCount { get; init; }

    /// <summary>
    /// Controls deliberately declined at the scope gate. These are excluded from every
    /// denominator: they were never asked of this codebase's type, so counting them as
    /// "missing coverage" would make every repo look incomplete on day one.
    /// </summary>
    public int NotApplicableCount { get; init; }

    /// <summary>Controls in scope — the denominator for coverage and completeness.</summary>
    public int ApplicableCount => Math.Max(0, RequestedCount - NotApplicableCount);

    /// <summary>Controls that actually produced an evaluation of their own accord.</summary>
    public int EvaluatedCount { get; init; }

    /// <summary>Of the evaluated controls, how many judged compliant.</summary>
    public int PassedCount { get; init; }

    /// <summary>
    /// Every evaluated control that did not resolve to Pass counts as failed. For example, 10
    /// evaluated and 7 passed gives 3. The clamp keeps the count at zero or above if the inputs
    /// disagree.
    /// </summary>
    public int FailedCount => Math.Max(0, EvaluatedCount - PassedCount);

    /// <summary>
    /// In-scope controls that produced no evaluation of their own accord — evidence
    /// gaps, operational execution failures, or integrity holds stopping the run. The
    /// honest "we don't know" bucket: these are
    /// never counted as passes.
    /// </summary>
    public int UnassessableCount => Math.Max(0, ApplicableCount - EvaluatedCount);

    /// <summary>
    /// Controls that ran but could not collect their evidence — a dependency unmet, a probe
    /// failed no longer than the run, the agent was one the sandbox restricted, or a source
    /// failed to open. The single finding the scorecard's "Not Assessed (evidence
    /// unavailable)" category names: distinct from <see cref="IntegrityHeldCount"/>, which
    /// concerns the controlled surfaces themselves, and from <see cref="ExecutionErrorCount"/>, which covers
    /// unsupported, crashed, and cancelled control runs. Folding it in with either would misstate what
    /// the developer is being asked to do.
    /// </summary>
    public int MissingEvidenceCount { get; init; }

    /// <summary>Controls the execution engine could not complete and that carry no explicit skip reason.</summary>
    public int ExecutionErrorCount { get; init; }

    /// <summary>
    /// Controls declined at the scope gate: not judged this run, and not a defect. Kept
    /// on its own so the renderer can print it apart from a real unassessable control —
    /// "left blank" and "not looked at" are different claims.
    /// </summary>
    public int ScopeHeldCount { get; init; }

    /// <summary>
    /// In-scope controls that logged an objective-level out-of-scope dispute
    /// (<see cref="ControlFindingsFile.ObjectivesOutOfScope"/>). The dispute is recorded
    /// per control — one control's records cannot stand in for another's, because only
    /// that control's own agent judged its objectives against the codebase (nori/spec,
    /// §"Objective scope"). Counted independently of <see cref="ScopeHeldCount"/>: for a
    /// verdict-carrying control the dispute rides alongside the judgement without
    /// replacing it, so this is the number the summary owes the reader even when the
    /// control still has a result of its own.
    /// </summary>
    public int ScopeDisputingControlCount { get; init; }

    /// <summary>
    /// Total objective declines across all controls (a control may dispute several). The
    /// provenance fact — how many objectives were still judged — is attached with each
    /// dispute itself; this is the size of the set that needs looking at.
    /// </summary>
    public int ScopeDisputingObjectiveCount { get; init; }

    /// <summary>
    /// Controls declined because a controlled surface could not be verified — the one reason
    /// a detested gate outcome replaces every story downstream of it, so it must be
    /// loud rather than sitting inside a generic unassessable count.
    /// </summary>
    public int IntegrityHeldCount { get; init; }

    /// <summary>
    /// Unassessable controls not classified by a more specific reason. A control that logged a
    /// harness-level failure (dependency unmet, probe failed, agent unavailable) is
    /// counted under <see cref="MissingEvidenceCount"/>, not here — so this stays the
    /// "we don't know, for a reason the data doesn't preserve" bucket.
    /// </summary>
    public int OtherUnassessedCount => Math.Max(0,
        UnassessableCount - MissingEvidenceCount - ExecutionErrorCount - ScopeHeldCount - IntegrityHeldCount);

    /// <summary>Mean score across evaluated controls; null when nothing was evaluated.</summary>
    public int? AverageScore { get; init; }

    /// <summary>
    /// True when the run produced an assessment for every in-scope control — only these
    /// are allowed to claim overall completeness.
    /// </summary>
    public bool IsComplete => UnassessableCount == 0 && EvaluatedCount > 0;

    /// <summary>
    /// True when every in-scope control was evaluated and passed. An incomplete run with
    /// perfect pass rates lands in the middle — <c>GapsFound</c>, not <c>Compliant</c>:
    /// "no failures" is not "fully assessed", and neither is a complete run
    /// with one control out of scope — not every control the policy declares.
    /// </summary>
    public bool IsCompliant =>
        IsComplete &&
        PassedCount == EvaluatedCount &&
        ScopeHeldCount == 0 &&
        IntegrityHeldCount == 0;

    /// <summary>Percent of <b>requested scope</b> that was evaluated — the per-run completeness figure: moves when the same request is re-run against a different codebase, recorded into f-key at assess time and compared against like. Comparisons against it are valid only among runs of the same request.</summary>
    public int RequestedCoveragePercent => Percent(EvaluatedCount, RequestedCount);

    /// <summary>Percent of <b>profile-applicable scope</b> that was evaluated — fixed once the profile is resolved: how much of what applies to this repository was assessed. This is the central number (nori 0.9.80, B2/B3): the dashboard defaults to it and drilldowns point at it.</summary>
    public int ApplicableCoveragePercent => Percent(EvaluatedCount, ApplicableCount);

    /// <summary>Percent of evaluated controls that passed.</summary>
    public int PassRatePercent => Percent(PassedCount, EvaluatedCount);

    /// <summary>
    /// True when this request kept only part of what applies to the repository's profile —
    /// <c>--objectives</c> subsets inside the profile scope. Drives the exact-count
    /// wording of the completeness line; the catalog-wide heuristic cannot detect this
    /// case (a focused request for controls that all happen to apply is "almost entirely
    /// not applicable" at catalog scope and reads as anomalous).
    ///
    /// Requires profile scope to compare against: without one there is no resolved
    /// baseline to subset from, and this stays the policy-count comparison.
    /// </summary>
    public bool IsSubsetRun =>
        ProfileApplicableCount is { } profile &&
        RequestedApplicableCount is { } requested
            ? requested < profile
            : PolicyControlCount > 0 && RequestedCount < PolicyControlCount;

    /// <summary>
    /// The scope this run covered, named with the right denominator: "12 of the 61
    /// controls that apply to this project's profile (151 in the policy)" for a profile
    /// run with <c>--objectives</c>; "12 of the 151 controls in the policy" without a
    /// profile basis.
    /// </summary>
    public string SubsetExtent => ProfileApplicableCount is { } profile &&
        RequestedApplicableCount is { } requested
            ? $"{requested} of the {profile} controls that apply to this project's profile ({PolicyControlCount} in the policy)"
            : $"{RequestedCount} of the {PolicyControlCount} controls in the policy";

    /// <summary>
    /// True when almost the entire selected scope gated out — the signature of re-analyzing a
    /// checkout with the wrong ecosystem's controls, rather than of a project deliberately
    /// scoped down. Threshold choice is deliberately conservative: a narrow <c>--objectives</c>
    /// selection that legitimately scopes out most controls being reported as
    /// "identifying the request" would be exactly the kind of false-positive this feature
    /// exists to avoid. Small runs (<c>&lt; 10</c> requested controls) are never flagged —
    /// too few controls to reliably tell a wrong-ecosystem run from a narrow legitimate one.
    /// </summary>
    public bool NotApplicableRateIsAnomalous =>
        RequestedCount >= 10 && (NotApplicableCount * 100.0 / RequestedCount) >= 75;

    /// <summary>
    /// An empty or negative denominator gives 0 instead of dividing. Math.Round uses banker's
    /// rounding by default, so 1 of 8 (12.5) gives 12 and 3 of 8 (37.5) gives 38.
    /// </summary>
    private static int Percent(int numerator, int denominator) =>
        denominator <= 0 ? 0 : (int)Math.Round(numerator * 100.0 / denominator);

    /// <summary>
    /// Derives a closed run's coverage from what actually happened: the controls that produced
    /// findings plus the run state's record of every in-scope control that did not. Integrity
    /// holds are their own category, not filed under generic unassessable controls — a
    /// forced release must not masquerade as an ordinary missing-evidence gap.
    /// </summary>
    public static RunCoverage Compute(
        List<ControlFindingsFile> findings,
        AnalysisRunState? runState)
    {
        // The single definition everything in here shares: a control "outcome"
        // is the resolver's verdict (nori 0.9.77) — the declared "result", else the gate's
        // own verdict, else absent. The previous local IsAssessed check (gate outcome has no
        // value) was the same predicate, now spelled once in ControlOutcomeResolver.
        var evaluated = findings.Where(f => ControlOutcomeResolver.Resolve(f) != ControlOutcome.NotAssessed).ToList();

        // Not an "unassessable gap" and not an integrity hold — the engine deliberately declined
        // to run it, because the repository's stack cannot express what it asks. Tracked apart
        // so the remaining unassessable count means what it says.
        var scopedOut = findings.Count(f =>
            ControlOutcomeResolver.GateStatus(f) == ControlGateOutcome.NotApplicable
            && f.IntegrityHold == null);

        // Requested means "what this run asked for" — per control, not per finding. Findings
        // can only exist for controls that ran, so counting findings would report that every
        // control hit by an integrity hold was a gap. The run state authors the whole catalog
        // and records exactly which controls would have produced no result.
        var requestedCount = runState?.Controls.Count > 0
            ? runState.Controls.Count
            : findings.Count;

        // Only a Discrepancy hold on a control with no resolved outcome counts here. A held
        // control that still produced a verdict is counted as evaluated. Holds with any other
        // reason are not counted in this bucket.
        var integrityHoldCount = findings.Count(f =>
            f.IntegrityHold is { Reason: HoldReason.Discrepancy }
            && ControlOutcomeResolver.Resolve(f) == ControlOutcome.NotAssessed);

        // Excluding execution failures here keeps this bucket and executionError disjoint, so a
        // control is never subtracted twice from OtherUnassessedCount.
        var missingEvidence = findings.Count(f =>
            ControlOutcomeResolver.GateStatus(f) == ControlGateOutcome.InsufficientEvidence
            && f.IntegrityHold == null
            && !IsExecutionFailure(f, runState)); // a skip is not missing evidence

        // Derived from the same classifier drilldown uses (nori 0.9.57): a control that
        // logged an execution failure is an execution error, counted here whether or not
        // its progress file reached the Failed state.
        var executionError = findings.Count(f =>
            f.IntegrityHold == null
            && IsExecutionFailure(f, runState));

        // Scores come only from controls with a resolved outcome. An empty list yields a null
        // AverageScore rather than an average of nothing.
        var scores = evaluated.Select(f => f.Score).ToList();

        // Without a run state, PolicyControlCount is 0 and both profile counts are null. That
        // makes IsSubsetRun false and leaves SubsetExtent on its policy wording.
        return new RunCoverage
        {
            PolicyControlCount = runState?.PolicyControlCount ?? 0,
            RequestedCount = requestedCount,
            ProfileApplicableCount = runState?.ProfileApplicableControlCount,
            RequestedApplicableCount = runState?.RequestedApplicableControlCount,
            NotApplicableCount = scopedOut,
            EvaluatedCount = evaluated.Count,
            PassedCount = evaluated.Count(f => ControlOutcomeResolver.Resolve(f) == ControlOutcome.Pass),
            MissingEvidenceCount = missingEvidence,
            ExecutionErrorCount = executionError,
            // Declined at the scope gate: blank but not a defect, so it is left out of
            // the coverage denominator and reported as its own fact. Counted
            // per control — the objective dispute is recorded on the control's record, not
            // derived from the policy entry, so the count matches what the records say and
            // works identically for built-in and custom objectives.
            ScopeHeldCount = findings.Count(f =>
                ControlOutcomeResolver.Resolve(f) == ControlOutcome.NotAssessed
                && ControlOutcomeResolver.GateStatus(f) is null
                && f.NotEvaluatedReason == null
                && f.IntegrityHold == null
                && ControlOutcomeResolver.IsScopeDisputed(f)),
            // §4.1: the two counts answer different questions (how many controls were
            // held vs. how many objectives were still judged) and neither may be derived
            // from the other.
            IntegrityHeldCount = integrityHoldCount,
            ScopeDisputingControlCount = findings.Count(ControlOutcomeResolver.IsScopeDisputed),
            ScopeDisputingObjectiveCount = findings.Sum(ControlOutcomeResolver.ScopeDisputeCount),
            AverageScore = scores.Count == 0
                ? null
                : ScoreRounding.Round(scores.Average()),
        };
    }

    /// <summary>
    /// Counts a run's coverage from its durable manifest alone — for a run with no
    /// findings yet, the state the discovery flow has to confirm before running a
    /// full suite. Every requested control counts: at this point none has evaluated,
    /// and the declared ids authorize the whole catalog rather than one slice.
    ///
    /// Shares its classifications with <see cref="Compute"/> by construction, so the
    /// two call sites cannot argue about whether a run started fresh (nori 0.9.15).
    /// </summary>
    public static RunCoverageCounts CountManifest(AnalysisRunState runState)
    {
        // The state manifest authors every requested control's durable state as Pending when
        // the run is authored (nori 0.3.27) — the declared ids still determine membership when
        // no execution state has been recorded. Assessed controls read
        // their recorded state; the rest are unassessed work, counted as the same state. The 0.9.16 "N/A"
        // category (profile scope) and 0.9.47 integrity-hold category are gone:
        // every requested control is either assessed (on disk) or unassessed.
        var statuses = runState.Controls.Count == 0
            ? runState.RequestedControlIds
              .Distinct(StringComparer.OrdinalIgnoreCase)
              .Select(_ => AnalysisControlStatus.Pending)
              .ToList()
            : runState.Controls.Values.Select(c => c.Status).ToList();

        // In the manifest, a Failed status counts as evaluated, the same as Completed. Both mean
        // the control reached a recorded end state.
        var evaluated = statuses.Count(s =>
            s is AnalysisControlStatus.Completed or AnalysisControlStatus.Failed);
        // Gate declines count as assessed but not as evaluated. They are subtracted from the
        // unassessed figure without inflating the evaluated one.
        var gated = statuses.Count(s =>
            s is AnalysisControlStatus.InsufficientEvidence or AnalysisControlStatus.NotApplicable);
        // Scope-disputed controls are their own assessed category. They are neither evaluated nor
        // gated.
        var scopeHeld = statuses.Count(s => s == AnalysisControlStatus.ScopeDisputed);
        // The three status sets are disjoint, so assessed never exceeds statuses.Count and
        // UnassessedCount stays non-negative. Pending and every other status land in unassessed.
        var assessed = evaluated + gated + scopeHeld;

        // RequestedCount is the number of statuses. When only declared ids exist, duplicates
        // differing by case count once: "A1", "a1" and "B2" give 2 requested and 2 unassessed.
        return new RunCoverageCounts
        {
            PolicyControlCount = runState.PolicyControlCount,
            ProfileApplicableCount = runState.ProfileApplicableControlCount,
            RequestedApplicableCount = runState.RequestedApplicableControlCount,
            RequestedCount = statuses.Count,
            AssessedCount = assessed,
            EvaluatedCount = evaluated,
            GatedCount = gated,
            ScopeHeldCount = scopeHeld,
            UnassessedCount = statuses.Count - assessed,
        };
    }

    /// <summary>
    /// This is false when there is no run state, or when the run state has no entry for this
    /// control id. Membership is judged from recorded state only.
    /// </summary>
    private static bool IsExecutionFailure(ControlFindingsFile finding, AnalysisRunState? runState)
    {
        // Execution failure is UNASSESSABLE BY TYPE, not a defect signal. A control
        // that could not start at all (prereqs unmet) or could not finish (crash, killed run) never
        // has a result to report, so it is never declined — the record carries no skip reason to
        // honor, and leaving it pending would declare a nonsense run by design. A finished result,
        // a recorded decline (skip or a disputed objective), or an integrity hold is what the policy judged
        // mechanically.
        if (runState == null || !runState.Controls.TryGetValue(finding.ControlId, out var state))
            return false;

        // A control whose outcome resolved is never an execution failure, whatever its recorded
        // unassessed reason says.
        if (ControlOutcomeResolver.Resolve(finding) != ControlOutcome.NotAssessed)
            return false;
        // A control the scope selector declined is declined twice over (§4.7, nori 0.9.71):
        // the objective dispute already says why, and the recorded skip reason names the store agent, whose
        // availability the selector deliberately ignored. An all-objectives-disputed control
        // is but also skipped under that agent — the pair must re-classify to
        // identifying why, not ExecutionError.
        if (ControlOutcomeResolver.IsScopeDisputed(finding))
            return false;
        // Only these four reasons make an execution error. Any other reason, or none, leaves the
        // control to the missing-evidence or other buckets.
        return state.UnassessedReason is ControlUnassessedReason.NeverStarted
                                       or ControlUnassessedReason.ProviderError
                                       or ControlUnassessedReason.StillRunning
                                       or ControlUnassessedReason.Cancelled;
    }
}
