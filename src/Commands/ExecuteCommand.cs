using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.CommandLine;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Core.Classification;
using Calsatix.Nori.Cli.Core.Logging;
using Calsatix.Nori.Cli.Core.Preflight;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;


namespace Calsatix.Nori.Cli.Commands;

/// <summary>
/// Command to execute the Main Orchestrator using a JSON configuration string.
/// </summary>
public class ExecuteCommand : Command
{
    /// <summary>
    /// Placeholder emitted when git provenance cannot be captured.
    /// </summary>
    private const string UnknownGitValue = "unknown";

    private readonly IHost _host;

    public ExecuteCommand(IHost host) : base("exec", "Executes the main orchestrator or model connection test based on a JSON configuration file.")
    {
        _host = host;

        var jsonOption = new Option<string>("--scope-json")
        {
            Description = "JSON string containing the ExecutionScope configuration.",
            Required = true
        };

        Add(jsonOption);

        this.SetAction(async (parseResult) =>
        {
            var jsonString = parseResult.GetValue(jsonOption);

            var logger = _host.Services.GetRequiredService<ILogger<ExecuteCommand>>();
            // The scope JSON can carry a provider API key, so only its size is logged.
            logger.LogExecutorTechnical("Received JSON in ExecCommand ({Length} chars)", (jsonString ?? string.Empty).Length);

            try
            {
                // 1. Parse and Validate Configuration
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    Converters = { new JsonStringEnumConverter() }
                };

                // A missing option value is treated as an empty object, so the failure surfaces
                // through deserialization or validation instead of a null-argument exception.
                var scope = JsonSerializer.Deserialize<ExecutionScope>(jsonString ?? "{}", options);

                if (scope is null)
                {
                    logger.LogExecutorError(null, "Failed to parse ExecutionScope.");
                    Environment.Exit(1);
                    // Environment.Exit does not return. The value only satisfies the action's int
                    // result.
                    return 1;
                }

                // Validate properties
                try
                {
                    scope.Validate();
                }
                catch (ValidationException vEx)
                {
                    logger.LogExecutorError(vEx, "Validation failed: {Message}", vEx.Message);
                    Environment.Exit(1);
                    return 1;
                }

                // Provider-gated operations commit the run log only after their preflight passes;
                // every other operation commits it now.
                if (!GatesOnProvider(scope))
                {
                    CommitRunLog();
                }

                if (scope is TestConnectionExecutionScope testConnectionScope)
                {
                    await HandleTestConnectionAsync(testConnectionScope, logger);
                }
                else if (scope is ProviderPreflightExecutionScope providerPreflightScope)
                {
                    // The preflight handler returns its own exit code and writes its envelope
                    // without exiting the process.
                    return await HandleProviderPreflightAsync(providerPreflightScope, logger);
                }
                else if (scope is RunExecutionScope runScope)
                {
                    await HandleRunPipelineAsync(runScope, logger);
                }
                else if (scope is WikiBuilderExecutionScope wikiScope)
                {
                    await HandleWikiPipelineAsync(wikiScope, logger);
                }
                else if (scope is SummaryExecutionScope summaryScope)
                {
                    await HandleSummaryPipelineAsync(summaryScope);
                }
                else if (scope is RegulatoryReportExecutionScope regReportScope)
                {
                    await HandleRegulatoryReportPipelineAsync(regReportScope);
                }
                else if (scope is DocIndexExecutionScope docIndexScope)
                {
                    await HandleDocIndexPipelineAsync(docIndexScope, logger);
                }
                else if (scope is ClassifyExecutionScope classifyScope)
                {
                    await HandleClassifyPipelineAsync(classifyScope);
                }
                else if (scope is ConfirmClassificationExecutionScope confirmScope)
                {
                    // The confirm result code becomes the process exit code, so callers can tell
                    // failure kinds apart.
                    return HandleConfirmClassification(confirmScope, logger);
                }
                else if (scope is SourceDigestExecutionScope sourceDigestScope)
                {
                    HandleSourceDigest(sourceDigestScope, logger);
                }
                else
                {
                    logger.LogExecutorError(null, "Unknown ExecutionScope type: {Type}", scope.GetType().Name);
                    Environment.Exit(1);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                logger.LogExecutorError(ex, "Failed to execute command.");
                Environment.Exit(1);
                return 1;
            }
            // Handlers that finish normally exit with 0. The test-connection handler always ends
            // the process itself before this point.
            return 0;
        });
    }

    /// <summary>
    /// Decides whether the scope's operation commits the run log only after its provider preflight has passed.
    /// </summary>
    /// <param name="scope">
    /// The decoded execution scope.
    /// </param>
    /// <returns>
    /// <see langword="true" /> when the scope's operation checks a provider before analyzing.
    /// </returns>
    internal static bool GatesOnProvider(ExecutionScope scope)
    {
        // Each of these three handlers calls CommitRunLog itself, after
        // ProviderPreflight.EnsureReadyAsync. A scope added here must do the same, or its run log
        // is never committed. A scope left out is committed before dispatch.
        return scope is RunExecutionScope or WikiBuilderExecutionScope or DocIndexExecutionScope;
    }

    private void CommitRunLog()
    {
        // The sink is optional. When it is not registered, committing does nothing.
        _host.Services.GetService<DeferredRunLogSink>()?.Commit();
    }

    private async Task HandleClassifyPipelineAsync(ClassifyExecutionScope scope)
    {
        // Same shutdown wiring as HandleRunPipelineAsync.
        var orchestrator = _host.Services.GetRequiredService<ClassificationOrchestrator>();

        using var cts = new CancellationTokenSource();
        // The shutdown wiring is disposed when the method exits, so it lives exactly as long as
        // this run.
        using var _ = ShutdownSignal.Wire(cts);

        await orchestrator.RunAsync(scope, cts.Token);
    }

    private int HandleConfirmClassification(ConfirmClassificationExecutionScope scope, ILogger logger)
    {
        // Confirmation reads the startup config file and the (absolute) data directory.
        var config = _host.Services.GetRequiredService<ExecutorConfig>();
        // The config file is always read from the current directory, while a relative data
        // directory is resolved against it.
        var configPath = Path.Combine(Environment.CurrentDirectory, "config.json");
        var dataDirectory = Path.IsPathRooted(config.Project.DataDirectory)
            ? config.Project.DataDirectory
            : Path.Combine(Environment.CurrentDirectory, config.Project.DataDirectory);
        var result = new ClassificationConfirmService(null, null).Confirm(configPath, dataDirectory, scope);

        EmitConfirmEnvelope(result);
        if (result.Succeeded)
        {
            logger.LogExecutorInfo("Classification confirmed: {Count} applicability tag(s) recorded under definition {Version}.",
                result.Record!.ApplicabilityTags.Count, result.Record.DefinitionVersion ?? "(none)");
            return 0;
        }
        logger.LogExecutorError(null, "Classification not confirmed ({Code}): {Message}", result.Code, result.Message);
        // The code is also stored in Environment.ExitCode, so the process exits with it even if
        // the returned value is not used.
        Environment.ExitCode = (int)result.Code;
        return (int)result.Code;
    }

    private static void EmitConfirmEnvelope(ConfirmClassificationResult result)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(new
        {
            operation = "classifier",
            command = "confirm",
            succeeded = result.Succeeded,
            code = (int)result.Code,
            message = result.Succeeded ? null : result.Message,
            applicabilityTags = result.Record?.ApplicabilityTags,
            definitionVersion = result.Record?.DefinitionVersion,
            recordedUtc = result.Record?.RecordedUtc
        }, ConfirmJson));
    }

    /// <summary>
    /// Operating mode for a provider test-connection request, decided from the requested test directory.
    /// </summary>
    /// <remarks>
    /// A blank directory degrades to a connectivity-only probe, and a requested directory that does not
    /// exist fails fast instead of reaching the provider without a usable working directory.
    /// </remarks>
    internal enum TestConnectionDirMode
    {
        /// <summary>
        /// No test directory was requested; probe connectivity only.
        /// </summary>
        ConnectivityOnly,

        /// <summary>
        /// The requested test directory exists; reads are confined to it.
        /// </summary>
        UseTestDir,

        /// <summary>
        /// A test directory was requested but does not exist; fail fast with a clear message.
        /// </summary>
        TestDirMissing,
    }

    /// <summary>
    /// Structured outcome of the local-model capability probe.
    /// </summary>
    /// <remarks>
    /// A working connection alone is not enough to run analyses: nori makes a model invoke file/shell tools
    /// and return strict JSON every stage, so <see cref="ToolCalling"/> and <see cref="JsonOutput"/>
    /// verify the two capabilities the pipeline actually depends on.
    /// </remarks>
    internal readonly record struct CapabilityProbeResult(bool Ok, bool ToolCalling, bool JsonOutput, int LatencyMs, string Message);

    private async Task HandleTestConnectionAsync(TestConnectionExecutionScope scope, ILogger logger)
    {
        var chatClientFactory = _host.Services.GetRequiredService<IChatClientFactory>();
        var model = scope.RawModel;
        // Local models (LM Studio) load the model on first request, so use a generous test timeout.
        var testTimeout = ModelConfig.IsLocalProvider(model.Provider)
            ? TimeSpan.FromMinutes(5)
            : TimeSpan.FromMinutes(2);
        using var testCts = new CancellationTokenSource(testTimeout);

        try
        {
            // If ApiKey missing in this scoped request, try fallback to host configuration
            if (string.IsNullOrEmpty(model.ApiKey))
            {
                var cfg = _host.Services.GetRequiredService<ExecutorConfig>();
                // The host key is written into scope.RawModel, so the client built below receives
                // it.
                model.ApiKey = cfg.Model.ApiKey;
            }

            try
            {
                logger.LogExecutorTechnical("Testing Model connection for Provider '{Provider}'...", model.Provider);

                // Connectivity-only probe when no usable test directory is requested.
                var mode = ClassifyTestConnectionDir(model.TestDirectory, Directory.Exists(model.TestDirectory ?? ""));
                string? workingDir;
                if (mode == TestConnectionDirMode.UseTestDir)
                {
                    workingDir = model.TestDirectory;
                }
                else
                {
                    if (mode == TestConnectionDirMode.TestDirMissing)
                    {
                        // A missing test directory is reported with an "error" field, the same
                        // shape the catch below uses, and it never contacts the provider.
                        Console.WriteLine(JsonSerializer.Serialize(new
                        {
                            success = false,
                            error = $"Test directory '{model.TestDirectory}' does not exist. Point it at an existing folder (ideally a repository you will analyze) or clear the field for a connectivity-only test."
                        }));
                        Environment.Exit(1);
                        return;
                    }

                    // A connectivity-only probe runs in the current directory, which is also the
                    // directory the local capability probe lists.
                    workingDir = Environment.CurrentDirectory;

                    // The connectivity-only probe needs no tool access, so structural read/write validation
                    // is disabled for every CLI-backed provider.
                    if (model.Provider.Equals("openai", StringComparison.OrdinalIgnoreCase))
                    {
                        model.Codex ??= new();
                        // Only the openai provider also turns off read-access validation. The
                        // others disable only the write clamp.
                        model.Codex.ValidateReadAccess = false;
                        model.Codex.ValidateWriteClamp = false;
                    }
                    else if (model.Provider.Equals("claude", StringComparison.OrdinalIgnoreCase))
                    {
                        model.Claude ??= new();
                        model.Claude.ValidateWriteClamp = false;
                    }
                    else if (model.Provider.Equals("cursor", StringComparison.OrdinalIgnoreCase))
                    {
                        model.Cursor ??= new();
                        model.Cursor.ValidateWriteClamp = false;
                    }
                    else if (model.Provider.Equals("antigravity", StringComparison.OrdinalIgnoreCase))
                    {
                        model.Antigravity ??= new();
                        model.Antigravity.ValidateWriteClamp = false;
                    }
                    else if (model.Provider.Equals("copilot", StringComparison.OrdinalIgnoreCase))
                    {
                        model.Copilot ??= new();
                        model.Copilot.ValidateWriteClamp = false;
                    }
                }

                // Build the provider through the shared factory with the working directory.
                var provider = chatClientFactory.CreateClient(model, workingDir);

                // LM Studio (like Ollama) loads the model on the first request, which can take
                // several minutes for large models. Measure and report how long it took.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // The test timeout covers only this echo request. The capability probe starts its
                // own timer of the same length, so a local provider can take up to twice the
                // timeout in total, for example 5 + 5 = 10 minutes.
                var response = await provider.GetResponseAsync(new ChatMessage(ChatRole.User, "Reply with exactly: CALSATIX_CLI_TEST_OK"), cancellationToken: testCts.Token);
                stopwatch.Stop();
                var replyText = response.Text ?? "";
                var elapsedSeconds = stopwatch.Elapsed.TotalSeconds;

                // string.Contains is an ordinal, case-sensitive match. Surrounding text is
                // accepted, but any change in case fails.
                bool ok = replyText.Contains("CALSATIX_CLI_TEST_OK");
                // Newlines are flattened and the text is cut to 200 characters only for the
                // failure message. Success is decided on the raw reply.
                string truncated = replyText.Trim().Replace('\n', ' ').Replace('\r', ' ');
                if (truncated.Length > 200)
                    truncated = truncated[..200];

                // Fractional milliseconds are truncated toward zero. For example, 1.2345 s becomes
                // 1234 ms.
                var echoLatencyMs = (int)(elapsedSeconds * 1000);

                // A working connection is not enough for a local provider: nori's stages need the model to
                // invoke file tools and return strict JSON, so only a verified capability pass reports success.
                if (ok && ModelConfig.IsLocalProvider(model.Provider))
                {
                    // The probe runs only for local providers whose echo already succeeded. Remote
                    // providers are judged on the echo alone.
                    var probe = await ProbeLocalCapabilitiesAsync(provider, workingDir, testTimeout);
                    Console.WriteLine(JsonSerializer.Serialize(new
                    {
                        success = probe.Ok,
                        latencyMs = echoLatencyMs,
                        echoLatencyMs,
                        probeLatencyMs = probe.LatencyMs,
                        toolCalling = probe.ToolCalling,
                        jsonOutput = probe.JsonOutput,
                        message = probe.Ok ? "Connection successful (tool-calling + JSON verified)" : probe.Message,
                    }));
                    // Environment.Exit ends the process here, so a local provider that passed the
                    // echo test never reaches the generic envelope below. Stdout always receives
                    // exactly one JSON line.
                    Environment.Exit(probe.Ok ? 0 : 1);
                }

                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    success = ok,
                    latencyMs = echoLatencyMs,
                    message = ok ? "Connection successful" : $"Unexpected output: {truncated}"
                }));
                Environment.Exit(ok ? 0 : 1);
            }
            catch (Exception ex)
            {
                // This also catches the cancellation raised when the test timeout expires, and
                // reports it as an error envelope with exit code 1.
                Console.WriteLine(JsonSerializer.Serialize(new { success = false, error = ex.Message }));
                Environment.Exit(1);
            }
        }
        finally
        {
            testCts.Dispose();
        }
    }

    /// <summary>
    /// Runs the provider preflight against the requested working directory and writes its envelope.
    /// </summary>
    /// <param name="scope">The validated preflight scope.</param>
    /// <param name="logger">The correlated diagnostic console logger.</param>
    /// <param name="output">The writer receiving the JSON envelope; the console when null.</param>
    /// <returns>0 when the preflight passed or could not run; 1 when it failed.</returns>
    internal async Task<int> HandleProviderPreflightAsync(ProviderPreflightExecutionScope scope, ILogger logger, TextWriter? output = null)
    {
        var model = scope.RawModel;
        if (string.IsNullOrEmpty(model.ApiKey))
        {
            // The host key is written into the scope's model, so the preflight sees it.
            model.ApiKey = _host.Services.GetRequiredService<ExecutorConfig>().Model.ApiKey;
        }

        var workingDir = ProviderPreflight.ResolveWorkingDirectory(scope.WorkingDirectory);
        // This 60-second cap bounds the whole preflight. Expiry surfaces as an exception and is
        // handled below as a preflight that could not run.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            var result = await new ProviderPreflight(model, workingDir, logger).RunAsync(cts.Token);
            ProviderPreflight.Report(result, logger);
            // Serialize<object> serializes the runtime type of the envelope, so every property it
            // carries is written, not just those of a declared base type.
            await (output ?? Console.Out).WriteLineAsync(JsonSerializer.Serialize<object>(result.ToEnvelope()));
            return result.Ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            logger.LogExecutorError(ex, "Provider preflight could not run.");
            // When the preflight cannot run at all, it is reported as Unknown with ok = true and
            // exit code 0, so an inconclusive check never blocks the caller. Only a preflight that
            // ran and failed returns 1.
            await (output ?? Console.Out).WriteLineAsync(JsonSerializer.Serialize(new
            {
                ok = true,
                status = ProviderPreflightStatus.Unknown.ToString(),
                message = "nori could not run the provider preflight: " + ex.Message
            }));
            return 0;
        }
    }

    /// <summary>
    /// Classifies the test-connection operating mode for a requested (possibly blank) test directory.
    /// A blank directory is a connectivity-only probe; an existing directory scopes reads to it; a non-blank
    /// directory that does not exist must fail fast rather than reach the clamp with no working directory.
    /// </summary>
    internal static TestConnectionDirMode ClassifyTestConnectionDir(string? testDirectory, bool testDirectoryExists)
    {
        // A whitespace-only directory counts as blank and selects the connectivity-only probe.
        if (string.IsNullOrWhiteSpace(testDirectory)) return TestConnectionDirMode.ConnectivityOnly;
        return testDirectoryExists ? TestConnectionDirMode.UseTestDir : TestConnectionDirMode.TestDirMissing;
    }

    /// <summary>
    /// Checks whether a local provider's model actually invokes the probe tool and returns the instructed JSON.
    /// </summary>
    internal static async Task<CapabilityProbeResult> ProbeLocalCapabilitiesAsync(IChatClient client, string workingDir, TimeSpan timeout)
    {
        var toolInvoked = false;
        var probeTool = AIFunctionFactory.Create(
            () =>
            {
                // This flag is the only evidence of a tool call. It is set when the function
                // actually executes, never by reading the model's reply, so a model that merely
                // claims to have called the tool still fails.
                toolInvoked = true;
                try
                {
                    // The listing is capped at 50 entries to keep the tool result small. A listing
                    // error is returned as text rather than thrown, so the call still counts as
                    // invoked.
                    var entries = Directory.EnumerateFileSystemEntries(workingDir).Take(50).Select(Path.GetFileName);
                    return "Entries: " + string.Join(", ", entries);
                }
                catch (Exception ex)
                {
                    return "Could not list directory: " + ex.Message;
                }
            },
            "list_working_directory",
            "Lists the entries of the working directory. Call this exactly once before replying.");
        var options = new ChatOptions { Tools = [probeTool] };

        // This is a fresh timeout that does not share the echo test's token, so time spent loading
        // the model during the echo is not charged against the probe.
        using var probeCts = new CancellationTokenSource(timeout);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string reply;
        try
        {
            var response = await client.GetResponseAsync(
                new ChatMessage(ChatRole.User,
                    "First call the list_working_directory tool. After it returns, reply with EXACTLY this JSON and nothing else: {\"toolWorked\": true}"),
                options,
                probeCts.Token);
            reply = response.Text ?? "";
        }
        catch (Exception ex)
        {
            sw.Stop();
            // On a failed request, JSON output is reported false, and the tool flag keeps whatever
            // was observed before the failure.
            return new CapabilityProbeResult(false, toolInvoked, false, (int)sw.Elapsed.TotalMilliseconds,
                "Capability probe failed: " + ex.Message);
        }
        sw.Stop();

        var jsonOk = TryParseToolWorked(reply);
        return BuildCapabilityResult(toolInvoked, jsonOk, (int)sw.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// Combines the observed tool-call and strict-JSON signals into a structured, user-facing result.
    /// </summary>
    internal static CapabilityProbeResult BuildCapabilityResult(bool toolInvoked, bool jsonOk, int latencyMs)
    {
        // Both capabilities are required. A model that returns the JSON without calling the tool,
        // or the reverse, is reported as not ok.
        var ok = toolInvoked && jsonOk;
        string message;
        if (ok) message = "OK";
        else if (!toolInvoked && !jsonOk) message = "Model neither called the tool nor returned the required strict JSON.";
        else if (!toolInvoked) message = "Model returned JSON but never actually called the tool.";
        else message = "Model called the tool but did not return the required strict JSON ({\"toolWorked\": true}).";
        return new CapabilityProbeResult(ok, toolInvoked, jsonOk, latencyMs, message);
    }

    /// <summary>
    /// Parses the probe reply for the instructed strict-JSON form <c>{"toolWorked": true}</c>.
    /// </summary>
    /// <remarks>
    /// Tolerates a fenced or prefixed reply by slicing from the first <c>{</c> to the last <c>}</c> before
    /// parsing, but requires the boolean <c>toolWorked</c> — an arbitrary object without it fails.
    /// </remarks>
    internal static bool TryParseToolWorked(string reply)
    {
        if (string.IsNullOrWhiteSpace(reply)) return false;
        var first = reply.IndexOf('{');
        var last = reply.LastIndexOf('}');
        // A reply with no braces, or with '}' before '{' (for example "}{"), is rejected without
        // parsing.
        if (first < 0 || last <= first) return false;
        try
        {
            // The slice runs from the first '{' to the last '}' inclusive. For example, "ok
            // {\"toolWorked\": true}" gives first = 3 and parses only the object. A string "true"
            // is not JsonValueKind.True and fails.
            using var doc = JsonDocument.Parse(reply[first..(last + 1)]);
            return doc.RootElement.TryGetProperty("toolWorked", out var v) && v.ValueKind == JsonValueKind.True;
        }
        catch
        {
            // Malformed JSON inside the braces counts as failing the strict-JSON check rather than
            // aborting the probe.
            return false;
        }
    }

    /// <summary>
    /// Executes the multi-threaded Context Orchestrator using parameters supplied by the Desktop.
    /// </summary>
    /// <param name="scope">The validated execution scope containing parallelism and control group IDs.</param>
    /// <param name="logger">The correlated diagnostic console logger.</param>
    internal async Task HandleRunPipelineAsync(RunExecutionScope scope, ILogger logger)
    {
        var orchestrator = _host.Services.GetRequiredService<Orchestrator>();
        var config = _host.Services.GetRequiredService<ExecutorConfig>();

        // Wire SIGINT/SIGTERM into a CancellationToken so an interrupted run stops at a
        // document boundary.
        using var cts = new CancellationTokenSource();
        using var _ = ShutdownSignal.Wire(cts);

        // Git provenance is read only from a usable project root, never from the current working directory.
        var projectRoot = config.Project.RootDirectory;
        // Unlike the wiki and doc-index handlers, this handler does not fall back to the current
        // directory. A whitespace-only root is also rejected here.
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
        {
            logger.LogExecutorTechnical("Project root '{Root}' is not a usable directory; recording git provenance as unknown rather than reading it from the current working directory.", projectRoot ?? "");
            // An empty root makes GetGitMetadata report both values as unknown.
            projectRoot = "";
        }

        var (gitCommit, gitBranch) = GetGitMetadata(logger, projectRoot);

        // If the preflight throws, the outer catch logs the error and exits with 1 before
        // CommitRunLog runs, so a run with an unready provider is never admitted to the run log.
        await ProviderPreflight.EnsureReadyAsync(
            config.GetAnalysisModel(),
            ProviderPreflight.ResolveWorkingDirectory(projectRoot),
            logger,
            cts.Token);

        // Admit the log sink only once the provider preflight has passed.
        CommitRunLog();

        // Fall back to a timestamp-derived ID when the CLI caller did not supply one.
        var runId = !string.IsNullOrWhiteSpace(scope.RunId)
            ? scope.RunId
            : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();

        await orchestrator.RunAsync(runId, scope.ControlIds, gitCommit, gitBranch, cts.Token, scope.ToOrderingOptions(), scope.Resume);
    }

    /// <summary>
    /// Captures the git commit and branch of the evidence tree.
    /// </summary>
    /// <remarks>
    /// An empty or missing <paramref name="projectDir"/> is reported as unknown, exactly as for a directory
    /// that has no git metadata.
    /// </remarks>
    private (string commit, string branch) GetGitMetadata(ILogger logger, string projectDir)
    {
        var gitCommit = UnknownGitValue;
        var gitBranch = UnknownGitValue;
        try
        {
            if (!string.IsNullOrEmpty(projectDir) && Directory.Exists(projectDir))
            {
                // On a detached HEAD, the branch command prints nothing, so the branch becomes
                // unknown while the commit is still captured.
                gitCommit = RunSysCommand("git rev-parse --short HEAD", projectDir);
                gitBranch = RunSysCommand("git branch --show-current", projectDir);
            }
        }
        catch (Exception ex)
        {
            // If the second command throws after the first succeeded, the commit keeps its
            // captured value and only the branch stays unknown.
            logger.LogExecutorTechnical("Failed to capture git metadata: {Message}", ex.Message);
        }
        return (gitCommit, gitBranch);
    }

    /// <summary>
    /// Executes the multi-threaded Wiki Builder Rendering Orchestrator using parameters supplied by the Desktop.
    /// </summary>
    /// <param name="scope">The validated execution scope containing parallelism, topic names, and optional run id (<c>WikiRunId</c>).</param>
    /// <param name="logger">The correlated diagnostic console logger.</param>
    internal async Task HandleWikiPipelineAsync(WikiBuilderExecutionScope scope, ILogger logger)
    {
        var wikiOrchestrator = _host.Services.GetRequiredService<WikiOrchestrator>();
        var config = _host.Services.GetRequiredService<ExecutorConfig>();
        var apiClient = _host.Services.GetRequiredService<INoriApiClient>();

        using var cts = new CancellationTokenSource();
        using var _ = ShutdownSignal.Wire(cts);

        // The project root drives both git provenance and preflight; it falls back to the current
        // directory when it is not usable.
        var projectRoot = config.Project.RootDirectory;
        if (string.IsNullOrEmpty(projectRoot) || !Directory.Exists(projectRoot))
        {
            projectRoot = Environment.CurrentDirectory;
        }
        var (gitCommit, gitBranch) = GetGitMetadata(logger, projectRoot);

        await ProviderPreflight.EnsureReadyAsync(
            config.GetWikiModel(),
            projectRoot,
            logger,
            cts.Token);

        // Admit the log sink only once the provider preflight has passed.
        CommitRunLog();

        // The fallback ID is "wiki-" followed by Unix milliseconds, which keeps it apart from
        // analysis run IDs.
        var runId = string.IsNullOrWhiteSpace(scope.WikiRunId)
            ? $"wiki-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
            : scope.WikiRunId;

        var topics = scope.TopicIdentifiers;

        // An empty topics list means "build the full applicable wiki for this policy": resolve the
        // union of the applicable controls' wiki dependencies once, before doing any build work.
        if (!topics.Any() && config.Project.PolicyId != Guid.Empty)
        {
            logger.LogExecutorInfo("No specific topics requested — resolving applicable controls' wiki dependencies...");
            try
            {
                // The project's applicability tags bound which controls are resolved.
                var tags = new HashSet<string>(config.Project.ApplicabilityTags, StringComparer.Ordinal);
                topics = await ApplicableControlResolver.ResolveApplicableWikiTopicsAsync(
                    apiClient, config.Project.PolicyId, tags, config.Wiki.Parallelism, logger, cts.Token);
            }
            catch (Exception ex)
            {
                logger.LogExecutorError(ex, "Failed to resolve applicable wiki topics from API. Cannot expand empty topic list.");
                // Rethrowing lets the outer handler exit with 1, so no build starts with an empty
                // topic list.
                throw;
            }
        }

        await wikiOrchestrator.RunAsync(runId, topics, gitCommit, gitBranch, cts.Token);
    }

    /// <summary>
    /// Executes the Document-Scoped Indexing Orchestrator (Desktop-triggered wiki:// document indexing).
    /// </summary>
    /// <param name="scope">The validated execution scope: the applicable document keys the Desktop
    /// resolved from its API, the optional user-chosen file set, the force flag, and the run id.</param>
    /// <param name="logger">The correlated diagnostic console logger.</param>
    internal async Task HandleDocIndexPipelineAsync(DocIndexExecutionScope scope, ILogger logger)
    {
        var docIndexOrchestrator = _host.Services.GetRequiredService<DocIndexOrchestrator>();
        var config = _host.Services.GetRequiredService<ExecutorConfig>();

        using var cts = new CancellationTokenSource();
        using var _ = ShutdownSignal.Wire(cts);

        // The project root drives both git provenance and preflight; it falls back to the current
        // directory when it is not usable.
        var projectRoot = config.Project.RootDirectory;
        if (string.IsNullOrEmpty(projectRoot) || !Directory.Exists(projectRoot))
        {
            projectRoot = Environment.CurrentDirectory;
        }
        var (gitCommit, gitBranch) = GetGitMetadata(logger, projectRoot);

        await ProviderPreflight.EnsureReadyAsync(
            config.GetDocIndexModel(),
            projectRoot,
            logger,
            cts.Token);

        // Admit the log sink only once the provider preflight has passed.
        CommitRunLog();

        // The "wiki-file-" prefix separates document-index runs from wiki builds.
        var runId = string.IsNullOrWhiteSpace(scope.DocIndexRunId)
            ? $"wiki-file-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
            : scope.DocIndexRunId;

        await docIndexOrchestrator.RunAsync(runId, scope.DocKeys, scope.Files, scope.Force, gitCommit, gitBranch, cts.Token);
    }

    /// <summary>
    /// Executes the Summary Orchestrator using parameters supplied by the Desktop.
    /// </summary>
    private async Task HandleSummaryPipelineAsync(SummaryExecutionScope scope)
    {
        var summaryOrchestrator = _host.Services.GetRequiredService<SummaryOrchestrator>();

        using var cts = new CancellationTokenSource();
        using var _ = ShutdownSignal.Wire(cts);

        var runId = string.IsNullOrWhiteSpace(scope.RunId)
            ? $"summary-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"
            : scope.RunId;

        await summaryOrchestrator.RunAsync(runId, scope.TargetDirectory, cts.Token);
    }

    private async Task HandleRegulatoryReportPipelineAsync(RegulatoryReportExecutionScope scope)
    {
        var reportOrchestrator = _host.Services.GetRequiredService<RegulatoryReportOrchestrator>();

        using var cts = new CancellationTokenSource();
        using var _ = ShutdownSignal.Wire(cts);

        await reportOrchestrator.RunAsync(scope.RunId, scope.Mode, scope.TargetDirectory, cts.Token, scope.OverrideReason);
    }

    /// <summary>
    /// Runs a program (the first word of the command) with the rest as its arguments and returns its output
    /// </summary>
    /// <param name="command">The command to run</param>
    /// <param name="workingDir">The directory to run it in</param>
    /// <returns>The trimmed standard output, or the unknown placeholder when empty</returns>
    private string RunSysCommand(string command, string workingDir)
    {
        // Only the first space separates the program from its arguments. The rest is passed as one
        // argument string, so the program name itself cannot contain a space.
        var parts = command.Split(' ', 2);
        var processInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = parts[0],
            Arguments = parts.Length > 1 ? parts[1] : "",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDir
        };

        using var process = System.Diagnostics.Process.Start(processInfo);
        if (process == null)
        {
            // Process.Start returns null when no new process was started, which is treated like
            // empty output.
            return UnknownGitValue;
        }

        // Standard output is read to the end before WaitForExit, so the call does not wait on a
        // child blocked writing to a full pipe. Standard error is read only to drain it.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.StandardError.ReadToEnd();
        process.WaitForExit();

        return string.IsNullOrEmpty(output) ? UnknownGitValue : output;
    }

    /// <summary>
    /// Emits the deterministic source-tree digest.
    /// </summary>
    private void HandleSourceDigest(SourceDigestExecutionScope scope, ILogger logger)
    {
        // The digest root comes from the single project-root resolver.
        var config = _host.Services.GetRequiredService<ExecutorConfig>();
        var result = SourceTreeDigest.ComputeDetailed(
            SourceTreeDigest.ResolveRoot(config.Project.RootDirectory),
            config.Project.DataDirectory);

        logger.LogExecutorTechnical("Source digest over '{Root}': {Files} file(s), digest {Digest}.",
            result.Root, result.FileCount, result.Digest.Length > 0 ? result.Digest : "(none)");

        Console.Out.WriteLine(SourceDigestEnvelope(result));
    }

    /// <summary>The JSON envelope of the source-tree digest.</summary>
    internal static string SourceDigestEnvelope(SourceTreeDigestResult result)
    {
        return JsonSerializer.Serialize(new { digest = result.Digest, root = result.Root, fileCount = result.FileCount });
    }

    private static readonly JsonSerializerOptions ConfirmJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}
