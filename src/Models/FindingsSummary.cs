/*
 * Holds the live state of an analysis run: one ControlExecutionState per control id in
 * AnalysisRunState.Controls, plus run-wide totals, identity and ordering data. Both state classes
 * implement IUsageCounters; the run maps the interface's counters onto its Total* properties, so
 * usage recorded through the interface accumulates into run totals. Snapshot locks the run
 * instance and builds a detached copy. It copies the lists and clones each control, so the copy
 * can be read or serialized while the live state keeps changing. RunCoverageCounts is an immutable
 * record, and the snapshot shares it by reference.
 */
using System.Text.Json.Serialization;
using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Cli.Models
{
    /// <summary>
    /// Per-control entry in AnalysisRunState.Controls, keyed by control id; it carries the
    /// control's status, scope and gate facts and its own usage counters.
    /// </summary>
    public class ControlExecutionState : IUsageCounters
    {
        /// <summary>
        /// Serialized as the enum member name rather than its number, so the JSON stays readable
        /// and survives reordering of the enum.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AnalysisControlStatus Status { get; set; }

        /// <summary>
        /// Nullable and copied as-is by Clone; nothing in this class ties it to a particular
        /// Status.
        /// </summary>
        public string? ErrorMessage { get; set; }

        /// <summary>Set only when Status is Failed or Interrupted — see
        /// <see cref="ControlUnassessedReason"/>. Never mutated once a control
        /// has reached a terminal-failure Status (Rule 1, criteria §1.3).</summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ControlUnassessedReason UnassessedReason { get; set; }

        public string ControlVersion { get; set; } = string.Empty;

        /// <summary>Whether the reviewer supplied --scope for this control's
        /// result. Local control-plane state only; never transmitted. A resume
        /// against a different <see cref="ScopeFingerprint"/> is a scope change
        /// and redoes only this control (§4.2, §15.1).</summary>
        public bool? ScopeGiven { get; set; }

        /// <summary>
        /// Copied alongside ScopeGiven by Clone so a snapshot keeps the pair together.
        /// </summary>
        public string? ScopeFingerprint { get; set; }

        /// <summary>Not set on RanWithFindings — that already reads as gate
        /// passed (design §3.4).</summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ControlGateReason? GateReason { get; set; }

        /// <summary>
        /// Nullable like the other counts below, so an unset value stays distinct from a recorded
        /// zero.
        /// </summary>
        public int? FindingsSchemaVersion { get; set; }

        public int? Score { get; set; }

        public DateTimeOffset? StartedAt { get; set; }

        public DateTimeOffset? EndedAt { get; set; }

        /// <summary>
        /// Plain non-null counters, reached directly or through IUsageCounters; they start at zero.
        /// </summary>
        public long PromptTokens { get; set; }

        public long CompletionTokens { get; set; }

        public long CacheReadTokens { get; set; }

        public long CacheCreationTokens { get; set; }

        public double CostUsd { get; set; }

        public int NumTurns { get; set; }

        public long EstimatedPromptTokens { get; set; }

        public long EstimatedCompletionTokens { get; set; }

        /// <summary>
        /// Nullable so a control with no recorded counts can be told apart from one that recorded
        /// zero findings.
        /// </summary>
        public int? FindingsCount { get; set; }

        public int? FailureCount { get; set; }

        public int? WarningCount { get; set; }

        public int? SuppressedCount { get; set; }

        public List<string>? EvidenceFiles { get; set; }

        /// <summary>
        /// Copies every property set here into a new instance. Strings and value types can simply
        /// be assigned, but EvidenceFiles gets a fresh list so later edits to either list do not
        /// show in the other; a null list stays null.
        /// </summary>
        public ControlExecutionState Clone() => new()
        {
            Status = Status,
            ErrorMessage = ErrorMessage,
            UnassessedReason = UnassessedReason,
            ControlVersion = ControlVersion,
            ScopeGiven = ScopeGiven,
            ScopeFingerprint = ScopeFingerprint,
            GateReason = GateReason,
            FindingsSchemaVersion = FindingsSchemaVersion,
            Score = Score,
            StartedAt = StartedAt,
            EndedAt = EndedAt,
            PromptTokens = PromptTokens,
            CompletionTokens = CompletionTokens,
            CacheReadTokens = CacheReadTokens,
            CacheCreationTokens = CacheCreationTokens,
            CostUsd = CostUsd,
            NumTurns = NumTurns,
            EstimatedPromptTokens = EstimatedPromptTokens,
            EstimatedCompletionTokens = EstimatedCompletionTokens,
            FindingsCount = FindingsCount,
            FailureCount = FailureCount,
            WarningCount = WarningCount,
            SuppressedCount = SuppressedCount,
            EvidenceFiles = EvidenceFiles is null ? null : new List<string>(EvidenceFiles)
        };
    }

    /// <summary>
    /// Run-level state whose Snapshot copy is what readers should use while the run is still being
    /// updated.
    /// </summary>
    public class AnalysisRunState : IUsageCounters
    {
        /// <summary>
        /// Defaults to the literal "AnalysisRun", and Snapshot carries over whatever value it
        /// holds.
        /// </summary>
        public string Type { get; set; } = "AnalysisRun";

        public string RunId { get; set; } = string.Empty;

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AnalysisRunStatus Status { get; set; }

        public string? ErrorMessage { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public DateTimeOffset? CompletedAt { get; set; }

        public string GitCommit { get; set; } = string.Empty;

        public string GitBranch { get; set; } = string.Empty;

        public string? Model { get; set; }

        /// <summary>
        /// A string with default "Required", not an enum, so any value read from JSON is kept
        /// verbatim.
        /// </summary>
        public string WikiMode { get; set; } = "Required";

        public List<string> WikiRunIds { get; set; } = new();

        public List<string> AttestedModels { get; set; } = new();

        public long TotalPromptTokens { get; set; }

        public long TotalCompletionTokens { get; set; }

        public long TotalCacheReadTokens { get; set; }

        public long TotalCacheCreationTokens { get; set; }

        public double TotalCostUsd { get; set; }

        public int TotalNumTurns { get; set; }

        public long TotalEstimatedPromptTokens { get; set; }

        public long TotalEstimatedCompletionTokens { get; set; }

        public bool CostReportedByProvider { get; set; }

        public bool TurnsReportedByProvider { get; set; }

        /// <summary>
        /// Both scores are nullable; a run without a computed score keeps null rather than a
        /// misleading zero.
        /// </summary>
        public int? OverallScore { get; set; }

        public int? PartialScore { get; set; }

        public RunCoverageCounts? Coverage { get; set; }

        public List<string> RequestedControlIds { get; set; } = new();

        public string? ControlOrdering { get; set; }

        public bool WaitingForLimitReset { get; set; }

        public int LimitResumeAttempt { get; set; }

        public DateTimeOffset? ResumedAtUtc { get; set; }

        public int ResumeCount { get; set; }

        public List<string> PriorityCategories { get; set; } = new();

        public List<string> ControlOrder { get; set; } = new();

        public string? PolicySnapshotSha256 { get; set; }

        public string? SourceDigest { get; set; }

        public string? SourceRoot { get; set; }

        public string? PolicyContentDigest { get; set; }

        public ClassificationRecord? ScopeSnapshot { get; set; }

        public int PolicyControlCount { get; set; }

        public int? ProfileApplicableControlCount { get; set; }

        public int? RequestedApplicableControlCount { get; set; }

        public int? WikiCompressionOriginalChars { get; set; }

        public int? WikiCompressionCompressedChars { get; set; }

        public double? WikiCompressionSavedPercent { get; set; }

        /// <summary>
        /// Keyed by control id; Snapshot rebuilds this dictionary with cloned entries rather than
        /// sharing the live one.
        /// </summary>
        public Dictionary<string, ControlExecutionState> Controls { get; set; } = new();

        /// <summary>
        /// These explicit implementations expose the Total* properties under the interface's names,
        /// so a caller holding IUsageCounters reads and writes the run totals directly; there is no
        /// second set of counters.
        /// </summary>
        long IUsageCounters.PromptTokens { get => TotalPromptTokens; set => TotalPromptTokens = value; }

        long IUsageCounters.CompletionTokens { get => TotalCompletionTokens; set => TotalCompletionTokens = value; }

        long IUsageCounters.CacheReadTokens { get => TotalCacheReadTokens; set => TotalCacheReadTokens = value; }

        long IUsageCounters.CacheCreationTokens { get => TotalCacheCreationTokens; set => TotalCacheCreationTokens = value; }

        double IUsageCounters.CostUsd { get => TotalCostUsd; set => TotalCostUsd = value; }

        long IUsageCounters.EstimatedPromptTokens { get => TotalEstimatedPromptTokens; set => TotalEstimatedPromptTokens = value; }

        long IUsageCounters.EstimatedCompletionTokens { get => TotalEstimatedCompletionTokens; set => TotalEstimatedCompletionTokens = value; }

        /// <summary>
        /// Returns a detached copy taken under a lock on this instance. The copy is consistent only
        /// against writers that take the same lock.
        /// </summary>
        public AnalysisRunState Snapshot()
        {
            // Locking on the instance itself means any code that locks this object shares the same
            // monitor, which is what makes the copy consistent with those writers.
            lock (this)
            {
                // Each list is copied into a new List so later additions to the live run do not
                // appear in the snapshot. Coverage and ScopeSnapshot are assigned directly, so
                // they are shared.
                AnalysisRunState copy = new()
                {
                    Type = Type,
                    RunId = RunId,
                    Status = Status,
                    ErrorMessage = ErrorMessage,
                    Timestamp = Timestamp,
                    CompletedAt = CompletedAt,
                    GitCommit = GitCommit,
                    GitBranch = GitBranch,
                    Model = Model,
                    WikiMode = WikiMode,
                    TotalPromptTokens = TotalPromptTokens,
                    TotalCompletionTokens = TotalCompletionTokens,
                    TotalCacheReadTokens = TotalCacheReadTokens,
                    TotalCacheCreationTokens = TotalCacheCreationTokens,
                    TotalCostUsd = TotalCostUsd,
                    TotalNumTurns = TotalNumTurns,
                    TotalEstimatedPromptTokens = TotalEstimatedPromptTokens,
                    TotalEstimatedCompletionTokens = TotalEstimatedCompletionTokens,
                    CostReportedByProvider = CostReportedByProvider,
                    TurnsReportedByProvider = TurnsReportedByProvider,
                    OverallScore = OverallScore,
                    PartialScore = PartialScore,
                    Coverage = Coverage, // immutable record — not deep-copied, share by reference
                    WaitingForLimitReset = WaitingForLimitReset,
                    LimitResumeAttempt = LimitResumeAttempt,
                    ResumedAtUtc = ResumedAtUtc,
                    ResumeCount = ResumeCount,
                    PolicySnapshotSha256 = PolicySnapshotSha256,
                    SourceDigest = SourceDigest,
                    SourceRoot = SourceRoot,
                    PolicyContentDigest = PolicyContentDigest,
                    WikiRunIds = new List<string>(WikiRunIds),
                    // Shared by reference, not deep-copied.
                    ScopeSnapshot = ScopeSnapshot,
                    PolicyControlCount = PolicyControlCount,
                    ProfileApplicableControlCount = ProfileApplicableControlCount,
                    RequestedApplicableControlCount = RequestedApplicableControlCount,
                    AttestedModels = new List<string>(AttestedModels),
                    WikiCompressionOriginalChars = WikiCompressionOriginalChars,
                    WikiCompressionCompressedChars = WikiCompressionCompressedChars,
                    WikiCompressionSavedPercent = WikiCompressionSavedPercent,
                    RequestedControlIds = new List<string>(RequestedControlIds),
                    ControlOrdering = ControlOrdering,
                    PriorityCategories = new List<string>(PriorityCategories),
                    ControlOrder = new List<string>(ControlOrder)
                };
                // Each control entry is cloned, because a plain dictionary copy would share the
                // mutable ControlExecutionState objects with the live run.
                foreach ((string controlId, ControlExecutionState state) in Controls)
                    copy.Controls[controlId] = state.Clone();
                return copy;
            }
        }
    }

    /// <summary>How many controls a run covered, from the policy's full set
    /// down to those that were assessed, evaluated, gated, held for scope or
    /// left unassessed.</summary>
    public sealed record RunCoverageCounts
    {
        /// <summary>
        /// Init-only properties: set once at construction and not mutated afterwards, which is why
        /// Snapshot can share the record.
        /// </summary>
        public int PolicyControlCount { get; init; }

        /// <summary>
        /// Nullable, so an applicable count that was never computed stays distinct from zero.
        /// </summary>
        public int? ProfileApplicableCount { get; init; }

        public int? RequestedApplicableCount { get; init; }

        public int RequestedCount { get; init; }

        public int AssessedCount { get; init; }

        public int EvaluatedCount { get; init; }

        public int GatedCount { get; init; }

        public int ScopeHeldCount { get; init; }

        public int UnassessedCount { get; init; }

        /// <summary>
        /// Requires at least one requested control. For example, RequestedCount 0 gives false even
        /// though nothing is unassessed, while RequestedCount 5 with UnassessedCount 0 gives true,
        /// and with UnassessedCount 1 gives false.
        /// </summary>
        public bool IsComplete => RequestedCount > 0 && UnassessedCount == 0;
    }
}
