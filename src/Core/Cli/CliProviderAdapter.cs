using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Members with default bodies are reachable only through this interface type unless an adapter
/// declares its own, so calling them on a concrete adapter variable does not compile.
/// </summary>
public interface ICliProviderAdapter
{
    bool CanHandle(ModelConfig model);
    string CommandName { get; }

    /// <summary>
    /// Whether the executable's version must be checked before it is invoked.
    /// Defaults to <c>false</c> (skip pre-flight).
    /// </summary>
    bool NeedsCliVersion => false;

    string ResolveExecutable(ModelConfig model);
    /// <summary>
    /// The default PrepareInvocation calls this, so an adapter that overrides PrepareInvocation may
    /// skip it.
    /// </summary>
    string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger);
    ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt,
        bool isSandboxProbe, ILogger logger);

    /// <summary>
    /// Builds the per-request invocation: the arguments plus whatever else a provider
    /// needs. Defaults to plain stdin args, so most adapters need no override.
    /// </summary>
    CliInvocation PrepareInvocation(ModelConfig model, string workingDirectory, string prompt,
        bool isSandboxProbe, ILogger logger,
        IReadOnlyList<string>? extraReadablePaths = null)
        => CliInvocation.Stdin(BuildArgs(model, isSandboxProbe, logger));

    /// <summary>
    /// The stdout line that announces the <i>final</i> output, so the run can finish
    /// the moment that line is complete instead of waiting for the process to exit.
    /// <c>null</c> — the default — means "no such line; always wait for exit".
    /// </summary>
    string? FinalOutputLinePrefix => null;

    /// <summary>
    /// The grace period granted to the child once the final output line has been seen.
    /// Defaults to 30 seconds.
    /// </summary>
    TimeSpan ExitGraceAfterFinalOutput(ModelConfig model)
        => TimeSpan.FromSeconds(30);
}
