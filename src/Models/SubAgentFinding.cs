using System.Text.Json.Serialization;
using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// One finding as an evaluator reports it (<c>findings[]</c> of its JSON reply) and as the
/// findings files keep it.
/// </summary>
public class FindingItemDto
{
    public string? Id { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    /// <summary><c>Failure</c>, <c>Warning</c>, <c>Info</c> or <c>NotApplicable</c>.</summary>
    public string? Severity { get; set; }

    /// <summary><c>filepath:lineNumber</c>, or null.</summary>
    public string? Location { get; set; }

    public string? Snippet { get; set; }

    public string? ObjectiveId { get; set; }

    [JsonConverter(typeof(TolerantEvidenceClassConverter))]
    public FindingEvidenceClass EvidenceClass { get; set; }

    /// <summary>The evidence class the evaluator declared was kept (true) or inferred by nori.</summary>
    public bool EvidenceClassDeclared { get; set; }

    /// <summary>The user's feedback status (FalsePositive, AcceptedRisk, Mitigated, ...).</summary>
    public string? StatusOverride { get; set; }

    public string? FeedbackComment { get; set; }

    /// <summary>The file part of <see cref="Location"/>.</summary>
    [JsonIgnore]
    public string? File
    {
        get
        {
            var file = FindingTaxonomy.SplitLocation(Location).File;
            return string.IsNullOrWhiteSpace(file) ? null : file;
        }
    }

    /// <summary>The line part of <see cref="Location"/>, when one is given.</summary>
    [JsonIgnore]
    public int? Line => FindingTaxonomy.SplitLocation(Location).Line;
}

/// <summary>
/// What one sub-agent returned: its parsed findings and objective results, its raw reply and
/// the usage it cost.
/// </summary>
public class SubAgentFinding
{
    public string AgentId { get; set; } = string.Empty;

    public string AgentName { get; set; } = string.Empty;

    public string AgentDescription { get; set; } = string.Empty;

    /// <summary>The agent phase name (<c>Evaluate</c>, <c>Scan</c>, <c>Analyze</c>, <c>Summarize</c>).</summary>
    public string Phase { get; set; } = string.Empty;

    public int Score { get; set; } = 100;

    public List<FindingItemDto>? Findings { get; set; }

    public List<ObjectiveAssessmentDto>? Objectives { get; set; }

    /// <summary>The markdown a summarize agent produced.</summary>
    public string OutputMarkdown { get; set; } = string.Empty;

    public bool DidError { get; set; }

    public string? ErrorMessage { get; set; }

    public string PromptReceived { get; set; } = string.Empty;

    public string RawResponse { get; set; } = string.Empty;

    public long PromptTokens { get; set; }

    public long CompletionTokens { get; set; }

    public long CacheReadTokens { get; set; }

    public long CacheCreationTokens { get; set; }

    public double CostUsd { get; set; }

    public int NumTurns { get; set; }

    public long EstimatedPromptTokens { get; set; }

    public long EstimatedCompletionTokens { get; set; }

    public bool CostReportedByProvider { get; set; }

    public bool TurnsReportedByProvider { get; set; }
}
