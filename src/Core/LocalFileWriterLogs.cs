/*
 * Defines logging extension methods on ILogger<LocalFileWriter> with no hand-written bodies: the
 * LoggerMessage source generator supplies them. Each attribute fixes an event id, a severity and a
 * message template. Each {Name} placeholder binds to the method parameter of the same name,
 * case-insensitively, so renaming a parameter without its placeholder breaks the generated code.
 * Because the methods extend only ILogger<LocalFileWriter>, callers need a logger of that
 * category.
 */
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Source-generated log messages for <see cref="LocalFileWriter"/>. Saved files are logged at
/// Information severity; crash dumps and files that could not be read, parsed or found are
/// logged as warnings.
/// </summary>
internal static partial class LocalFileWriterLogs {
   /// <summary>
   /// Every event id in this class is distinct; the generator warns when two methods share one, so
   /// a new message needs a fresh id.
   /// </summary>
   [LoggerMessage(1368510640, LogLevel.Information, "Saved HEAD findings to {FilePath}")]
   public static partial void HeadFindingsSaved(this ILogger<LocalFileWriter> logger, string filePath);

   /// <summary>
   /// Both placeholders are filled from the agent name and the dump's path.
   /// </summary>
   [LoggerMessage(1227497082, LogLevel.Warning, "Agent {AgentName} encountered an error. Crash dump saved to: {FilePath}")]
   public static partial void AgentCrashDumpSaved(this ILogger<LocalFileWriter> logger, string agentName, string filePath);

   [LoggerMessage(1791660497, LogLevel.Information, "Saved run.json to {FilePath}")]
   public static partial void RunJsonSaved(this ILogger<LocalFileWriter> logger, string filePath);

   [LoggerMessage(1970558045, LogLevel.Information, "Saved wiki run.json to {FilePath}")]
   public static partial void WikiRunJsonSaved(this ILogger<LocalFileWriter> logger, string filePath);

   [LoggerMessage(330475184, LogLevel.Information, "Saved wiki to {FilePath}")]
   public static partial void WikiSaved(this ILogger<LocalFileWriter> logger, string filePath);

   [LoggerMessage(1459468657, LogLevel.Information, "Saved feedback to {FilePath}")]
   public static partial void FeedbackSaved(this ILogger<LocalFileWriter> logger, string filePath);

   #region Warnings

   /// <summary>
   /// The Exception parameter is not named in the template; the generator attaches it to the log
   /// entry as its exception, while filePath fills the placeholder.
   /// </summary>
   [LoggerMessage(1120966823, LogLevel.Warning, "Failed to parse additional evidence config at {FilePath}")]
   public static partial void AdditionalEvidenceConfigParseFailed(this ILogger<LocalFileWriter> logger, Exception exception, string filePath);

   /// <summary>
   /// Both searched locations are logged, so a missing relative path shows every place that was
   /// tried.
   /// </summary>
   [LoggerMessage(883103508, LogLevel.Warning, "Additional evidence file not found: '{RelativePath}'. Searched: {FilesPath}, {ProjectPath}")]
   public static partial void AdditionalEvidenceFileNotFound(this ILogger<LocalFileWriter> logger, string relativePath, string filesPath, string projectPath);

   [LoggerMessage(418985118, LogLevel.Warning, "Additional evidence folder not found: '{Path}'.")]
   public static partial void AdditionalEvidenceFolderNotFound(this ILogger<LocalFileWriter> logger, string path);

   /// <summary>
   /// The entry records both the number of matching files and the cap applied to them.
   /// </summary>
   [LoggerMessage(560706820, LogLevel.Warning, "Additional evidence folder '{Path}' has {Count} matching files; capping at {Cap}. Remaining files are omitted.")]
   public static partial void AdditionalEvidenceFolderCapped(this ILogger<LocalFileWriter> logger, string path, int count, int cap);

   [LoggerMessage(1670761200, LogLevel.Warning, "Failed to parse doc-index manifest at {FilePath}")]
   public static partial void DocIndexManifestParseFailed(this ILogger<LocalFileWriter> logger, Exception exception, string filePath);

   [LoggerMessage(592110526, LogLevel.Warning, "Failed to parse sandbox probe cache at {FilePath}")]
   public static partial void SandboxProbeCacheParseFailed(this ILogger<LocalFileWriter> logger, Exception exception, string filePath);

   [LoggerMessage(841538731, LogLevel.Warning, "Failed to delete index artifact {Path}")]
   public static partial void IndexArtifactDeleteFailed(this ILogger<LocalFileWriter> logger, Exception exception, string path);

   /// <summary>
   /// The control id and run id both appear in the text, alongside the attached exception.
   /// </summary>
   [LoggerMessage(1313294947, LogLevel.Warning, "Could not read the findings snapshot for control {ControlId} of run {RunId}; it will be re-evaluated.")]
   public static partial void RunFindingsSnapshotReadFailed(this ILogger<LocalFileWriter> logger, Exception exception, string controlId, string runId);

   /// <summary>
   /// Only the run id is templated; the read failure rides along as the entry's exception.
   /// </summary>
   [LoggerMessage(1347990627, LogLevel.Warning, "Could not read run.json for run {RunId}; a resume will start the run fresh.")]
   public static partial void RunJsonReadFailed(this ILogger<LocalFileWriter> logger, Exception exception, string runId);

   #endregion Warnings
}
