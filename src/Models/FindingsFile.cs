using System.Text.Json.Serialization;
using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Cli.Models
{
    /// <summary>
    /// One evaluator's grounding outcome within a control, persisted so a
    /// resumed run — which reassembles objectives without a wiki.db — still
    /// reports whether the grounding held (docs/control-plane-fixes.md §2.8).
    ///
    /// Outcome is derived from declared-versus-resolved at the resolution
    /// boundary by Derive, never stamped by an agent. "Declared but nothing
    /// resolved" and "declared and grounded" are structurally different
    /// outcomes here; neither is allowed to collapse into the other in any
    /// downstream report or reader.
    /// </summary>
    public class EvaluatorGroundingRecord
    {
        public string ControlId { get; set; } = string.Empty;

        public string EvaluatorId { get; set; } = string.Empty;

        /// <summary>The ids the evaluator actually issued, verbatim.</summary>
        public List<string> DeclaredWikiIds { get; set; } = new();

        /// <summary>The subset of DeclaredWikiIds that resolved against wiki.db.</summary>
        public List<string> ResolvedWikiIds { get; set; } = new();

        /// <summary>
        /// Written as the enum member name, so renaming a member makes existing findings files fail
        /// to deserialize this field.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public EvaluatorGrounding Outcome { get; set; }

        /// <summary>
        /// Derives the outcome. When declaredCount is zero the outcome is NOT
        /// automatically NotRequired: if the control's host view carried an
        /// objective-to-evaluator assignment (controlDeclaredCount > 0), the
        /// declaration was silently dropped upstream of the prompt and the
        /// outcome is MisDeclared — a pipeline fault, surfaced rather than
        /// laundered into a clean "not required" (docs/control-plane.md §9).
        /// </summary>
        public static EvaluatorGrounding Derive(int declaredCount, int resolvedCount, int controlDeclaredCount)
        {
            // Examples: (0,0,3) is MisDeclared, (0,0,0) is NotRequired, (2,0,any) is Ungrounded,
            // and (2,1,any) is Grounded. resolvedCount is ignored when nothing was declared, and
            // controlDeclaredCount is ignored once something was.
            if (declaredCount == 0)
                return controlDeclaredCount > 0
                    ? EvaluatorGrounding.MisDeclared
                    : EvaluatorGrounding.NotRequired;
            // A single resolved id is enough for Grounded, so 1 of 5 resolving is not told apart
            // from 5 of 5.
            return resolvedCount > 0 ? EvaluatorGrounding.Grounded : EvaluatorGrounding.Ungrounded;
        }
    }

    [JsonConverter(typeof(ObjectiveScopeDtoConverter))]
    public class ObjectiveScopeDto
    {
        [JsonConverter(typeof(TolerantDutyApplicabilityConverter))]
        public ObjectiveDutyApplicability Duty { get; set; }

        [JsonConverter(typeof(TolerantRecordedScopeRelationConverter))]
        public RecordedScopeRelation RecordedScopeRelation { get; set; }

        public string? Basis { get; set; }

        public string? Citation { get; set; }

        /// <summary>Whether the provider supplied a citation field for this
        /// scope entry when the response was normalized, independent of the
        /// citation string's value.</summary>
        public bool CitationStated { get; set; }

        public bool DisputesRecordedScope { get; set; }
    }

    public class EvidenceClaimDto
    {
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// An entry read without a status counts as NotValidatable, never as a verified state.
        /// </summary>
        public EvidenceClaimStatus Status { get; set; } = EvidenceClaimStatus.NotValidatable;

        /// <summary>
        /// False when absent, so a claim read without this flag counts as not read by the provider.
        /// </summary>
        public bool ProviderVerifiedRead { get; set; }
    }

    public class ObjectiveAssessmentDto
    {
        public string ObjectiveId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// A missing verdict stays Unverifiable rather than taking any passing value.
        /// </summary>
        [JsonConverter(typeof(TolerantObjectiveVerdictConverter))]
        public ObjectiveVerdict Verdict { get; set; } = ObjectiveVerdict.Unverifiable;

        public string? Rationale { get; set; }

        public List<EvidenceClaimDto> Evidence { get; set; } = new();

        /// <summary>
        /// False when the key is absent from the file.
        /// </summary>
        public bool SynthesizedByHost { get; set; }

        public ObjectiveScopeDto? Scope { get; set; }

        public bool Advisory { get; set; }
    }

    public class FeedbackItemDto
    {
        public string FindingId { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public string StatusOverride { get; set; } = string.Empty;
        /// <summary>
        /// A missing value leaves default(DateTimeOffset), the minimum value at zero offset.
        /// </summary>
        public DateTimeOffset UpdatedAt { get; set; }
    }

    /// <summary>The on-disk artifact per (control, runId). Read by the HTML
    /// report, the feedback command, and on resume.</summary>
    public class ControlFindingsFile
    {
        /// <summary>
        /// Reads as 0 when the key is absent from the file.
        /// </summary>
        public int SchemaVersion { get; set; }

        public string ControlId { get; set; } = string.Empty;

        public string RunId { get; set; } = string.Empty;

        public string ControlVersion { get; set; } = string.Empty;

        /// <summary>
        /// A file missing Score deserializes as 100, not 0, so its absence looks like a full score.
        /// </summary>
        public int Score { get; set; } = 100;

        /// <summary>Whether the reviewer supplied --scope (§4.2 scope-verdict
        /// contract). Local CLI state — never transmitted outside the local
        /// control plane. A null value means "from a schema-1 file written
        /// before this field existed, value unknowable" and must never be read
        /// back as confirmation that no scope was given.</summary>
        public bool? ScopeGiven { get; set; }

        /// <summary>Fingerprint of the scope in force when this result was
        /// produced. Null iff ScopeGiven is false or null. A resume against a
        /// different fingerprint is a scope change and discards only this
        /// control's result.</summary>
        public string? ScopeFingerprint { get; set; }

        public string Model { get; set; } = string.Empty;

        public string GitCommit { get; set; } = string.Empty;

        public string GitBranch { get; set; } = string.Empty;

        /// <summary>
        /// Digest of the source inputs a control saw — source_index.html for
        /// code controls, the rendered PDF bytes otherwise. Written back and
        /// verified on resume. See RunLiveAnalysisOrchestrator.SourceDigestFor.
        /// </summary>
        public string SourceDigest { get; set; } = string.Empty;

        /// <summary>
        /// Empty by default; only an explicit JSON null leaves it null.
        /// </summary>
        public List<FindingItemDto> Findings { get; set; } = new();

        public List<ObjectiveAssessmentDto> Objectives { get; set; } = new();

        /// <summary>The host override narrative. Folded into the findings JSON
        /// per the design so consumers wanting prose can read it without
        /// fetching a separate markdown artifact.</summary>
        public string MarkdownReport { get; set; } = string.Empty;

        /// <summary>
        /// A missing value leaves default(DateTimeOffset), not the time the file was read.
        /// </summary>
        public DateTimeOffset GeneratedAt { get; set; }

        public bool NarrativeIsHostAuthored { get; set; }

        /// <summary>The numeric gate's outcome for this control: Passed or
        /// Failed when it evaluated, null when it never ran (completed before
        /// the gate existed — meaning of null is no gate evidence, not a
        /// failure). Target-scope facts are the input; the model's own severity
        /// list is not — docs/control-plane.md §10.</summary>
        public ControlGateOutcome? GateOutcome { get; set; }

        /// <summary>Why a Failed gate failed. Populated only when
        /// GateOutcome == Failed; kept around once computed.</summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ControlGateReason? GateReason { get; set; }

        /// <summary>Integrity bookkeeping only — NOT serialized into the
        /// findings artifact. Populated by CheckManifestIntegrity; the default
        /// value is only reachable by a caller that never ran that check.</summary>
        [JsonIgnore]
        public ManifestIntegrityHold IntegrityHold { get; set; }

        /// <summary>Why the gate declined to run — "no target-scope evidence
        /// was loaded" or "did not run (pipeline fault)". Non-null iff
        /// GateOutcome is null AND GateReason is GateNotEvaluated; a control
        /// that ran and failed never has one. Legitimately absent (null) on a
        /// NotEvaluated control for every other reason (design §3.3).</summary>
        [JsonIgnore]
        public string? NotEvaluatedReason { get; set; }

        /// <summary>
        /// Whether an objective-to-evaluator assignment MAP was available for
        /// this control at all (production set non-empty and this control
        /// among its keys). Distinguishes "the map was absent" from "the map
        /// was present but had no entry for what a resumed section
        /// declared" — the latter is a fault a pass-by-default resume check
        /// must not be the thing to conceal (design §3.0).
        /// </summary>
        public bool ObjectiveAssignmentAvailable { get; set; }

        /// <summary>
        /// Per-evaluator grounding outcomes for this control, persisted so a
        /// resumed run — which reassembles objectives without a wiki.db —
        /// still reports whether each declared evaluator's grounding held
        /// (docs/control-plane-fixes.md §2.8). Null for an older findings
        /// file written before this field existed.
        /// </summary>
        public List<EvaluatorGroundingRecord>? Grounding { get; set; }
    }

    public class EvidenceInput
    {
        public string ReferenceId { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0 when the agent omits it.
        /// </summary>
        public int Score { get; set; }
    }

    /// <summary>What the agent reports back for a control: the two mandatory
    /// analysis sections plus the evidence list. Score and structure are
    /// harness-derived (constitution §12.4); <see cref="Evidences"/> exists so
    /// a control may cite wiki evidence, and MUST remain empty when no wiki is
    /// attached.</summary>
    public class ControlVerdict
    {
        /// <summary>
        /// Nothing in this type enforces the empty-without-wiki rule; callers must hold it.
        /// </summary>
        public List<EvidenceInput> Evidences { get; set; } = new();

        public string MarkdownContent { get; set; } = string.Empty;

        public int Score { get; set; }

        public int FailureCount { get; set; }

        public int WarningCount { get; set; }

        public bool NarrativeIsHostAuthored { get; set; }

        public int ScopeDisputeCount { get; set; }

        /// <summary>
        /// Nullable, unlike ControlFindingsFile.Findings, so "no list reported" (null) and an empty
        /// list stay different.
        /// </summary>
        public List<FindingItemDto>? Findings { get; set; }

        /// <summary>
        /// Null and empty are distinct here as well.
        /// </summary>
        public List<string>? EvidenceFiles { get; set; }

        /// <summary>
        /// Estimated counts live in separate properties, so reported and estimated figures stay
        /// apart.
        /// </summary>
        public long PromptTokens { get; set; }

        public long CompletionTokens { get; set; }

        public long CacheReadTokens { get; set; }

        public long CacheCreationTokens { get; set; }

        /// <summary>
        /// A default 0 cannot be told from a reported zero except through CostReportedByProvider.
        /// </summary>
        public double CostUsd { get; set; }

        /// <summary>
        /// Read together with TurnsReportedByProvider; 0 alone does not show whether turns were
        /// reported.
        /// </summary>
        public int NumTurns { get; set; }

        public long EstimatedPromptTokens { get; set; }

        public long EstimatedCompletionTokens { get; set; }

        public bool CostReportedByProvider { get; set; }

        public bool TurnsReportedByProvider { get; set; }

        /// <summary>The control's own outcome (design §5): a control that ran
        /// but produced no context findings file, or a file that could not be
        /// parsed, is NOT a systems failure — both must stay distinguishable
        /// downstream rather than one being disguised as the other.</summary>
        public ControlGateOutcome? GateOutcome { get; set; }

        /// <summary>Only meaningful when GateOutcome == Failed; null otherwise
        /// — the two shapes a consumer must tell apart as non-overlapping
        /// (design §5, criterion 4).</summary>
        public ControlGateReason? GateReason { get; set; }

        /// <summary>True when evaluation stopped early (a separately failed
        /// control) without this one ever running or gating — distinct from a
        /// gate failure, a cost cap, or a valid empty analysis (review.md C19).</summary>
        public bool EvaluationIncomplete { get; set; }

        /// <summary>True when ValidateTargetIsolation discarded this turn's
        /// findings before evaluation downstream ran — distinct from
        /// <see cref="EvaluationIncomplete"/>, which records a findings file
        /// that was read and parsed, just never gated or handed onward. The
        /// control's own outcome is already forced to Failed by
        /// RecordInvalidScope before this record is persisted; raising this
        /// flag stops EvaluateGateStep from overwriting that with a genuine
        /// evaluation against findings that were never valid.</summary>
        public bool GatedBeforeEvaluation { get; set; }

        /// <summary>Whether a scope counts as given for this verdict: false
        /// when this turn's findings were discarded before evaluation,
        /// otherwise the run's own scope flag.</summary>
        public bool ResolveScopeGiven(bool runHasScope) => !GatedBeforeEvaluation && runHasScope;
    }

    /// <summary>Per-run on-disk shape — written into
    /// .nori/runs/{runId}/results_summary.json. Mirrors the schema in
    /// docs/nori-harness-constitution.md §14.7.</summary>
    public class RunSummaryJsonType
    {
        public string RunId { get; set; } = string.Empty;

        public string ProjectId { get; set; } = string.Empty;

        public string PolicyId { get; set; } = string.Empty;

        public DateTimeOffset Timestamp { get; set; }

        public string GitCommit { get; set; } = string.Empty;

        public string GitBranch { get; set; } = string.Empty;

        /// <summary>
        /// Null is distinct from 0: a run with no overall score is not a run that scored zero.
        /// </summary>
        public int? OverallScore { get; set; }

        /// <summary>
        /// Empty by default; order is kept as written.
        /// </summary>
        public List<string> RunLog { get; set; } = new();

        /// <summary>Distinct root-cause count across all controls in this run.
        /// Null on a run summary written before this field existed.</summary>
        public int? DistinctRootCauseCount { get; set; }
    }
}
