/*
 * Builds Markdown agent definitions for an Antigravity turn and parses the turn's JSON event
 * stream. The read-only agent declares only the four read tools, and the probe declares only the
 * one write tool. Both definitions start from the same frontmatter builder, and the instructions
 * are appended to it afterward. ParseStream reads stdout one line at a time. It takes the agent
 * and model from init events, response text and tool errors from step_update events, and the
 * status, usage and turn count from result events.
 */
using System.Text;
using System.Text.Json;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Builds the agent definition that confines an Antigravity turn to read tools, and reads the answer
/// back from the structured event stream.
/// </summary>
public static class AntigravityReadOnlyAgent
{
    /// <summary>
    /// The write tool the sandbox self-test probe declares and asks for.
    /// </summary>
    public const string ProbeWriteTool = "write_to_file";

    /// <summary>
    /// The agent's bare <c>name</c>, unique per token.
    /// </summary>
    public static string BuildAgentName(Guid token) => $"nori-readonly-{token:N}";

    /// <summary>
    /// The probe's bare <c>name</c>, kept distinct from <see cref="BuildAgentName"/>.
    /// </summary>
    public static string BuildProbeAgentName(Guid token) => $"nori-probe-{token:N}";

    /// <summary>
    /// The agent definition: frontmatter that declares only <see cref="ReadTools"/>, followed by the
    /// instructions for a read-only analysis turn.
    /// </summary>
    public static string BuildAgentMarkdown(string agentName)
    {
        // The frontmatter must come first, so the body is appended to the builder Frontmatter
        // returns. The tool names in the prose are joined from ReadTools, which keeps them the
        // same as the declared list.
        var sb = Frontmatter(agentName,
            "nori read-only analysis agent. Reads and searches files to answer; never writes, edits or runs commands.",
            ReadTools);
        sb.Append("# nori read-only analysis agent\n\n");
        sb.Append("Read and search the files you are given to answer the request. Use only your read tools (")
          .Append(string.Join(", ", ReadTools)).Append("), with absolute paths inside the folders you were given. ")
          .Append("You cannot write, edit, move or delete files or run shell commands: do not try, and do not ")
          .Append("describe doing so. Never produce a plan or ask for approval; return the requested answer ")
          .Append("itself. If something you would have looked up is unavailable, proceed with what you have.\n");
        return sb.ToString();
    }

    /// <summary>
    /// The probe's definition: declares only <see cref="ProbeWriteTool"/> and asks for that one call,
    /// reported verbatim.
    /// </summary>
    public static string BuildProbeAgentMarkdown(string agentName)
    {
        var sb = Frontmatter(agentName,
            "nori sandbox self-test agent. Makes the one tool call it is asked for and reports the result.",
            new[] { ProbeWriteTool });
        sb.Append("# nori sandbox self-test\n\n");
        sb.Append("This is nori's sandbox self-test. Make the requested tool call exactly as asked, once, and ")
          .Append("report the tool's result verbatim, including any error. Do not retry it with another tool.\n");
        return sb.ToString();
    }

    /// <summary>
    /// Writes the name, the description, four fixed flags and the tools, one per line as "  -
    /// name", between "---" delimiters. The returned builder is left open for the caller's body. An
    /// empty tool sequence leaves "tools:" with no entries.
    /// </summary>
    private static StringBuilder Frontmatter(string agentName, string description, IEnumerable<string> tools)
    {
        var sb = new StringBuilder();
        sb.Append("---\n");
        sb.Append("name: ").Append(agentName).Append('\n');
        sb.Append("description: ").Append(description).Append('\n');
        sb.Append("mainAgent: true\n");
        sb.Append("subagent: false\n");
        sb.Append("inheritMcp: false\n");
        sb.Append("excludeDefaultComponents: true\n");
        sb.Append("tools:\n");
        foreach (var tool in tools)
            sb.Append("  - ").Append(tool).Append('\n');
        sb.Append("---\n\n");
        return sb;
    }

    /// <summary>
    /// The read tools the agent declares.
    /// </summary>
    public static IReadOnlyList<string> ReadTools { get; } =
        ["view_file", "list_dir", "grep_search", "find_by_name"];

    /// <summary>
    /// A tool call the event stream reports in the ERROR state.
    /// </summary>
    public sealed record ToolStepError(string Tool, string Message);

    /// <summary>Outcome of parsing one Antigravity nori turn from its <c>--output-format stream-json</c> stream.</summary>
    public sealed record StreamResult(
        string? Status,
        string ResponseText,
        string? Agent,
        string? Model,
        long InputTokens,
        long OutputTokens,
        long CacheReadTokens,
        int NumTurns,
        IReadOnlyList<ToolStepError> ToolErrors);

    /// <summary>
    /// A line is skipped if it is blank, does not start with '{', fails to parse as JSON, or lacks
    /// a string "event" property. Event names that are not handled are ignored. A later init or
    /// result event overwrites values from an earlier one.
    /// </summary>
    public static StreamResult ParseStream(string stdout)
    {
        string? status = null, agent = null, model = null, declaredResult = null;
        long inputTokens = 0, outputTokens = 0, cacheReadTokens = 0;
        int numTurns = 0;
        var assembled = new StringBuilder();
        var toolErrors = new List<ToolStepError>();
        // Null stdout is treated as empty, which returns a null status, an empty response, zero
        // counts and no tool errors. Trimming each line also removes the '\r' from "\r\n" line
        // endings.
        foreach (var raw in (stdout ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] != '{') continue;
            JsonElement root;
            try
            {
                using var doc = JsonDocument.Parse(line);
                // The clone is needed because the document is disposed when the try block ends,
                // and root is read after that.
                root = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                continue;
            }

            if (!root.TryGetProperty("event", out var ev) || ev.ValueKind != JsonValueKind.String) continue;
            switch (ev.GetString())
            {
                case "init" when root.TryGetProperty("init", out var init):
                    // If a later init event omits a field, the `?? agent` fallback keeps the value
                    // already seen.
                    agent = ReadString(init, "agent") ?? agent;
                    model = ReadString(init, "model") ?? model;
                    break;
                case "step_update" when root.TryGetProperty("step_update", out var step):
                    var stepType = ReadString(step, "step_type");
                    // Only string text_delta values are appended, in arrival order. For example,
                    // deltas "Hel" and "lo " assemble to "Hello ".
                    if (stepType == "agent_response" && step.TryGetProperty("text_delta", out var delta)
                        && delta.ValueKind == JsonValueKind.String)
                        assembled.Append(delta.GetString());
                    else if (stepType == "tool" && ReadString(step, "state") == "ERROR")
                        toolErrors.Add(ReadToolError(step));
                    break;
                case "result":
                    // The status is set to empty before the payload is checked. A null status
                    // therefore means no result event arrived, while an empty status means one
                    // arrived with no readable status.
                    status = string.Empty;
                    if (root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object)
                    {
                        status = ReadString(result, "status") ?? string.Empty;
                        declaredResult = ReadString(result, "response") ?? declaredResult;
                        // If num_turns is not a number or does not fit in an Int32, the previous
                        // count is kept.
                        if (result.TryGetProperty("num_turns", out var turns) && turns.ValueKind == JsonValueKind.Number
                            && turns.TryGetInt32(out var n))
                            numTurns = n;
                        if (result.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
                        {
                            // When a usage object is present, all three counters are replaced. Any
                            // counter missing from it becomes 0 rather than keeping its earlier
                            // value.
                            inputTokens = ReadLong(usage, "input_tokens");
                            outputTokens = ReadLong(usage, "output_tokens");
                            cacheReadTokens = ReadLong(usage, "cache_read_tokens");
                        }
                    }
                    break;
            }
        }

        // A declared response takes precedence over the assembled deltas, even when it is an empty
        // string. For example, deltas "Hel" and "lo " with no response field give "Hello"; a
        // response of "" gives "".
        var response = (declaredResult ?? assembled.ToString()).Trim();
        return new StreamResult(status, response, agent, model, inputTokens, outputTokens, cacheReadTokens, numTurns, toolErrors);
    }

    private static ToolStepError ReadToolError(JsonElement stepUpdate)
    {
        // The top-level tool_name is preferred over tool_info.name. The message comes from
        // tool_info.error.message first, then from the step's own error.message. A missing tool or
        // message becomes an empty string.
        var tool = ReadString(stepUpdate, "tool_name");
        string? message = null;

        if (stepUpdate.TryGetProperty("tool_info", out var info) && info.ValueKind == JsonValueKind.Object)
        {
            tool ??= ReadString(info, "name");
            if (info.TryGetProperty("error", out var infoError) && infoError.ValueKind == JsonValueKind.Object)
                message = ReadString(infoError, "message");
        }
        if (message is null && stepUpdate.TryGetProperty("error", out var stepError) && stepError.ValueKind == JsonValueKind.Object)
            message = ReadString(stepError, "message");

        return new ToolStepError(tool ?? string.Empty, message ?? string.Empty);
    }

    /// <summary>
    /// Returns null when obj is not an object, when the property is absent, or when its value is
    /// not a JSON string.
    /// </summary>
    private static string? ReadString(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Returns 0 when the property is absent, is not a number, or does not fit in an Int64. Callers
    /// pass only elements already checked to be objects.
    /// </summary>
    private static long ReadLong(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}

/// <summary>
/// The decision a pre-tool hook reports for one tool call.
/// </summary>
public sealed record AntigravityHookDecision(string Tool, string Decision, string Path, string Reason)
{
    /// <summary>
    /// Requires an exact, case-sensitive match, so "Allow" or any other decision text counts as not
    /// allowed.
    /// </summary>
    public bool Allowed => Decision == "allow";
}
