using System.Text.Json;
using Calsatix.Nori.Cli.Core.Sandbox;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Adapts the GitHub Copilot CLI (<c>copilot</c>) to the CLI subprocess contract.
/// </summary>
/// <remarks>
/// <para>
/// Invocation is non-interactive with the prompt on stdin and the JSONL event stream
/// (<c>--output-format json</c>). <c>--available-tools</c> offers the model the fixed read tools
/// plus <c>create</c>/<c>edit</c>, and <c>--deny-tool</c> always denies the <c>write</c> and
/// <c>shell</c> kinds, so an attempted write is refused and shows as a failed tool event.
/// </para>
/// <para>
/// The sandbox probe reads what the stream reports: the tools offered
/// (<c>session.tools_updated</c>) and the refused tool calls (<c>tool.execution_complete</c>
/// with <c>success: false</c>).
/// </para>
/// </remarks>
public sealed class CopilotCliAdapter : ICliProviderAdapter
{
    /// <summary>
    /// Summary states what is wrong with the id and Remedy states what to set instead. Both are
    /// written for the user to read.
    /// </summary>
    public sealed record ModelIdIssue(string Summary, string Remedy);

    /// <summary>Claude Code's model aliases, which Copilot does not accept.</summary>
    private static readonly string[] ClaudeAliases = ["sonnet", "opus", "haiku", "default", "opusplan"];

    public string CommandName => "copilot";

    public bool CanHandle(ModelConfig model) =>
        model.Provider.Equals("copilot", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What is statically wrong with a Copilot model id, or <c>null</c>. Copilot takes a bare
    /// catalog id (e.g. <c>claude-sonnet-4.5</c>, <c>gpt-5</c>); a provider prefix, a Claude Code
    /// alias or characters no model id holds only fail once the agent starts. A blank id means
    /// the CLI's own default.
    /// </summary>
    public static ModelIdIssue? ModelIdProblem(string modelId)
    {
        // A null id is read as blank. Trimming keeps surrounding spaces from tripping the checks
        // below. A blank id returns no issue because the CLI then uses its own default.
        var id = (modelId ?? string.Empty).Trim();
        if (id.Length == 0)
            return null;

        // The remedy keeps only what follows the last slash, so 'openai/gpt-5' and 'a/b/gpt-5'
        // both suggest 'gpt-5'. This check runs first, so 'anthropic/sonnet' is reported as a
        // prefix, not as an alias.
        var slash = id.LastIndexOf('/');
        if (slash >= 0)
            return new ModelIdIssue(
                $"The Copilot model id '{id}' carries a provider prefix; Copilot takes the bare model id.",
                $"Set the model id to '{id[(slash + 1)..]}'.");

        // The match ignores case, so 'Sonnet' and 'OPUS' are caught as well.
        if (ClaudeAliases.Contains(id, StringComparer.OrdinalIgnoreCase))
            return new ModelIdIssue(
                $"'{id}' is a Claude Code model alias, not a Copilot model id.",
                "Set a full Copilot model id, e.g. 'claude-sonnet-4.5' or 'gpt-5' (see /model in copilot).");

        // The argument builder doubles as the character check. An id it accepts here is one that
        // BuildCopilotArgs can turn into the model argument.
        try
        {
            CliArgs.BuildModelArg(id);
        }
        catch (ArgumentException)
        {
            return new ModelIdIssue(
                $"The Copilot model id '{id}' contains characters no model id holds.",
                "Set a Copilot model id of letters, digits and . _ : @ + - only, e.g. 'gpt-5'.");
        }

        return null;
    }

    /// <summary>
    /// The model config plays no part in locating the executable.
    /// </summary>
    public string? ResolveExecutable(ModelConfig model) => CopilotCliLocator.ResolveExecutable(null, null);

    public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger)
    {
        // A missing Copilot section falls back to the defaults. Validation throws before any
        // argument line is built, so bad config fails before launch.
        var cfg = model.Copilot ?? new CopilotCliConfig();
        cfg.ValidateOrThrow();
        // When the effective settings differ from the configured ones, the difference is logged as
        // a warning and the effective values are used.
        if (cfg.DiffersFromRawConfig(out var detail))
            logger.CopilotDeniedToolsDropped(detail);

        return BuildCopilotArgs(cfg, model.ModelId);
    }

    /// <summary>
    /// The <c>copilot</c> argument line. The prompt goes to stdin, so it carries none.
    /// </summary>
    internal static string BuildCopilotArgs(CopilotCliConfig cfg, string modelId)
    {
        // With no effort set, the flag is left out and the CLI picks its own. Each piece carries
        // its own trailing space, so the pieces join without separators.
        var effort = cfg.EffectiveEffort;
        var effortArg = effort is null ? "" : $"--reasoning-effort {effort} ";
        // For example, effort 'high', tools [view, create] and denied [write, shell] give
        // '--reasoning-effort high --output-format json --no-ask-user
        // --available-tools=view,create --deny-tool=write,shell' after the model argument.
        return $"{CliArgs.BuildModelArg(modelId)}{effortArg}--output-format json --no-ask-user " +
               $"--available-tools={string.Join(',', cfg.EffectiveAvailableTools)} " +
               $"--deny-tool={string.Join(',', cfg.EffectiveDeniedTools)}";
    }

    /// <summary>
    /// The probe flag is ignored: the same stream parse serves normal runs and the sandbox probe.
    /// </summary>
    public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger)
        => BuildCopilotResponse(model.Provider, result.Stdout, result.Stderr, prompt);

    /// <summary>
    /// Reads Copilot's JSONL event stream: the answer is the last non-empty <c>assistant.message</c>,
    /// output tokens their <c>outputTokens</c>, the model and offered tools come from
    /// <c>session.tools_updated</c>, refusals from failed <c>tool.execution_complete</c> events,
    /// premium requests from the final <c>result</c>. Copilot reports no input tokens or cost, so
    /// input is estimated and cost reported as unavailable. Output that is not the stream is taken
    /// as the plain answer.
    /// </summary>
    internal static ChatResponse BuildCopilotResponse(string provider, string stdout, string stderr, string prompt)
    {
        string? answer = null, error = null;
        long? outputTokens = null;
        var turns = 0;
        var sawEvents = false;
        var models = new List<string>();
        var offered = new List<string>();
        var denied = new List<SandboxToolDenial>();
        // This maps each toolCallId to the tool and path from its start event, so a failure event
        // that omits them can still be attributed. A repeated id keeps the later start.
        var started = new Dictionary<string, (string Tool, string? Path)>(StringComparer.Ordinal);

        // Splitting on '\n' and trimming also strips the '\r' of CRLF output. Lines that do not
        // open with '{' and lines that fail to parse are skipped, not fatal.
        foreach (var raw in (stdout ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] != '{')
                continue;
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(line);
                // The element is cloned because it is read after the document is disposed.
                root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }
            // Only a line with a string 'type' counts as an event. sawEvents later decides whether
            // stdout is taken as the plain answer.
            if (Str(root, "type") is not { } type)
                continue;
            sawEvents = true;
            // With no object 'data', this is the default element, which the Str and Long helpers
            // read as absent.
            var data = root.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;

            switch (type)
            {
                case "session.tools_updated":
                    // Each model is recorded once, in the order first seen.
                    if (Str(data, "model") is { Length: > 0 } model && !models.Contains(model))
                        models.Add(model);
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("tools", out var tools)
                        && tools.ValueKind == JsonValueKind.Array)
                    {
                        // Each tools_updated replaces the offered list rather than adding to it,
                        // so the latest one wins. Entries may be bare strings or objects with a
                        // 'name', and blank names are dropped.
                        offered.Clear();
                        offered.AddRange(tools.EnumerateArray()
                            .Select(t => t.ValueKind == JsonValueKind.String ? t.GetString() : Str(t, "name"))
                            .Where(n => !string.IsNullOrWhiteSpace(n))!);
                    }
                    break;
                case "assistant.turn_start":
                    turns++;
                    break;
                case "assistant.message":
                    // A whitespace-only message never replaces an earlier answer. Output tokens
                    // are still summed across every message, so 120 and 40 make 160.
                    if (Str(data, "content") is { Length: > 0 } content && content.Trim().Length > 0)
                        answer = content;
                    if (Long(data, "outputTokens") is { } tokens)
                        outputTokens = (outputTokens ?? 0) + tokens;
                    break;
                case "tool.execution_start":
                    if (Str(data, "toolCallId") is { } startId)
                        started[startId] = (Str(data, "toolName") ?? "", PathOf(data));
                    break;
                case "tool.execution_complete":
                    // Only an explicit 'success: false' counts as a refusal. A missing or true
                    // flag records nothing.
                    if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("success", out var ok)
                        && ok.ValueKind == JsonValueKind.False)
                    {
                        // An unknown or missing call id leaves 'call' at its default. The tool
                        // name then comes from this event, or is empty.
                        started.TryGetValue(Str(data, "toolCallId") ?? "", out var call);
                        // The error may be a bare string or an object with 'code' and 'message'.
                        // With neither, the reason is 'refused'.
                        var err = data.TryGetProperty("error", out var e) ? e : default;
                        denied.Add(new SandboxToolDenial(
                            call.Tool ?? Str(data, "toolName") ?? "",
                            call.Path,
                            Str(err, "code"),
                            (err.ValueKind == JsonValueKind.String ? err.GetString() : Str(err, "message")) ?? "refused"));
                    }
                    break;
                case "session.error":
                case "error":
                    // The message in 'data' is preferred over the top-level one. A later error
                    // replaces an earlier one, and an error without any message keeps the previous
                    // one.
                    error = Str(data, "message") ?? Str(root, "message") ?? error;
                    break;
                case "result":
                    // A nonzero exit code sets the error only when no more specific message was
                    // seen.
                    if (Long(root, "exitCode") is { } exit && exit != 0)
                        error ??= $"copilot reported exit code {exit}";
                    break;
            }
        }

        // An error throws only when there is no answer. An answer alongside an error is returned
        // as a normal response. The usage-limit case is checked before the generic failure.
        if (answer is null && error is not null)
        {
            if (CliFailureDetector.IsUsageLimitFailure(true, error, stderr))
                throw new UsageLimitException($"{provider} usage limit reached (subscription or API rate limit).");
            throw new InvalidOperationException($"{provider} CLI execution error: {error}");
        }

        // With no typed events, all of stdout is the answer. With events but no answer, the text
        // is empty.
        var text = (sawEvents ? answer ?? string.Empty : stdout ?? string.Empty).Trim();

        // Copilot reports no input tokens, so input is always estimated. The completion estimate
        // is 0 whenever outputTokens was reported.
        long estPrompt = TokenEstimator.Count(prompt);
        long estCompletion = outputTokens is null ? TokenEstimator.Count(text) : 0;
        // cost_usd 0.0 with cost_reported false means the cost is unknown, not free.
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, text))
        {
            Usage = new UsageDetails { InputTokenCount = estPrompt, OutputTokenCount = outputTokens ?? estCompletion },
            AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["estimated_prompt_tokens"] = estPrompt,
                ["estimated_completion_tokens"] = estCompletion,
                ["cache_read_input_tokens"] = 0L,
                ["cache_creation_input_tokens"] = 0L,
                ["cost_usd"] = 0.0,
                ["cost_reported"] = false,
                ["num_turns"] = turns,
                ["turns_reported"] = turns > 0,
                ["attested_models"] = models,
                ["offered_tools"] = offered,
                ["denied_tools"] = denied,
            },
        };
    }

    // The file a tool call targets: Copilot's file tools name it "path".
    private static string? PathOf(JsonElement data) =>
        data.ValueKind == JsonValueKind.Object && data.TryGetProperty("arguments", out var args)
            ? Str(args, "path") ?? Str(args, "file_path")
            : null;

    /// <summary>
    /// The ValueKind check comes first because TryGetProperty throws on a non-object element,
    /// including the default one.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Fractional or out-of-range numbers, such as 1.5, read as null.
    /// </summary>
    private static long? Long(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out var n) ? n : null;
}

/// <summary>Source-generated log messages for <see cref="CopilotCliAdapter"/>.</summary>
internal static partial class CopilotCliAdapterLogs
{
    [LoggerMessage(Level = LogLevel.Warning, Message = "Copilot deny list: {Detail}.")]
    public static partial void CopilotDeniedToolsDropped(this ILogger logger, string detail);
}
