/*
 * Defines logging methods for the orchestrator as static partial extension methods on
 * ILogger<Orchestrator>. The LoggerMessage source generator supplies their bodies, so callers log
 * with fixed levels and message templates. Template placeholders are filled from the method
 * parameters of the same name.
 */
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Structured log messages written by the <see cref="Orchestrator"/>.
/// </summary>
internal static partial class OrchestratorLogs
{
    [LoggerMessage(LogLevel.Warning, "Requested control '{ControlId}' does not exist in policy {PolicyId}. It is recorded as unassessed rather than dropped from the run.")]
    public static partial void RequestedControlMissingFromPolicy(this ILogger<Orchestrator> logger, string controlId, string policyId);

    [LoggerMessage(LogLevel.Warning, "Missing required Wiki locally: '{Dep}'.")]
    public static partial void RequiredWikiMissingLocally(this ILogger<Orchestrator> logger, string dep);

    /// <summary>
    /// The exception parameter has no placeholder in the template. The generator attaches it to the
    /// log entry as its exception rather than formatting it into the text.
    /// </summary>
    [LoggerMessage(LogLevel.Warning, "Could not record the methodology for reused control {ControlId}; this run's policy snapshot will report itself incomplete.")]
    public static partial void ReusedControlMethodologyNotRecorded(this ILogger<Orchestrator> logger, Exception exception, string controlId);

    /// <summary>
    /// The counts print as a ratio: for example, filteredCount 2 and totalCount 5 give "2/5 wikis".
    /// The caller passes wikiKeys already joined into one string.
    /// </summary>
    [LoggerMessage(LogLevel.Information, "[WikiFilter] {Control}/{Agent}: per-agent filter → {FilteredCount}/{TotalCount} wikis ({WikiKeys})")]
    public static partial void WikiFilterApplied(this ILogger<Orchestrator> logger, string control, string agent, int filteredCount, int totalCount, string wikiKeys);

    /// <summary>
    /// Logged at Warning, unlike the Information entry for an applied filter, because here no
    /// per-agent filtering took place.
    /// </summary>
    [LoggerMessage(LogLevel.Warning, "[WikiFilter] {Control}/{Agent}: NO WikiDependencies declared → fallback to all {Count} control-level wikis")]
    public static partial void WikiFilterFallbackToAll(this ILogger<Orchestrator> logger, string control, string agent, int count);

    /// <summary>
    /// Filtered and Total print as a ratio of previous findings, alongside the prefix the caller
    /// matched on.
    /// </summary>
    [LoggerMessage(LogLevel.Information, "[FindingsFilter] {Control}/{Agent}: {Filtered}/{Total} previous findings (prefix: {Prefix})")]
    public static partial void FindingsFilterApplied(this ILogger<Orchestrator> logger, string control, string agent, int filtered, int total, string prefix);

    [LoggerMessage(LogLevel.Warning, "Could not record the methodology for retained control {ControlId}; this run's policy snapshot will report itself incomplete.")]
    public static partial void RetainedControlMethodologyNotRecorded(this ILogger<Orchestrator> logger, Exception exception, string controlId);

    [LoggerMessage(LogLevel.Warning, "Could not read the earlier policy snapshot of run {RunId}; retained controls will fetch their methodology instead.")]
    public static partial void EarlierPolicySnapshotReadFailed(this ILogger<Orchestrator> logger, Exception exception, string runId);

    /// <summary>
    /// Both digests are passed as strings and printed exactly as given. This method takes no
    /// exception, because the mismatch is a detected condition rather than a thrown failure.
    /// </summary>
    [LoggerMessage(LogLevel.Warning, "The earlier policy snapshot of run {RunId} is not the file its manifest recorded (expected digest {Expected}, found {Actual}), so this resume does not use it: retained controls take their methodology from the current policy instead.")]
    public static partial void EarlierPolicySnapshotNotTheOneRecorded(this ILogger<Orchestrator> logger, string runId, string expected, string actual);
}
