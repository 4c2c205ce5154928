/*
 * Holds the state of one wiki-building run: the Type discriminator fixed to "WikiRun", its id,
 * status and error, timing, git commit and branch, model, the requested topic identifiers, and a
 * thread-safe map from topic identifier to TopicExecutionState. Accumulated usage lives in the
 * Total-prefixed properties. IUsageCounters is implemented explicitly so that interface reads and
 * writes go straight to those totals, while the serialized JSON carries only the Total names.
 */
using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// Run-level state stored at .nori/wiki/runs/{runId}/run.json. Tracks aggregate
/// status, timestamps, model, and per-topic execution state.
/// </summary>
public class WikiRunState : IUsageCounters
{
    /// <summary>
    /// Fixed discriminator written to run.json; document-index runs use "DocIndexRun" in the same
    /// place.
    /// </summary>
    public string Type { get; set; } = "WikiRun";
    public string RunId { get; set; } = string.Empty;

    /// <summary>Per-topic execution state, keyed by topic identifier.</summary>
    public System.Collections.Concurrent.ConcurrentDictionary<string, TopicExecutionState> Topics { get; set; }
        = new();

    /// <summary>
    /// Serialized by member name through JsonStringEnumConverter, so run.json stays readable by
    /// name.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public WikiRunStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
    public string GitCommit { get; set; } = string.Empty;
    public string GitBranch { get; set; } = string.Empty;
    public string? Model { get; set; }

    /// <summary>Topic identifiers scoped for this run.</summary>
    public List<string> RequestedTopicIdentifiers { get; set; } = [];

    public long TotalPromptTokens { get; set; }
    public long TotalCompletionTokens { get; set; }
    public long TotalEstimatedPromptTokens { get; set; }
    public long TotalEstimatedCompletionTokens { get; set; }
    public long TotalCacheReadTokens { get; set; }
    public long TotalCacheCreationTokens { get; set; }
    public double TotalCostUsd { get; set; }
    public bool CostReportedByProvider { get; set; }
    /// <summary>True while the run is sleeping until a subscription limit resets.</summary>
    public bool WaitingForLimitReset { get; set; }
    /// <summary>Counts limit-reset resume attempts.</summary>
    public int LimitResumeAttempt { get; set; }

    /// <summary>
    /// Each interface member is a view of a Total property: adding 0.25 to CostUsd through
    /// IUsageCounters on a run holding 1.00 leaves TotalCostUsd at 1.25.
    /// </summary>
    long IUsageCounters.PromptTokens { get => TotalPromptTokens; set => TotalPromptTokens = value; }
    long IUsageCounters.CompletionTokens { get => TotalCompletionTokens; set => TotalCompletionTokens = value; }
    long IUsageCounters.EstimatedPromptTokens { get => TotalEstimatedPromptTokens; set => TotalEstimatedPromptTokens = value; }
    long IUsageCounters.EstimatedCompletionTokens { get => TotalEstimatedCompletionTokens; set => TotalEstimatedCompletionTokens = value; }
    long IUsageCounters.CacheReadTokens { get => TotalCacheReadTokens; set => TotalCacheReadTokens = value; }
    long IUsageCounters.CacheCreationTokens { get => TotalCacheCreationTokens; set => TotalCacheCreationTokens = value; }
    double IUsageCounters.CostUsd { get => TotalCostUsd; set => TotalCostUsd = value; }
}
