/*
 * Answers a chat request by running a provider's coding-agent CLI as a child process and parsing
 * what it prints. GetResponseAsync joins the message texts into one prompt. It hands
 * SandboxPreflight a callback that runs a probe prompt through the same ExecuteCoreAsync path,
 * then runs the real prompt. ExecuteCoreAsync asks the adapter for an invocation, starts the
 * process, feeds stdin, and reads stdout and stderr concurrently. It waits for exit, or for an
 * adapter-recognised final line plus a grace period, then turns failures into exceptions and lets
 * the adapter parse the output. Probe usage goes either into an installed run sink or into a
 * pending accumulator that the next response absorbs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Calsatix.Nori.Cli.Core.Cli;
using Calsatix.Nori.Cli.Core.Sandbox;
using Calsatix.Nori.Cli.Core.Usage;

namespace Calsatix.Nori.Cli.Core
{
    /// <summary>
    /// <see cref="IChatClient"/> over a coding-agent CLI, shelling out to the provider's binary.
    /// Provider-specific argument assembly, stdin framing, response parsing and usage recording live in
    /// the <see cref="ICliProviderAdapter"/>; this class keeps the shared process mechanics and the
    /// sandbox probe.
    /// </summary>
    public sealed class CliChatClient : IChatClient
    {
        private readonly ModelConfig _modelConfig;
        private readonly string _workingDirectory;
        private readonly ILogger<CliChatClient> _logger;
        private readonly ICliProviderAdapter _adapter;
        /// <summary>
        /// Built once in the constructor; ExecuteCoreAsync passes its GetCliVersionAsync as a
        /// delegate, and GetResponseAsync uses it for the probe cache context.
        /// </summary>
        private readonly CliVersionResolver _versionResolver;

        /// <summary>
        /// Pending probe usage when no run sink is installed; drained into the next response.
        /// </summary>
        private readonly UsageAccumulator _pendingProbeUsage = new UsageAccumulator();
        /// <summary>
        /// Shared run/session sink. When installed, sandbox probe usage flows directly into it
        /// instead of waiting for the next response.
        /// </summary>
        internal UsageAccumulator RunProbeSink { get; set; }
        /// <summary>
        /// Records the models attested by probe and ordinary responses.
        /// </summary>
        internal ModelAttestationSink RunAttestationSink { get; set; }
        /// <summary>
        /// Forwarded to the adapter only for ordinary turns; probe invocations always receive null
        /// here.
        /// </summary>
        internal IReadOnlyList<string> ExtraReadablePaths { get; set; }

        /// <summary>
        /// A new metadata object is built on every read, with the model id taken from the
        /// configuration.
        /// </summary>
        public ChatClientMetadata Metadata => new ChatClientMetadata("CliChatClient", new Uri("local://cli"), _modelConfig.ModelId);

        public CliChatClient(
            ModelConfig modelConfig,
            string workingDirectory,
            ILogger<CliChatClient> logger,
            ICliProviderAdapter adapter,
            ExecutorConfig executorConfig = null,
            ILocalFileWriter fileWriter = null)
        {
            _modelConfig = modelConfig;
            _workingDirectory = workingDirectory;
            _logger = logger;
            _adapter = adapter;
            // The resolver gets the same model, directory and logger as this client, plus the
            // optional executor config and file writer, which are used nowhere else in this class.
            _versionResolver = new CliVersionResolver(modelConfig, workingDirectory, executorConfig, fileWriter, logger);
        }

        public async Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions options = null,
            CancellationToken cancellationToken = default)
        {
            // Message roles and the options argument are dropped; texts are separated by a blank
            // line, so messages "a" and "b" become "a\n\nb".
            var prompt = string.Join("\n\n", messages.Select(m => m.Text));

            // Sandbox preflight runs FIRST, before the prompt process.
            var runSink = RunProbeSink;
            // RunProbeSink was read once into runSink, so the probe callback and the drain
            // decision below agree even if the property changes during the call. The callback runs
            // the probe with isSandboxProbe true.
            await SandboxPreflight.EnsureReadyAsync(_modelConfig, _workingDirectory, async (probePrompt, ct) =>
            {
                var probeResp = await ExecuteCoreAsync(probePrompt, ct, isSandboxProbe: true);
                if (runSink != null)
                    runSink.Add(probeResp);        // straight into the run sink, no pending queue
                else
                    _pendingProbeUsage.Add(probeResp);
                // Unlike the run sink, the attestation sink is read at call time, and a null sink
                // just skips recording.
                RunAttestationSink?.RecordAll(ExtractAttestedModels(probeResp));
                return ToProbeResult(probeResp);
            }, _logger, cancellationToken, _versionResolver.BuildProbeCacheContext()).ConfigureAwait(false);

            // The real prompt runs only after preflight completes; an exception from preflight
            // ends the turn before this process starts.
            var response = await ExecuteCoreAsync(prompt, cancellationToken, isSandboxProbe: false);

            // When a run sink is installed the probe usage is already in it, so nothing pends.
            if (runSink == null)
                _pendingProbeUsage.DrainInto(response);
            // Models attested by the ordinary response are recorded too, after any pending probe
            // usage has been drained into it.
            RunAttestationSink?.RecordAll(ExtractAttestedModels(response));
            return response;
        }

        private async Task<ChatResponse> ExecuteCoreAsync(string prompt, CancellationToken cancellationToken,
            bool isSandboxProbe = false)
        {
            // Decides below whether the CLI is launched directly or wrapped in the Windows command
            // interpreter.
            var isWindows = OperatingSystem.IsWindows();

            // Redirection requires UseShellExecute false. Stdin is UTF-8 without a byte-order
            // mark, so the first bytes the CLI reads are the prompt itself.
            var processInfo = new ProcessStartInfo
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = false,
                WorkingDirectory = _workingDirectory,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            // The adapter decides arguments, environment, stdin use and temp files; the version is
            // resolved first only if the adapter says it needs it.
            var invocation = await PrepareInvocationAsync(
                _adapter, _versionResolver.GetCliVersionAsync, _modelConfig, _workingDirectory, prompt,
                isSandboxProbe, _logger,
                isSandboxProbe ? null : ExtraReadablePaths,
                cancellationToken).ConfigureAwait(false);
            var arguments = invocation.Args;
            // A non-blank override from the adapter replaces the configured working directory for
            // this process only; logging below still reports the configured one.
            if (!string.IsNullOrWhiteSpace(invocation.WorkingDirectoryOverride))
                processInfo.WorkingDirectory = invocation.WorkingDirectoryOverride;
            var commandName = _adapter.CommandName;
            var override_ = _modelConfig.CliBinaryPath;
            // CliBinaryPath from the model config wins. Otherwise the adapter may locate the
            // binary, which is logged. With neither, the bare command name is used and left to the
            // system's PATH lookup.
            var resolvedExe = !string.IsNullOrWhiteSpace(override_)
                ? override_
                : _adapter.ResolveExecutable(_modelConfig);
            if (string.IsNullOrWhiteSpace(override_) && !string.IsNullOrWhiteSpace(resolvedExe))
                CliChatClientLogs.BinaryResolvedOffPath(_logger, _modelConfig.Provider, resolvedExe);
            var hasResolvedPath = !string.IsNullOrWhiteSpace(resolvedExe);
            var fileName = hasResolvedPath ? resolvedExe : commandName;

            // Per-invocation env overrides ride on top of the inherited parent environment.
            ApplyInvocationEnvironment(processInfo, invocation);

            // On Windows, a resolved path is quoted twice: path C:\a b\x.exe with arguments -p
            // gives /c ""C:\a b\x.exe" -p". The interpreter strips the outer pair, which keeps the
            // inner quotes around a path with spaces.
            if (isWindows)
            {
                processInfo.FileName = CliProcessProbe.WindowsCommandInterpreter;
                processInfo.Arguments = hasResolvedPath
                    ? $"/c \"\"{fileName}\" {arguments}\""
                    : $"/c {commandName} {arguments}";
            }
            else
            {
                processInfo.FileName = fileName;
                processInfo.Arguments = arguments;
            }

            // Only the prompt's length is logged, not its text.
            CliChatClientLogs.ProcessStarting(_logger, _modelConfig.Provider, _workingDirectory, prompt.Length);

            try
            {
                // Process.Start can return null, which becomes an exception naming the provider.
                using var process = Process.Start(processInfo)
                    ?? throw new InvalidOperationException($"Failed to start {_modelConfig.Provider} process.");

                try
                {
                    // Kill the process tree if the caller cancels while the prompt is being written.
                    IOException promptNotDelivered;
                    // This registration covers only the stdin write and is disposed right after
                    // it; later cancellation is handled by the wait below and the inner finally.
                    using (var cancelRegistration = cancellationToken.Register(
                        static p => KillQuietly((Process)p), process))
                    {
                        // A failed write is held, not thrown, so a nonzero exit code is reported
                        // first and the delivery error can later carry stderr.
                        promptNotDelivered = await WritePromptAsync(process.StandardInput, invocation, prompt);
                    }

                    // If cancellation came during the write, this throws and the inner finally
                    // kills whatever is still running.
                    cancellationToken.ThrowIfCancellationRequested();

                    var outputBuilder = new StringBuilder();
                    var errorBuilder = new StringBuilder();

                    // An adapter that knows its answer's printed shape (a prefix) gets the process ended
                    // once a complete line of that shape is out and the exit grace has elapsed.
                    var finalOutputPrefix = _adapter.FinalOutputLinePrefix;
                    // With no prefix there is no detector, finalOutput never completes, and the
                    // turn waits for a full exit.
                    var finalLine = finalOutputPrefix is null ? null : new FinalOutputLineDetector(finalOutputPrefix);
                    // Asynchronous continuations keep the reader loop that completes this source
                    // from running the waiting code inline on its own thread.
                    var finalOutput = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

                    // Reads stdout in 1024-character chunks. The builder is locked because, on the
                    // final-output path, the main flow can read it while this loop still appends.
                    // Each chunk feeds the detector until it reports a complete final line.
                    var outputTask = Task.Run(async () =>
                    {
                        var buffer = new char[1024];
                        int charsRead;
                        while ((charsRead = await process.StandardOutput.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (outputBuilder)
                                outputBuilder.Append(buffer, 0, charsRead);
                            if (finalLine != null && !finalOutput.Task.IsCompleted
                                && finalLine.Accept(buffer.AsSpan(0, charsRead)))
                                finalOutput.TrySetResult();
                        }
                    }, cancellationToken);

                    // Stderr is drained concurrently so a full pipe cannot block the child while
                    // stdout is still being read.
                    var errorTask = Task.Run(async () =>
                    {
                        var buffer = new char[1024];
                        int charsRead;
                        while ((charsRead = await process.StandardError.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            lock (errorBuilder)
                                errorBuilder.Append(buffer, 0, charsRead);
                        }
                    }, cancellationToken);

                    // Completes only when both pipes reach end of stream and the process has
                    // exited; a fault in any of the three makes it faulted.
                    var finished = Task.WhenAll(outputTask, errorTask, process.WaitForExitAsync(cancellationToken));
                    // Keep streams/process observably awaited when the final-output path returns without
                    // waiting for them — otherwise a later pipe or process fault is unobserved.
                    _ = finished.ContinueWith(
                        t => t.Exception,
                        CancellationToken.None,
                        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
                        TaskScheduler.Default);

                    // Cancel wakes this wait too.
                    var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    // Lets cancellation end the three-way wait below at once, instead of waiting
                    // for the process or its pipes.
                    using var cancelledRegistration = cancellationToken.Register(
                        static s => ((TaskCompletionSource)s).TrySetResult(), cancelled);

                    var endedAfterFinalOutput = false;
                    int? exitedOnItsOwnWith = null;
                    // When the final line arrives first, the process gets a grace period to exit.
                    // Finishing within it leaves endedAfterFinalOutput false, and the normal await
                    // below applies.
                    if (await Task.WhenAny(finished, finalOutput.Task, cancelled.Task).ConfigureAwait(false)
                            == finalOutput.Task)
                    {
                        // The grace length comes from the adapter and may depend on the model
                        // config.
                        var grace = _adapter.ExitGraceAfterFinalOutput(_modelConfig);
                        var graceElapsed = Task.Delay(grace, cancellationToken);
                        if (await Task.WhenAny(finished, graceElapsed).ConfigureAwait(false) == graceElapsed
                            && !cancellationToken.IsCancellationRequested)
                        {
                            endedAfterFinalOutput = true;
                            // The process may already have exited while finished is still pending,
                            // for example because its pipes are still open. Its own exit code is
                            // kept in that case; otherwise it is logged as lingering and killed.
                            if (process.HasExited)
                                exitedOnItsOwnWith = process.ExitCode;
                            else
                                CliChatClientLogs.ProcessLingeredAfterFinalOutput(_logger, _modelConfig.Provider, (int)grace.TotalSeconds);
                            KillQuietly(process);
                            // After the kill, the readers get at most five seconds to collect
                            // trailing output, and finished is not awaited further.
                            await Task.WhenAny(finished, Task.Delay(DrainAfterKill, cancellationToken)).ConfigureAwait(false);
                        }
                    }

                    // Covers cancellation during either wait above; the inner finally then kills
                    // the process tree.
                    cancellationToken.ThrowIfCancellationRequested();

                    // The normal path awaits finished so that a reader or wait fault surfaces here
                    // as an exception.
                    if (!endedAfterFinalOutput)
                        await finished.ConfigureAwait(false);

                    string stdout;
                    // Snapshots are taken under the same locks the readers use, since on the
                    // final-output path they may still be running.
                    lock (outputBuilder)
                        stdout = outputBuilder.ToString();
                    string stderr;
                    lock (errorBuilder)
                        stderr = errorBuilder.ToString();

                    if (!string.IsNullOrWhiteSpace(stderr))
                        CliChatClientLogs.ProcessStderr(_logger, _modelConfig.Provider, stderr);

                    // A provider reporting an unknown model fails the turn outright.
                    if (stderr.Contains("ModelNotFoundError") || stdout.Contains("ModelNotFoundError"))
                        throw new InvalidOperationException(
                            "MODEL_NOT_FOUND: " + _modelConfig.Provider + " Model unknown.");

                    // A process ended after its final output counts as exited with its own code, or 0
                    // when it had to be killed.
                    var exitCode = endedAfterFinalOutput ? exitedOnItsOwnWith.GetValueOrDefault() : process.ExitCode;

                    // A nonzero code is first checked for a usage limit, which gets its own
                    // exception type. Otherwise both streams, each cut to 8000 characters with
                    // prompt events stripped from stdout, are logged before a descriptive
                    // exception is thrown.
                    if (exitCode != 0)
                    {
                        if (CliFailureDetector.IsUsageLimitFailure(true, stdout, stderr))
                            throw new UsageLimitException(
                                _modelConfig.Provider + " usage limit reached (subscription or API rate limit).");
                        CliChatClientLogs.ProcessFailed(
                            _logger, _modelConfig.Provider, exitCode, _workingDirectory,
                            CliFailureDetector.TruncateTail(CliFailureDetector.StripPromptEvents(stdout), 8000),
                            CliFailureDetector.Truncate(stderr, 8000));
                        throw new InvalidOperationException(CliFailureDetector.BuildCliFailureMessage(
                            _modelConfig.Provider, exitCode, stdout, stderr));
                    }

                    // Delivery is checked only after a zero exit, so a process that failed
                    // outright reports its exit code rather than the broken pipe.
                    ThrowIfPromptNotDelivered(promptNotDelivered, _modelConfig.Provider, stderr);

                    // The adapter builds the ChatResponse, including any usage, denial, tool and
                    // attestation entries the helpers below read back.
                    return _adapter.ParseResponse(
                        _modelConfig,
                        new CliExecutionResult(exitCode, stdout, stderr, invocation),
                        prompt,
                        isSandboxProbe,
                        _logger);
                }
                finally
                {
                    // Runs on every exit from the inner block, including exceptions and
                    // cancellation, so no CLI process tree outlives the call.
                    if (!process.HasExited)
                    {
                        try { process.Kill(entireProcessTree: true); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, is logged with the provider name and
                // rethrown unchanged.
                CliChatClientLogs.ExecutionFailed(_logger, ex, _modelConfig.Provider);
                throw;
            }
            finally
            {
                // Temp files and directories from the invocation are removed whether the process
                // succeeded, failed or was never started.
                CleanUpInvocationArtifacts(invocation);
            }
        }

        /// <summary>
        /// Swallows every exception, such as one for a process that already exited, because it also
        /// runs inside a cancellation callback.
        /// </summary>
        private static void KillQuietly(Process process)
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the prompt to stdin when the invocation expects it there, then closes stdin.
        /// Returns the first I/O failure from the write or the close, or null when the prompt was delivered.
        /// </summary>
        internal static async Task<IOException> WritePromptAsync(
            StreamWriter stdin, CliInvocation invocation, string prompt)
        {
            // Stdin is closed even when the prompt travels in the arguments, so the CLI always
            // sees end of input. If both write and close fail, the write's exception is returned.
            IOException failure = null;
            if (invocation.PromptOnStdin)
            {
                try
                {
                    await stdin.WriteAsync(prompt).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    failure = ex;
                }
            }
            try
            {
                stdin.Close();
            }
            catch (IOException ex)
            {
                failure ??= ex;
            }
            return failure;
        }

        /// <summary>
        /// When the prompt could not be fully delivered, the process's answer cannot be trusted:
        /// throw, carrying stderr and the original failure.
        /// </summary>
        internal static void ThrowIfPromptNotDelivered(IOException failure, string provider, string stderr)
        {
            // A null failure means the prompt was delivered, or there was nothing to write, and
            // nothing happens.
            if (failure is null)
                return;

            // The original IOException becomes the inner exception, and trimmed stderr is put in
            // the message when there is any.
            throw new IOException(
                $"The {provider} CLI exited before reading its whole prompt, so its answer cannot be trusted. " +
                (string.IsNullOrWhiteSpace(stderr)
                    ? "It wrote nothing to stderr."
                    : $"stderr: {stderr.Trim()}"),
                failure);
        }

        /// <summary>
        /// Prepare a provider invocation exactly as a turn would — version resolution included — and WITHOUT
        /// spawning anything. <paramref name="resolveCliVersion"/> is consulted only when the adapter needs
        /// the version.
        /// </summary>
        internal static async Task<CliInvocation> PrepareInvocationAsync(
            ICliProviderAdapter adapter,
            Func<CancellationToken, Task<string>> resolveCliVersion,
            ModelConfig model,
            string workingDirectory,
            string prompt,
            bool isSandboxProbe,
            ILogger logger,
            IReadOnlyList<string> extraReadablePaths,
            CancellationToken cancellationToken)
        {
            // The returned version is not used here; the call is made only for its effect on the
            // resolver.
            if (adapter.NeedsCliVersion)
                await resolveCliVersion(cancellationToken).ConfigureAwait(false);

            return adapter.PrepareInvocation(
                model, workingDirectory, prompt, isSandboxProbe, logger, extraReadablePaths);
        }

        internal static void ApplyInvocationEnvironment(ProcessStartInfo processInfo, CliInvocation invocation)
        {
            // With no environment, the child inherits the parent's unchanged; otherwise each entry
            // overwrites any inherited key of the same name.
            if (invocation.Environment is null)
                return;

            foreach (var (key, value) in invocation.Environment)
                processInfo.Environment[key] = value;
        }

        internal static void CleanUpInvocationArtifacts(CliInvocation invocation)
        {
            // TempArtifacts is iterated without a null check, so the adapter must supply at least
            // an empty list; TempDirectories may be null. Files go first, so their parent
            // directories can be found empty in the next loop.
            foreach (var artifact in invocation.TempArtifacts)
            {
                try
                {
                    if (File.Exists(artifact))
                        File.Delete(artifact);
                }
                catch
                {
                    // Best-effort cleanup; never fail a turn over a stray temp file.
                }
            }

            // Remove the artifacts' directories once they are empty.
            foreach (var directory in invocation.TempArtifacts.Select(Path.GetDirectoryName)
                                          .Where(d => !string.IsNullOrEmpty(d)).Distinct())
            {
                try
                {
                    // A parent is deleted only when nothing is left in it, so a directory shared
                    // with other content survives; Distinct checks each parent once.
                    if (Directory.Exists(directory)
                        && !Directory.EnumerateFileSystemEntries(directory).Any())
                    {
                        Directory.Delete(directory);
                    }
                }
                catch
                {
                    // Best-effort cleanup; never fail a turn over a stray temp file.
                }
            }

            // Per-invocation temp directories are removed every turn, with their contents.
            foreach (var directory in invocation.TempDirectories ?? Array.Empty<string>())
            {
                try
                {
                    // These directories are deleted with their contents, unlike the artifact
                    // parents above.
                    if (Directory.Exists(directory))
                        Directory.Delete(directory, recursive: true);
                }
                catch
                {
                    // Best-effort cleanup; never fail a turn over a stray temp directory.
                }
            }
        }

        internal static IReadOnlyList<SandboxToolDenial> ExtractToolDenials(ChatResponse response)
        {
            // Each extractor reads a value the adapter stored in AdditionalProperties; a missing
            // dictionary, missing key or value of another type all give an empty list.
            if (response.AdditionalProperties is { } addl
                && addl.TryGetValue("denied_tools", out var value)
                && value is IReadOnlyList<SandboxToolDenial> denied)
            {
                return denied;
            }
            return Array.Empty<SandboxToolDenial>();
        }

        internal static IReadOnlyList<string> ExtractOfferedTools(ChatResponse response)
        {
            if (response.AdditionalProperties is { } addl
                && addl.TryGetValue("offered_tools", out var value)
                && value is IReadOnlyList<string> offered)
            {
                return offered;
            }
            return Array.Empty<string>();
        }

        private static IReadOnlyList<SandboxCommandOutcome> ExtractCodexCommands(ChatResponse response)
        {
            if (response.AdditionalProperties is { } addl
                && addl.TryGetValue("codex_commands", out var value)
                && value is IReadOnlyList<SandboxCommandOutcome> commands)
            {
                return commands;
            }
            return Array.Empty<SandboxCommandOutcome>();
        }

        /// <summary>
        /// Turns any response into the shape preflight expects, with null text becoming an empty
        /// string.
        /// </summary>
        internal static SandboxProbeResult ToProbeResult(ChatResponse resp)
            => new(
                resp.Text ?? string.Empty,
                ExtractCodexCommands(resp),
                ReadNumTurns(resp),
                ExtractToolDenials(resp),
                ExtractOfferedTools(resp),
                ExtractCodexRejectedCommands(resp));

        internal static IReadOnlyList<string> ExtractCodexRejectedCommands(ChatResponse response)
        {
            if (response.AdditionalProperties is { } addl
                && addl.TryGetValue("codex_rejected_commands", out var value)
                && value is IReadOnlyList<string> commands)
            {
                return commands;
            }
            return Array.Empty<string>();
        }

        private static IReadOnlyList<string> ExtractAttestedModels(ChatResponse response)
        {
            if (response.AdditionalProperties is { } addl
                && addl.TryGetValue("attested_models", out var value)
                && value is IReadOnlyList<string> models)
                return models;
            return Array.Empty<string>();
        }

        private static int ReadNumTurns(ChatResponse response)
        {
            // Convert.ToInt32 accepts numeric values and numeric strings, so 3L gives 3; a value
            // it cannot convert, such as "abc", gives 0, as does an absent key.
            if (response.AdditionalProperties is { } addl
                && addl.TryGetValue("num_turns", out var turns)
                && turns is not null)
            {
                try { return Convert.ToInt32(turns); } catch { return 0; }
            }
            return 0;
        }

        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions options = null,
            CancellationToken cancellationToken = default)
        {
            // Only whole responses are produced, since output is parsed after the process ends.
            throw new NotSupportedException("Streaming not supported");
        }

        /// <summary>
        /// Every service request gets null. Dispose has nothing to release, because each process is
        /// disposed inside its own call.
        /// </summary>
        public object GetService(Type serviceType, object serviceKey = null) => null;
        public void Dispose() { }

        /// <summary>Grace for the drain once a process has been killed.</summary>
        private static readonly TimeSpan DrainAfterKill = TimeSpan.FromSeconds(5);
    }
}
