namespace Calsatix.Nori.Cli.Models;

public enum ExecutionType
{
    /// <summary>
    /// Numbers are explicit, so reordering these members keeps each one's value. A new kind must
    /// take an unused number.
    /// </summary>
    Run = 0, TestConnection = 1, WikiIndex = 2, Summary = 3,
    RegulatoryReport = 4, DocIndex = 5, Classify = 6,
    ConfirmClassification = 7, SourceDigest = 8,
    ProviderPreflight = 9,
}
/// <summary>
/// These members take their numbers from position. Inserting one before others renumbers every
/// member after it.
/// </summary>
public enum AnalysisRunStatus { InProgress, Failed, Completed, Error }
public enum AnalysisControlStatus { Pending, Executing, Completed, Failed, Error, NotApplicable,
    InsufficientEvidence, ScopeDisputed }

/// <summary>Why a Controls <c>Failed</c> verdict was raised (#446). Deterministic
/// infrastructure concern on the unit result — NEVER a triage signal and NEVER
/// an evaluator output (ADR-0010 §12). See NoriSchema.hs / Schema.ApplyAnalysis.</summary>
public enum ControlUnassessedReason
{
    /// <summary>
    /// Values are pinned explicitly, so reordering keeps each number and a new reason needs an
    /// unused one. None = 0 makes it the value of any unset field.
    /// </summary>
    None = 0, ProviderError = 1, Cancelled = 2, NeverStarted = 3, StillRunning = 4,
    CacheIncompatible = 5, LegacyRun = 6,
}

public enum WikiTopicStatus { Pending, Executing, Completed, Failed }
public enum WikiRunStatus { InProgress, Failed, Completed }

public enum ObjectiveVerdict
{
    /// <summary>
    /// Satisfied is member 0, so default(ObjectiveVerdict) is Satisfied.
    /// </summary>
    Satisfied, Violated, NotApplicable, Unverifiable,
}

public enum ObjectiveDutyApplicability
{
    /// <summary>
    /// NotStated is first, so an unset value means nothing was stated.
    /// </summary>
    NotStated,
    Attaches,
    DoesNotAttachToThisObjective,
}

/// <summary>Whether a separate declared-scope source exists, and if so whether it
/// agrees with this run's recorded scope (#429). A dispute — or a comparison that
/// could not be made — downgrades corroboration, never the objective's own
/// verdict; the declared scope never widens the recorded one.</summary>
public enum RecordedScopeRelation
{
    NotStated,
    Agrees,
    Disputes,
}

public interface IUsageCounters
{
    long PromptTokens { get; set; }
    long CompletionTokens { get; set; }
    long CacheReadTokens { get; set; }
    long CacheCreationTokens { get; set; }
    double CostUsd { get; set; }
    long EstimatedPromptTokens { get; set; }
    long EstimatedCompletionTokens { get; set; }
}

/// Wire values are the Haskell constructor names — see NoriSchema.hs enum instances.
public enum ClassificationSource { Triage, Manual, Generated }
public enum ClassificationTurnKind { Question, Proposal }
public enum DocStatus
{
    Pending, Executing, Indexed, Skipped,
    NoText, Unsupported, Unavailable, Failed,
}
public enum RegulatoryReportMode
{ Deterministic, LlmNarrated, Hybrid }

/// <summary>Per-finding grounding taxonomy (#421). Wire values are the Haskell
/// constructor names — see NoriSchema.hs <c>FindingEvidenceClass</c> instance.</summary>
public enum FindingEvidenceClass
{
    /// <summary>
    /// Unknown is member 0, so an unset class stays Unknown.
    /// </summary>
    Unknown, CodeFinding, MissingArtifact,
    MissingCiGate, UnverifiableExternal,
}

/// <summary>Independent evidence-class review verdict — GROUNDING only (#458).
/// NEVER names, numbers, or quotes a crisis / automated-decision-making
/// provision; NO NORI EU OPINION.</summary>
public enum EvaluatorGrounding
{
    /// <summary>
    /// Grounded is member 0, so an unset EvaluatorGrounding reads as Grounded, not as unreviewed.
    /// </summary>
    Grounded, Ungrounded, NotRequired,
    /// A crisis obligation attributed to an AUTHORITATIVE evidence class
    /// (MissingCiGate/MissingArtifact) — contradicts the deterministic policy.
    MisDeclared,
}

/// <summary>Independent EXISTENCE review verdict — the repository actually
/// evidences what the model claimed (#456). GROUNDING only; never names,
/// numbers, or quotes a law article, and NO NORI EU OPINION. NotValidatable
/// (seed / unmapped path) and a CODE claim at a re-veted revision leave a row
/// untouched; an ARTIFACT/CI-gate claim is EVIDENCE POINTERS UNVERIFIED
/// (ClaimedButAbsentAtRevision) at EVERY strength. Wire values are the Haskell
/// constructor names — NoriSchema.hs <c>EvidenceClaimStatus</c> instance.</summary>
public enum EvidenceClaimStatus
{
    /// <summary>
    /// ClaimedAndPresent is member 0, so a default-initialised status reads as present.
    /// </summary>
    ClaimedAndPresent,
    ClaimedButAbsentAtRevision,
    NotValidatable,
}
