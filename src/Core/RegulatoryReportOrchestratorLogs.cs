/*
 * Declares logging calls for the regulatory report orchestrator as extension methods on
 * ILogger<RegulatoryReportOrchestrator>, whose bodies the Microsoft.Extensions.Logging source
 * generator writes from each LoggerMessage attribute. Placeholders in each template are bound to
 * parameters by name, and an Exception parameter is attached to the log entry instead of being
 * formatted into the text. Information marks progress, Warning marks degraded or fallback paths,
 * and Error marks refusals and failed loads, so log filters act on these levels rather than on the
 * wording.
 */
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>High-performance LoggerMessage source generation for RegulatoryReportOrchestrator.</summary>
internal static partial class RegulatoryReportOrchestratorLogs
{
	/// <summary>
	/// The mode enum is rendered by its name, and runId is nullable, so generation without a run
	/// still logs, with the default formatter printing null as "(null)".
	/// </summary>
	[LoggerMessage(Level = LogLevel.Information, Message = "Starting Regulatory Report generation (mode: {Mode}, run: {RunId})...")]
	public static partial void ReportGenerationStarting(this ILogger<RegulatoryReportOrchestrator> logger, RegulatoryReportMode mode, string? runId);

	/// <summary>
	/// The text announces an abort but the level is Warning, so sinks filtering on Error will not
	/// see it.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "No findings files found in {Folder} and no run manifest to reconcile against. Aborting.")]
	public static partial void NoFindingsAndNoManifest(this ILogger<RegulatoryReportOrchestrator> logger, string folder);

	/// <summary>
	/// Both runId and reason accept null, so the override warning can appear with "(null)" in
	/// either slot.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "Report for run {RunId} is BLOCKED but was exported under an explicit override: {Reason}")]
	public static partial void BlockedReportExportedUnderOverride(this ILogger<RegulatoryReportOrchestrator> logger, string? runId, string? reason);

	[LoggerMessage(Level = LogLevel.Information, Message = "Regulatory report written to {Path} ({Count} controls).")]
	public static partial void ReportWritten(this ILogger<RegulatoryReportOrchestrator> logger, string path, int count);

	/// <summary>
	/// The count and the joined control list are separate arguments, so nothing here checks that
	/// the count matches the number of names in the string.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "{Count} control(s) in the run manifest produced no findings file and are reported as not evaluated: {Controls}")]
	public static partial void ControlsWithoutFindingsFile(this ILogger<RegulatoryReportOrchestrator> logger, int count, string controls);

	/// <summary>
	/// Logged at Error even though, per its text, generation continues from the manifest alone; the
	/// path argument is where the snapshot was looked for.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Error, Message = "Run {RunId} has no findings snapshot at {Path}. The report will be generated from the run manifest alone — every control it requested is reported as not evaluated — rather than from the current HEAD findings, which this run did not produce.")]
	public static partial void RunHasNoFindingsSnapshot(this ILogger<RegulatoryReportOrchestrator> logger, string runId, string path);

	/// <summary>
	/// The exception goes to the entry's exception field, so its stack trace reaches the sink
	/// without appearing in the formatted message; the same holds for every method below that takes
	/// an Exception.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Error, Message = "Failed to load findings file: {File}")]
	public static partial void FindingsFileLoadFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string file);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read run state for {RunId}.")]
	public static partial void RunStateReadFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string runId);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read run summary for {RunId}.")]
	public static partial void RunSummaryReadFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string runId);

	/// <summary>
	/// Expected and actual digests are both nullable, covering a run.json with no recorded digest
	/// or a snapshot whose digest could not be computed.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Error, Message = "The policy snapshot for run {RunId} does not match the digest recorded in run.json (expected {Expected}, found {Actual}). Refusing to use it.")]
	public static partial void PolicySnapshotDigestMismatch(this ILogger<RegulatoryReportOrchestrator> logger, string runId, string? expected, string? actual);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Failed to read the policy snapshot for run {RunId}.")]
	public static partial void PolicySnapshotReadFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string runId);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Could not fetch control metadata from API; report will use control identifiers only.")]
	public static partial void ControlMetadataFetchFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception);

	/// <summary>
	/// The severity is passed as the raw string from the snapshot, so the log shows exactly the
	/// value that failed to match.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "Control {ControlId} has an unrecognised severity ({Severity}) in the run's policy snapshot; it is reported as unknown rather than assumed.")]
	public static partial void UnrecognisedSeverity(this ILogger<RegulatoryReportOrchestrator> logger, string controlId, string severity);

	/// <summary>
	/// Only a count is logged, not which controls lack methodology.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "The policy snapshot for this run is missing methodology for {Count} reported control(s). They are rendered as not captured; the live policy service is deliberately NOT consulted, because its current text may not be what was evaluated.")]
	public static partial void PolicySnapshotMissingMethodology(this ILogger<RegulatoryReportOrchestrator> logger, int count);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Could not fetch methodology for control {ControlId}.")]
	public static partial void MethodologyFetchFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string controlId);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Could not load additional evidence configuration.")]
	public static partial void AdditionalEvidenceConfigLoadFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Could not write the latest coherence state.")]
	public static partial void LatestCoherenceStateWriteFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception);

	[LoggerMessage(Level = LogLevel.Warning, Message = "Could not write coherence.json for run {RunId}.")]
	public static partial void CoherenceJsonWriteFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string runId);

	/// <summary>
	/// Covers narration that threw; the next method covers narration that succeeded but was
	/// rejected because of the outcome.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "LLM narration failed for control {ControlId}; falling back to deterministic body.")]
	public static partial void NarrationFailed(this ILogger<RegulatoryReportOrchestrator> logger, Exception exception, string controlId);

	/// <summary>
	/// The ControlOutcome enum is written by name, showing which non-passing outcome caused the
	/// deterministic fallback.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "Not using the narrated body for control {ControlId}: the recorded outcome is {Outcome}, and generated prose is only rendered for a control the host recorded as passing. Falling back to the deterministic body.")]
	public static partial void NarratedBodyNotUsed(this ILogger<RegulatoryReportOrchestrator> logger, string controlId, ControlOutcome outcome);
}
