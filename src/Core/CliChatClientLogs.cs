using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Source-generated logging for the headless-CLI provider path (AP-803).
///
/// Each event keeps the exact wording, structured placeholders, and log level
/// of the <c>_logger.*</c> calls it replaces, so log observability is preserved
/// while the call sites use the <c>[LoggerMessage]</c> fast-path instead of
/// boxing arguments and formatting the message on every call.
/// </summary>
internal static partial class CliChatClientLogs
{
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Resolved {CliType} CLI binary at {Path} (not on PATH).")]
    public static partial void BinaryResolvedOffPath(
        this ILogger<CliChatClient> logger, string cliType, string path);

    /// <summary>
    /// Only the prompt's length is logged, never its text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "Starting {CliType} process in {Dir} with prompt length {Len} chars.")]
    public static partial void ProcessStarting(
        this ILogger<CliChatClient> logger, string cliType, string dir, int len);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "The {CliType} CLI printed its final answer but had not exited {Seconds}s later; nori ended it and kept the answer (AP-696).")]
    public static partial void ProcessLingeredAfterFinalOutput(
        this ILogger<CliChatClient> logger, string cliType, int seconds);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "{CliType} stderr: {Error}")]
    public static partial void ProcessStderr(
        this ILogger<CliChatClient> logger, string cliType, string error);

    /// <summary>
    /// Placeholder names must match parameter names, ignoring case, or the source generator reports
    /// an error. Stdout and stderr go in whole, so one entry can span many lines.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error,
        Message = "{CliType} CLI failed (exit {ExitCode}) in {Cwd}.\nstdout: {Stdout}\nstderr: {Stderr}")]
    public static partial void ProcessFailed(
        this ILogger<CliChatClient> logger, string cliType, int exitCode, string cwd,
        string stdout, string stderr);

    /// <summary>
    /// The generator treats the Exception parameter as the entry's exception rather than a
    /// placeholder, so only {CliType} is formatted into the message.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error,
        Message = "Error executing {CliType}")]
    public static partial void ExecutionFailed(
        this ILogger<CliChatClient> logger, Exception exception, string cliType);
}
