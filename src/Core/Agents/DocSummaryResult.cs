using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;
using Serilog;

namespace Calsatix.Nori.Cli.Core.Agents;

/// <summary>
/// The trailing fields default to zero and false, so callers without estimates or a provider cost
/// flag may omit them.
/// </summary>
public record DocSummaryResult(
    string Markdown,
    string Synopsis,
    bool IsGeneralSuggested,
    IReadOnlyList<string> SuggestedControls,
    string Prompt,
    string RawResponse,
    long PromptTokens,
    long CompletionTokens,
    long CacheReadTokens,
    long CacheCreationTokens,
    double CostUsd,
    long EstimatedPromptTokens = 0,
    long EstimatedCompletionTokens = 0,
    bool CostReportedByProvider = false);
