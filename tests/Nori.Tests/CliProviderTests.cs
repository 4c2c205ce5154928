/*
 * Tests CLI-based model providers at two levels. The first is end to end through `exec`:
 * ProviderPreflight and TestConnection run with PATH set either to a stub directory or to an empty
 * temp directory. The second calls the adapters' static helpers directly. These helpers build
 * command lines, parse each CLI's output into a ChatResponse, and classify sign-in status, version
 * and usage-limit failures. Preflight envelopes list named steps (binary, version, auth), each
 * with an outcome. The parse tests check the text, token usage and AdditionalProperties entries
 * such as denied_tools, offered_tools, num_turns and attested_models.
 */
using System.Text.Json;
using Calsatix.Nori.Cli;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Core.Cli;
using Calsatix.Nori.Cli.Core.Preflight;
using Calsatix.Nori.Cli.Core.Sandbox;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calsatix.Nori.Tests;

public class CliProviderTests
{
    /// <summary>
    /// PATH is replaced rather than extended, so only the given directory is searched for binaries;
    /// the other pairs are added to the environment. rawModel is spliced in unquoted, so callers
    /// pass JSON text. Each call runs in a fresh temp directory.
    /// </summary>
    private static Task<NoriProcess.Result> Exec(string type, string rawModel, string path, params (string, string)[] env)
    {
        var environment = env.ToDictionary(e => e.Item1, e => e.Item2);
        environment["PATH"] = path;
        return NoriProcess.RunAsync(NoriProcess.TempDir(),
            ["exec", "--scope-json", "{\"Type\":\"" + type + "\",\"RawModel\":" + rawModel + "}"], environment: environment);
    }

    /// <summary>
    /// Returns the outcome of the first step with that name; First throws if the envelope has no
    /// such step.
    /// </summary>
    private static string Step(JsonElement envelope, string name) => envelope.GetProperty("steps").EnumerateArray()
        .First(s => s.GetProperty("step").GetString() == name).GetProperty("outcome").GetString()!;

    /// <summary>
    /// The claude, openai (connectionType CLI) and cursor rows report auth "Ok"; the copilot and
    /// antigravity rows report "Unknown". Preflight still counts as ok in both cases, since the
    /// test asserts "ok" true for every row.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"claude\",\"modelId\":\"sonnet\"}", "Ok")]
    [InlineData("{\"type\":\"openai\",\"connectionType\":\"CLI\",\"modelId\":\"gpt-5-codex\"}", "Ok")]
    [InlineData("{\"type\":\"cursor\",\"modelId\":\"auto\"}", "Ok")]
    [InlineData("{\"type\":\"copilot\",\"modelId\":\"claude-sonnet-4.5\"}", "Unknown")]
    [InlineData("{\"type\":\"antigravity\"}", "Unknown")]
    public async Task A_CLI_provider_on_the_path_passes_the_preflight_and_the_connection_test(string rawModel, string auth)
    {
        var preflight = await Exec("ProviderPreflight", rawModel, StandIn.PathWithStubs);
        var envelope = NoriProcess.Envelope(preflight.Stdout);
        Assert.True(envelope.GetProperty("ok").GetBoolean(), preflight.Stdout);
        Assert.Equal(("Ok", "Ok", auth), (Step(envelope, "binary"), Step(envelope, "version"), Step(envelope, "auth")));
        Assert.Equal(0, preflight.ExitCode);

        var test = await Exec("TestConnection", rawModel, StandIn.PathWithStubs);
        Assert.True(NoriProcess.Envelope(test.Stdout).GetProperty("success").GetBoolean(), test.Stdout);
    }

    [Fact]
    public async Task A_CLI_that_is_not_on_the_path_fails_the_binary_step_with_its_remedy()
    {
        // The empty temp directory as PATH means no binary resolves. The binary step fails, while
        // version and auth are reported as Unknown rather than Failed. The message names the
        // 'agent' binary looked up for cursor, the remedy points at Model.CliBinaryPath, and the
        // exit code is 1.
        var result = await Exec("ProviderPreflight", "{\"type\":\"cursor\"}", NoriProcess.TempDir());

        var envelope = NoriProcess.Envelope(result.Stdout);
        Assert.False(envelope.GetProperty("ok").GetBoolean());
        Assert.Equal(("Failed", "Unknown", "Unknown"), (Step(envelope, "binary"), Step(envelope, "version"), Step(envelope, "auth")));
        Assert.Contains("'agent' CLI was not found", envelope.GetProperty("message").GetString());
        Assert.Contains("Model.CliBinaryPath", envelope.GetProperty("remedy").GetString());
        Assert.Equal(1, result.ExitCode);
    }

    /// <summary>
    /// Rows are cli, exit code, stdout, stderr and expected status. Recognized signed-in text gives
    /// Ok and signed-out text gives Failed. Unrecognized or empty output gives Unknown even with
    /// exit 0. For codex, exit 2 with an unrecognized-subcommand stderr stays Unknown, but exit 1
    /// with "token expired" is Failed.
    /// </summary>
    public static TheoryData<string, int, string, string, ProviderPreflightStatus> StatusOutputs => new()
    {
        { "claude", 0, "{\"loggedIn\": true, \"authMethod\": \"claude.ai\"}", "", ProviderPreflightStatus.Ok },
        { "claude", 1, "{\"loggedIn\": false}", "", ProviderPreflightStatus.Failed },
        { "claude", 1, "Not logged in · Please run /login", "", ProviderPreflightStatus.Failed },
        { "claude", 0, "something else", "", ProviderPreflightStatus.Unknown },
        { "claude", -1, "", "", ProviderPreflightStatus.Unknown },
        { "codex", 0, "Logged in using ChatGPT", "", ProviderPreflightStatus.Ok },
        { "codex", 1, "Not logged in", "", ProviderPreflightStatus.Failed },
        { "codex", 2, "", "error: unrecognized subcommand 'status'", ProviderPreflightStatus.Unknown },
        { "codex", 1, "", "token expired", ProviderPreflightStatus.Failed },
        { "cursor", 0, "✓ Logged in as a@b.c", "", ProviderPreflightStatus.Ok },
        { "cursor", 1, "Not logged in", "", ProviderPreflightStatus.Failed },
        { "cursor", 0, "", "", ProviderPreflightStatus.Unknown },
    };

    [Theory]
    [MemberData(nameof(StatusOutputs))]
    public void Sign_in_status_outputs_are_classified(string cli, int exit, string stdout, string stderr, ProviderPreflightStatus expected)
    {
        var result = exit < 0 ? null : new CliProcessProbeResult(exit, stdout, stderr); // -1: the probe could not run
        // Every cli other than claude and codex falls to the cursor classifier.
        var step = cli switch
        {
            "claude" => ProviderPreflight.ClassifyClaudeAuthStatus(result, "login"),
            "codex" => ProviderPreflight.ClassifyCodexLoginStatus(result, "login"),
            _ => ProviderPreflight.ClassifyCursorStatus(result, "login"),
        };
        Assert.Equal(expected, step.Status);
    }

    /// <summary>
    /// For antigravity, "agy 1.3.9" and bare "1.3" fail, while "agy 1.4.0" and "agy 1.10.2" pass.
    /// The 1.10.2 row shows the comparison is numeric, since as text "1.10" sorts before "1.4". A
    /// development build with no number passes, a claude version is not held to this floor, and a
    /// null version is Unknown.
    /// </summary>
    [Theory]
    [InlineData("antigravity", "agy 1.3.9", ProviderPreflightStatus.Failed)]
    [InlineData("antigravity", "1.3", ProviderPreflightStatus.Failed)]
    [InlineData("antigravity", "agy 1.4.0", ProviderPreflightStatus.Ok)]
    [InlineData("antigravity", "agy 1.10.2 (build 7f3a)", ProviderPreflightStatus.Ok)]
    [InlineData("antigravity", "agy (development build)", ProviderPreflightStatus.Ok)]
    [InlineData("claude", "1.0.3 (Claude Code)", ProviderPreflightStatus.Ok)]
    [InlineData("antigravity", null, ProviderPreflightStatus.Unknown)]
    public void The_agy_version_floor_judges_only_a_parsed_agy_release(string provider, string? version, ProviderPreflightStatus expected)
        => Assert.Equal(expected, ProviderPreflight.VersionStep(provider, "agy", version).Status);

    [Fact]
    public void Cursor_arguments_stay_read_only_and_headless()
    {
        // Defaults give ask mode, text output and both --force and --trust.
        Assert.Equal("-p --model auto --mode ask --output-format text --force --trust",
            CursorCliAdapter.BuildCursorArgs(new CursorCliConfig(), "auto", isSandboxProbe: false));
        // A configured Mode "agent" is still emitted as ask, Force/Trust false drop those flags,
        // and an empty model id omits --model.
        Assert.Equal("-p --mode ask --output-format json",
            CursorCliAdapter.BuildCursorArgs(new CursorCliConfig { Mode = "agent", OutputFormat = "json", Force = false, Trust = false }, "", false));
        // A sandbox probe switches the mode to plan.
        Assert.Equal("-p --mode plan --output-format json --force --trust",
            CursorCliAdapter.BuildCursorArgs(new CursorCliConfig { Mode = "ask" }, "", isSandboxProbe: true));
        // A model id holding a space and a flag throws ArgumentException instead of being
        // appended.
        Assert.Throws<ArgumentException>(() => CursorCliAdapter.BuildCursorArgs(new CursorCliConfig(), "auto --force", false));

        // CreatePrivateConfigDir returns a new directory with a copy of the shared
        // cli-config.json; the caller deletes it.
        var shared = NoriProcess.TempDir();
        File.WriteAllText(Path.Combine(shared, "cli-config.json"), "{\"model\":{\"modelId\":\"gpt-5\"}}");
        var dir = CursorCliAdapter.CreatePrivateConfigDir(shared, NullLogger.Instance)!;
        Assert.Equal("{\"model\":{\"modelId\":\"gpt-5\"}}", File.ReadAllText(Path.Combine(dir, "cli-config.json")));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void Copilot_arguments_always_deny_write_and_shell_and_its_model_ids_are_checked()
    {
        // The deny list always starts with write,shell; configured names are trimmed (" url "
        // becomes url), and "shell(rm)" adds nothing beyond shell. "HIGH" is lowercased, and the
        // available-tools list is fixed.
        var cfg = new CopilotCliConfig { DeniedTools = ["fetch", "shell(rm)", " url "], EffortLevel = "HIGH" };
        Assert.Equal("--model gpt-5 --reasoning-effort high --output-format json --no-ask-user " +
                     "--available-tools=view,grep,rg,glob,create,edit --deny-tool=write,shell,fetch,url",
            CopilotCliAdapter.BuildCopilotArgs(cfg, "gpt-5"));
        // An effort level of "ultra" is dropped entirely, leaving only the fixed deny list at the
        // end.
        Assert.EndsWith("--deny-tool=write,shell", CopilotCliAdapter.BuildCopilotArgs(new CopilotCliConfig { EffortLevel = "ultra" }, ""));
        Assert.DoesNotContain("--reasoning-effort", CopilotCliAdapter.BuildCopilotArgs(new CopilotCliConfig { EffortLevel = "ultra" }, ""));
        // Denying "view", one of the fixed available tools, makes BuildArgs throw.
        Assert.Throws<ArgumentException>(() => new CopilotCliAdapter().BuildArgs(
            new ModelConfig { Provider = "copilot", Copilot = new CopilotCliConfig { DeniedTools = ["view"] } }, false, NullLogger.Instance));

        // A plain id and a whitespace-only id pass. "copilot/gpt-5" is told to drop its prefix,
        // "sonnet" is flagged as an alias of another CLI, and an id carrying a flag is flagged.
        Assert.Null(CopilotCliAdapter.ModelIdProblem("claude-sonnet-4.5"));
        Assert.Null(CopilotCliAdapter.ModelIdProblem(" "));
        Assert.Equal("Set the model id to 'gpt-5'.", CopilotCliAdapter.ModelIdProblem("copilot/gpt-5")!.Remedy);
        Assert.Contains("Claude Code model alias", CopilotCliAdapter.ModelIdProblem("sonnet")!.Summary);
        Assert.NotNull(CopilotCliAdapter.ModelIdProblem("gpt-5 --yolo"));
    }

    [Fact]
    public void Antigravity_runs_its_own_workspace_with_the_read_only_hook()
    {
        var repo = NoriProcess.TempDir();
        // With the sandbox-probe flag set, the prompt goes in -p rather than on stdin. Inner
        // quotes are escaped, and only the trailing backslash before the closing quote is doubled:
        // C:\dir\ becomes "...C:\dir\\". The run uses a new temp root as its working directory,
        // holding .agents/hooks.json and one nori-probe agent file, and the repo is added with
        // --add-dir.
        var invocation = new AntigravityCliAdapter(null).PrepareInvocation(
            new ModelConfig { Provider = "antigravity", ModelId = "gemini-3-pro" }, repo, "say \"hi\" to C:\\dir\\", true, NullLogger.Instance);
        try
        {
            var root = invocation.WorkingDirectoryOverride!;
            Assert.False(invocation.PromptOnStdin);
            Assert.Equal(new[] { root }, invocation.TempDirectories);
            Assert.StartsWith("--model gemini-3-pro --output-format stream-json --agent nori-probe-", invocation.Args);
            Assert.EndsWith($" --add-dir \"{repo}\" -p \"say \\\"hi\\\" to C:\\dir\\\\\"", invocation.Args);
            Assert.Contains("__antigravity-hook", invocation.Environment!["NORI_ANTIGRAVITY_HOOK"]);
            Assert.Contains("NORI_ANTIGRAVITY_HOOK", File.ReadAllText(Path.Combine(root, ".agents", "hooks.json")));
            Assert.Single(Directory.GetFiles(Path.Combine(root, ".agents", "agents"), "nori-probe-*.md"));
        }
        finally
        {
            // Cleanup runs in finally so the temp root is removed even when an assertion fails;
            // the line after checks that it is gone.
            CliChatClient.CleanUpInvocationArtifacts(invocation);
        }
        Assert.False(Directory.Exists(invocation.WorkingDirectoryOverride));

        // A repo that already has its own .agents/hooks.json makes PrepareInvocation throw with
        // "was refused".
        Directory.CreateDirectory(Path.Combine(repo, ".agents"));
        File.WriteAllText(Path.Combine(repo, ".agents", "hooks.json"), "{}");
        Assert.Contains("was refused", Assert.Throws<InvalidOperationException>(() => new AntigravityCliAdapter(null)
            .PrepareInvocation(new ModelConfig { Provider = "antigravity" }, repo, "p", false, NullLogger.Instance)).Message);
        // SupportsImageInput is false for "gpt-oss-120b" and true for an empty model id.
        Assert.False(AntigravityCliAdapter.SupportsImageInput("gpt-oss-120b"));
        Assert.True(AntigravityCliAdapter.SupportsImageInput(""));
    }

    /// <summary>
    /// Casts an AdditionalProperties entry; it throws if the key is missing or the stored type
    /// differs.
    /// </summary>
    private static T Prop<T>(ChatResponse response, string name) => (T)response.AdditionalProperties![name]!;

    [Fact]
    public void Cursor_responses_are_read_with_their_usage_figures()
    {
        // In JSON mode the result text is trimmed (" answer " becomes "answer"),
        // inputTokens/outputTokens become the usage counts, and the cache read/write counts go to
        // extra properties. estimated_prompt_tokens stays 0 when usage is reported.
        var json = CursorCliAdapter.BuildCursorResponse("cursor",
            "{\"type\":\"result\",\"is_error\":false,\"result\":\" answer \",\"usage\":{\"inputTokens\":120,\"outputTokens\":7,\"cacheReadTokens\":900,\"cacheWriteTokens\":3}}",
            "", "prompt", expectJson: true, null);
        Assert.Equal(("answer", 120L, 7L), (json.Text, json.Usage!.InputTokenCount!.Value, json.Usage.OutputTokenCount!.Value));
        Assert.Equal((900L, 3L, 0L), (Prop<long>(json, "cache_read_input_tokens"), Prop<long>(json, "cache_creation_input_tokens"), Prop<long>(json, "estimated_prompt_tokens")));

        // In text mode the trailing newline is trimmed, and with no usage in the output a
        // prompt-token estimate above zero is recorded.
        var text = CursorCliAdapter.BuildCursorResponse("cursor", "## Findings\nnone\n", "", "prompt", expectJson: false, null);
        Assert.Equal("## Findings\nnone", text.Text);
        Assert.True(Prop<long>(text, "estimated_prompt_tokens") > 0);

        // An is_error result with usage-limit text raises UsageLimitException; any other error
        // text raises InvalidOperationException.
        Assert.Throws<UsageLimitException>(() => CursorCliAdapter.BuildCursorResponse("cursor",
            "{\"type\":\"result\",\"is_error\":true,\"result\":\"You've hit your usage limit\"}", "", "p", true, null));
        Assert.Throws<InvalidOperationException>(() => CursorCliAdapter.BuildCursorResponse("cursor",
            "{\"type\":\"result\",\"is_error\":true,\"result\":\"model not available\"}", "", "p", true, null));
    }

    [Fact]
    public void Copilot_streams_give_the_last_answer_the_offered_tools_and_the_refusals()
    {
        // The text is the last assistant.message content, and output tokens are summed over
        // messages (4 + 5 = 9). Offered tools and the attested model come from
        // session.tools_updated. The denial joins the failed completion of c1 with its
        // execution_start to get the tool name and path; c2, which succeeded, adds nothing. One
        // assistant.turn_start yields num_turns 1.
        const string stream = """
            {"type":"session.tools_updated","data":{"model":"gpt-5","tools":[{"name":"view"},{"name":"create"}]}}
            {"type":"assistant.turn_start","data":{"turnId":"0"}}
            {"type":"assistant.message","data":{"content":"","toolRequests":[{"toolCallId":"c1","name":"create"}],"outputTokens":4}}
            {"type":"tool.execution_start","data":{"toolCallId":"c1","toolName":"create","arguments":{"path":"/r/probe.txt"}}}
            {"type":"tool.execution_complete","data":{"toolCallId":"c1","success":false,"error":{"message":"Permission denied","code":"denied"}}}
            {"type":"tool.execution_complete","data":{"toolCallId":"c2","success":true}}
            {"type":"assistant.message","data":{"content":"It was refused.","outputTokens":5}}
            {"type":"result","exitCode":0,"usage":{"premiumRequests":2}}
            """;
        var response = CopilotCliAdapter.BuildCopilotResponse("copilot", stream, "", "prompt");

        Assert.Equal(("It was refused.", 9L), (response.Text, (long)response.Usage!.OutputTokenCount!.Value));
        Assert.Equal(new[] { "view", "create" }, Prop<IReadOnlyList<string>>(response, "offered_tools"));
        Assert.Equal(new[] { new SandboxToolDenial("create", "/r/probe.txt", "denied", "Permission denied") },
            Prop<IReadOnlyList<SandboxToolDenial>>(response, "denied_tools"));
        Assert.Equal((1, "gpt-5"), (Prop<int>(response, "num_turns"), Prop<List<string>>(response, "attested_models").Single()));
        // Output that is not a JSON stream is returned as plain text with the trailing newline
        // trimmed.
        Assert.Equal("plain answer", CopilotCliAdapter.BuildCopilotResponse("copilot", "plain answer\n", "", "p").Text);
        // A session.error event with a 429 message raises UsageLimitException.
        Assert.Throws<UsageLimitException>(() => CopilotCliAdapter.BuildCopilotResponse("copilot",
            "{\"type\":\"session.error\",\"data\":{\"message\":\"429 Too Many Requests\"}}", "", "p"));
    }

    [Fact]
    public void Antigravity_streams_report_the_hook_refusal_and_fail_without_a_result()
    {
        // The hook log supplies the denial. Its path and reason appear in denied_tools with a null
        // code, unlike Copilot, whose denial carries the tool's error code.
        var log = Path.Combine(NoriProcess.TempDir(), "nori-hook-log.jsonl");
        File.WriteAllText(log, "{\"tool\":\"write_to_file\",\"decision\":\"deny\",\"path\":\"/r/p.txt\",\"reason\":\"not allowed\"}\n");
        const string stream = """
            {"event":"init","init":{"agent":"nori-probe-1","model":"gemini-3-pro"}}
            {"event":"step_update","step_update":{"step_type":"tool","state":"ERROR","tool_name":"write_to_file","tool_info":{"error":{"message":"not allowed"}}}}
            {"event":"step_update","step_update":{"step_type":"agent_response","text_delta":"Refused."}}
            {"event":"result","result":{"status":"SUCCESS","num_turns":2,"usage":{"input_tokens":30,"output_tokens":4,"cache_read_tokens":8}}}
            """;
        // The text comes from agent_response deltas, usage and num_turns from the result event,
        // cache_read_tokens goes to cache_read_input_tokens, and the attested model comes from the
        // init event.
        var response = AntigravityCliAdapter.BuildAgyResponse("antigravity", stream, "", "prompt", log);

        Assert.Equal(("Refused.", 30L, 4L), (response.Text, response.Usage!.InputTokenCount!.Value, response.Usage.OutputTokenCount!.Value));
        Assert.Equal(new[] { new SandboxToolDenial("write_to_file", "/r/p.txt", null, "not allowed") },
            Prop<IReadOnlyList<SandboxToolDenial>>(response, "denied_tools"));
        Assert.Equal((2, 8L, "gemini-3-pro"), (Prop<int>(response, "num_turns"), Prop<long>(response, "cache_read_input_tokens"), Prop<List<string>>(response, "attested_models").Single()));

        // A stream of only the init event has no result event and throws
        // InvalidOperationException, as does an ERROR result carrying a response.
        Assert.Throws<InvalidOperationException>(() => AntigravityCliAdapter.BuildAgyResponse("antigravity", stream.Split('\n')[0], "", "p", null));
        Assert.Throws<InvalidOperationException>(() => AntigravityCliAdapter.BuildAgyResponse("antigravity",
            "{\"event\":\"result\",\"result\":{\"status\":\"ERROR\",\"response\":\"boom\"}}", "", "p", null));
        // An ERROR result with quota text on stderr is a UsageLimitException instead.
        Assert.Throws<UsageLimitException>(() => AntigravityCliAdapter.BuildAgyResponse("antigravity",
            "{\"event\":\"result\",\"result\":{\"status\":\"ERROR\"}}", "Resource exhausted: quota exceeded", "p", null));
        // An answer that ends without a result event is no usage limit for mentioning one.
        Assert.Throws<InvalidOperationException>(() => AntigravityCliAdapter.BuildAgyResponse("antigravity",
            stream.Split('\n')[2].Replace("Refused.", "The handler returns 429 on a rate limit."), "", "p", null));
    }

    /// <summary>
    /// Returns true only when isError is set and stdout or stderr carries limit wording such as
    /// "usage limit", "rate_limit_error" or "429". "model not found" is not a limit, and isError
    /// false yields false even when stdout mentions a rate limit.
    /// </summary>
    [Theory]
    [InlineData(true, "", "Error: You've hit your usage limit. Resets at 5pm.", true)]
    [InlineData(true, "{\"error\":\"rate_limit_error\"}", "", true)]
    [InlineData(true, "", "HTTP 429 Too Many Requests", true)]
    [InlineData(true, "", "model not found", false)]
    [InlineData(false, "Our API has a rate limit of 10 requests.", "", false)]
    public void Usage_limits_are_told_from_other_failures(bool isError, string stdout, string stderr, bool expected)
        => Assert.Equal(expected, CliFailureDetector.IsUsageLimitFailure(isError, stdout, stderr));
}
