/*
 * Enumerations shared by the core for control gating, ordering and outcomes, holds, manifest
 * discrepancies, objective blocks, preflight results and release state.
 */
namespace Calsatix.Nori.Cli.Core;

public enum ControlGateOutcome
{
    Evaluate,
    NotApplicable,
    InsufficientEvidence,
}

public enum ControlGateReason
{
    /// <summary>
    /// Numbering starts at 1, so a default-initialised ControlGateReason (0) matches no named
    /// member.
    /// </summary>
    RequiredEvidenceMissing = 1,
    RetriageRequired = 2,
    ObjectivesUnestablished = 3,
    CitedEvidenceAbsent = 4,
    ReportedNotApplicable = 5,
    EvaluationIncomplete = 6,
    ManifestContradiction = 7,
}

public enum ControlOrderingMode
{
    /// <summary>
    /// As the first member, CategoryRoundRobin is the default ordering value.
    /// </summary>
    CategoryRoundRobin,
    PolicyOrder,
    CategoryFirst,
}

public enum ControlOutcome
{
    Pass,
    Fail,
    NotAssessed,
}

public enum HoldReason
{
    Discrepancy,
    NonTerminalRun,
}

public enum ManifestDiscrepancyKind
{
    ScopeGivenClaim,
    ScopeFingerprintClaim,
    GateOutcome,
    GateReasonClaim,
    ObjectiveSet,
    VerdictCounts,
    ScoreClaim,
    SchemaFloor,
    SchemaVersionClaim,
    UnexpectedControl,
    MissingFindingsFile,
    ControlIdCollision,
}

public enum ObjectiveBlockReason
{
    None,
    Unestablished,
    EvidenceNotPresent,
    AllNotApplicable,
}

public enum PreflightOutcome
{
    Ok,
    Unavailable,
    Invalid,
}

public enum ReleaseState
{
    /// <summary>
    /// Draft is 0, so an uninitialised ReleaseState reads as Draft.
    /// </summary>
    Draft,
    Blocked,
    Released,
}
