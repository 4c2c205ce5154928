/*
 * Holds a CLI run's exit code, captured output streams and optional invocation.
 */
namespace Calsatix.Nori.Cli.Core.Cli;

public readonly record struct CliExecutionResult(
    int ExitCode,
    string Stdout,
    string Stderr,
    CliInvocation? Invocation = null);
