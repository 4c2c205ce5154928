using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Sandbox;

// Messages for the --verify-sandbox probe cache (SandboxProbeCache, AP-223).
// A cache miss or a failed persist is routine — the run just pays for a probe or calls out uncached — so
// none of these is a warning, and nothing sensitive is logged (scrubbing rule, AP-038).
internal static partial class SandboxPreflightLogs
{
    /// <summary>
    /// An Exception parameter becomes the entry's exception rather than a template argument, so it
    /// needs no placeholder.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Debug, Message = "Sandbox probe cache: could not determine the CLI version; running the probe uncached.")]
    public static partial void ProbeCacheVersionUnavailable(this ILogger logger, Exception exception);

    /// <summary>
    /// A hit is Information, unlike the Debug lines here, because it means no probe runs at all for
    /// this provider and directory.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Reusing cached write-clamp pass for {Provider} in {Dir} (CLI {Version}); skipping the billed probe (AP-223).")]
    public static partial void ProbeCacheHit(this ILogger logger, string provider, string dir, string version);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Persisted write-clamp pass for {Provider} in {Dir} (CLI {Version}) (AP-223).")]
    public static partial void ProbeCachePersisted(this ILogger logger, string provider, string dir, string version);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Sandbox probe cache: failed to persist the pass; the next run will re-probe.")]
    public static partial void ProbeCachePersistFailed(this ILogger logger, Exception exception);

    [LoggerMessage(Level = LogLevel.Debug, Message = "Sandbox probe cache: read failed; treating the cache as empty.")]
    public static partial void ProbeCacheReadFailed(this ILogger logger, Exception exception);
}
