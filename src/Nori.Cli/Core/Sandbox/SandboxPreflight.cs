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
public static class SandboxPreflight
{
    public static Task EnsureReadyAsync(
        ModelConfig model,
        string workingDirectory,
        Func<string, CancellationToken, Task<SandboxProbeResult>> probe,
        ILogger logger,
        CancellationToken cancellationToken,
        SandboxProbeCacheContext? cache = null)
    {
        if (!ClampCheckEnabled(model))
            return Task.CompletedTask;
        throw new NotImplementedException(
            "Sandbox preflight before every CLI prompt, its probe cache, and the `__antigravity-hook` job");
    }

    private static bool ClampCheckEnabled(ModelConfig model) => model.Provider.ToLowerInvariant() switch
    {
        "claude" => model.Claude?.ValidateWriteClamp ?? true,
        "cursor" => model.Cursor?.ValidateWriteClamp ?? true,
        "copilot" => model.Copilot?.ValidateWriteClamp ?? true,
        "antigravity" => model.Antigravity?.ValidateWriteClamp ?? true,
        "openai" => (model.Codex?.ValidateWriteClamp ?? true) || (model.Codex?.ValidateReadAccess ?? true),
        _ => false,
    };
}
