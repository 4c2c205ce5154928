using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Resolves a provenance/version line for the CLI these runs actually drive.
/// </summary>
/// <remarks>
/// <para>
/// Carries lean state: the model profile, working directory and
/// <see cref="ExecutorConfig"/>. The probe-cache plumbing additionally needs a file
/// writer and a logger.
/// </para>
/// <para>
/// Static caches live on the class, so the version lookups survive across instances
/// for the life of the process.
/// </para>
/// </remarks>
internal sealed class CliVersionResolver
{
    private readonly ModelConfig _modelConfig;
    private readonly string _workingDirectory;
    private readonly ExecutorConfig? _executorConfig;
    private readonly ILocalFileWriter _fileWriter;
    private readonly ILogger _logger;

    internal CliVersionResolver(
        ModelConfig modelConfig,
        string workingDirectory,
        ExecutorConfig? executorConfig,
        ILocalFileWriter fileWriter,
        ILogger logger)
    {
        _modelConfig = modelConfig;
        _workingDirectory = workingDirectory;
        _executorConfig = executorConfig;
        _fileWriter = fileWriter;
        _logger = logger;
    }

    /// <summary>
    /// Builds the sandbox-probe cache context from the executor config (persistent
    /// probe cache), or <c>null</c> when no file writer is wired or the cache is disabled.
    /// </summary>
    internal Calsatix.Nori.Cli.Core.Sandbox.SandboxProbeCacheContext? BuildProbeCacheContext()
    {
        // With no file writer there is nowhere to persist probe results, so caching is skipped
        // regardless of configuration or environment.
        if (_fileWriter is null) return null;
        // Without a configured ProbeCache section the defaults of a fresh SandboxProbeCacheConfig
        // apply, and the environment variable can still switch them.
        var cfg = _executorConfig?.Project?.ProbeCache ?? new SandboxProbeCacheConfig();
        var (runtimeEnabled, runtimeForce) = ResolveProbeCacheRuntime(cfg.Enabled);
        if (!runtimeEnabled) return null;
        return new Calsatix.Nori.Cli.Core.Sandbox.SandboxProbeCacheContext
        {
            Enabled = true,
            ForceReprobe = runtimeForce,
            TtlHours = cfg.TtlHours,
            ReadAsync = () => _fileWriter.ReadSandboxProbeCacheAsync(),
            WriteAsync = c => _fileWriter.WriteSandboxProbeCacheAsync(c),
            GetCliVersionAsync = GetCliVersionAsync,
        };
    }

    /// <summary>
    /// Resolves the effective probe-cache enabled/force flags from configuration plus
    /// the <c>NORI_PROBE_CACHE</c> environment variable (authoritative). Values: off →
    /// disabled; force → enabled + reprobe; anything else (or unset) → configured.
    /// </summary>
    internal static (bool Enabled, bool Force) ResolveProbeCacheRuntime(bool configEnabled)
    {
        var env = (Environment.GetEnvironmentVariable("NORI_PROBE_CACHE") ?? string.Empty)
            .Trim().ToLowerInvariant();
        // NORI_PROBE_CACHE is matched after trimming and lowercasing, so " OFF " disables too. The
        // force values never turn on a cache that configuration disabled: with configEnabled false
        // they yield (false, false).
        return env switch
        {
            "off" or "0" or "false" or "no" or "disable" or "disabled" => (false, false),
            "force" or "reprobe" or "refresh" => (configEnabled, configEnabled),
            _ => (configEnabled, false),
        };
    }

    /// <summary>
    /// Resolves a provenance/version line for the CLI these runs actually drive.
    /// Resolution order:
    ///   1. for openai/Codex with no explicit <c>cliBinaryPath</c>, an executable found by
    ///      <c>CodexCliLocator.ResolveExecutable</c> is reported as <c>path:&lt;abs-path&gt;</c>,
    ///   2. otherwise the provider's executable (with the explicit <c>cliBinaryPath</c>, or for
    ///      Copilot an auto-detected binary, as override) is run as <c>&lt;exe&gt; --version</c>.
    /// Returns <c>null</c> when no version line could be obtained (not installed, or
    /// the exe is unknown). The version is cached per (exe|path), since it is static for the
    /// life of the process.
    /// </summary>
    internal async Task<string?> GetCliVersionAsync(CancellationToken cancellationToken)
    {
        // Provider names are compared lowercased, so "OpenAI" takes the Codex route too.
        var provider = _modelConfig.Provider.ToLowerInvariant();
        var explicitOverride = _modelConfig.CliBinaryPath ?? string.Empty;

        // Prefer an auto-detected Codex binary when no explicit cliBinaryPath is set, and
        // report the absolute path of the binary that will actually run.
        if (provider == "openai" && string.IsNullOrWhiteSpace(explicitOverride))
        {
            // This early return bypasses CliVersionCache: the path line is never stored there, and
            // the locator runs on every call.
            var codexResolved = Calsatix.Nori.Cli.Core.Sandbox.CodexCliLocator.ResolveExecutable(null, null);
            if (!string.IsNullOrWhiteSpace(codexResolved))
                return $"path:{codexResolved}";
        }

        var target = VersionTarget(_modelConfig);
        if (target is null) return null;
        var (command, binaryPathOverride, cacheKey) = target.Value;

        // The Copilot locator has already run inside VersionTarget, so a cache hit still pays for
        // that lookup.
        if (CliVersionCache.TryGetValue(cacheKey, out var cached))
            return cached;

        // Reuse the hardened probe helper with its default timeout.
        var version = await
 ReadVersionLineAsync(command, binaryPathOverride, _workingDirectory, _logger, cancellationToken).ConfigureAwait(false);
        // Only non-empty lines are cached, so a missing binary, a timeout or a non-zero exit is
        // probed again on the next call instead of being remembered as null.
        if (!string.IsNullOrEmpty(version))
            CliVersionCache[cacheKey] = version;
        return version;
    }

    /// <summary>
    /// Returns the cached version line for a CLI provider's exe+path without probing,
    /// or <c>null</c> when none is cached (never started yet). Used to stamp the stage
    /// footer with the version the CLI is reporting right now without a second
    /// <c>--version</c> process spawn each heartbeat.
    /// </summary>
    internal static string? CachedVersionFor(ModelConfig model)
    {
        // This never spawns a process, but for Copilot with a blank path it still runs the locator
        // to build the same key GetCliVersionAsync used.
        var resolved = VersionTarget(model);
        if (resolved is not null && CliVersionCache.TryGetValue(resolved.Value.CacheKey, out var cached))
            return cached;
        return null;
    }

    /// <summary>
    /// Maps a CLI model profile to "exe + optional path override + cache key". Shared
    /// by <see cref="GetCliVersionAsync"/> (populates on success) and
    /// <see cref="CachedVersionFor"/> (reads without populating).
    /// </summary>
    private static (string Command, string BinaryPathOverride, string CacheKey)? VersionTarget(
        ModelConfig model)
    {
        var provider = model.Provider.ToLowerInvariant();
        var binaryPathOverride = model.CliBinaryPath ?? string.Empty;

        // When a Copilot model profile leaves cliBinaryPath blank, the auto-detected
        // binary is what will actually run, so its path becomes the override and part
        // of the cache key.
        if (provider == "copilot" && string.IsNullOrWhiteSpace(binaryPathOverride))
            binaryPathOverride = Calsatix.Nori.Cli.Core.Sandbox.CopilotCliLocator.ResolveExecutable(null, null) ?? string.Empty;

        var command = provider switch
        {
            "claude" => "claude",
            "cursor" => "agent",
            "antigravity" => "agy",
            "openai" => "codex",
            "copilot" => "copilot",
            _ => null,
        };
        // Unknown providers get no probe and no cache entry; callers see null.
        if (command is null) return null;

        // The cache key embeds the (possibly auto-resolved) path so the footer
        // reports the binary that actually runs.
        return (command, binaryPathOverride, command + "|" + binaryPathOverride);
    }

    /// <summary>
    /// Runs <c>&lt;cmd&gt; --version</c> through the hardened probe and returns its
    /// trimmed first non-empty line (truncated), or <c>null</c> on any failure.
    /// </summary>
    internal static async Task<string?> ReadVersionLineAsync(
        string command,
        string binaryPathOverride,
        string workingDirectory,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var result = await CliProcessProbe.RunAsync(
            command,
            binaryPathOverride,
            "--version",
            workingDirectory,
            CliProcessProbe.DefaultTimeout,
            logger,
            cancellationToken,
            null).ConfigureAwait(false);
        // A non-zero exit counts as failure even if stdout holds text.
        if (result is null || result.ExitCode != 0) return null;
        // Splitting on '\n' and trimming each line also drops the '\r' of CRLF output, so
        // "1.2.3\r\n" becomes "1.2.3". Leading blank lines are skipped.
        var firstLine = result.Stdout
            .Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);
        // Lines longer than 200 characters are cut so a chatty banner cannot bloat the footer or
        // cache entries.
        return string.IsNullOrEmpty(firstLine) ? null : CliFailureDetector.Truncate(firstLine, 200);
    }

    /// <summary>Static process-lifetime cache: <c>exe|path</c> → version line.</summary>
    private static readonly ConcurrentDictionary<string, string> CliVersionCache = new();
}
