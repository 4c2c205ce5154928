/*
 * Declares source-generated ILogger extension methods for the Cursor CLI adapter: warnings for an
 * unsupported mode and for private config directory failures, plus an informational token-usage
 * line.
 */
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

internal static partial class CursorCliAdapterLogs
{
    /// <summary>
    /// Raw is the requested mode and effective is the fallback actually used.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Cursor mode \"{Raw}\" is not supported; using the read-only \"{Effective}\" mode instead (the LLM never writes). Supported: ask, plan.")]
    public static partial void CursorModeUnsupported(this ILogger logger, string raw, string effective);

    /// <summary>
    /// The Exception parameter is attached to the log entry rather than formatted into the message.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Could not create a private Cursor config directory; falling back to the shared one. Concurrent launches may hit EPERM on cli-config.json and be retried (AP-291).")]
    public static partial void CursorPrivateConfigDirFailed(this ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Could not seed the private Cursor config from {Source}; this launch will use the Cursor CLI's own defaults. If no model id is configured, that means a DIFFERENT model than usual (AP-291).")]
    public static partial void CursorPrivateConfigSeedFailed(this ILogger logger, Exception exception, string source);

    /// <summary>
    /// The four token counts fill the placeholders in order.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "cursor usage: input={Input} output={Output} cacheRead={CacheRead} cacheWrite={CacheWrite}")]
    public static partial void CursorUsage(this ILogger logger, long input, long output, long cacheRead, long cacheWrite);
}
