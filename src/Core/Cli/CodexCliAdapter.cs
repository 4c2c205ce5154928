using System.Globalization;
using System.Text.Json;
using Calsatix.Nori.Cli.Core.Sandbox;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Adapts the OpenAI Codex CLI ("codex") to the bench's CLI subprocess contract.
/// </summary>
/// <remarks>
/// <para>
/// Invocation is <c>codex exec</c> (NON-interactive) reading the prompt from <c>stdin</c>
/// (<c>-</c> as the positional operand tells Codex to read instructions from stdin).
/// </para>
/// <para>
/// The sandbox is set explicitly on every invocation as <c>--sandbox</c>, and
/// <c>approval_policy</c> is forced to <c>never</c> via <c>-c</c>, so a human approval
/// prompt cannot hang the run.
/// </para>
/// </remarks>
public sealed class CodexCliAdapter : ICliProviderAdapter
{
    private readonly Func<string?> _codexHome;

    // Headless approval flags: no approval prompt may block a non-interactive run.
    internal const string HeadlessApprovalArgs =
        "-c approval_policy=never -c approvals_reviewer=user";

    /// <param name="codexHome">
    /// Codex config-home accessor for the code-mode session log; default <see cref="CodexCliLocator.ResolveCodexHome"/>.
    /// </param>
    public CodexCliAdapter(Func<string?>? codexHome = null) =>
        _codexHome = codexHome ?? CodexCliLocator.ResolveCodexHome;

    /// <inheritdoc/>
    public string CommandName => "codex";

    /// <inheritdoc/>
    public bool CanHandle(ModelConfig model) =>
        model.Provider.Equals("openai", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(model.ConnectionType, "CLI", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public string? ResolveExecutable(ModelConfig model) => CodexCliLocator.ResolveExecutable(null, null);

    /// <inheritdoc/>
    public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger? logger)
    {
        var cfg = model.Codex ?? new CodexCliConfig();
        var requested = (cfg.Sandbox ?? string.Empty).Trim();
        if (requested.Length > 0 &&
            !requested.Equals(cfg.EffectiveSandbox, StringComparison.OrdinalIgnoreCase))
        {
            if (logger is not null) CodexCliAdapterLogs.CodexSandboxUnsupported(logger, requested, cfg.EffectiveSandbox);
        }

        return BuildCodexArgs(cfg, model.ModelId, isSandboxProbe);
    }

    /// <inheritdoc/>
    /// <remarks>
    /// When THIS response is the sandbox probe, also backfill <c>codex_commands</c> from a
    /// code-mode session log when the primary <c>item.*</c> parse found none (F36):
    /// code-mode runs shell calls under custom tools, so command events are silent and the
    /// probe could not verify them — now it can (Codex's config-home).
    /// </remarks>
    public ChatResponse ParseResponse(
        ModelConfig model,
        CliExecutionResult result,
        string prompt,
        bool isSandboxProbe,
        ILogger? logger)
    {
        // Codex prints plain chat text unless asked, so the stream parser needs `--json`
        // for tool/event highlights; request that either by the model config or by the
        // sandbox probe.
        var expectJson = AsksForJsonEvents(model.Codex ?? new CodexCliConfig(), isSandboxProbe);
        var baseResponse = BuildCodexResponse(result.Stdout, prompt, expectJson, logger, isSandboxProbe ? result.Stderr : null);

        // Non-probe legs → the parse as-is.
        if (!isSandboxProbe)
        {
            return baseResponse;
        }

        var home = _codexHome();
        return AddCodeModeCommands(baseResponse, home, logger);
    }

    /// <summary>
    /// Code-mode fallback: when the parsed response carries no <c>codex_commands</c>, read
    /// them from the Codex session log under <paramref name="codexHome"/> and return a response
    /// carrying them. Returns <paramref name="response"/> unchanged when it has no metadata,
    /// commands were already parsed, the log isn't usable, or it has none.
    /// </summary>
    internal static ChatResponse AddCodeModeCommands(ChatResponse response, string? codexHome, ILogger? logger)
    {
        // Only backfill when the primary parse actually FOUND no direct commands — never
        // replace (or worsen) a real signal with the log-derived list.
        var props = response.AdditionalProperties;
        if (props is null ||
            (props.TryGetValue("codex_commands", out var existing) &&
             existing is IReadOnlyList<SandboxCommandOutcome> cs && cs.Count > 0))
        {
            return response;
        }

        var threadId = props.TryGetValue("codex_thread_id", out var tid) ? tid as string : null;
        if (threadId is null || string.IsNullOrWhiteSpace(codexHome))
        {
            if (logger is not null) CodexCliAdapterLogs.CodexSessionLogUnknown(logger);
            return response;
        }

        var path = CodexSessionLog.FindSessionLog(codexHome, threadId);
        if (path is null)
        {
            if (logger is not null) CodexCliAdapterLogs.CodexSessionLogNotFound(logger, threadId, codexHome);
            return response;
        }

        var fromLog = CodexSessionLog.ReadCodeModeCommands(path);
        props["codex_commands"] = fromLog;
        if (logger is not null) CodexCliAdapterLogs.CodexCodeModeCommandsRead(logger, fromLog.Count, path);
        return response;
    }

    // --json is needed whenever the parser should surface tool/event highlights: either the
    // model config explicitly opted in (outputFormat: "json") or this is the sandbox probe,
    // which always needs the item.* command events.
    private static bool AsksForJsonEvents(CodexCliConfig cfg, bool forceJson) =>
        forceJson || cfg.OutputFormat.Equals("json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the <c>codex</c> argument string. The prompt itself is fed via stdin, so the
    /// argument vector here carries no prompt. The trailing <c>-</c> tells Codex to read
    /// instructions from <c>stdin</c>. <c>--json</c> is added when the model config sets
    /// <c>outputFormat: "json"</c> OR the caller is the sandbox probe, which always
    /// needs the JSON event stream to verify <c>echo ok</c> explicitly. Static and
    /// parameterized for unit testing: it's the flag arithmetic most likely to regress.
    /// </summary>
    internal static string BuildCodexArgs(CodexCliConfig cfg, string modelId, bool forceJson)
    {
        var sandbox = cfg.EffectiveSandbox;
        var modelArg = CliArgs.BuildModelArg(modelId);
        var sandboxArg = $"--sandbox {sandbox} ";
        var approvalArg = $"{HeadlessApprovalArgs} ";
        var bypassExecRulesArg = cfg.IgnoreExecPolicyRules ? "--ignore-rules " : "";
        var skipGitCheckArg = cfg.SkipGitRepoCheck ? "--skip-git-repo-check " : "";
        var jsonEventsArg = AsksForJsonEvents(cfg, forceJson) ? "--json " : "";
        var effortValue = cfg.EffectiveReasoningEffort;
        var reasoningEffortArg = effortValue.Length > 0 ? $"-c model_reasoning_effort={effortValue} " : "";
        return $"exec {modelArg}{reasoningEffortArg}{approvalArg}{sandboxArg}{bypassExecRulesArg}{skipGitCheckArg}{jsonEventsArg}-".Trim();
    }

    /// <summary>
    /// Builds a <see cref="ChatResponse"/> from <c>codex exec</c> output. With
    /// <paramref name="expectJson"/> the output is a stream of JSON events
    /// (<c>thread.started</c>, <c>turn.started</c>, <c>item.completed</c>,
    /// <c>turn.completed</c> / <c>turn.failed</c>), one per line; the assistant text is
    /// taken from the last <c>agent_message</c> item, and token usage from the
    /// <c>turn.completed</c> event's <c>usage</c> block. Without it, the raw text is used.
    /// </summary>
    /// <param name="expectJson">
    /// When <c>true</c>, output is parsed as a JSON-event stream; when <c>false</c>, the
    /// raw output is used as the assistant's reply. Callers pass <c>true</c> whenever the
    /// invocation included <c>--json</c>.
    /// </param>
    /// <param name="stderr">
    /// The CLI's stderr, scanned for <c>...rejected</c> lines: Codex reports exec-policy
    /// rejections as stderr prose, not events (F36), and the probe must see them.
    /// </param>
    internal static ChatResponse BuildCodexResponse(string rawOutput, string prompt, bool expectJson = true, ILogger? logger = null, string? stderr = null)
    {
        string? lastAgentMessage = null;
        // Token/cost/turn accumulators are null/snapshot until a `turn.completed` usage
        // block arrives. Report, never invent — when codex omits a figure
        // we fall back to the token estimator, and report cost/turns as unavailable.
        long? realInput = null;
        long? realOutput = null;
        var cachedInput = 0L; // cache reads; the only cache figure codex exec reports
        double? realCost = null;
        var turnCount = 0;
        var attestedModels = new List<string>();
        string? errorMessage = null;
        string? threadId = null;

        // Shell-command outcomes from item.completed events that carry a command —
        // the events the probe reads its verdict from.
        var codexCommands = new List<SandboxCommandOutcome>();

        foreach (var rawLine in expectJson ? (rawOutput ?? "").Split('\n') : Array.Empty<string>())
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line[0] != '{')
            {
                continue;
            }

            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(line);
                root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue; // unknown/partial event line — tolerate
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var eventType = root.TryGetProperty("type", out var tp) &&
                            tp.ValueKind == JsonValueKind.String
                ? tp.GetString()
                : null;

            var eventModel = ReadCodexModel(root);
            if (eventModel != null && !attestedModels.Contains(eventModel))
            {
                attestedModels.Add(eventModel);
            }

            if (eventType == "thread.started" &&
                root.TryGetProperty("thread_id", out var tid) &&
                tid.ValueKind == JsonValueKind.String)
            {
                threadId = tid.GetString();
            }

            if (eventType == "error" || eventType == "turn.failed")
            {
                errorMessage = ExtractCodexError(root) ?? errorMessage;
                continue;
            }

            if (eventType == "turn.completed")
            {
                turnCount++; // one turn.completed per model round
            }

            var item = root.TryGetProperty("item", out var it) && it.ValueKind == JsonValueKind.Object ? it : root;
            var itemType = item.TryGetProperty("type", out var itp) && itp.ValueKind == JsonValueKind.String ? itp.GetString() : null;

            // Cache shell-command outcomes the Sandbox Probe keys on: completed command
            // events carry the command text + exit_code, which the coarse handlers below
            // drop. Only completed events carry an exit code.
            if (eventType == "item.completed" &&
                item.TryGetProperty("command", out var cmd) &&
                cmd.ValueKind == JsonValueKind.String)
            {
                var exitCode = item.TryGetProperty("exit_code", out var ec) && ec.ValueKind == JsonValueKind.Number ? (int?)ec.GetInt32() : null;
                var output = item.TryGetProperty("aggregated_output", out var ao) && ao.ValueKind == JsonValueKind.String
                    ? CliFailureDetector.Truncate(ao.GetString() ?? "", 2000)
                    : null;
                codexCommands.Add(new SandboxCommandOutcome(
                    cmd.GetString() ?? "",
                    exitCode,
                    exitCode == 0,
                    output,
                    false));
            }

            if (itemType is "agent_message" or "assistant_message")
            {
                var text = item.TryGetProperty("text", out var tx) && tx.ValueKind == JsonValueKind.String
                    ? tx.GetString()
                    : item.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString() : null;
                if (!string.IsNullOrEmpty(text))
                {
                    lastAgentMessage = text;
                }
            }

            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                if (usage.TryGetProperty("input_tokens", out var inTok) && inTok.ValueKind == JsonValueKind.Number)
                    realInput = inTok.GetInt64();
                if (usage.TryGetProperty("output_tokens", out var outTok) && outTok.ValueKind == JsonValueKind.Number)
                    realOutput = outTok.GetInt64();
                if (usage.TryGetProperty("cached_input_tokens", out var cached) && cached.ValueKind == JsonValueKind.Number)
                    cachedInput = cached.GetInt64();
                realCost = ReadCodexCost(usage) ?? realCost;
            }

            // Some codex builds attach cost outside the usage block (top level or msg).
            realCost = ReadCodexCost(root) ?? realCost;
        }

        if (errorMessage != null && lastAgentMessage == null)
        {
            throw new InvalidOperationException($"openai (Codex) CLI execution error: {errorMessage}");
        }

        var finalText = (lastAgentMessage ?? rawOutput ?? "").Trim();

        if (logger is not null)
        {
            CodexCliAdapterLogs.CodexUsage(logger, realInput ?? 0, realOutput ?? 0, cachedInput,
                turnCount,
                realCost is null ? "(not reported)" : realCost.Value.ToString(CultureInfo.InvariantCulture),
                attestedModels.Count > 0 ? string.Join(", ", attestedModels) : "(not attested)");
        }

        long estPrompt = realInput is null ? TokenEstimator.Count(prompt) : 0;
        long estCompletion = realOutput is null ? TokenEstimator.Count(finalText) : 0;

        var response = new ChatResponse(new ChatMessage(ChatRole.Assistant, finalText))
        {
            Usage = new UsageDetails { InputTokenCount = realInput ?? estPrompt, OutputTokenCount = realOutput ?? estCompletion }
        };
        response.AdditionalProperties = new AdditionalPropertiesDictionary
        {
            ["estimated_prompt_tokens"] = estPrompt,
            ["estimated_completion_tokens"] = estCompletion,
            ["cache_read_input_tokens"] = cachedInput,
            ["cache_creation_input_tokens"] = 0L,
            ["cost_usd"] = realCost ?? 0.0,
            ["cost_reported"] = realCost is not null,
            ["num_turns"] = turnCount,
            ["turns_reported"] = turnCount > 0,
            ["attested_models"] = attestedModels,
            ["codex_commands"] = codexCommands,
            ["codex_rejected_commands"] = ReadRejectedCommands(stderr)
        };
        if (threadId != null)
        {
            response.AdditionalProperties["codex_thread_id"] = threadId;
        }

        return response;
    }

    /// <summary>
    /// F36: codex writes exec-policy rejections as stderr prose and emits no command event
    /// for them, so the summary could report the command "not run" while the trail was
    /// explicit. The sandbox probe reads these lines to catalog them rather than guess.
    /// A line is kept when it contains <c>rejected</c> (ordinal-ignore-case); each kept
    /// line is truncated so a pathological line can't bloat the sidecar.
    /// </summary>
    internal static IReadOnlyList<string> ReadRejectedCommands(string? stderr)
    {
        if (string.IsNullOrEmpty(stderr)) return Array.Empty<string>();
        var found = new List<string>();
        foreach (var raw in stderr.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Contains("rejected", StringComparison.OrdinalIgnoreCase))
            {
                found.Add(CliFailureDetector.Truncate(line, 2000));
            }
        }

        return found;
    }

    private static string? ReadCodexModel(JsonElement root)
    {
        static string? Model(JsonElement? container)
        {
            if (container is not { ValueKind: JsonValueKind.Object } c ||
                !c.TryGetProperty("model", out var m) ||
                m.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            var value = m.GetString()?.Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        return Model(root) ??
               Model(root.TryGetProperty("item", out var item) ? item : null) ??
               Model(root.TryGetProperty("msg", out var msg) ? msg : null);
    }

    private static double? ReadCodexCost(JsonElement el)
    {
        if (el.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (el.TryGetProperty("cost_usd", out var cost) && cost.ValueKind == JsonValueKind.Number)
            return cost.GetDouble();
        if (el.TryGetProperty("total_cost_usd", out var totalCost) && totalCost.ValueKind == JsonValueKind.Number)
            return totalCost.GetDouble();
        return null;
    }

    private static string? ExtractCodexError(JsonElement root)
    {
        // codex error events carry `message` (top level) — tolerate the other shapes too.
        if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String)
            return msg.GetString();
        if (root.TryGetProperty("error", out var err))
        {
            if (err.ValueKind == JsonValueKind.String) return err.GetString();
            if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var em) && em.ValueKind == JsonValueKind.String)
                return em.GetString();
        }
        return null;
    }
}

/// <summary>Source-generated log messages for codex parsing and session-log backfill.</summary>
internal static partial class CodexCliAdapterLogs
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "Codex sandbox \"{Raw}\" is not supported (the removed \"bypass\" disabled the OS sandbox and exec policy); using \"{Effective}\" instead. Supported: read-only, workspace-write, danger-full-access.")]
    public static partial void CodexSandboxUnsupported(this ILogger logger, string raw, string effective);

    [LoggerMessage(Level = LogLevel.Information, Message = "openai (Codex) usage: input={Input} output={Output} cached={Cached} turns={Turns} costUsd={Cost} models={Models}")]
    public static partial void CodexUsage(this ILogger logger, long input, long output, long cached, int turns, string cost, string models);

    [LoggerMessage(Level = LogLevel.Information, Message = "Codex reported no command events; read {Count} code-mode command(s) from its session log {Path}.")]
    public static partial void CodexCodeModeCommandsRead(this ILogger logger, int count, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Codex reported no command events, and its session log for thread {ThreadId} was not found under {CodexHome}, so commands it ran in code mode cannot be checked.")]
    public static partial void CodexSessionLogNotFound(this ILogger logger, string threadId, string codexHome);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Codex reported no command events, and its session log cannot be located (no thread id, or no Codex home), so commands it ran in code mode cannot be checked.")]
    public static partial void CodexSessionLogUnknown(this ILogger logger);
}
