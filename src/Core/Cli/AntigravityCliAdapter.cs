using System.Text;
using Calsatix.Nori.Cli.Core.Sandbox;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Adapts the Antigravity CLI (<c>agy</c>) to the CLI subprocess contract.
/// </summary>
/// <remarks>
/// <para>
/// Every invocation runs in its own <see cref="AntigravityWorkspace"/>: a private directory whose
/// <c>.agents/</c> holds the read-only agent (<see cref="AntigravityReadOnlyAgent"/>) and a
/// <c>hooks.json</c> that makes agy run <c>nori __antigravity-hook</c> before every tool call, which
/// allows only reads inside the granted folders. agy runs in print mode
/// (<c>-p &lt;prompt&gt;</c>, so the prompt is an argument) with that agent, the granted folders
/// added (<c>--add-dir</c>) and the <c>stream-json</c> event stream, which
/// <see cref="AntigravityReadOnlyAgent.ParseStream"/> reads. The workspace is removed after the turn.
/// </para>
/// <para>
/// The bound is verified on agy &gt;= <see cref="AntigravityCliVersion.Minimum"/> only, so the
/// version is resolved first and an older build is refused before it runs.
/// </para>
/// </remarks>
public sealed class AntigravityCliAdapter(Func<string?>? home) : ICliProviderAdapter
{
    public string CommandName => "agy";

    public bool CanHandle(ModelConfig model) =>
        model.Provider.Equals("antigravity", StringComparison.OrdinalIgnoreCase);

    public bool NeedsCliVersion => true;

    /// <summary>The stream's terminal event; agy can linger after printing it.</summary>
    public string? FinalOutputLinePrefix => "{\"event\":\"result\"";

    /// <summary>
    /// Whether an agy model reads images. The Gemini, Claude and GPT models agy serves do; the
    /// open-weight GPT-OSS models are text-only. A blank id is agy's default Gemini model.
    /// </summary>
    public static bool SupportsImageInput(string modelId) =>
        !(modelId ?? string.Empty).Contains("gpt-oss", StringComparison.OrdinalIgnoreCase);

    public string? ResolveExecutable(ModelConfig model) => null;

    public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger)
        => $"{CliArgs.BuildModelArg(model.ModelId)}--output-format stream-json";

    public CliInvocation PrepareInvocation(ModelConfig model, string workingDirectory, string prompt,
        bool isSandboxProbe, ILogger logger, IReadOnlyList<string>? extraReadablePaths = null)
    {
        // An unknown or unparseable version (null) is let through. Only a known build below the
        // minimum is refused, and that happens before any workspace exists.
        var version = AntigravityCliVersion.Parse(CliVersionResolver.CachedVersionFor(model));
        if (version is not null && AntigravityCliVersion.IsBelowMinimum(version))
            throw new InvalidOperationException(
                $"The installed 'agy' is {version}, but nori needs >= {AntigravityCliVersion.Minimum}: its read-only bound " +
                $"is a hook agy runs before every tool call, verified on 1.4 builds only. Update the Antigravity CLI: run 'agy update'.");

        // This check runs before the workspace is created, so a refusal leaves nothing on disk to
        // clean up.
        var customizations = AntigravityWorkspaceGuard.FindCustomizations(workingDirectory);
        if (customizations.Count > 0)
            throw new InvalidOperationException(AntigravityWorkspaceGuard.BuildRefusalMessage(workingDirectory, customizations));

        // The working directory is always the first root. Blank entries are dropped and paths are
        // made absolute before Distinct, so a relative and an absolute spelling of one folder
        // yield a single --add-dir.
        var roots = new[] { workingDirectory }.Concat(extraReadablePaths ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.GetFullPath(r))
            .Distinct()
            .ToList();
        // From here on the workspace exists on disk. Any throw before the invocation is returned
        // must delete it.
        var workspace = AntigravityWorkspace.Create(roots, isSandboxProbe, AntigravityReadOnlyHook.ResolveLauncher(), home?.Invoke());
        try
        {
            // The prompt travels as the -p argument, so nothing is written to stdin.
            return new CliInvocation(BuildAgyArgs(BuildArgs(model, isSandboxProbe, logger), workspace.AgentName, roots, prompt),
                PromptOnStdin: false)
            {
                // ParseResponse finds the hook log through this override. Listing the root in
                // TempDirectories is how the workspace is removed after the turn.
                WorkingDirectoryOverride = workspace.Root,
                Environment = workspace.ProcessEnvironment,
                TempDirectories = [workspace.Root],
            };
        }
        catch
        {
            // No invocation was returned, so nothing else knows about this workspace to remove it.
            workspace.Delete();
            throw;
        }
    }

    /// <summary>The full argument line: base args, the workspace's agent, the granted folders, the prompt.</summary>
    internal static string BuildAgyArgs(string baseArgs, string agentName, IEnumerable<string> roots, string prompt)
    {
        // Argument order is base args, --agent, one --add-dir per root in the given order, then -p
        // with the prompt last.
        var sb = new StringBuilder(baseArgs).Append(" --agent ").Append(agentName);
        foreach (var root in roots)
            sb.Append(" --add-dir ").Append(QuoteArgument(root));
        return sb.Append(" -p ").Append(QuoteArgument(prompt)).ToString();
    }

    /// <summary>
    /// Quotes one argument so the process launcher hands it over verbatim (the
    /// <c>CommandLineToArgvW</c> rules .NET also parses by): backslashes before a quote are doubled
    /// and the quote escaped.
    /// </summary>
    internal static string QuoteArgument(string value)
    {
        // Example: C:\dir\ becomes "C:\dir\\" and a\"b becomes "a\\\"b". A null value becomes "".
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value ?? string.Empty)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            // A run of backslashes is copied unchanged unless a quote follows it. Before a quote
            // the run is doubled and one more backslash escapes the quote itself.
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled because the closing quote follows them. Otherwise they
        // would escape it.
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }

    public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger)
    {
        // Without a working directory override there is no hook log path, and ReadLog receives
        // null.
        var hookLog = result.Invocation?.WorkingDirectoryOverride is { } root
            ? Path.Combine(root, ".agents", AntigravityReadOnlyHook.LogFileName)
            : null;
        return BuildAgyResponse(model.Provider, result.Stdout, result.Stderr, prompt, hookLog);
    }

    /// <summary>
    /// Builds the response from agy's <c>stream-json</c> events. A stream without a <c>result</c>
    /// event, or one whose status is an error, fails the turn. Each tool call the stream reports in
    /// the ERROR state is a refusal, with the path the read-only hook logged for that tool.
    /// </summary>
    internal static ChatResponse BuildAgyResponse(string provider, string stdout, string stderr, string prompt,
        string? hookLogPath)
    {
        var stream = AntigravityReadOnlyAgent.ParseStream(stdout);
        // A null status means no result event arrived. An empty status, from a result event
        // without a status, counts as success.
        if (stream.Status is null || stream.Status.Contains("error", StringComparison.OrdinalIgnoreCase)
            || stream.Status.Contains("fail", StringComparison.OrdinalIgnoreCase))
        {
            // The response text is offered to the usage-limit check only when a result event
            // exists. Otherwise only stderr is checked.
            if (CliFailureDetector.IsUsageLimitFailure(true, stream.Status is null ? null : stream.ResponseText, stderr))
                throw new UsageLimitException($"{provider} usage limit reached (subscription or API rate limit).");
            throw new InvalidOperationException(stream.Status is null
                ? $"{provider} CLI produced no result event. {CliFailureDetector.BuildCliFailureMessage(provider, 0, stdout, stderr)}"
                : $"{provider} CLI execution error: status={stream.Status}. {CliFailureDetector.Truncate(stream.ResponseText, 2000)}");
        }

        // Each tool error is paired with the last denied hook decision for the same tool name.
        // With several denials of one tool, every error gets that last path. With none, the path
        // is null.
        var decisions = AntigravityReadOnlyHook.ReadLog(hookLogPath);
        var denied = stream.ToolErrors
            .Select(e => new SandboxToolDenial(e.Tool,
                decisions.LastOrDefault(d => !d.Allowed && d.Tool == e.Tool)?.Path,
                null,
                e.Message))
            .ToList();

        // If either count is positive, both reported counts are used as they are. Otherwise both
        // counts are estimated from the text.
        var reported = stream.InputTokens > 0 || stream.OutputTokens > 0;
        var models = string.IsNullOrWhiteSpace(stream.Model) ? new List<string>() : new List<string> { stream.Model };

        // The estimates stay 0 when agy reported usage. This lets estimated_* show whether
        // estimation happened.
        long estPrompt = reported ? 0 : TokenEstimator.Count(prompt);
        long estCompletion = reported ? 0 : TokenEstimator.Count(stream.ResponseText);
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, stream.ResponseText))
        {
            Usage = new UsageDetails
            {
                InputTokenCount = reported ? stream.InputTokens : estPrompt,
                OutputTokenCount = reported ? stream.OutputTokens : estCompletion,
            },
            AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["estimated_prompt_tokens"] = estPrompt,
                ["estimated_completion_tokens"] = estCompletion,
                ["cache_read_input_tokens"] = stream.CacheReadTokens,
                ["cache_creation_input_tokens"] = 0L,
                ["cost_usd"] = 0.0,
                ["cost_reported"] = false,
                ["num_turns"] = stream.NumTurns,
                ["turns_reported"] = stream.NumTurns > 0,
                ["attested_models"] = models,
                ["denied_tools"] = denied,
            },
        };
    }
}
