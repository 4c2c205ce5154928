using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The one reading of a control's outcome: the declared result, else the gate's own verdict,
/// else absent. Everything that counts passes, failures and unassessed controls asks here.
/// </summary>
public static class ControlOutcomeResolver
{
    /// <summary>
    /// Whether a finding still counts: the reviewer has not resolved it by an override. The same
    /// overrides, compared the same way, as the run's own counts of a reused result.
    /// </summary>
    public static bool IsActive(FindingItemDto finding)
        => finding.StatusOverride is not ("FalsePositive" or "AcceptedRisk" or "Mitigated" or "NotApplicable");

    /// <summary>
    /// The gate outcome that kept a control from an assessment (NotApplicable or
    /// InsufficientEvidence); null when the control was evaluated or no gate was recorded.
    /// </summary>
    public static ControlGateOutcome? GateStatus(ControlFindingsFile file)
        => file.GateOutcome is { } gate && gate != ControlGateOutcome.Evaluate ? gate : null;

    /// <summary>Why the gate kept the control from an assessment; null when it did not.</summary>
    public static ControlGateReason? GateReason(ControlFindingsFile file)
        => GateStatus(file) is null ? null : file.GateReason;

    /// <summary>
    /// How many of the control's objectives dispute the recorded scope. Only a file evaluated
    /// with a recorded scope in force can dispute it, as the run counts it.
    /// </summary>
    public static int ScopeDisputeCount(ControlFindingsFile file)
        => ControlFindingsSchema.CarriesObjectiveScope(file) && file.ScopeGiven == true
            ? file.Objectives.Count(o => o.Scope?.RecordedScopeRelation == RecordedScopeRelation.Disputes)
            : 0;

    /// <summary>Whether any objective of the control disputes the recorded scope.</summary>
    public static bool IsScopeDisputed(ControlFindingsFile file) => ScopeDisputeCount(file) > 0;

    /// <summary>The outcome a findings file records. A file held for integrity is not assessed.</summary>
    public static ControlOutcome Resolve(ControlFindingsFile file)
    {
        // An integrity hold wins over everything else: findings and the gate are not consulted.
        if (file.IntegrityHold is not null)
            return ControlOutcome.NotAssessed;
        // Severity is matched exactly against "Failure". Overridden findings are left out, so a
        // control whose failures are all overridden passes.
        var failures = file.Findings.Count(f => f.Severity == "Failure" && IsActive(f));
        // Disputes count only from schema version 4 and only with a recorded scope. A gate of
        // Evaluate or null passes through to the failure test.
        return Resolve(file.GateOutcome, failures, disputes: IsScopeDisputed(file));
    }

    /// <summary>
    /// The outcome of a control: not assessed when the gate kept it from an assessment or its
    /// scope is disputed, else failed on an active failure, else passed.
    /// </summary>
    public static ControlOutcome Resolve(ControlGateOutcome? gateOutcome, int failureCount, bool disputes)
    {
        // The gate and disputes are checked before failures. A control with active failures but a
        // disputed scope is therefore NotAssessed, not Fail.
        if (gateOutcome is ControlGateOutcome.NotApplicable or ControlGateOutcome.InsufficientEvidence || disputes)
            return ControlOutcome.NotAssessed;
        // Zero active failures passes, including a control with no findings at all.
        return failureCount > 0 ? ControlOutcome.Fail : ControlOutcome.Pass;
    }

    /// <summary>The run-state status a control's outcome is recorded with.</summary>
    public static AnalysisControlStatus ToStatus(ControlOutcome outcome, ControlGateOutcome? gateOutcome, bool disputes)
        => outcome switch
        {
            ControlOutcome.Pass => AnalysisControlStatus.Completed,
            ControlOutcome.Fail => AnalysisControlStatus.Failed,
            _ when disputes => AnalysisControlStatus.ScopeDisputed,
            _ when gateOutcome == ControlGateOutcome.NotApplicable => AnalysisControlStatus.NotApplicable,
            _ when gateOutcome == ControlGateOutcome.InsufficientEvidence => AnalysisControlStatus.InsufficientEvidence,
            _ => AnalysisControlStatus.Error,
        };
}

/// <summary>What each findings-file schema version can carry.</summary>
public static class ControlFindingsSchema
{
    /// <summary>From version 3 a findings file carries the objective record and its evidence.</summary>
    public static bool CarriesObjectiveEvidence(ControlFindingsFile file) => file.SchemaVersion >= 3;

    /// <summary>From version 4 it carries each objective's scope determination.</summary>
    public static bool CarriesObjectiveScope(ControlFindingsFile file) => file.SchemaVersion >= 4;
}
