using System;
using System.Collections.Generic;

namespace Calsatix.Nori.Cli.Core.Sandbox;

/// <summary>
/// The outcome of one workspace-scoped shell command a sandboxed agent ran before
/// producing — or failing to produce — its reply.
/// </summary>
/// <param name="Command">The command text the agent ran.</param>
/// <param name="ExitCode">
/// The command's process exit code, or <c>null</c> when none could be captured.
/// </param>
/// <param name="Succeeded">Whether the command ran cleanly.</param>
/// <param name="Output">
/// The command's output as far as the agent's transcript records it. <c>null</c>
/// when the run didn't capture that output.
/// </param>
/// <param name="ViaCodeMode">
/// Whether this outcome came through a sandbox's in-process execution path rather
/// than through direct shell execution.
/// </param>
public sealed record SandboxCommandOutcome(
    string Command,
    int? ExitCode,
    bool Succeeded,
    string? Output = null,
    bool ViaCodeMode = false);

/// <summary>
/// A tool the sandboxed agent was offered that the workspace sandbox refused, with
/// the refusal's machine-readable <c>Code</c> and human-readable <c>Message</c>.
/// </summary>
/// <param name="Tool">The name of the tool that was refused (e.g. <c>Edit</c>, <c>exec</c>).</param>
/// <param name="Path">The file path the refused tool call targeted, when it carried one; otherwise <c>null</c>.</param>
/// <param name="Code">The refusal's machine-readable code (e.g. <c>path.outside_roots</c>), when one was carried.</param>
/// <param name="Message">The refusal's message text.</param>
public sealed record SandboxToolDenial(string Tool, string? Path, string? Code, string Message);

/// <summary>
/// What a sandbox probe observed: the agent's final text reply, a record of each
/// workspace-scoped command it ran along the way, the number of turns, the
/// sandbox's denials over refused tool calls, the tools it was offered, and the
/// shell commands rejected.
/// </summary>
public sealed record SandboxProbeResult(
    string Text,
    IReadOnlyList<SandboxCommandOutcome> Commands,
    int NumTurns = 0,
    IReadOnlyList<SandboxToolDenial>? ToolDenials = null,
    IReadOnlyList<string>? OfferedTools = null,
    IReadOnlyList<string>? RejectedCommands = null)
{
    /// <summary>
    /// A result that captured nothing but the agent's text reply — used by a caller that
    /// doesn't maintain a per-command transcript.
    /// </summary>
    public static SandboxProbeResult TextOnly(string text) =>
        new(text ?? string.Empty, Array.Empty<SandboxCommandOutcome>());
}
