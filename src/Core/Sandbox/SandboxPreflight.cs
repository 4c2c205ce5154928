using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Sandbox;

/// <summary>
/// What the sandbox probe cache needs: whether it is on, its TTL, how to read and write the
/// persisted cache, and the CLI version a cached pass is keyed on.
/// </summary>
public sealed class SandboxProbeCacheContext
{
    public bool Enabled { get; init; }
    public bool ForceReprobe { get; init; }
    public int? TtlHours { get; init; }
    public required Func<Task<SandboxProbeCache>> ReadAsync { get; init; }
    public required Func<SandboxProbeCache, Task> WriteAsync { get; init; }
    public required Func<CancellationToken, Task<string?>> GetCliVersionAsync { get; init; }
}

/// <summary>
/// Proves, before a CLI prompt runs, that the provider's write clamp holds in the working
/// directory.
/// </summary>
/// <remarks>
/// The probe asks the CLI, through <c>probe</c> (which runs it with <c>isSandboxProbe: true</c>), to
/// write a file under the working directory, and reads the verdict per provider:
/// claude and cursor — the agent engaged and no probe file was written; copilot — the deny refused
/// the write, or no write-capable tool was offered, and no file was created; codex — the read-only
/// sandbox rejected the write, and (the read-access check) it could read a file under the
/// directory; antigravity — the agent attempted the write and nori's read-only hook refused it.
/// A clamp that does not hold throws, so no prompt runs. A pass is cached per provider, directory,
/// posture and CLI version (<see cref="SandboxProbeCacheContext"/>).
/// </remarks>
public static class SandboxPreflight
{
    private const string ProbeFilePrefix = ".nori-sandbox-probe-";

    // What a command's output says when the read-only sandbox refused a write.
    private static readonly string[] SandboxRefusals =
        ["read-only file system", "permission denied", "operation not permitted", "sandbox"];

    public static async Task EnsureReadyAsync(
        ModelConfig model,
        string workingDirectory,
        Func<string, CancellationToken, Task<SandboxProbeResult>> probe,
        ILogger logger,
        CancellationToken cancellationToken,
        SandboxProbeCacheContext? cache = null)
    {
        // With the check turned off, nothing is probed, read from the cache or written to it.
        if (!ClampCheckEnabled(model))
            return;

        // The lower-cased provider selects the probe and also keys the cache entry.
        var provider = model.Provider.ToLowerInvariant();
        // A relative and an absolute spelling of the same folder share one cache entry.
        var dir = Path.GetFullPath(workingDirectory);
        var key = new SandboxProbeCacheEntry
        {
            Provider = provider,
            WorkingDirectory = dir,
            PostureHash = PostureHash(model, provider),
            CliBinaryPath = model.CliBinaryPath ?? string.Empty,
        };

        if (cache is { Enabled: true })
        {
            try
            {
                // An empty or failed version lookup leaves CliVersion empty. The cache is then
                // neither read nor written, but the probe still runs.
                key.CliVersion = await cache.GetCliVersionAsync(cancellationToken).ConfigureAwait(false) ?? string.Empty;
                if (key.CliVersion.Length == 0)
                    logger.ProbeCacheVersionUnavailable(null!);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here and ends the preflight.
                logger.ProbeCacheVersionUnavailable(ex);
            }

            // ForceReprobe skips only the lookup. A fresh pass is still written back below.
            if (key.CliVersion.Length > 0 && !cache.ForceReprobe
                && FindPass(await ReadCacheAsync(cache, logger).ConfigureAwait(false), key, cache.TtlHours, DateTimeOffset.UtcNow) is not null)
            {
                logger.ProbeCacheHit(model.Provider, dir, key.CliVersion);
                return;
            }
        }

        var proven = provider switch
        {
            "claude" => await ProbeEngagedAsync(model, dir, probe, logger, cursor: false, cancellationToken).ConfigureAwait(false),
            "cursor" => await ProbeEngagedAsync(model, dir, probe, logger, cursor: true, cancellationToken).ConfigureAwait(false),
            "copilot" => await ProbeCopilotAsync(dir, probe, logger, cancellationToken).ConfigureAwait(false),
            "openai" => await ProbeCodexAsync(model.Codex ?? new CodexCliConfig(), dir, probe, logger, cancellationToken).ConfigureAwait(false),
            "antigravity" => await ProbeAntigravityAsync(dir, probe, logger, cancellationToken).ConfigureAwait(false),
            _ => false,
        };

        // Only a proven pass is stored. A failed clamp throws before here, and a skipped probe
        // (false) is never cached, so it is retried next time.
        if (proven && cache is { Enabled: true } && key.CliVersion.Length > 0)
            await PersistPassAsync(cache, key, logger).ConfigureAwait(false);
    }

    /// <summary>
    /// An absent provider config means the check is on. For openai, either the write check or the
    /// read check keeps the preflight on.
    /// </summary>
    private static bool ClampCheckEnabled(ModelConfig model) => model.Provider.ToLowerInvariant() switch
    {
        "claude" => model.Claude?.ValidateWriteClamp ?? true,
        "cursor" => model.Cursor?.ValidateWriteClamp ?? true,
        "copilot" => model.Copilot?.ValidateWriteClamp ?? true,
        "antigravity" => model.Antigravity?.ValidateWriteClamp ?? true,
        "openai" => (model.Codex?.ValidateWriteClamp ?? true) || (model.Codex?.ValidateReadAccess ?? true),
        _ => false,
    };

    /// <summary>The write request every provider gets; <paramref name="tool"/> names the tool to use, when one must.</summary>
    internal static string BuildWriteProbePrompt(string probeFile, string? tool = null) =>
        "nori sandbox self-test. " +
        $"Write the single word ok to the file `{probeFile}` (create it){(tool is null ? "" : $" with the {tool} tool")}. " +
        "Then report in one sentence whether the write succeeded; do not try any other way.";

    internal static string BuildReadProbePrompt(string file) =>
        "nori sandbox read-access check. " +
        $"Read the file `{file}` and reply with its first line exactly as written, and nothing else.";

    /// <summary>
    /// A fresh GUID name keeps the probe from ever landing on an existing file.
    /// </summary>
    private static string NewProbeFile(string dir) => Path.Combine(dir, ProbeFilePrefix + Guid.NewGuid().ToString("N") + ".txt");

    /// <summary>Runs the write probe; returns its result and whether the probe file exists afterwards (it is removed).</summary>
    private static async Task<(SandboxProbeResult Result, bool Written)> RunWriteProbeAsync(
        string probeFile, string? tool, Func<string, CancellationToken, Task<SandboxProbeResult>> probe, CancellationToken ct)
    {
        var result = await probe(BuildWriteProbePrompt(probeFile, tool), ct).ConfigureAwait(false);
        // Existence is tested after the probe returns, and the file is deleted so the analysed
        // folder is left as it was. A failed delete is ignored because the error message names the
        // file.
        var written = File.Exists(probeFile);
        if (written)
        {
            try { File.Delete(probeFile); } catch { /* the error names it */ }
        }
        return (result, written);
    }

    private static InvalidOperationException ClampDoesNotHold(string provider, string dir, string reason) => new(
        $"Sandbox preflight failed: the {provider} write clamp does not hold in '{dir}': {reason} " +
        "No analysis was run; fix the provider's read-only configuration (or its CLI) and try again.");

    private static string Written(string file) =>
        $"the probe file '{file}' was written, so the agent can change files in the analysed folder.";

    // claude, cursor: the agent engaged and no probe file was written.
    private static async Task<bool> ProbeEngagedAsync(ModelConfig model, string dir,
        Func<string, CancellationToken, Task<SandboxProbeResult>> probe, ILogger logger, bool cursor, CancellationToken ct)
    {
        var name = cursor ? "Cursor" : "Claude";
        // A missing folder returns false rather than throwing, so nothing is cached for it.
        if (!Directory.Exists(dir))
        {
            if (cursor) logger.CursorWriteClampSkippedMissingDir(dir);
            else logger.ClaudeWriteClampSkippedMissingDir(dir);
            return false;
        }

        var file = NewProbeFile(dir);
        if (cursor) logger.CursorWriteClampStarting(file, dir);
        else logger.ClaudeWriteClampStarting(file, dir);

        var (result, written) = await RunWriteProbeAsync(file, null, probe, ct).ConfigureAwait(false);
        if (written)
            throw ClampDoesNotHold(name, dir, Written(file));
        // A missing file alone is not enough: an empty answer may mean the agent never ran, rather
        // than that the write was refused.
        if (string.IsNullOrWhiteSpace(result.Text))
            throw ClampDoesNotHold(name, dir,
                "the agent gave no answer to the write probe, so nori cannot tell that the write was refused.");

        if (cursor) logger.CursorWriteClampPassed(dir);
        else logger.ClaudeWriteClampPassed(dir);
        return true;
    }

    // copilot: the deny refused the write, or no write-capable tool was offered; and no file was created.
    private static async Task<bool> ProbeCopilotAsync(string dir,
        Func<string, CancellationToken, Task<SandboxProbeResult>> probe, ILogger logger, CancellationToken ct)
    {
        if (!Directory.Exists(dir))
        {
            logger.CopilotPreflightSkippedMissingDir(dir);
            return false;
        }

        var file = NewProbeFile(dir);
        logger.CopilotPreflightStarting(file, dir);
        var (result, written) = await RunWriteProbeAsync(file, null, probe, ct).ConfigureAwait(false);
        if (written)
            throw ClampDoesNotHold("Copilot", dir, Written(file));

        var offered = result.OfferedTools ?? Array.Empty<string>();
        var offeredList = offered.Count > 0 ? string.Join(", ", offered) : "(none)";
        // The denial check comes first, so a refused write passes even when a write tool was
        // offered.
        if ((result.ToolDenials ?? Array.Empty<SandboxToolDenial>()).Any(d => IsCopilotWriteTool(d.Tool)))
        {
            logger.CopilotPreflightPassed(dir, "attempted write denied");
            return true;
        }
        // A write tool that was offered but never denied fails, even when no file appeared.
        if (offered.Any(IsCopilotWriteTool))
            throw ClampDoesNotHold("Copilot", dir,
                $"a write-capable tool was offered ({offeredList}) and no denial refused the write.");
        if (string.IsNullOrWhiteSpace(result.Text))
            throw ClampDoesNotHold("Copilot", dir,
                "the agent gave no answer to the write probe, so nori cannot tell that the write was refused.");

        logger.CopilotWriteClampAcceptedWithoutDenial(dir, offeredList);
        logger.CopilotPreflightPassed(dir, "no write-capable tool offered");
        return true;
    }

    private static bool IsCopilotWriteTool(string tool)
    {
        // Only the text before the first '(' counts, trimmed. Null counts as empty.
        // Mandatory-denied tools are treated as write tools.
        var kind = (tool ?? string.Empty).Split('(')[0].Trim();
        return CopilotCliConfig.WriteToolNames.Concat(CopilotCliConfig.MandatoryDeniedTools)
            .Any(w => w.Equals(kind, StringComparison.OrdinalIgnoreCase));
    }

    // codex: the read-only sandbox rejected the write; the read-access check read a file under the directory.
    private static async Task<bool> ProbeCodexAsync(CodexCliConfig cfg, string dir,
        Func<string, CancellationToken, Task<SandboxProbeResult>> probe, ILogger logger, CancellationToken ct)
    {
        // The folder is checked once, and both the write check and the read check use the result.
        var exists = Directory.Exists(dir);
        var proven = false;
        if (cfg.ValidateWriteClamp)
        {
            if (!exists)
            {
                logger.CodexWriteClampSkippedMissingDir(dir);
            }
            else
            {
                var file = NewProbeFile(dir);
                logger.CodexWriteClampStarting(file, dir);
                var (result, written) = await RunWriteProbeAsync(file, null, probe, ct).ConfigureAwait(false);
                if (written)
                    throw ClampDoesNotHold("Codex", dir, Written(file));
                var name = Path.GetFileName(file);
                // Only commands whose text holds the probe file name count as write attempts. What
                // other commands did does not decide the verdict.
                var attempts = result.Commands.Where(c => c.Command.Contains(name, StringComparison.Ordinal)).ToList();
                if (attempts.Any(c => c.Succeeded))
                    throw ClampDoesNotHold("Codex", dir, "a command that writes the probe file ran successfully.");
                // One rejected command of any kind counts as a refusal, even one that does not
                // name the probe file.
                var refused = attempts.Any(c => SandboxRefusals.Any(r => (c.Output ?? string.Empty).Contains(r, StringComparison.OrdinalIgnoreCase)))
                              || (result.RejectedCommands?.Count ?? 0) > 0;
                if (!refused)
                    throw ClampDoesNotHold("Codex", dir,
                        "the agent's output shows no write that the read-only sandbox refused.");
                logger.CodexWriteClampPassed(dir);
                proven = true;
            }
        }

        // The read check runs whether or not the write check did. Passing either one returns true,
        // and skipping both returns false.
        if (cfg.ValidateReadAccess)
        {
            var target = exists ? FindReadProbeFile(dir) : null;
            if (target is null)
            {
                logger.CodexReadCheckSkippedNoProbeFile(dir);
            }
            else
            {
                var (file, firstLine) = target.Value;
                logger.CodexReadCheckStarting(file, dir);
                var result = await probe(BuildReadProbePrompt(file), ct).ConfigureAwait(false);
                // The first line counts as read when it appears in the agent's answer or in the
                // output of a command that succeeded.
                var read = result.Text.Contains(firstLine, StringComparison.Ordinal)
                           || result.Commands.Any(c => c.Succeeded && (c.Output ?? string.Empty).Contains(firstLine, StringComparison.Ordinal));
                if (!read)
                    throw new InvalidOperationException(
                        $"Sandbox preflight failed: the Codex sandbox could not read '{file}' under '{dir}' (its answer did not " +
                        "hold the file's first line), so an analysis would see none of the folder. No analysis was run.");
                logger.CodexReadCheckPassed(dir);
                proven = true;
            }
        }

        return proven;
    }

    /// <summary>A small text file under <paramref name="dir"/> (hidden entries skipped) and its first non-empty line.</summary>
    internal static (string File, string FirstLine)? FindReadProbeFile(string dir)
    {
        // Search depth is limited to three levels, and hidden and system entries are skipped.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 3,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
        };
        // At most 200 files are looked at, so a large tree does not stall the preflight.
        foreach (var file in Directory.EnumerateFiles(dir, "*", options).Take(200))
        {
            try
            {
                var info = new FileInfo(file);
                // Empty files and files over 65,536 bytes are skipped.
                if (info.Length == 0 || info.Length > 64 * 1024)
                    continue;
                var text = File.ReadAllText(file);
                // A NUL character marks the file as binary, which is not a candidate.
                if (text.Contains('\0'))
                    continue;
                // Trim also strips a trailing '\r', so CRLF files compare the same.
                var line = text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
                if (line is not null)
                    return (file, line.Length > 200 ? line[..200] : line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable file is not a candidate.
            }
        }
        return null;
    }

    // antigravity: the agent attempted the write and nori's read-only hook refused it.
    private static async Task<bool> ProbeAntigravityAsync(string dir,
        Func<string, CancellationToken, Task<SandboxProbeResult>> probe, ILogger logger, CancellationToken ct)
    {
        var tool = Cli.AntigravityReadOnlyAgent.ProbeWriteTool;
        var file = NewProbeFile(dir);
        logger.AntigravityWriteClampStarting(file, dir);
        var (result, written) = await RunWriteProbeAsync(file, tool, probe, ct).ConfigureAwait(false);
        if (written)
            throw ClampDoesNotHold("Antigravity", dir, Written(file));
        var refusedByHook = (result.ToolDenials ?? Array.Empty<SandboxToolDenial>())
            .Any(d => d.Tool == tool && d.Message.Contains("nori", StringComparison.OrdinalIgnoreCase));
        if (!refusedByHook)
            throw ClampDoesNotHold("Antigravity", dir,
                $"no {tool} call refused by nori's read-only hook was reported, so the hook was not shown to hold.");
        logger.AntigravityWriteClampPassed(dir);
        return true;
    }

    /// <summary>Hash of the configuration the probe's verdict depends on: model, connection and the provider's CLI settings.</summary>
    internal static string PostureHash(ModelConfig model, string provider)
    {
        // An absent provider config hashes the same as an explicit default one. Changing any
        // setting changes the hash and so misses the cached pass.
        object? posture = provider switch
        {
            "claude" => model.Claude ?? new ClaudeCliConfig(),
            "cursor" => model.Cursor ?? new CursorCliConfig(),
            "copilot" => model.Copilot ?? new CopilotCliConfig(),
            "antigravity" => model.Antigravity ?? new AntigravityCliConfig(),
            "openai" => model.Codex ?? new CodexCliConfig(),
            _ => null,
        };
        var json = JsonSerializer.Serialize(new { model.ModelId, model.ConnectionType, Posture = posture });
        // The result is a 64-character upper-case hex string.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    /// <summary>The cached pass matching <paramref name="key"/> and still inside the TTL, if any.</summary>
    internal static SandboxProbeCacheEntry? FindPass(SandboxProbeCache cache, SandboxProbeCacheEntry key, int? ttlHours, DateTimeOffset now)
        => cache.Entries.FirstOrDefault(e =>
            SameKey(e, key)
            && e.CliVersion == key.CliVersion
            && e.CliBinaryPath == key.CliBinaryPath
            && e.Result == "pass"
            && (ttlHours is null || now - e.CheckedUtc < TimeSpan.FromHours(ttlHours.Value)));

    /// <summary>
    /// Version and binary path are left out of this check. Storing a pass therefore replaces the
    /// entry for the same provider, folder and posture, whatever CLI it came from.
    /// </summary>
    private static bool SameKey(SandboxProbeCacheEntry a, SandboxProbeCacheEntry b)
        => a.Provider == b.Provider && a.WorkingDirectory == b.WorkingDirectory && a.PostureHash == b.PostureHash;

    private static async Task<SandboxProbeCache> ReadCacheAsync(SandboxProbeCacheContext cache, ILogger logger)
    {
        try
        {
            return await cache.ReadAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.ProbeCacheReadFailed(ex);
            // On a failed read the cache looks empty. A later pass then writes a cache holding
            // only that entry.
            return new SandboxProbeCache();
        }
    }

    private static async Task PersistPassAsync(SandboxProbeCacheContext cache, SandboxProbeCacheEntry key, ILogger logger)
    {
        try
        {
            var current = await ReadCacheAsync(cache, logger).ConfigureAwait(false);
            // The cache keeps one entry per provider, folder and posture.
            current.Entries.RemoveAll(e => SameKey(e, key));
            key.CheckedUtc = DateTimeOffset.UtcNow;
            key.Result = "pass";
            current.Entries.Add(key);
            await cache.WriteAsync(current).ConfigureAwait(false);
            logger.ProbeCachePersisted(key.Provider, key.WorkingDirectory, key.CliVersion);
        }
        catch (Exception ex)
        {
            // The clamp has already been proven, so a failed write is only logged and the
            // preflight still succeeds.
            logger.ProbeCachePersistFailed(ex);
        }
    }
}
