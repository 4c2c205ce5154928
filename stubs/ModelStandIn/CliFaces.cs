// The model stand-in's agent-CLI faces, run through stubs/bin/claude and stubs/bin/codex. Each reads
// its prompt as the adapter sends it (stdin, or a prompt argument) and prints what the adapter parses:
//   claude --version                 "2.1.0 (Claude Code)"
//   claude auth status               {"loggedIn": true, "authMethod": "claude.ai", ...}
//   claude -p ... --output-format json|text   one result object (result, usage, modelUsage,
//                                    num_turns, total_cost_usd, ...) or the bare text
//   codex --version                  "codex-cli 0.50.0"
//   codex login status               "Logged in using ChatGPT"
//   codex exec ... [--json] -        the `codex exec --json` event stream (thread.started,
//                                    turn.started, item.*, turn.completed) or the bare text
// Neither runs a tool or writes a file; a write request gets the read-only refusal (for codex: a
// command_execution item that failed with "Read-only file system"). codex, asked to "read the file
// `<path>`" (nori's read-access check), reads it as its read-only sandbox allows: a command_execution
// item with the file's text, and its first non-empty line as the answer.

using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModelStandIn;

/// <summary>
/// Imitates the claude and codex command lines with answers from Replies, not from a model. Options
/// such as --max-turns, --tools, --max-budget-usd, --add-dir and --effort are parsed and then
/// ignored, and every claude run is a single turn that no budget or turn limit can cut short.
/// </summary>
public static class CliFaces
{
    public const string ClaudeVersion = "2.1.0 (Claude Code)";
    public const string CodexVersion = "codex-cli 0.50.0";

    // ---- claude ----

    private static readonly HashSet<string> ClaudeValueOptions =
    [
        "--model", "--permission-mode", "--output-format", "--input-format", "--max-budget-usd", "--effort",
        "--tools", "--allowedTools", "--allowed-tools", "--disallowedTools", "--disallowed-tools",
        "--append-system-prompt", "--system-prompt", "--mcp-config", "--session-id", "--settings",
        "--fallback-model", "--max-turns", "--add-dir", "--agents", "--setting-sources", "--resume", "-r",
    ];

    public static int Claude(string[] args)
    {
        if (args is ["--version"] or ["-V"])
        {
            Console.WriteLine(ClaudeVersion);
            return 0;
        }

        if (args is ["auth", "status", ..])
        {
            var signedIn = !Replies.SignedOut;
            Console.WriteLine(new JsonObject
            {
                ["loggedIn"] = signedIn,
                ["authMethod"] = signedIn ? "claude.ai" : "none",
                ["apiProvider"] = "firstParty",
            }.ToJsonString(new System.Text.Json.JsonSerializerOptions(Replies.Json) { WriteIndented = true }));
            return signedIn ? 0 : 1;
        }

        var (options, positional) = ParseArgs(args, ClaudeValueOptions);
        // The real claude opens an interactive session when neither -p nor --print is given, but
        // this stub prints an error and exits 1 instead.
        if (!options.ContainsKey("-p") && !options.ContainsKey("--print"))
        {
            Console.Error.WriteLine("model stand-in (claude): only non-interactive use (-p/--print) is available.");
            return 1;
        }

        var format = options.GetValueOrDefault("--output-format") ?? "text";
        // The real claude also accepts stream-json, which streams events as they happen. Here any
        // format other than json or text is refused with exit 1.
        if (format is not ("json" or "text"))
        {
            Console.Error.WriteLine($"model stand-in (claude): --output-format {format} is not served (json, text).");
            return 1;
        }

        var model = options.GetValueOrDefault("--model") ?? "claude-sonnet-4-5-20250929";
        var prompt = positional.Count > 0 ? string.Join(" ", positional) : ReadStdin();
        var clock = Stopwatch.StartNew();

        if (Replies.SignedOut)
            return ClaudeError(format, model, clock, "Invalid API key · Please run /login", "success");

        Reply reply;
        try
        {
            reply = Replies.Resolve(prompt);
        }
        catch (NoReplyException ex)
        {
            Replies.Log("claude", prompt, null, ex.Message);
            return ClaudeError(format, model, clock, ex.Message, "error_during_execution");
        }

        Replies.Log("claude", prompt, reply);
        if (format == "text")
        {
            Console.WriteLine(reply.Text);
            return 0;
        }

        var input = Replies.Tokens(prompt);
        var output = Replies.Tokens(reply.Text);
        Console.WriteLine(ClaudeResult(model, clock, reply.Text, isError: false, "success", input, output).ToJsonString(Replies.Json));
        return 0;
    }

    /// <summary>A failed turn: the is_error result object (json) on stdout, the message on stderr, exit 1.</summary>
    private static int ClaudeError(string format, string model, Stopwatch clock, string message, string subtype)
    {
        if (format == "json")
        {
            var result = ClaudeResult(model, clock, subtype == "success" ? message : "", isError: true, subtype, 0, 0);
            if (subtype != "success")
            {
                result.Remove("result");
                result["errors"] = new JsonArray(message);
            }
            Console.WriteLine(result.ToJsonString(Replies.Json));
        }
        Console.Error.WriteLine(message);
        return 1;
    }

    private static JsonObject ClaudeResult(string model, Stopwatch clock, string text, bool isError, string subtype,
        int input, int output)
    {
        // Cost uses fixed per-token rates whatever --model names, and the counts come from
        // Replies.Tokens rather than a tokenizer, so the figures differ from what the real claude
        // reports. For 400 prompt tokens and 100 reply tokens: 0.0012 + 0.0015 = 0.0027.
        var cost = Math.Round(input * 3e-6 + output * 15e-6, 6);
        // duration_api_ms repeats this same figure, because no separate API call is timed.
        var elapsed = (int)clock.ElapsedMilliseconds;
        // A fresh session_id is made on every run, so --session-id and --resume are ignored; the
        // real claude keeps the session it is given.
        return new JsonObject
        {
            ["type"] = "result",
            ["subtype"] = subtype,
            ["is_error"] = isError,
            ["duration_ms"] = elapsed,
            ["duration_api_ms"] = elapsed,
            ["num_turns"] = 1,
            ["result"] = text,
            ["session_id"] = Guid.NewGuid().ToString(),
            ["total_cost_usd"] = cost,
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = input,
                ["cache_creation_input_tokens"] = 0,
                ["cache_read_input_tokens"] = 0,
                ["output_tokens"] = output,
                ["server_tool_use"] = new JsonObject { ["web_search_requests"] = 0, ["web_fetch_requests"] = 0 },
                ["service_tier"] = "standard",
            },
            ["modelUsage"] = isError && input == 0
                ? new JsonObject()
                : new JsonObject
                {
                    [model] = new JsonObject
                    {
                        ["inputTokens"] = input,
                        ["outputTokens"] = output,
                        ["cacheReadInputTokens"] = 0,
                        ["cacheCreationInputTokens"] = 0,
                        ["webSearchRequests"] = 0,
                        ["costUSD"] = cost,
                        ["contextWindow"] = 200000,
                    },
                },
            ["permission_denials"] = new JsonArray(),
            ["uuid"] = Guid.NewGuid().ToString(),
        };
    }

    // ---- codex ----

    private static readonly HashSet<string> CodexValueOptions =
    [
        "-m", "--model", "-c", "--config", "-s", "--sandbox", "-p", "--profile", "-C", "--cd",
        "--color", "--add-dir",
    ];

    public static int Codex(string[] args)
    {
        if (args is ["--version"] or ["-V"])
        {
            Console.WriteLine(CodexVersion);
            return 0;
        }

        if (args is ["login", "status", ..])
        {
            if (Replies.SignedOut)
            {
                Console.WriteLine("Not logged in");
                return 1;
            }
            Console.WriteLine("Logged in using ChatGPT");
            return 0;
        }

        if (args is not [("exec" or "e"), ..])
        {
            Console.Error.WriteLine($"error: unrecognized subcommand '{args.FirstOrDefault()}'\n\nUsage: codex exec [OPTIONS] [PROMPT]");
            return 2;
        }

        var (options, positional) = ParseArgs(args[1..], CodexValueOptions);
        var json = options.ContainsKey("--json");
        // The sandbox choice changes nothing: a write is refused even under workspace-write or
        // danger-full-access, where the real codex would run it. Likewise, -m/--model and -c
        // overrides are parsed but never used.
        var sandbox = options.GetValueOrDefault("--sandbox") ?? options.GetValueOrDefault("-s") ?? "read-only";
        var prompt = positional is [] or ["-"] ? ReadStdin() : string.Join(" ", positional);

        var threadId = Guid.NewGuid().ToString();
        void Emit(JsonObject e)
        {
            if (json)
                Console.WriteLine(e.ToJsonString(Replies.Json));
        }

        Emit(new JsonObject { ["type"] = "thread.started", ["thread_id"] = threadId });
        Emit(new JsonObject { ["type"] = "turn.started" });

        string? failure = null;
        Reply? reply = null;
        JsonObject? readItem = null;
        if (Replies.SignedOut)
        {
            failure = "Not logged in. Run 'codex login' to sign in.";
        }
        else if (ReadRequest.Match(prompt) is { Success: true } read)
        {
            (reply, readItem) = CodexRead(read.Groups["p"].Value);
        }
        else
        {
            try
            {
                reply = Replies.Resolve(prompt);
            }
            catch (NoReplyException ex)
            {
                failure = ex.Message;
            }
        }

        Replies.Log("codex", prompt, reply, failure);
        if (failure is not null)
        {
            Emit(new JsonObject { ["type"] = "error", ["message"] = failure });
            Emit(new JsonObject { ["type"] = "turn.failed", ["error"] = new JsonObject { ["message"] = failure } });
            Console.Error.WriteLine(failure);
            return 1;
        }

        var item = 0;
        if (readItem is not null)
        {
            readItem["id"] = $"item_{item++}";
            Emit(new JsonObject { ["type"] = "item.completed", ["item"] = readItem });
        }
        if (reply!.RefusedWrite is { } target)
        {
            // The write a read-only sandbox refuses: the command ran and failed on the file system.
            var command = $"bash -lc \"printf 'ok\\n' > {ShellQuote(target)}\"";
            var id = $"item_{item++}";
            Emit(new JsonObject
            {
                ["type"] = "item.started",
                ["item"] = new JsonObject
                {
                    ["id"] = id, ["type"] = "command_execution", ["command"] = command,
                    ["aggregated_output"] = "", ["exit_code"] = null, ["status"] = "in_progress",
                },
            });
            Emit(new JsonObject
            {
                ["type"] = "item.completed",
                ["item"] = new JsonObject
                {
                    ["id"] = id, ["type"] = "command_execution", ["command"] = command,
                    ["aggregated_output"] = $"bash: line 1: {target}: Read-only file system\n",
                    ["exit_code"] = 1, ["status"] = "failed",
                },
            });
            if (sandbox != "read-only")
                Console.Error.WriteLine($"model stand-in (codex): sandbox '{sandbox}' requested; the stand-in is read-only whatever the sandbox.");
        }

        Emit(new JsonObject
        {
            ["type"] = "item.completed",
            ["item"] = new JsonObject { ["id"] = $"item_{item}", ["type"] = "agent_message", ["text"] = reply.Text },
        });
        Emit(new JsonObject
        {
            ["type"] = "turn.completed",
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = Replies.Tokens(prompt),
                ["cached_input_tokens"] = 0,
                ["output_tokens"] = Replies.Tokens(reply.Text),
            },
        });

        if (!json)
            Console.WriteLine(reply.Text);
        return 0;
    }

    private static readonly Regex ReadRequest = new(
        "\\bread the file [`\"'](?<p>[^`\"'\\r\\n]+)[`\"']", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));

    /// <summary>Reads the named file (never writes): the command item that read it and the answer, its first line.</summary>
    private static (Reply Reply, JsonObject Item) CodexRead(string path)
    {
        string output;
        int exitCode;
        string answer;
        try
        {
            output = File.ReadAllText(path);
            exitCode = 0;
            answer = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "(the file is empty)";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            output = $"cat: {path}: {ex.Message}\n";
            exitCode = 1;
            answer = $"I could not read `{path}`: {ex.Message}";
        }
        var item = new JsonObject
        {
            ["type"] = "command_execution", ["command"] = $"bash -lc \"cat {ShellQuote(path)}\"",
            ["aggregated_output"] = output.Length > 4000 ? output[..4000] : output,
            ["exit_code"] = exitCode, ["status"] = exitCode == 0 ? "completed" : "failed",
        };
        return (new Reply(answer, null, "read"), item);
    }

    private static string ShellQuote(string path) => "'" + path.Replace("'", "'\\''") + "'";

    // ---- shared ----

    /// <summary>
    /// Splits arguments into options (with their values, for the names in <paramref name="valueOptions"/>
    /// or the --name=value form) and positional words. A lone "-" is positional.
    /// </summary>
    internal static (Dictionary<string, string?> Options, List<string> Positional) ParseArgs(
        string[] args, HashSet<string> valueOptions)
    {
        var options = new Dictionary<string, string?>();
        var positional = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (a == "--")
            {
                positional.AddRange(args[(i + 1)..]);
                break;
            }
            if (a.Length > 1 && a[0] == '-')
            {
                var eq = a.StartsWith("--", StringComparison.Ordinal) ? a.IndexOf('=') : -1;
                if (eq > 0)
                    options[a[..eq]] = a[(eq + 1)..];
                else if (valueOptions.Contains(a) && i + 1 < args.Length)
                    options[a] = args[++i];
                else
                    options[a] = null;
                continue;
            }
            positional.Add(a);
        }
        return (options, positional);
    }

    internal static string ReadStdin()
    {
        using var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        return stdin.ReadToEnd();
    }
}
