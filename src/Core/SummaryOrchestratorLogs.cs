/*
 * Defines source-generated logging methods for SummaryOrchestrator, one per event it reports. Each
 * is an extension on ILogger<SummaryOrchestrator>, so the orchestrator calls them with its own
 * logger. Message placeholders bind to the parameters of the same name, matched
 * case-insensitively.
 */
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

// Source-generated log call sites for the LLM Management Summary generation.
internal static partial class SummaryOrchestratorLogs
{
    /// <summary>
    /// The generated body checks whether the level is enabled before formatting, so disabled
    /// Information events cost little.
    /// </summary>
    [LoggerMessage(
        EventName = nameof(SummaryGenerationStarting),
        Level = LogLevel.Information,
        Message = "Starting LLM-based Management Summary generation...")]
    public static partial void SummaryGenerationStarting(this ILogger<SummaryOrchestrator> logger);

    [LoggerMessage(
        EventName = nameof(FindingsFolderMissing),
        Level = LogLevel.Warning,
        Message = "Findings folder does not exist: {FindingsFolder}")]
    public static partial void FindingsFolderMissing(this ILogger<SummaryOrchestrator> logger, string findingsFolder);

    /// <summary>
    /// The Exception parameter is attached as the entry's exception rather than filled into the
    /// message template, so the stack trace reaches the log.
    /// </summary>
    [LoggerMessage(
        EventName = nameof(FindingFileLoadFailed),
        Level = LogLevel.Error,
        Message = "Failed to load finding file: {File}")]
    public static partial void FindingFileLoadFailed(this ILogger<SummaryOrchestrator> logger, Exception exception, string file);

    [LoggerMessage(
        EventName = nameof(NoFindingsToSummarize),
        Level = LogLevel.Warning,
        Message = "No findings files found to summarize.")]
    public static partial void NoFindingsToSummarize(this ILogger<SummaryOrchestrator> logger);

    /// <summary>
    /// Logged at Information, not Warning, because a category with no failures is an ordinary
    /// outcome that still lets the other categories proceed.
    /// </summary>
    [LoggerMessage(
        EventName = nameof(CategoryHasNoFailures),
        Level = LogLevel.Information,
        Message = "No failing findings for category {CategoryName}. Skipping.")]
    public static partial void CategoryHasNoFailures(this ILogger<SummaryOrchestrator> logger, string categoryName);

    [LoggerMessage(
        EventName = nameof(CategorySummaryGenerating),
        Level = LogLevel.Information,
        Message = "Generating LLM summary for category {CategoryName} with {Count} failures...")]
    public static partial void CategorySummaryGenerating(this ILogger<SummaryOrchestrator> logger, string categoryName, int count);

    [LoggerMessage(
        EventName = nameof(CategorySummarySaved),
        Level = LogLevel.Information,
        Message = "Saved LLM summary for category {CategoryName} to {FilePath}")]
    public static partial void CategorySummarySaved(this ILogger<SummaryOrchestrator> logger, string categoryName, string filePath);

    /// <summary>
    /// Pairs with CategorySummarySaved: each category that reaches the model call logs exactly one
    /// of the two.
    /// </summary>
    [LoggerMessage(
        EventName = nameof(CategorySummaryFailed),
        Level = LogLevel.Error,
        Message = "Failed to generate LLM summary for category {CategoryName}")]
    public static partial void CategorySummaryFailed(this ILogger<SummaryOrchestrator> logger, Exception exception, string categoryName);
}
