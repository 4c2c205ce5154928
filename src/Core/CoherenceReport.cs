using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The coherence verdict: the single merge signal across a planning unit's
/// tasks (AP-767). It answers "can this unit ship as a coherent whole?", a
/// whole-plan judgment no individual task's hard gates (build / test / known
/// banned files) are positioned to make.
///
/// Modeled as a serialized, schema-versioned artifact rather than a bare
/// boolean: an AI attested output must be the verifiable input to the final
/// verdict, told apart from human-declared intent. The AP-766 release-condition
/// gate reads this verdict and resolves a merge signal against the declared
/// label's <see cref="ReleaseCondition"/>, so Status merge remains an operator
/// action through LLMana.
///
/// The verdict evaluates whether evidence demonstrates readiness to continue
/// through the activated LLMana plan flow. It does not directly unlock a work
/// product, execute LLMana side effects, or promote Target status. Target
/// Product, Plan, and Issue status remain sovereign over the LLMana Kernel
/// (AP-912).
/// </summary>
public class CoherenceReport {
    /// <summary>The coherence verdict for the unit.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ReleaseState State { get; set; }

    /// <summary>
    /// When the verdict was evaluated. Always stamped: a verdict is always
    /// evaluated, regardless of which assessor produced it.
    /// </summary>
    public DateTimeOffset EvaluatedAt { get; set; }

    /// <summary>
    /// Why the unit must not ship, one entry per blocking issue. Empty when the
    /// unit is coherent. The AP-766 release-condition gate resolves a merge
    /// signal against the declared label's release condition.
    /// </summary>
    public List<string> Blockers { get; set; } = new();

    /// <summary>Known-but-non-blocking concerns, surfaced for the human reviewer.</summary>
    public List<string> Advisories { get; set; } = new();

    /// <summary>
    /// Why a human declared the <see cref="ReleaseState.Passed"/> verdict
    /// despite <see cref="Blockers"/>. <c>null</c> (and <see cref="OverriddenAt"/>
    /// with it) for every AI-attested verdict — only <c>coherence-approve</c>
    /// writes this and keeps the blockers, so the override stays auditable.
    /// Ignored when the same blockers are re-evaluated.
    /// </summary>
    public string? OverrideReason { get; set; }

    /// <summary>When the <see cref="OverrideReason"/> was recorded; <c>null</c> otherwise.</summary>
    public DateTimeOffset? OverriddenAt { get; set; }

    /// <summary>
    /// The whole-plan review's digest of the parent's Acceptance Checks and the
    /// referenced Documents/Contracts/Assets (true = satisfied). Summaries,
    /// never full asset bodies (size-limit parity).
    /// </summary>
    public List<PreflightCheck> Preflight { get; set; } = new();

    /// <summary>The whole-plan review's structured issues; evidence is zoom-in only.</summary>
    public List<CoherenceIssue> Issues { get; set; } = new();

    /// <summary>Bumped whenever the serialized shape changes.</summary>
    public int SchemaVersion { get; set; } = 1;
}

/// <summary>
/// One whole-plan liveness issue (AP-790): plain text the developer's AI agent
/// self-assesses from the plan source and target-linked project/process
/// context, in the same spirit as <see cref="PreflightCheck"/>.
/// <para>
/// Each issue carries an OODA-operations taxonomy <see cref="Kind"/>, a
/// <see cref="HostValidated"/> bit (was the claim cross-checked against the
/// actual host — the issue's files or a built artifact — or only read off the
/// blurb?), and pointers to the <see cref="Controls"/> that could catch such a
/// gap earlier.
/// </para>
/// </summary>
public sealed record CoherenceIssue(
    string Kind,
    string Summary,
    bool HostValidated,
    IReadOnlyList<string> Controls);
