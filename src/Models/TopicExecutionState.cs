using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// Per-topic run-state model. Captures execution status and token/cost accounting.
/// </summary>
public class TopicExecutionState : IUsageCounters
{
    /// <summary>Copied from the catalog at success time for staleness detection.</summary>
    public string TopicVersion { get; set; } = string.Empty;
    /// <summary>
    /// Written as the member name, so an unknown or renamed name fails the read of older run files.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WikiTopicStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    /// <summary>
    /// Estimates are held apart from the reported PromptTokens and CompletionTokens.
    /// </summary>
    public long EstimatedPromptTokens { get; set; }
    public long EstimatedCompletionTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheCreationTokens { get; set; }
    public double CostUsd { get; set; }
}
