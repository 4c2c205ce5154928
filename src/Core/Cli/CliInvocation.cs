namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// One provider CLI invocation: its argument line, whether the prompt goes to stdin, an
/// optional working-directory override and environment overrides, and the temp files and
/// directories the turn created and must remove afterwards.
/// </summary>
public sealed record CliInvocation(string Args, bool PromptOnStdin = true)
{
    /// <summary>Runs the process here instead of the client's working directory.</summary>
    public string? WorkingDirectoryOverride { get; init; }

    /// <summary>Environment variables set on top of the inherited environment.</summary>
    public IReadOnlyDictionary<string, string>? Environment { get; init; }

    /// <summary>Temp files removed once the turn is over.</summary>
    public IReadOnlyList<string> TempArtifacts { get; init; } = Array.Empty<string>();

    /// <summary>Temp directories removed, with their contents, once the turn is over.</summary>
    public IReadOnlyList<string>? TempDirectories { get; init; }

    /// <summary>The plain form: these arguments, the prompt on stdin.</summary>
    public static CliInvocation Stdin(string args) => new(args);
}
