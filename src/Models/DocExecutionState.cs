/*
 * Holds one document's state within a run: its status and error text, the metadata recorded about
 * the document, its start and end times, and the token and cost counters that implement
 * IUsageCounters directly by name.
 */
using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// Per-document run-state model. Captures execution status, document metadata,
/// and per-document usage accounting.
/// </summary>
public class DocExecutionState : IUsageCounters
{
    /// <summary>
    /// Serialized as the DocStatus member name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DocStatus Status { get; set; }

    public string? ErrorMessage { get; set; }

    // Document metadata
    public string? File { get; set; }
    public string? ContentHash { get; set; }
    public string? SourceType { get; set; }
    public bool HasExtractableText { get; set; }
    public string? SummaryMode { get; set; }

    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }

    // Per-doc usage accumulators
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long EstimatedPromptTokens { get; set; }
    public long EstimatedCompletionTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheCreationTokens { get; set; }
    public double CostUsd { get; set; }
}
