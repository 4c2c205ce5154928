using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// Discriminated execution scope for work item execution (Run, TestConnection, ProviderPreflight,
/// WikiIndex, Summary, RegulatoryReport, DocIndex, Classify, ConfirmClassification, SourceDigest).
///
/// Each variant carries the fields relevant to its execution type and implements Validate().
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "Type")]
[JsonDerivedType(typeof(RunExecutionScope), "Run")]
[JsonDerivedType(typeof(TestConnectionExecutionScope), "TestConnection")]
[JsonDerivedType(typeof(WikiBuilderExecutionScope), "WikiIndex")]
[JsonDerivedType(typeof(SummaryExecutionScope), "Summary")]
[JsonDerivedType(typeof(RegulatoryReportExecutionScope), "RegulatoryReport")]
[JsonDerivedType(typeof(DocIndexExecutionScope), "DocIndex")]
[JsonDerivedType(typeof(ClassifyExecutionScope), "Classify")]
[JsonDerivedType(typeof(ConfirmClassificationExecutionScope), "ConfirmClassification")]
[JsonDerivedType(typeof(SourceDigestExecutionScope), "SourceDigest")]
[JsonDerivedType(typeof(ProviderPreflightExecutionScope), "ProviderPreflight")]
public abstract class ExecutionScope
{
    /// <summary>
    /// The JSON "Type" value must match one of the discriminators above; WikiBuilderExecutionScope
    /// is named "WikiIndex", not after its class. Each override throws ValidationException for a
    /// missing required field and returns normally otherwise.
    /// </summary>
    public abstract void Validate();
}

/// <summary>Scope for the Run (Nori Catalog) execution -- the main compliance evaluation loop.</summary>
public class RunExecutionScope : ExecutionScope
{
    public string? RunId { get; set; }
    /// <summary>
    /// Resume without a RunId passes Validate; nothing in this type ties the two together.
    /// </summary>
    public bool Resume { get; set; }

    /// <summary>
    /// Caller-supplied ordering mode + priority categories. Defaults to document order when not set.
    /// </summary>
    public ControlOrderingMode ControlOrdering { get; set; } = ControlOrderingMode.PolicyOrder;

    /// <summary>
    /// Optional explicit control subset to execute. Empty (default) keeps the normal behaviour.
    /// </summary>
    public List<string> ControlIds { get; set; } = [];

    /// <summary>
    /// May arrive as null from JSON. ToOrderingOptions substitutes an empty list and maps a
    /// ControlOrdering value outside the enum to PolicyOrder.
    /// </summary>
    public List<string> PriorityCategories { get; set; } = [];

    /// <summary>Resolve the active ordering options for this run (defaults to document order when unset).</summary>
    public ControlOrderingOptions ToOrderingOptions()
        => new(Enum.IsDefined(ControlOrdering) ? ControlOrdering : ControlOrderingMode.PolicyOrder, PriorityCategories ?? new List<string>());

    public override void Validate()
    {
        // Both Resume and RunId are optional for Run.
    }
}

/// <summary>Scope for TestConnection: tests a raw model config.</summary>
public class TestConnectionExecutionScope : ExecutionScope
{
    /// <summary>
    /// The model config the connection test runs against.
    /// </summary>
    public ModelConfig? RawModel { get; set; }

    public override void Validate()
    {
        // Only presence is checked; the config's own fields are not validated here.
        if (RawModel == null)
            throw new ValidationException("RawModel is required for TestConnection execution type.");
    }
}

/// <summary>
/// Scope for provider-preflight: checks a raw model config, optionally against a given working directory.
/// RawModel is required.
/// </summary>
public class ProviderPreflightExecutionScope : ExecutionScope
{
    public ModelConfig? RawModel { get; set; }
    /// <summary>
    /// Optional; a null directory is not rejected.
    /// </summary>
    public string? WorkingDirectory { get; set; }

    public override void Validate()
    {
        if (RawModel == null)
            throw new ValidationException("RawModel is required for ProviderPreflight execution type.");
    }
}

/// <summary>Scope for SourceDigest: no per-execution data needed.</summary>
public class SourceDigestExecutionScope : ExecutionScope
{
    public override void Validate()
    {
        // No validation needed.
    }
}

/// <summary>Scope for WikiIndex: what to index and how, plus which wiki run to write under.</summary>
public class WikiBuilderExecutionScope : ExecutionScope
{
    /// <summary>Stable run id; preserved across resume so topic files on disk remain valid.</summary>
    public string? WikiRunId { get; set; }

    /// <summary>
    /// Topic identifiers from the catalog to extract.
    /// </summary>
    public List<string> TopicIdentifiers { get; set; } = [];

    public override void Validate()
    {
        // No required fields.
    }
}

/// <summary>Scope for DocIndex: indexing of catalog docs.</summary>
public class DocIndexExecutionScope : ExecutionScope
{
    /// <summary>Stable DocIndex run id; preserved across resume so index entries and run state remain valid.</summary>
    public string? DocIndexRunId { get; set; }

    /// <summary>
    /// Doc keys to index. Empty list means all catalog entries.
    /// </summary>
    public List<string> DocKeys { get; set; } = [];
    /// <summary>
    /// Files to index, if different than catalog entries.
    /// </summary>
    public List<string> Files { get; set; } = [];

    /// <summary>Force re-indexing of already-indexed docs regardless of content hash.</summary>
    public bool Force { get; set; }

    /// <summary>
    /// Files is not checked against DocKeys, and both may be set at once.
    /// </summary>
    public override void Validate()
    {
        // No required fields -- empty DocKeys means all catalog entries.
    }
}

/// <summary>Scope for Summary: what to summarize and output location.</summary>
public class SummaryExecutionScope : ExecutionScope
{
    public string? RunId { get; set; }
    public string? TargetDirectory { get; set; }
    public override void Validate()
    {
        // No required fields.
    }
}

/// <summary>
/// Scope for RegulatoryReport: documentation artifacts produced from a saved run.
/// <see cref="Mode"/> selects the execution type; <see cref="OverrideReason"/> is carried for overrides.
/// </summary>
public class RegulatoryReportExecutionScope : ExecutionScope
{
    /// <summary>The evaluation run whose saved result files are rendered.</summary>
    public string? RunId { get; set; }

    /// <summary>Selects the execution type this scope dispatches through.</summary>
    public RegulatoryReportMode Mode { get; set; } = RegulatoryReportMode.Deterministic;

    /// <summary>
    /// Where to write the output. Mirrors SummaryExecutionScope.TargetDirectory.
    /// </summary>
    public string? TargetDirectory { get; set; }

    /// <summary>
    /// Operator-stated reason carried by an override.
    /// </summary>
    public string? OverrideReason { get; set; }

    /// <summary>
    /// Accepts every combination, including a null RunId; a Mode absent from the JSON stays
    /// Deterministic.
    /// </summary>
    public override void Validate()
    {
        // RunId and OverrideReason are not validated here.
    }
}

/// <summary>
/// Scope for one turn of the triage conversation. Requires a non-empty transcript.
/// </summary>
public class ClassifyExecutionScope : ExecutionScope
{
    /// <summary>
    /// Session identity of the triage conversation.
    /// </summary>
    public string? SessionId { get; set; }

    public List<ClassificationChatMessage> Transcript { get; set; } = new();
    /// <summary>
    /// The keys are not checked here, and an empty list is accepted.
    /// </summary>
    public List<string> AttachedDocKeys { get; set; } = new();

    public override void Validate()
    {
        // Only the count is checked. A transcript holding a single assistant turn, or turns with
        // empty Content, passes.
        if (Transcript.Count == 0)
            throw new ValidationException("Classify execution requires a non-empty transcript (at least one user message).");
    }
}

/// <summary>
/// Scope for the confirmation step. It carries no transcript: it names an existing triage
/// session by its <c>SessionId</c> and the confirming actor.
/// </summary>
public class ConfirmClassificationExecutionScope : ExecutionScope
{
    /// <summary>The triage session that carries the draft decision to confirm or revert.</summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// The accountable actor supplied at submit time.
    /// </summary>
    public ConfirmingActorInput? Actor { get; set; }

    public override void Validate()
    {
        // Whitespace-only ids fail too. Actor is optional here and its fields are never checked.
        if (string.IsNullOrWhiteSpace(SessionId))
            throw new ValidationException("ConfirmClassification requires the SessionId of the triage session to confirm.");
    }
}

/// <summary>
/// The confirming operator as supplied with the confirmation request.
/// </summary>
public class ConfirmingActorInput
{
    public string? AccountId { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
}

/// <summary>A single turn of the triage chat transcript. Roles are “user” or “assistant”.</summary>
public class ClassificationChatMessage
{
    /// <summary>
    /// A message deserialized without Role counts as a user turn. Other role strings are not
    /// rejected here.
    /// </summary>
    public string Role { get; set; } = "user";
    public string Content { get; set; } = string.Empty;
}
