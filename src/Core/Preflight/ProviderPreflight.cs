using System.Linq;
using System.Text;
using System.Text.Json;
using Calsatix.Nori.Cli.Core.Cli;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Preflight;

/// <summary>
/// Checks a run's resolved provider model while it can still be remediated: the CLI
/// executable, its version, its authentication and the represented provider
/// configuration. A missing step is an error; a step nori cannot check without a
/// billed call is reported as unknown, not as ready.
/// </summary>
public sealed class ProviderPreflight
{
    internal static readonly string AntigravityMinVersion =
        AntigravityCliVersion.Minimum.ToString();

    public const string StepBinary = "binary";
    public const string StepVersion = "version";
    public const string StepAuth = "auth";
    public const string StepEndpoint = "endpoint";
    public const string StepApiKey = "apiKey";
    public const string StepProvider = "provider";
    public const string StepModel = "model";

    public const string TransportCli = "cli";
    public const string TransportDirectApi = "direct-api";
    public const string TransportLocal = "local";

    private static readonly string[] NotSignedInPhrases =
    [
        "not logged in",
        "not authenticated",
        "please run /login",
        "login required",
        "please log in",
        "please login",
    ];

    private static readonly string[] CommandNotUnderstoodPhrases =
    [
        "unrecognized subcommand",
        "unrecognised subcommand",
        "unknown subcommand",
        "unknown command",
        "unexpected argument",
        "unrecognized argument",
        "unrecognised argument",
        "invalid subcommand",
        "usage:",
    ];

    private readonly ModelConfig _model;
    private readonly ProviderPreflightProbes _probes;

    public ProviderPreflight(ModelConfig model, string workingDirectory, ILogger logger)
        : this(model, workingDirectory, logger, probes: null)
    {
    }

    internal ProviderPreflight(
        ModelConfig model,
        string workingDirectory,
        ILogger logger,
        ProviderPreflightProbes probes)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        // Without injected probes, the real process and filesystem probes are used.
        _probes = probes ?? ProviderPreflightProbes.Real(model, workingDirectory, logger);
    }

    /// <summary>
    /// The working directory preflight probes run in: the configured root when it
    /// exists, otherwise the current directory. It is intentionally not the loaded
    /// workspace, because preflight runs before any entries are loaded.
    /// </summary>
    public static string ResolveWorkingDirectory(string configuredRoot)
        => string.IsNullOrWhiteSpace(configuredRoot) || !Directory.Exists(configuredRoot)
            ? Environment.CurrentDirectory
            : configuredRoot;

    /// <summary>
    /// Runs the preflight, reports every step to the run log, and throws when the
    /// provider cannot run. Unknown steps do not throw — the provider may be ready, and
    /// the sandbox probe will surface a real failure.
    /// </summary>
    public static async Task EnsureReadyAsync(
        ModelConfig model,
        string workingDirectory,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        var result = await new ProviderPreflight(model, workingDirectory, logger)
            .RunAsync(cancellationToken)
            .ConfigureAwait(false);

        Report(result, logger);

        // Only a non-Ok result throws. The steps have already been logged.
        if (!result.Ok)
            throw new ProviderPreflightException(result);
    }

    /// <summary>
    /// Writes each step to the technical diagnostic stream and one summary line whose
    /// level follows the overall result. Detail lines are technical — they carry paths,
    /// versions and raw command output, which are not instructions to the operator.
    /// </summary>
    public static void Report(ProviderPreflightResult result, ILogger logger)
    {
        foreach (var step in result.Steps)
            logger.LogExecutorTechnical("Provider preflight [{Provider}] {Step}: {Status}{Detail}",
                result.Provider, step.Name, step.Status,
                string.IsNullOrWhiteSpace(step.Detail) ? "" : " — " + step.Detail);

        switch (result.Status)
        {
            case ProviderPreflightStatus.Ok:
                // All steps passed: the summary is an observation, not something to
                // act on, so it goes to the technical stream.
                logger.LogExecutorTechnical("{Summary}", result.Describe());
                break;
            case ProviderPreflightStatus.Unknown:
                logger.LogExecutorInfo("{Summary} Continuing; the sandbox probe will surface a real failure.", result.Describe());
                break;
            // Every status other than Ok and Unknown is logged as an error.
            default:
                logger.LogExecutorError(null, "{Summary}", result.Describe());
                break;
        }
    }

    /// <summary>
    /// Runs the readiness steps for the model's connection transport.
    /// </summary>
    public async Task<ProviderPreflightResult> RunAsync(CancellationToken cancellationToken)
    {
        // A null provider becomes empty, which reaches the default branch on the direct-API path.
        var provider = (_model.Provider ?? string.Empty).Trim();
        var modelId = _model.ModelId ?? string.Empty;

        // The transport is decided before the provider name. The same provider name can therefore
        // take the CLI checks or the API-key checks.
        if (_model.UsesCliTransport)
            return await RunCliAsync(provider, modelId, cancellationToken).ConfigureAwait(false);

        // A local runtime speaks the OpenAI protocol but needs no key, so it must not be
        // mistaken for a cloud preflight that demands an API key it never asked for.
        if (ModelConfig.IsLocalProvider(provider))
            return new ProviderPreflightResult(provider, modelId, TransportLocal,
            [
                EndpointStep(provider, "Set the model's Endpoint to the local runtime's OpenAI-compatible URL (e.g. http://localhost:11434/v1 for Ollama)."),
            ]);

        // Matching is case-insensitive, and the three Azure spellings are aliases.
        switch (provider.ToLowerInvariant())
        {
            case "azure-openai":
            case "azure":
            case "azureopenai":
                return new ProviderPreflightResult(provider, modelId, TransportDirectApi,
                [
                    EndpointStep(provider, "Set the model's Endpoint to your Azure OpenAI resource URL."),
                    ApiKeyStep(provider, "Add the Azure OpenAI API key to the model."),
                ]);

            case "openai":
                return new ProviderPreflightResult(provider, modelId, TransportDirectApi,
                [
                    ApiKeyStep(provider, "Add an API key to the model, or set its connection type to CLI to use the pre-authorized Codex CLI instead."),
                ]);

            case "gemini":
                return new ProviderPreflightResult(provider, modelId, TransportDirectApi,
                [
                    ApiKeyStep(provider, "Add a Gemini API key to the model."),
                ]);

            // An unrecognised provider is reported unknown, not failed, because nori has nothing
            // to check it against.
            default:
                return new ProviderPreflightResult(provider, modelId, TransportDirectApi,
                [
                    ProviderPreflightStep.Unknown(StepProvider, $"nori has no readiness check for provider '{provider}'."),
                ]);
        }
    }

    private async Task<ProviderPreflightResult> RunCliAsync(
        string provider, string modelId, CancellationToken cancellationToken)
    {
        var adapter = ChatClientFactory.SelectAdapter(_model);
        var command = adapter.CommandName;
        string? version = null;
        // Set when locating the binary already had to ask the shell for the version.
        var versionAlreadyChecked = false;
        var (installRemedy, loginRemedy) = RemediesFor(provider);

        var steps = new List<ProviderPreflightStep>();

        // Copilot is the one provider nori hands a free-form model id. Refusing a
        // prefixed or statically wrong id here means preflight cannot pass for one
        // that only fails once the agent starts.
        if (adapter is CopilotCliAdapter)
            steps.Add(CopilotCliAdapter.ModelIdProblem(modelId) is { } modelProblem
                ? ProviderPreflightStep.Failed(StepModel, modelProblem.Summary, modelProblem.Remedy)
                : ProviderPreflightStep.Ok(StepModel, modelId.Trim()));

        string configuredPath = _model.CliBinaryPath ?? string.Empty;
        // The sign-in probe runs the configured path, or the resolved executable when
        // none is configured.
        string runBinary = configuredPath;
        ProviderPreflightStep binaryStep;
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            // A configured path goes to the shell inside double quotes, where $( ) and
            // backticks still run on most shells, so it must be a value rather than a
            // command line. The quoting in the probe is not a substitute for this check.
            if (CliProcessProbe.HasShellUnsafeChars(configuredPath))
            {
                binaryStep = ProviderPreflightStep.Failed(StepBinary,
                    $"The configured CLI binary path '{configuredPath}' contains characters nori will not pass to a shell.",
                    installRemedy);
            }
            else if (!_probes.FileExists(configuredPath))
            {
                binaryStep = ProviderPreflightStep.Failed(StepBinary,
                    $"The configured CLI binary path '{configuredPath}' does not exist.",
                    installRemedy);
            }
            else
            {
                binaryStep = ProviderPreflightStep.Ok(StepBinary, configuredPath);
            }
        }
        else
        {
            var resolved = _probes.ResolveExecutable(_model);
            runBinary = resolved ?? string.Empty;
            // The adapter's own resolution wins over a plain PATH lookup.
            var onPath = resolved ?? _probes.FindOnPath(command);

            if (onPath is not null)
            {
                binaryStep = ProviderPreflightStep.Ok(StepBinary, onPath);
            }
            else
            {
                // An executable that is only on the login shell's PATH is found by a
                // version probe that spawns the shell, which is also the handshake
                // verifying it.
                version = await _probes.ReadVersion(cancellationToken).ConfigureAwait(false);
                // This stops the version being read a second time, which would spawn the shell
                // again.
                versionAlreadyChecked = true;

                binaryStep = version is not null
                    ? ProviderPreflightStep.Ok(StepBinary, $"'{command}' resolved by the shell")
                    : ProviderPreflightStep.Failed(StepBinary,
                        $"The '{command}' CLI was not found on PATH.", installRemedy);
            }
        }

        steps.Add(binaryStep);

        // Stopping here keeps version and auth unknown instead of adding failures that follow from
        // the missing binary.
        if (binaryStep.Status == ProviderPreflightStatus.Failed)
        {
            // No executable means no version or auth to ask about; reporting those as
            // failed too would be noise on top of the one thing that needs doing.
            steps.Add(ProviderPreflightStep.Unknown(StepVersion, "not checked: the CLI could not be located"));
            steps.Add(ProviderPreflightStep.Unknown(StepAuth, "not checked: the CLI could not be located"));
            return new ProviderPreflightResult(provider, modelId, TransportCli, steps);
        }

        if (!versionAlreadyChecked)
            version = await _probes.ReadVersion(cancellationToken).ConfigureAwait(false);

        steps.Add(VersionStep(provider, command, version));

        steps.Add(await CheckSignInAsync(provider, command, runBinary, loginRemedy, cancellationToken)
            .ConfigureAwait(false));

        return new ProviderPreflightResult(provider, modelId, TransportCli, steps);
    }

    /// <summary>
    /// Answers whether a CLI holds a sign-in, when the CLI has a form of the question
    /// nori may ask without spending inference — which is Claude, Codex and Cursor.
    /// A provider with no such form reports the step unknown, naming the gap.
    /// </summary>
    private async Task<ProviderPreflightStep> CheckSignInAsync(
        string provider, string command, string? binary, string loginRemedy, CancellationToken cancellationToken)
    {
        switch (provider.ToLowerInvariant())
        {
            case "claude":
                {
                    var result = await _probes.Run(binary!, "auth status", cancellationToken).ConfigureAwait(false);
                    return ClassifyClaudeAuthStatus(result, loginRemedy);
                }

            case "openai":
                {
                    var result = await _probes.Run(binary!, "login status", cancellationToken).ConfigureAwait(false);
                    return ClassifyCodexLoginStatus(result, loginRemedy);
                }

            case "cursor":
                {
                    var result = await _probes.Run(binary!, "status", cancellationToken).ConfigureAwait(false);
                    return ClassifyCursorStatus(result, loginRemedy);
                }

            // Antigravity and Copilot have no such form of the question, so their
            // auth verdict is unknown rather than passing.
            case "antigravity":
            case "copilot":
                return ProviderPreflightStep.Unknown(StepAuth,
                    $"The '{command}' CLI has no sign-in status command; nori cannot check it without a billed call.");

            default:
                return ProviderPreflightStep.Unknown(StepAuth,
                    $"nori has no sign-in check for the '{command}' CLI.");
        }
    }

    internal static ProviderPreflightStep ClassifyClaudeAuthStatus(
        CliProcessProbeResult? result, string loginRemedy)
    {
        if (result is null)
            return ProviderPreflightStep.Unknown(StepAuth, "'claude auth status' could not be run.");

        // The JSON verdict is preferred. Prose matching is only the fallback.
        if (TryReadLoggedIn(result.Stdout, out var loggedIn, out var method))
        {
            return loggedIn
                ? ProviderPreflightStep.Ok(StepAuth, string.IsNullOrWhiteSpace(method) ? "signed in" : $"signed in ({method})")
                : ProviderPreflightStep.Failed(StepAuth, "The Claude CLI is not signed in.", loginRemedy);
        }

        // Older builds wrote the verdict in prose. Honour a recognisable phrase, and
        // otherwise report the step as unknown rather than inventing pass or fail.
        if (MentionsNotSignedIn(result.Stdout) || MentionsNotSignedIn(result.Stderr))
            return ProviderPreflightStep.Failed(StepAuth, "The Claude CLI is not signed in.", loginRemedy);

        return ProviderPreflightStep.Unknown(StepAuth,
            $"'claude auth status' gave no recognisable answer (exit {result.ExitCode}).");
    }

    internal static ProviderPreflightStep ClassifyCodexLoginStatus(
        CliProcessProbeResult? result, string loginRemedy)
    {
        if (result is null)
            return ProviderPreflightStep.Unknown(StepAuth, "'codex login status' could not be run.");

        // This is computed first, so output that both says not signed in and prints usage still
        // counts as not signed in.
        var notSignedIn = MentionsNotSignedIn(result.Stdout) || MentionsNotSignedIn(result.Stderr);

        // A Codex build old enough to lack the subcommand must not read as
        // "not signed in" — that is the same non-answer as an unrecognised phrase.
        if (!notSignedIn && result.ExitCode != 0 &&
            (MentionsCommandNotUnderstood(result.Stdout) || MentionsCommandNotUnderstood(result.Stderr)))
        {
            return ProviderPreflightStep.Unknown(StepAuth,
                $"'codex login status' was not understood by this CLI (exit {result.ExitCode}); it may predate the subcommand.");
        }

        // For Codex, any other non-zero exit counts as a failure. Claude and Cursor report unknown
        // for an unrecognised answer instead.
        if (result.ExitCode != 0 || notSignedIn)
        {
            // The detail is the first non-blank stdout line, falling back to stderr.
            var detail = FirstLine(result.Stdout) ?? FirstLine(result.Stderr);
            return ProviderPreflightStep.Failed(StepAuth,
                string.IsNullOrWhiteSpace(detail)
                    ? "The Codex CLI is not signed in."
                    : $"The Codex CLI is not signed in ({detail}).",
                loginRemedy);
        }

        return ProviderPreflightStep.Ok(StepAuth, FirstLine(result.Stdout) ?? "signed in");
    }

    internal static ProviderPreflightStep ClassifyCursorStatus(
        CliProcessProbeResult? result, string loginRemedy)
    {
        if (result is null)
            return ProviderPreflightStep.Unknown(StepAuth, "'agent status' could not be run.");

        // This must come before the "logged in" test, because "not logged in" contains "logged
        // in".
        if (MentionsNotSignedIn(result.Stdout) || MentionsNotSignedIn(result.Stderr))
            return ProviderPreflightStep.Failed(StepAuth, "The Cursor Agent CLI is not signed in.", loginRemedy);

        var line = FirstLine(result.Stdout);
        // Ok requires both exit 0 and a first line that mentions "logged in". Anything else is
        // unknown.
        if (result.ExitCode == 0 && line is not null &&
            line.Contains("logged in", StringComparison.OrdinalIgnoreCase))
        {
            return ProviderPreflightStep.Ok(StepAuth, line);
        }

        return ProviderPreflightStep.Unknown(StepAuth,
            $"'agent status' gave no recognisable answer (exit {result.ExitCode}).");
    }

    private ProviderPreflightStep EndpointStep(string provider, string remedy)
    {
        var endpoint = (_model.Endpoint ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(endpoint))
            return ProviderPreflightStep.Failed(StepEndpoint,
                $"No endpoint is configured for {provider}.", remedy);

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return ProviderPreflightStep.Failed(StepEndpoint,
                $"The endpoint '{endpoint}' is not an absolute http(s) URL.", remedy);
        }

        // The parsed Uri's text is reported, not the raw setting.
        return ProviderPreflightStep.Ok(StepEndpoint, uri.ToString());
    }

    private ProviderPreflightStep ApiKeyStep(string provider, string remedy)
    {
        // Only the presence of a key is checked, not whether the provider accepts it.
        if (!string.IsNullOrWhiteSpace(_model.GetResolvedApiKey()))
            return ProviderPreflightStep.Ok(StepApiKey, "configured");

        return ProviderPreflightStep.Failed(StepApiKey,
            $"No API key is configured for {provider}.", remedy);
    }

    /// <summary>
    /// The provider's own install and first-login commands, so the remediation
    /// names the right tool instead of generic advice.
    /// </summary>
    internal static (string Install, string Login) RemediesFor(string provider) => provider.ToLowerInvariant() switch
    {
        "claude" => (
            "Ensure the 'claude' CLI is installed and on PATH, or set Model.CliBinaryPath to it.",
            "Ensure it is authenticated (run 'claude' once interactively / check /login)."),
        "openai" => (
            "Ensure the 'codex' CLI is installed and on PATH, or set Model.CliBinaryPath to it.",
            "Ensure it is authenticated (run 'codex login' once, interactively)."),
        "cursor" => (
            "Ensure the 'agent' CLI is installed and on PATH, or set Model.CliBinaryPath to it.",
            "Ensure it is authenticated (run 'agent login' once, interactively)."),
        "antigravity" => (
            "Ensure the 'agy' CLI (>= 1.4.0) is installed and on PATH, or set Model.CliBinaryPath to it.",
            "Ensure it is authenticated (sign in to Antigravity once, interactively)."),
        _ => (
            "Ensure the CLI is installed and on PATH, or set Model.CliBinaryPath to it.",
            "Ensure it is authenticated."),
    };

    /// <summary>
    /// Renders a resolved version for the log. A versioned install is named as what
    /// it is rather than left as the raw <c>path:...</c> prefix the probe hands back.
    /// </summary>
    internal static string DescribeVersion(string version)
        => version.StartsWith("path:", StringComparison.Ordinal)
            ? "versioned install " + version["path:".Length..]
            : version;

    internal static ProviderPreflightStep VersionStep(string provider, string command, string? version)
    {
        // A missing version is unknown, not failed, since the probe may simply have timed out.
        if (version is null)
            return ProviderPreflightStep.Unknown(StepVersion,
                $"'{command} --version' did not answer within {CliProcessProbe.DefaultTimeout.TotalSeconds:0}s or exited non-zero.");

        // Below the named floor the read-only bound is unverified, so the run must
        // fail before execution.
        if (IsAntigravityBelowMinimum(provider, version, out var found))
            return ProviderPreflightStep.Failed(StepVersion,
                $"The installed 'agy' is {found}, but nori needs >= {AntigravityMinVersion}: its read-only bound " +
                "is a hook agy runs before every tool call, verified on 1.4 builds only.",
                $"Update the Antigravity CLI: run 'agy update', or reinstall it (>= {AntigravityMinVersion}).");

        if (IsAntigravityWithoutReadTools(provider, version, out found))
            return ProviderPreflightStep.Failed(StepVersion,
                Sandbox.AntigravityWriteProbe.DescribeUnsupportedVersion(found),
                Sandbox.AntigravityWriteProbe.UnsupportedVersionRemedy);

        return ProviderPreflightStep.Ok(StepVersion, DescribeVersion(version));
    }

    /// <summary>
    /// Whether an Antigravity version is below the verified floor. Only agy is read —
    /// the floor does not constrain any other provider — and only a parseable public
    /// version is judged: an unparseable answer must not be mistaken for an outdated
    /// one.
    /// </summary>
    internal static bool IsAntigravityBelowMinimum(string provider, string version, out string versionFound)
        => IsAntigravityRelease(provider, version, AntigravityCliVersion.IsBelowMinimum, out versionFound);

    /// <summary>
    /// Whether an Antigravity version lacks the file-read tools.
    /// </summary>
    internal static bool IsAntigravityWithoutReadTools(string provider, string version, out string versionFound)
        => IsAntigravityRelease(provider, version, AntigravityCliVersion.LacksReadTools, out versionFound);

    private static bool IsAntigravityRelease(
        string provider, string version, Func<Version, bool> rule, out string versionFound)
    {
        // The raw text is kept so callers get a value even when the version is not judged.
        versionFound = version;
        if (!provider.Equals("antigravity", StringComparison.OrdinalIgnoreCase))
            return false;

        var parsed = AntigravityCliVersion.Parse(version);
        // An unparseable version is never judged outdated.
        if (parsed is null)
            return false;

        versionFound = parsed.ToString();
        return rule(parsed);
    }

    /// <summary>
    /// Whether the text mentions any known not-signed-in phrase.
    /// </summary>
    internal static bool MentionsNotSignedIn(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && NotSignedInPhrases.Any(p => text.Contains(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether the text shows the CLI did not understand a subcommand or flag rather than
    /// deciding the question. Either shows up as an unrecognised subcommand or a usage
    /// block, and neither is an answer about the sign-in.
    /// </summary>
    internal static bool MentionsCommandNotUnderstood(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && CommandNotUnderstoodPhrases.Any(p => text.Contains(p, StringComparison.OrdinalIgnoreCase));

    private static string? FirstLine(string? text)
    {
        // Splitting on '\n' and trimming also removes '\r'. For example, "\r\n  signed in\r\n"
        // gives "signed in", truncated to 200 characters.
        var line = (text ?? string.Empty).Split('\n')
            .Select(l => l.Trim())
            .FirstOrDefault(l => l.Length > 0);

        return line is null ? null : CliFailureDetector.Truncate(line, 200);
    }

    /// <summary>
    /// Reads the <c>loggedIn</c> verdict from <c>claude auth status</c>'s JSON output.
    /// Returns false when the text is not that JSON, leaving the caller to fall back
    /// to prose matching.
    /// </summary>
    internal static bool TryReadLoggedIn(string? stdout, out bool loggedIn, out string? method)
    {
        loggedIn = false;
        method = null;

        if (string.IsNullOrWhiteSpace(stdout))
            return false;

        // Only the span from the first '{' to the last '}' is parsed, so banner text around the
        // JSON is tolerated. For example, "note\n{\"loggedIn\":true}" still parses.
        var start = stdout.IndexOf('{');
        var end = stdout.LastIndexOf('}');
        if (start < 0 || end <= start)
            return false;

        try
        {
            using var document = JsonDocument.Parse(stdout.Substring(start, end - start + 1));
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return false;

            // Both spellings are accepted and the first boolean found wins. A non-boolean value is
            // skipped, and authMethod is only read once a verdict is found.
            foreach (var name in new[] { "loggedIn", "logged_in" })
            {
                if (document.RootElement.TryGetProperty(name, out var flag)
                    && flag.ValueKind is JsonValueKind.True or JsonValueKind.False)
                {
                    loggedIn = flag.ValueKind == JsonValueKind.True;
                    if (document.RootElement.TryGetProperty("authMethod", out var value)
                        && value.ValueKind == JsonValueKind.String)
                    {
                        method = value.GetString();
                    }
                    return true;
                }
            }
        }
        catch (JsonException)
        {
            // Malformed JSON returns false, so the caller falls back to prose.
            return false;
        }

        // An object holding neither boolean flag is not a verdict.
        return false;
    }
}

/// <summary>
/// The probes preflight runs, as injectable seams so the preflight can be tested
/// without installing a real provider CLI or spending inference.
/// </summary>
internal sealed class ProviderPreflightProbes
{
    internal static ProviderPreflightProbes Real(ModelConfig model, string workingDirectory, ILogger logger)
    {
        var resolver = new CliVersionResolver(model, workingDirectory, executorConfig: null, fileWriter: null!, logger: logger);

        // Only the version and run probes are replaced. The file, PATH and executable probes keep
        // their defaults.
        return new ProviderPreflightProbes
        {
            ReadVersion = resolver.GetCliVersionAsync,
            Run = (binaryPath, arguments, ct) => CliProcessProbe.RunAsync(
                ChatClientFactory.SelectAdapter(model).CommandName,
                binaryPath,
                arguments,
                workingDirectory,
                CliProcessProbe.DefaultTimeout,
                logger: logger,
                cancellationToken: ct),
        };
    }

    public Func<string, bool> FileExists { get; init; } = File.Exists;

    public Func<string, string?> FindOnPath { get; init; } = command => CliPathLocator.FindOnPath(command);

    /// <summary>Mirrors the sandboxed launch's binary preference, without spawning.</summary>
    public Func<ModelConfig, string?> ResolveExecutable { get; init; } = model => ChatClientFactory.SelectAdapter(model).ResolveExecutable(model);

    /// <summary>
    /// By default no version is read and no process runs. Probes left unset therefore turn those
    /// steps into unknown ones.
    /// </summary>
    public Func<CancellationToken, Task<string?>> ReadVersion { get; init; } = _ => Task.FromResult<string?>(null);

    public Func<string, string, CancellationToken, Task<CliProcessProbeResult?>> Run { get; init; } = (_, _, _) => Task.FromResult<CliProcessProbeResult?>(null);
}
