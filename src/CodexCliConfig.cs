using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for Codex CLI invocation.
/// Ref: https://help.openai.com/en/articles/11096431-openai-codex-ci-getting-started
/// Nori uses Codex in non-interactive exec mode for executor tasks. The sandbox remains
/// Codex's filesystem boundary; Nori state files are accessed separately.
/// </summary>
public class CodexCliConfig
{
    /// <summary>
    /// Codex sandbox mode.
    /// "read-only" keeps analysis from writing into the analyzed project.
    /// "workspace-write" allows bounded local writes and is exercised in smoke tests.
    /// "danger-full-access" is dangerous and is not used by Nori.
    /// </summary>
    private static readonly string[] SupportedSandboxes =
        ["read-only", "workspace-write", "danger-full-access"];

    /// <summary>
    /// Raw configured value. Callers read EffectiveSandbox, which passes this value to
    /// ModelConfig.ResolveOrDefault with SupportedSandboxes and "read-only" as the fallback.
    /// "danger-full-access" is in that supported list.
    /// </summary>
    public string Sandbox { get; set; } = "read-only";

    /// <summary>
    /// Optional reasoning effort override, e.g. "minimal", "low", "medium", or "high".
    /// Empty means Codex config/default is used.
    /// </summary>
    private static readonly string[] SupportedReasoningEfforts =
        ["minimal", "low", "medium", "high"];

    /// <summary>
    /// Empty by default. EffectiveReasoningEffort also uses the empty string as its fallback, so
    /// leaving this unset and falling back give the same result.
    /// </summary>
    public string ReasoningEffort { get; set; } = "";

    /// <summary>
    /// Passed to Codex as --ignore-exec-policy-rules. Nori tasks are intentionally
    /// non-interactive and must not prompt because an unrelated checked-in Codex policy matched.
    /// </summary>
    public bool IgnoreExecPolicyRules { get; set; } = true;

    /// <summary>
    /// Passed to Codex as --skip-git-repo-check for the same reason as Claude/Cursor:
    /// analysis and probe runs target user repositories that may not satisfy Codex's
    /// trusted-directory UX guardrail.
    /// </summary>
    public bool SkipGitRepoCheck { get; set; } = true;

    /// <summary>
    /// Codex `exec` has no documented provider-enforced analysis output format today.
    /// This is a Nori request hint, not a claim that the Codex CLI enforces structure.
    /// </summary>
    public string OutputFormat { get; set; } = "json";

    /// <summary>
    /// Enables prompt-visible and post-hoc evidence checks for file-read claims.
    /// This is audit discipline, not a substitute for provider sandbox enforcement.
    /// </summary>
    public bool ValidateReadAccess { get; set; } = true;

    /// <summary>
    /// Enables write-clamp checks under the registered test directory.
    /// </summary>
    public bool ValidateWriteClamp { get; set; } = true;

    /// <summary>
    /// Derived and excluded from JSON, so a saved config holds only the raw ReasoningEffort and
    /// never a resolved copy.
    /// </summary>
    [JsonIgnore]
    public string EffectiveReasoningEffort =>
        ModelConfig.ResolveOrDefault(ReasoningEffort, SupportedReasoningEfforts, "");

    /// <summary>
    /// Excluded from JSON for the same reason. The "read-only" fallback matches the Sandbox
    /// default.
    /// </summary>
    [JsonIgnore]
    public string EffectiveSandbox =>
        ModelConfig.ResolveOrDefault(Sandbox, SupportedSandboxes, "read-only");
}
