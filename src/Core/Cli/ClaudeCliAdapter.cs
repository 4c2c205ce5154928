using System.Text.Json;
using Calsatix.Nori.Cli.Models;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;


/// <summary>
/// Adapts the claude CLI. Arguments always force the read-only tool set, and output is parsed from
/// the json result object when that format is in effect.
/// </summary>
public sealed class ClaudeCliAdapter : ICliProviderAdapter
{
    public string CommandName => "claude";

    public bool CanHandle(ModelConfig model)
        => model.Provider.Equals("claude", StringComparison.OrdinalIgnoreCase);

    public string? ResolveExecutable(ModelConfig model)
        => null; 

    public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger)
    {
        // A missing Claude section falls back to the default config.
        var cfg = model.Claude ?? new ClaudeCliConfig();

        // Warn (never throw, never relax) when the caller asked for an
        // unsupported permission mode; the effective mode is used instead.
        var rawMode = (cfg.PermissionMode ?? string.Empty).Trim();
        // A blank configured mode is not warned about. Only a named mode that differs from the
        // effective one is logged.
        if (rawMode.Length > 0
            && !rawMode.Equals(cfg.EffectivePermissionMode, StringComparison.OrdinalIgnoreCase))
        {
            logger.ClaudePermissionModeUnsupported(rawMode, cfg.EffectivePermissionMode);
        }

        return BuildClaudeArgs(cfg, model.ModelId, isSandboxProbe);
    }

    public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger)
    {
        var rawStdout = result.Stdout;

        // The probe always parses json, matching BuildClaudeArgs, which forces json output for the
        // probe whatever the config says.
        if ((isSandboxProbe ? "json" : model.Claude?.EffectiveOutputFormat ?? new ClaudeCliConfig().EffectiveOutputFormat)
            .Equals("json", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // Non-JSON stdout throws JsonException here and drops to the raw-text fallback
                // below.
                using var doc = JsonDocument.Parse(rawStdout);
                var root = doc.RootElement;

                if (root.TryGetProperty("is_error", out var isErrorElem) && isErrorElem.GetBoolean())
                {
                    var terminalReason = root.TryGetProperty("terminal_reason", out var tr) ? tr.GetString() : "unknown";
                    var subtype = root.TryGetProperty("subtype", out var st) ? st.GetString() : "unknown";
                    var errorsStr = "";
                    if (root.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array)
                    {
                        errorsStr = string.Join("; ", errs.EnumerateArray().Select(e => e.GetString()));
                    }

                    // Root cause beats rejection logging: the usage limit
                    // is a 200 OK JSON error with empty stderr, so the
                    // rejection detector sees nothing. Decide from the
                    // CLI's own words and abort before the fallback ladder
                    // which would just burn calls on other seats.
                    if (CliFailureDetector.IsUsageLimitFailure(
                            isError: true,
                            $"{subtype} {terminalReason} {errorsStr} {rawStdout}",
                            result.Stderr))
                    {
                        throw new UsageLimitException(
                            $"{model.Provider} usage limit reached (subscription or API rate limit).");
                    }

                    throw new InvalidOperationException($"{model.Provider} CLI execution error: subtype={subtype}, terminal_reason={terminalReason}. {errorsStr}");
                }

                // Without a result field, the whole stdout becomes the answer text.
                var resultText = root.TryGetProperty("result", out var resElem) ? resElem.GetString() ?? "" : rawStdout;
                
                // These are nullable so that a missing count falls back to an estimate, while a
                // reported 0 is kept as 0.
                long? inputTokens = null;
                long? outputTokens = null;
                long cacheReadTokens = 0;
                long cacheCreateTokens = 0;

                if (root.TryGetProperty("usage", out var usageElem))
                {
                    if (usageElem.TryGetProperty("input_tokens", out var inTok)) inputTokens = inTok.GetInt64();
                    if (usageElem.TryGetProperty("output_tokens", out var outTok)) outputTokens = outTok.GetInt64();
                    if (usageElem.TryGetProperty("cache_read_input_tokens", out var crTok) && crTok.ValueKind == JsonValueKind.Number)
                        cacheReadTokens = crTok.GetInt64();
                    if (usageElem.TryGetProperty("cache_creation_input_tokens", out var ccTok) && ccTok.ValueKind == JsonValueKind.Number)
                        cacheCreateTokens = ccTok.GetInt64();
                }

                // cost_reported and turns_reported tell a real 0 apart from an absent field.
                var hasCost = root.TryGetProperty("total_cost_usd", out var ce)
                              && ce.ValueKind == JsonValueKind.Number;
                var costUsd = hasCost ? ce.GetDouble() : 0d;

                var hasTurns = root.TryGetProperty("num_turns", out var ntElem)
                               && ntElem.ValueKind == JsonValueKind.Number;
                var numTurns = hasTurns ? ntElem.GetInt32() : 0;

                // Which model(s) the CLI actually executed — the real
                // served identity, which `system/init.model` is not.
                var attestedModels = ReadAttestedModels(root);

                logger.ClaudeUsage(
                    model.Provider,
                    inputTokens ?? 0, outputTokens ?? 0,
                    cacheReadTokens, cacheCreateTokens,
                    numTurns, costUsd,
                    attestedModels.Count > 0 ? string.Join(", ", attestedModels) : "(not attested)");

                long promptTokens = inputTokens ?? TokenEstimator.Count(prompt);
                long completionTokens = outputTokens ?? TokenEstimator.Count(resultText);

                return new ChatResponse(new ChatMessage(ChatRole.Assistant, resultText.Trim()))
                {
                    Usage = new UsageDetails { InputTokenCount = promptTokens, OutputTokenCount = completionTokens },
                    AdditionalProperties = new AdditionalPropertiesDictionary
                    {
                        ["cache_read_input_tokens"] = cacheReadTokens,
                        ["cache_creation_input_tokens"] = cacheCreateTokens,
                        ["cost_usd"] = costUsd,
                        ["cost_reported"] = hasCost,
                        ["num_turns"] = numTurns,
                        ["turns_reported"] = hasTurns,
                        ["attested_models"] = attestedModels,
                        ["estimated_prompt_tokens"] = promptTokens,
                        ["estimated_completion_tokens"] = completionTokens
                    }
                };
            }
            catch (JsonException)
            {
                logger.ClaudeJsonParseFallback(model.Provider);
            }
        }

        // Fallback: the raw stdout is the answer and both token counts are estimated. No cost,
        // turns or attested models are reported.
        var approxPrompt = TokenEstimator.Count(prompt);
        var approxCompletion = TokenEstimator.Count(rawStdout);

        return new ChatResponse(new ChatMessage(ChatRole.Assistant, rawStdout.Trim()))
        {
            Usage = new UsageDetails { InputTokenCount = approxPrompt, OutputTokenCount = approxCompletion },
            AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["estimated_prompt_tokens"] = approxPrompt,
                ["estimated_completion_tokens"] = approxCompletion
            }
        };
    }

    /// <summary>
    /// The distinct models the CLI actually executed this turn, parsed from
    /// the final <c>result</c> object's <c>modelUsage</c> map.
    ///
    /// This—not <c>system/init.model</c>, which only echoes the requested
    /// model and therefore cannot prove a silent fallback—is Claude Code's
    /// actual way of attesting the served model identity.
    /// </summary>
    internal static List<string> ReadAttestedModels(JsonElement root)
    {
        // Empty when modelUsage is absent or not an object. Blank keys are skipped, and each key
        // is one model.
        var models = new List<string>();
        if (!root.TryGetProperty("modelUsage", out var usage)
            || usage.ValueKind != JsonValueKind.Object)
        {
            return models;
        }

        foreach (var entry in usage.EnumerateObject())
        {
            if (!string.IsNullOrWhiteSpace(entry.Name))
                models.Add(entry.Name);
        }

        return models;
    }

    internal static string BuildClaudeArgs(ClaudeCliConfig cfg, string modelId, bool isSandboxProbe = false)
    {
        string modelArg = CliArgs.BuildModelArg(modelId);
        // The mode and output values are inserted unquoted into the command line.
        string permissionModeArg = "--permission-mode " + cfg.EffectivePermissionMode + " ";
        string outputFormat = isSandboxProbe ? "json" : cfg.EffectiveOutputFormat;
        string outputFormatArg = "--output-format " + outputFormat + " ";
        // The probe's budget is capped at 0.5. Example: configured 2.0 gives 0.5, 0.2 stays 0.2,
        // and 0 (unlimited) becomes 0.5. Outside the probe, 0 means no budget flag.
        double effectiveBudget = isSandboxProbe ? (cfg.MaxBudgetUsd > 0 ? Math.Min(cfg.MaxBudgetUsd, 0.5) : 0.5) : cfg.MaxBudgetUsd;
        // InvariantCulture keeps the decimal point as '.', so 0.5 never renders as 0,5.
        string budgetArg = effectiveBudget > 0 ? "--max-budget-usd " + effectiveBudget.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " : "";
        // An effort value with any character other than a letter, digit, '-' or '_' is dropped
        // without a warning.
        string effortArg = !string.IsNullOrWhiteSpace(cfg.EffortLevel) && IsSafeArgValue(cfg.EffortLevel) ? "--effort " + cfg.EffortLevel + " " : "";

        // Force-deny write-capable tools regardless of user config to guarantee read-only operation
        var mandatoryDeny = new[] { "Write", "Edit", "NotebookEdit", "Bash" };
        // Configured names containing a quote are dropped. The mandatory tools are then added,
        // compared case-insensitively, so none appears twice.
        var effectiveDisallowed = new List<string>((cfg.DisallowedTools ?? new List<string>()).Where(HasNoQuote));
        foreach (var m in mandatoryDeny)
        {
            if (!effectiveDisallowed.Any(d => d.Equals(m, StringComparison.OrdinalIgnoreCase)))
            {
                effectiveDisallowed.Add(m);
            }
        }

        // --tools is Claude's actual capability knob: it limits which
        // built-in tools the CLI EXPOSES to the model at all. The deny
        // lists below are defense in depth, never the boundary themselves.
        bool InList(string tool, IEnumerable<string> list) =>
            list.Any(d => d.Equals(tool.Split('(')[0].Trim(), StringComparison.OrdinalIgnoreCase));

        // Never expose a mandatory-denied tool, even if it was named in the
        // allowlist: exposure outside --tools plus a deny is a contradiction.
        var exposedTools = (cfg.AllowedTools ?? new List<string>())
            .Where(HasNoQuote)
            .Where(a => !InList(a, mandatoryDeny))
            .ToList();

        // Expose ONLY the allowlisted tools. With an empty allowlist no
        // built-in tool is exposed at all.
        string toolsArg = exposedTools.Count > 0
            ? "--tools \"" + string.Join(",", exposedTools) + "\" "
            : "--tools \"\" ";

        // --allowedTools is omitted entirely when nothing is exposed.
        string allowedToolsArg = exposedTools.Count > 0
            ? "--allowedTools \"" + string.Join(",", exposedTools) + "\" "
            : "";

        // This flag is always present because the mandatory deny list is never empty.
        string disallowedToolsArg = "--disallowedTools \"" + string.Join(",", effectiveDisallowed) + "\" ";

        // --safe-mode strips CLI-hook/settings level extensibility;
        // --strict-mcp-config ignores any mcp config merged from
        // Claude's other sources. All defense in depth next to the
        // containment layers.
        string invocation = $"{modelArg}-p --safe-mode --strict-mcp-config {budgetArg}{permissionModeArg}{outputFormatArg}{effortArg}{toolsArg}{allowedToolsArg}{disallowedToolsArg}";
        // Every fragment ends with a space. Trim removes the last one.
        return invocation.Trim();
    }

    // A tool name containing a quote would break out of its quoted argument.
    private static bool HasNoQuote(string tool) => tool is null || !tool.Contains('"');

    // An unquoted argument value may only hold letters, digits, '-' and '_'.
    private static bool IsSafeArgValue(string value)
        => value.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
}
