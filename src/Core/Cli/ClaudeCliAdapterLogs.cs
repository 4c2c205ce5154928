/*
 * Source-generated logging extensions used by ClaudeCliAdapter: a warning when an unsupported
 * permission mode is replaced by the effective one, an information entry summarising tokens, cost,
 * turns and models per call, and a warning when JSON output fails to parse and plain text is used
 * instead.
 */
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Source-generated logging for <see cref="ClaudeCliAdapter"/>.
/// </summary>
internal static partial class ClaudeCliAdapterLogs
{
    [LoggerMessage(
        1108228658,
        LogLevel.Warning,
        "Claude permission mode \"{Raw}\" is not supported (the removed \"bypassPermissions\" voided the read-only bound); using \"{Effective}\" instead. Supported: default, plan, acceptEdits.")]
    public static partial void ClaudePermissionModeUnsupported(this ILogger logger, string raw, string effective);

    /// <summary>
    /// The adapter passes zero for token counts the CLI did not report, and "(not attested)" when
    /// no models were listed.
    /// </summary>
    [LoggerMessage(
        1049459702,
        LogLevel.Information,
        "{CliType} usage: input={Input} output={Output} cacheRead={CacheRead} cacheCreate={CacheCreate} turns={Turns} costUsd={Cost} models={Models}")]
    public static partial void ClaudeUsage(
        this ILogger logger,
        string cliType,
        long input,
        long output,
        long cacheRead,
        long cacheCreate,
        int turns,
        double cost,
        string models);

    [LoggerMessage(
        298234182,
        LogLevel.Warning,
        "Failed to parse JSON output from {CliType}, falling back to text mode.")]
    public static partial void ClaudeJsonParseFallback(this ILogger logger, string cliType);
}
