using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli;

/// <summary>
/// Provider is bound to the JSON key "type". ApiKey carries JsonIgnore, so a key in the JSON file
/// is neither read nor written and has to be assigned in code. Provider and ConnectionType
/// comparisons in this class ignore case.
/// </summary>
public class ModelConfig
{
    /// <summary>
    /// Provider names treated as local, OpenAI-compatible endpoints.
    /// </summary>
    private static readonly HashSet<string> LocalProviderAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        "ollama", "local", "openai-compatible", "vllm", "llamacpp", "lmstudio"
    };

    /// <summary>
    /// Resolves a configured value against a closed vocabulary, falling back to the
    /// default for unrecognized input instead of forwarding it to the CLI (post-field
    /// runs showed `--permission-mode` / `--output-format` values the CLI then
    /// enforced or ignored, leaving the audit claim ahead of what ran).
    /// </summary>
    internal static string ResolveOrDefault(string? raw, string[] supported, string fallback)
    {
        // A null raw value is treated as empty and surrounding whitespace is trimmed, so " Plan "
        // can still match "plan".
        var candidate = (raw ?? string.Empty).Trim();
        foreach (var value in supported)
        {
            // Returns the entry from supported, not the caller's text. "JSON" comes back as "json"
            // when that is the listed spelling.
            if (candidate.Equals(value, StringComparison.OrdinalIgnoreCase)) { return value; }
        }
        // Reached on blank input, an empty supported array, or no match. The fallback is returned
        // unchecked, even when it is not itself in supported.
        return fallback;
    }

    /// <summary>
    /// Returns true when the configured provider uses the local CLI transport rather than HTTP directly.
    /// </summary>
    [JsonIgnore]
    public bool UsesCliTransport =>
        Provider.Equals("cursor", StringComparison.OrdinalIgnoreCase)
        || Provider.Equals("antigravity", StringComparison.OrdinalIgnoreCase)
        || Provider.Equals("claude", StringComparison.OrdinalIgnoreCase)
        || Provider.Equals("copilot", StringComparison.OrdinalIgnoreCase)
        || (Provider.Equals("openai", StringComparison.OrdinalIgnoreCase)
            && ConnectionType.Equals("CLI", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns a copy of this config with the given per-phase model override (Wiki or
    /// Analysis) merged on top. Only non-blank fields on <paramref name="phaseModel"/> take
    /// precedence — a phase may override just, e.g., the model id while inheriting the rest.
    /// When a Claude config is present, the clone gets its own <see cref="ClaudeCliConfig"/> with
    /// <paramref name="maxBudgetUsd"/>, so Wiki's and Analysis's independent spend ceilings
    /// are respected. A non-blank <paramref name="effortLevel"/> overrides the cloned
    /// provider config's effort field (Claude or Copilot), regardless of whether
    /// <paramref name="phaseModel"/> sets a provider/model of its own.
    /// </summary>
    public ModelConfig ForPhase(ModelOverrideConfig? phaseModel, double? maxBudgetUsd, string? effortLevel = null)
    {
        // Claude and Copilot are rebuilt, so per-phase changes to them stay off this instance;
        // Cursor, Codex and Antigravity are assigned as they are. A null maxBudgetUsd gives the
        // clone a budget of 0, never this config's own budget. DeniedTools goes into a new list,
        // and null becomes empty.
        var effectiveModel = new ModelConfig
        {
            Provider = Provider,
            ModelId = ModelId,
            ApiKey = ApiKey,
            Endpoint = Endpoint,
            ConnectionType = ConnectionType,
            TimeoutSeconds = TimeoutSeconds,
            ContextWindowTokens = ContextWindowTokens,
            CliBinaryPath = CliBinaryPath,
            TestDirectory = TestDirectory,
            Claude = Claude is null
                ? null
                : new ClaudeCliConfig
                {
                    PermissionMode = Claude.PermissionMode,
                    AllowedTools = Claude.AllowedTools,
                    DisallowedTools = Claude.DisallowedTools,
                    OutputFormat = Claude.OutputFormat,
                    MaxBudgetUsd = maxBudgetUsd ?? 0,
                    EffortLevel = Claude.EffortLevel,
                    ValidateWriteClamp = Claude.ValidateWriteClamp,
                },
            Cursor = Cursor,
            Codex = Codex,
            Antigravity = Antigravity,
            Copilot = Copilot is null
                ? null
                : new CopilotCliConfig
                {
                    DeniedTools = new List<string>(Copilot.DeniedTools ?? new List<string>()),
                    ValidateWriteClamp = Copilot.ValidateWriteClamp,
                    EffortLevel = Copilot.EffortLevel,
                },
        };

        // With no phase override the result is just the clone. Blank or whitespace-only override
        // fields inherit from this config.
        if (phaseModel is not null)
        {
            if (!string.IsNullOrWhiteSpace(phaseModel.Provider)) { effectiveModel.Provider = phaseModel.Provider; }
            if (!string.IsNullOrWhiteSpace(phaseModel.ModelId)) { effectiveModel.ModelId = phaseModel.ModelId; }
            if (!string.IsNullOrWhiteSpace(phaseModel.ApiKey)) { effectiveModel.ApiKey = phaseModel.ApiKey; }
            if (!string.IsNullOrWhiteSpace(phaseModel.Endpoint)) { effectiveModel.Endpoint = phaseModel.Endpoint; }
            if (!string.IsNullOrWhiteSpace(phaseModel.ConnectionType)) { effectiveModel.ConnectionType = phaseModel.ConnectionType; }
        }

        // An empty effort string means "not specified" — leave the copied-in EffortLevel
        // untouched rather than clobber it with "".
        if (!string.IsNullOrWhiteSpace(effortLevel))
        {
            // Reads the provider after the override, so effort follows the phase's provider.
            // Providers other than claude and copilot ignore effortLevel.
            if (effectiveModel.Provider.Equals("claude", StringComparison.OrdinalIgnoreCase))
            {
                // Created only when the clone has no Claude config, with the same budget rule as
                // the clone (null becomes 0).
                effectiveModel.Claude ??= new ClaudeCliConfig { MaxBudgetUsd = maxBudgetUsd ?? 0 };
                effectiveModel.Claude.EffortLevel = effortLevel;
            }
            else if (effectiveModel.Provider.Equals("copilot", StringComparison.OrdinalIgnoreCase))
            {
                effectiveModel.Copilot ??= new CopilotCliConfig();
                effectiveModel.Copilot.EffortLevel = effortLevel;
            }
        }

        return effectiveModel;
    }

    [JsonPropertyName("type")]
    public string Provider { get; set; } = "";

    public string ModelId { get; set; } = "";

    /// <summary>
    /// Literal API key, or a ${ENV_VAR} reference that is resolved at startup.
    /// </summary>
    [JsonIgnore]
    public string ApiKey { get; set; } = "";

    /// <summary>
    /// Custom endpoint override. Empty or null means use provider default.
    /// </summary>
    public string Endpoint { get; set; } = "";

    /// <summary>
    /// Connection type: "CLI" or "API". Empty or null means "API".
    /// CLI requires a local binary; API uses HTTP endpoint.
    /// </summary>
    public string ConnectionType { get; set; } = "";

    /// <summary>
    /// Per-request timeout in seconds. Large or agentic prompts need more than 300s.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 1200;

    /// <summary>
    /// The directory where the test files to analyze are located.
    /// </summary>
    public string TestDirectory { get; set; } = "";

    /// <summary>
    /// Custom path to the provider CLI binary. Empty = use system PATH.
    /// Useful when multiple versions are installed (e.g. for account switching)
    /// or the CLI is not on PATH.
    /// </summary>
    public string CliBinaryPath { get; set; } = "";

    /// <summary>
    /// Context window size in tokens for this model. When set, used by
    /// <see cref="Calsatix.Nori.Cli.Analyzers.ModelContextInfo.From(ModelConfig?)"/> as the authoritative
    /// value, overriding the provider/model name heuristic. Required for models whose real
    /// capacity is not discoverable from the model ID string. Defaults to 0 (unspecified):
    /// configs that don't set this field keep the heuristic-inferred behavior.
    /// </summary>
    public int ContextWindowTokens { get; set; }

    /// <summary>
    /// Resolves an API key value. Supports ${ENV_VAR} syntax.
    /// </summary>
    public string GetResolvedApiKey()
    {
        // "${NORI_KEY}" reads the variable NORI_KEY. An unset variable yields an empty string, not
        // the literal. Any other form, including a bare "$NAME", is returned unchanged.
        if (ApiKey.StartsWith("${") && ApiKey.EndsWith("}"))
        {
            var envVar = ApiKey[2..^1];
            return Environment.GetEnvironmentVariable(envVar) ?? "";
        }
        return ApiKey;
    }

    public static bool IsLocalProvider(string? provider)
    {
        // Null is never local. The set's comparer makes "Ollama" and "ollama" equal.
        return provider is not null && LocalProviderAliases.Contains(provider);
    }

    public ClaudeCliConfig? Claude { get; set; } = null;

    public CursorCliConfig? Cursor { get; set; } = null;

    /// <summary>
    /// Codex CLI overrides. In ModelConfig because Codex's sandbox is part
    /// of the model-execution boundary, not a Nori pipeline concern.
    /// </summary>
    public CodexCliConfig? Codex { get; set; } = null;

    /// <summary>
    /// Antigravity transport overrides.
    /// </summary>
    public AntigravityCliConfig? Antigravity { get; set; } = null;

    /// <summary>
    /// Copilot CLI overrides.
    /// </summary>
    public CopilotCliConfig? Copilot { get; set; } = null;
}
