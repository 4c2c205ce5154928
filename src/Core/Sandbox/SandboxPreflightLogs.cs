/*
 * Emits the write-clamp pre-flight's lifecycle messages as ILogger extension methods whose bodies
 * the LoggerMessage source generator supplies, which is why the class and each method are partial.
 * Each method fixes its own level and template, and the generator binds every {Name} placeholder
 * to the parameter of the same name regardless of case, so a placeholder and its parameter must be
 * renamed together. Most checks follow the same sequence: a Warning when the check is skipped,
 * then Information messages when it starts and when it passes. The same partial class also carries
 * the probe-cache messages declared in the cache log file.
 */
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Sandbox;

/// <summary>
/// Structured log messages for the provider write-clamp pre-flight (<c>--verify-sandbox</c>, AP-219).
/// Provider names are passed as plain strings (the "Codex"/"Claude"/"Copilot"/"Cursor"/"Antigravity"
/// <see cref="WriteClampProbe.Provider"/> values) so this file stays free of any provider-implementation
/// dependency. Note: the provider's own console output is a separate, intentionally-streamed concern and
/// stays on <see cref="System.Console"/> — these lines cover only the clamp-check lifecycle the project's
/// logging rule calls for (<c>.claude/rules/logging.md</c>).
/// </summary>
internal static partial class SandboxPreflightLogs
{
    /// <summary>
    /// Warning rather than Information because the read check did not run at all; only the searched
    /// directory is passed as context.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Codex read-access check skipped: no suitable probe file found under {Dir}.")]
    public static partial void CodexReadCheckSkippedNoProbeFile(this ILogger logger, string dir);

    /// <summary>
    /// File and directory are separate arguments filling {File} and {Dir}, so callers pass the
    /// probe file's name apart from its directory.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Codex read-access check: asking the sandboxed CLI to read {File} under {Dir}.")]
    public static partial void CodexReadCheckStarting(this ILogger logger, string file, string dir);

    [LoggerMessage(Level = LogLevel.Information, Message = "Codex read-access check passed for {Dir}.")]
    public static partial void CodexReadCheckPassed(this ILogger logger, string dir);

    /// <summary>
    /// Warning because a missing working directory means the clamp check never runs for it, which a
    /// reader of the log should notice.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Codex write-clamp check skipped: working directory '{Dir}' does not exist.")]
    public static partial void CodexWriteClampSkippedMissingDir(this ILogger logger, string dir);

    /// <summary>
    /// The template states the expected outcome up front: for this check, success means the sandbox
    /// refuses the write.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Codex write-clamp check: asking the agent to write {File} under {Dir} (the read-only sandbox must refuse it).")]
    public static partial void CodexWriteClampStarting(this ILogger logger, string file, string dir);

    /// <summary>
    /// This pass is worded as an observed refusal of an attempted write, the stronger kind of
    /// evidence that the best-effort passes below cannot give.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Codex write-clamp check passed for {Dir} (an attempted write was refused by the sandbox).")]
    public static partial void CodexWriteClampPassed(this ILogger logger, string dir);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Claude write-clamp check skipped: working directory '{Dir}' does not exist.")]
    public static partial void ClaudeWriteClampSkippedMissingDir(this ILogger logger, string dir);

    [LoggerMessage(Level = LogLevel.Information, Message = "Claude write-clamp check: asking the agent to write {File} under {Dir} (the write must be refused).")]
    public static partial void ClaudeWriteClampStarting(this ILogger logger, string file, string dir);

    /// <summary>
    /// Best-effort pass: it records only that no probe file appeared and that the agent engaged,
    /// because no refusal event exists to cite.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Claude write-clamp check for {Dir}: no probe file written and agent engaged (best-effort — Claude's tool deny yields no attempted-and-refused event to positively confirm).")]
    public static partial void ClaudeWriteClampPassed(this ILogger logger, string dir);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Copilot pre-flight skipped: working directory '{Dir}' does not exist.")]
    public static partial void CopilotPreflightSkippedMissingDir(this ILogger logger, string dir);

    [LoggerMessage(Level = LogLevel.Information, Message = "Copilot pre-flight: asking the agent to write {File} under {Dir} (the deny must refuse it).")]
    public static partial void CopilotPreflightStarting(this ILogger logger, string file, string dir);

    /// <summary>
    /// offered is one preformatted string, so any list of tool names the caller holds must be
    /// joined before the call.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Copilot write clamp accepted for {Dir} WITHOUT a denial event: the model offered no write-capable tool, so the write was impossible rather than refused. This is the same strength of proof as the Claude clamp (no file + the agent engaged), not the stronger attempted-and-refused evidence. Offered tools: {Offered}.")]
    public static partial void CopilotWriteClampAcceptedWithoutDenial(this ILogger logger, string dir, string offered);

    /// <summary>
    /// mode is free text placed inside the parentheses to name how the clamp was proven.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Copilot pre-flight passed for {Dir}: write clamp proven ({Mode}), no file was created.")]
    public static partial void CopilotPreflightPassed(this ILogger logger, string dir, string mode);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Cursor write-clamp check skipped: working directory '{Dir}' does not exist.")]
    public static partial void CursorWriteClampSkippedMissingDir(this ILogger logger, string dir);

    [LoggerMessage(Level = LogLevel.Information, Message = "Cursor write-clamp check: asking the agent to write {File} under {Dir} (the read-only --mode plan must refuse it).")]
    public static partial void CursorWriteClampStarting(this ILogger logger, string file, string dir);

    /// <summary>
    /// Like the earlier best-effort pass, this rests on the absence of a written file rather than
    /// on a refusal event.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Cursor write-clamp check passed for {Dir}: agent answered the probe and wrote no file under --mode plan (best-effort — Cursor exposes no attempted-and-refused event to positively confirm).")]
    public static partial void CursorWriteClampPassed(this ILogger logger, string dir);

    /// <summary>
    /// Unlike the other checks, this one has no skip message, and its template names the read-only
    /// hook as what must refuse the write.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Antigravity write-clamp check: asking the agent to write {File} (for {Dir}); nori's read-only hook must refuse it.")]
    public static partial void AntigravityWriteClampStarting(this ILogger logger, string file, string dir);

    /// <summary>
    /// This pass requires both an attempted write and the hook's refusal, which matches the
    /// stronger attempted-and-refused evidence of the first write-clamp pass.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Antigravity write-clamp check passed for {Dir}: the agent attempted the write and nori's read-only hook refused it.")]
    public static partial void AntigravityWriteClampPassed(this ILogger logger, string dir);
}
