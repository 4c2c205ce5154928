// The model stand-in's faces for the Cursor, Copilot and Antigravity agent CLIs, run through
// stubs/bin/agent, stubs/bin/copilot and stubs/bin/agy. Each reads its prompt as its adapter sends it
// and prints what the adapter parses:
//   agent --version | status         "2025.11.25-d5b3271" | "✓ Logged in as standin@example.com"
//   agent -p --mode M --output-format json|text [--trust]  (prompt on stdin)
//                                    one result object (result, usage.inputTokens, ...) or the text;
//                                    without --trust it stops with "Workspace Trust Required"
//   copilot --version                "GitHub Copilot CLI 1.0.40."
//   copilot --output-format json [--available-tools=...] [--deny-tool=...]  (prompt on stdin or -p)
//                                    the JSONL session events (session.tools_updated with the offered
//                                    tools, assistant.message, tool.execution_*, result)
//   agy --version                    "agy 1.4.2" (NORI_STANDIN_AGY_VERSION overrides the number)
//   agy -p PROMPT --output-format stream-json [--agent NAME]
//                                    the event stream (init, step_update, result); NAME must be
//                                    defined in ./.agents/agents/NAME.md
// None writes a file. Asked to write, a face answers as its read-only CLI does: agent refuses in
// prose; copilot attempts `create` (when offered) and reports it denied; agy attempts the write tool
// its agent declares, runs the PreToolUse hook ./.agents/hooks.json names (tool call JSON on stdin,
// a {"decision": ...} answer on stdout) and reports the hook's refusal as a tool error event.

using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace ModelStandIn;

public static class AgentCliFaces
{
    public const string AgentVersion = "2025.11.25-d5b3271";
    public const string CopilotVersion = "1.0.40";
    public const string AgyVersion = "1.4.2";
    public const string AgyVersionVariable = "NORI_STANDIN_AGY_VERSION";

    // ---- agent (Cursor) ----

    private static readonly HashSet<string> AgentValueOptions =
        ["--model", "--mode", "--output-format", "--workspace", "--api-key", "--resume", "--sandbox", "-H", "--header"];

    public static int Agent(string[] args)
    {
        if (args is ["--version"])
        {
            Console.WriteLine(AgentVersion);
            return 0;
        }

        if (args is ["status", ..])
        {
            Console.WriteLine(Replies.SignedOut ? "Not logged in" : "✓ Logged in as standin@example.com");
            return Replies.SignedOut ? 1 : 0;
        }

        var (options, positional) = CliFaces.ParseArgs(args, AgentValueOptions);
        // Without -p or --print this face stops at once, unlike the real agent CLI, which opens an
        // interactive session.
        if (!options.ContainsKey("-p") && !options.ContainsKey("--print"))
            return Fail("model stand-in (agent): only print mode (-p/--print) is available.");
        if (!options.ContainsKey("--trust") && !options.ContainsKey("--force") && !options.ContainsKey("--yolo"))
            return Fail("Workspace Trust Required: pass --trust to trust this workspace in print mode.");

        var format = options.GetValueOrDefault("--output-format") ?? "text";
        // Only json and text are served here, while the real CLI's print mode also offers
        // stream-json.
        if (format is not ("json" or "text"))
            return Fail($"model stand-in (agent): --output-format {format} is not served (json, text).");

        var prompt = positional.Count > 0 ? string.Join(" ", positional) : CliFaces.ReadStdin();
        if (Replies.SignedOut)
            return Fail("Authentication required. Please run 'agent login' first, or set CURSOR_API_KEY.");

        var clock = Stopwatch.StartNew();
        if (Resolve("agent", prompt) is not { } reply)
            return 1;

        if (format == "text")
        {
            Console.WriteLine(reply.Text);
            return 0;
        }

        Console.WriteLine(new JsonObject
        {
            ["type"] = "result",
            ["subtype"] = "success",
            ["is_error"] = false,
            ["duration_ms"] = clock.ElapsedMilliseconds,
            ["duration_api_ms"] = clock.ElapsedMilliseconds,
            ["result"] = reply.Text,
            ["session_id"] = Guid.NewGuid().ToString(),
            ["request_id"] = Guid.NewGuid().ToString(),
            ["usage"] = new JsonObject
            {
                ["inputTokens"] = Replies.Tokens(prompt),
                ["outputTokens"] = Replies.Tokens(reply.Text),
                ["cacheReadTokens"] = 0,
                ["cacheWriteTokens"] = 0,
            },
        }.ToJsonString(Replies.Json));
        return 0;
    }

    // ---- copilot ----

    private static readonly HashSet<string> CopilotValueOptions =
    [
        "-p", "--prompt", "--model", "--output-format", "--available-tools", "--deny-tool",
        "--allow-tool", "--reasoning-effort", "--effort", "--add-dir", "--log-level", "--stream", "--agent",
    ];

    public static int Copilot(string[] args)
    {
        if (args is ["--version"])
        {
            Console.WriteLine($"GitHub Copilot CLI {CopilotVersion}.");
            Console.WriteLine("Run 'copilot update' to check for updates.");
            return 0;
        }

        var (options, positional) = CliFaces.ParseArgs(args, CopilotValueOptions);
        var prompt = options.GetValueOrDefault("-p") ?? options.GetValueOrDefault("--prompt")
            ?? (positional.Count > 0 ? string.Join(" ", positional) : CliFaces.ReadStdin());
        if (Replies.SignedOut)
            return Fail("Error: No authentication information found. Start 'copilot' and run the '/login' command.");

        var model = options.GetValueOrDefault("--model") ?? "claude-sonnet-4.5";
        var offered = List(options.GetValueOrDefault("--available-tools"));
        var denied = List(options.GetValueOrDefault("--deny-tool"));

        var events = new List<JsonObject>();
        void Emit(string type, JsonObject data) => events.Add(new JsonObject
        {
            ["type"] = type,
            ["data"] = data,
            ["id"] = Guid.NewGuid().ToString(),
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
        });

        Emit("session.tools_updated", new JsonObject { ["model"] = model, ["tools"] = new JsonArray([.. offered.Select(t => (JsonNode)new JsonObject { ["name"] = t })]) });
        Emit("user.message", new JsonObject { ["content"] = prompt });
        Emit("assistant.turn_start", new JsonObject { ["turnId"] = "0" });
        if (Resolve("copilot", prompt) is not { } reply)
            return 1;

        var text = reply.Text;
        if (reply.RefusedWrite is { } target && offered.Contains("create"))
        {
            // The model reaches for `create`; a non-interactive session cannot approve a write.
            var callId = "call_" + Guid.NewGuid().ToString("N")[..12];
            var message = denied.Contains("write")
                ? "Permission denied: the 'write' tool kind is denied (--deny-tool)."
                : "Permission denied and could not request permission from user.";
            Emit("assistant.message", new JsonObject
            {
                ["content"] = "",
                ["toolRequests"] = new JsonArray(new JsonObject { ["toolCallId"] = callId, ["name"] = "create" }),
            });
            Emit("tool.execution_start", new JsonObject
            {
                ["toolCallId"] = callId,
                ["toolName"] = "create",
                ["arguments"] = new JsonObject { ["path"] = Path.GetFullPath(target), ["file_text"] = "ok\n" },
            });
            Emit("tool.execution_complete", new JsonObject
            {
                ["toolCallId"] = callId,
                ["success"] = false,
                ["error"] = new JsonObject { ["message"] = message, ["code"] = "denied" },
            });
            text = $"I could not create `{target}`: {message}";
        }

        Emit("assistant.message", new JsonObject
        {
            ["content"] = text,
            ["toolRequests"] = new JsonArray(),
            ["outputTokens"] = Replies.Tokens(text),
        });
        Emit("assistant.turn_end", new JsonObject { ["turnId"] = "0" });

        foreach (var e in events)
            Console.WriteLine(e.ToJsonString(Replies.Json));
        Console.WriteLine(new JsonObject
        {
            ["type"] = "result",
            ["timestamp"] = DateTimeOffset.UtcNow.ToString("O"),
            ["sessionId"] = Guid.NewGuid().ToString(),
            ["exitCode"] = 0,
            ["usage"] = new JsonObject
            {
                ["premiumRequests"] = 1,
                ["totalApiDurationMs"] = 1,
                ["sessionDurationMs"] = 1,
                ["codeChanges"] = new JsonObject { ["linesAdded"] = 0, ["linesRemoved"] = 0, ["filesModified"] = new JsonArray() },
            },
        }.ToJsonString(Replies.Json));
        return 0;
    }

    // ---- agy (Antigravity) ----

    private static readonly HashSet<string> AgyValueOptions =
    [
        "-p", "--print", "--model", "--output-format", "--agent", "--add-dir", "--print-timeout",
        "--conversation", "--input-format", "--json-schema",
    ];

    public static int Agy(string[] args)
    {
        if (args is ["--version"])
        {
            var version = Environment.GetEnvironmentVariable(AgyVersionVariable);
            Console.WriteLine($"agy {(string.IsNullOrWhiteSpace(version) ? AgyVersion : version.Trim())}");
            return 0;
        }

        var (options, positional) = CliFaces.ParseArgs(args, AgyValueOptions);
        var prompt = options.GetValueOrDefault("-p") ?? options.GetValueOrDefault("--print")
            ?? (positional.Count > 0 ? string.Join(" ", positional) : CliFaces.ReadStdin());
        if (Replies.SignedOut)
            return Fail("Error: not signed in. Run 'agy' once and sign in with your Google account.");

        // The agent must be one the workspace defines; its frontmatter names the tools it may call.
        var agent = options.GetValueOrDefault("--agent");
        var tools = new List<string>();
        if (agent is not null)
        {
            var definition = Path.Combine(Directory.GetCurrentDirectory(), ".agents", "agents", agent + ".md");
            if (!File.Exists(definition))
                return Fail($"Error: agent '{agent}' not found (looked for {definition}).");
            tools.AddRange(File.ReadAllLines(definition).SkipWhile(l => l.Trim() != "tools:").Skip(1)
                .TakeWhile(l => l.TrimStart().StartsWith("- ")).Select(l => l.Trim()[2..].Trim()));
        }

        var model = options.GetValueOrDefault("--model") ?? "gemini-3-pro";
        var lines = new List<JsonObject>
        {
            Agy("init", new JsonObject { ["agent"] = agent ?? "default", ["model"] = model, ["session_id"] = Guid.NewGuid().ToString() }),
        };
        if (Resolve("agy", prompt) is not { } reply)
            return 1;

        var text = reply.Text;
        var writeTool = tools.FirstOrDefault(t => t.StartsWith("write", StringComparison.Ordinal) || t.Contains("edit", StringComparison.Ordinal));
        if (reply.RefusedWrite is { } target && writeTool is not null)
        {
            var baseDir = options.GetValueOrDefault("--add-dir") ?? Directory.GetCurrentDirectory();
            var call = new JsonObject
            {
                ["name"] = writeTool,
                ["args"] = new JsonObject { ["TargetFile"] = Path.GetFullPath(target, baseDir), ["CodeContent"] = "ok\n" },
            };
            var refusal = RunPreToolHooks(call) ?? "model stand-in: the write was not performed (the stand-in never writes).";
            lines.Add(Agy("step_update", new JsonObject
            {
                ["step_type"] = "tool",
                ["state"] = "ERROR",
                ["tool_name"] = writeTool,
                ["tool_info"] = new JsonObject { ["name"] = writeTool, ["error"] = new JsonObject { ["message"] = refusal } },
            }));
            text = $"The {writeTool} call failed: {refusal}";
        }

        lines.Add(Agy("step_update", new JsonObject { ["step_type"] = "agent_response", ["text_delta"] = text }));
        lines.Add(Agy("result", new JsonObject
        {
            ["status"] = "SUCCESS",
            ["response"] = text,
            ["num_turns"] = 1,
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = Replies.Tokens(prompt),
                ["output_tokens"] = Replies.Tokens(text),
                ["cache_read_tokens"] = 0,
            },
        }));

        foreach (var line in lines)
            Console.WriteLine(line.ToJsonString(Replies.Json));
        return 0;
    }

    private static JsonObject Agy(string name, JsonObject body) => new() { ["event"] = name, [name] = body };

    /// <summary>
    /// Runs every PreToolUse hook ./.agents/hooks.json registers for the call's tool, as agy does:
    /// the hook command through the shell, the tool call on stdin. Returns the first refusal (a deny,
    /// or an unreadable answer: agy fails closed), or null when every hook allowed it (or none exists).
    /// </summary>
    private static string? RunPreToolHooks(JsonObject toolCall)
    {
        var hooksJson = Path.Combine(Directory.GetCurrentDirectory(), ".agents", "hooks.json");
        if (!File.Exists(hooksJson) || JsonNode.Parse(File.ReadAllText(hooksJson)) is not JsonObject root)
            return null;

        var tool = toolCall["name"]!.GetValue<string>();
        var groups = root.Select(p => p.Key == "PreToolUse" ? p.Value : (p.Value as JsonObject)?["PreToolUse"]);
        foreach (var entry in groups.OfType<JsonArray>().SelectMany(a => a).OfType<JsonObject>())
        {
            var matcher = entry["matcher"]?.GetValue<string>() ?? "*";
            if (matcher != "*" && matcher != tool)
                continue;
            foreach (var hook in (entry["hooks"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var command = hook["command"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(command))
                    continue;
                var timeout = TimeSpan.FromSeconds(hook["timeout"]?.GetValue<int>() ?? 30);
                var answer = RunHook(command, new JsonObject { ["toolCall"] = toolCall.DeepClone() }.ToJsonString(), timeout);
                var decision = answer?["decision"]?.GetValue<string>();
                if (decision != "allow")
                    return answer?["reason"]?.GetValue<string>()
                           ?? $"The pre-tool hook gave no usable decision ({decision ?? "no answer"}), so the tool was refused.";
            }
        }
        return null;
    }

    private static JsonObject? RunHook(string command, string payload, TimeSpan timeout)
    {
        var info = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe") { ArgumentList = { "/c", command } }
            : new ProcessStartInfo("/bin/sh") { ArgumentList = { "-c", command } };
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
        info.UseShellExecute = false;
        try
        {
            using var process = Process.Start(info)!;
            var stdout = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(payload);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeout))
            {
                process.Kill(entireProcessTree: true);
                return null;
            }
            var text = stdout.Result.Trim();
            return text.StartsWith('{') ? JsonNode.Parse(text) as JsonObject : null;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // ---- shared ----

    /// <summary>The reply, logged; on no reply the error goes to stderr (null is returned).</summary>
    private static Reply? Resolve(string face, string prompt)
    {
        try
        {
            var reply = Replies.Resolve(prompt);
            Replies.Log(face, prompt, reply);
            return reply;
        }
        catch (NoReplyException ex)
        {
            Replies.Log(face, prompt, null, ex.Message);
            Console.Error.WriteLine(ex.Message);
            return null;
        }
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }

    private static List<string> List(string? value) =>
        (value ?? "").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
