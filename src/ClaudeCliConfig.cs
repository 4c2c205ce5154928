using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for Claude Code CLI invocation.
/// Ref: https://docs.anthropic.com/en/docs/claude-code/headless
/// In headless mode (-p), Claude Code has full agentic capabilities:
/// it reads files, explores the codebase, and produces a JSON analysis
/// without modifying the test project.
/// </summary>
public class ClaudeCliConfig
{
    /// <summary>
    /// Values recognised for PermissionMode. EffectivePermissionMode resolves against this list,
    /// with "default" as the fallback.
    /// </summary>
    private static readonly string[] SupportedPermissionModes =
        ["default", "acceptEdits", "plan"];

    /// <summary>
    /// Values recognised for OutputFormat, with "json" as the fallback in EffectiveOutputFormat.
    /// </summary>
    private static readonly string[] SupportedOutputFormats =
        ["text", "json"];

    /// <summary>
    /// Permission mode for the CLI session.
    /// "default" — ask for permission (safest for code analysis).
    /// "acceptEdits" — accept file edits automatically.
    /// "plan" — present a plan before acting.
    /// </summary>
    public string PermissionMode { get; set; } = "default";

    /// <summary>
    /// Tools available in the CLI session.
    /// Restricting to read-only tools ensures Claude cannot modify test project files.
    /// </summary>
    public List<string> AllowedTools { get; set; } = ["Read", "Glob", "Grep"];

    /// <summary>
    /// Tools explicitly disallowed. Blocks write and execute capabilities
    /// to prevent accidental mutations on the analyzed project.
    /// </summary>
    public List<string> DisallowedTools { get; set; } = ["Write", "Edit", "NotebookEdit", "Bash"];

    /// <summary>
    /// Maximum dollar amount the CLI session may spend. 0 = unlimited (not recommended).
    /// </summary>
    public double MaxBudgetUsd { get; set; }

    /// <summary>
    /// When enabled, Nori validates that the report does not describe any file under
    /// the test project root as a write/create/modify target.
    /// </summary>
    public bool ValidateWriteClamp { get; set; } = true;

    /// <summary>
    /// Output format for CLI responses.
    /// "json" — structured JSON (preferred for machine parsing).
    /// "text" — human-readable text output.
    /// </summary>
    public string OutputFormat { get; set; } = "json";

    /// <summary>
    /// Reasoning effort level to pass to Claude Code CLI via --effort.
    /// Empty string = not specified (CLI uses a default). Valid values (lowest to highest):
    /// low, medium, high, xhigh, max.
    /// </summary>
    public string EffortLevel { get; set; } = "";

    /// <summary>
    /// This is derived, so JsonIgnore keeps it out of the serialized config and JSON cannot set it.
    /// Change PermissionMode instead.
    /// </summary>
    [JsonIgnore]
    public string EffectivePermissionMode =>
        ModelConfig.ResolveOrDefault(PermissionMode, SupportedPermissionModes, "default");

    /// <summary>
    /// Derived from OutputFormat and likewise not serialized.
    /// </summary>
    [JsonIgnore]
    public string EffectiveOutputFormat =>
        ModelConfig.ResolveOrDefault(OutputFormat, SupportedOutputFormats, "json");
}
