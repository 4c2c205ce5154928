/*
 * Generates one markdown wiki per requested topic by prompting a chat-model agent against the
 * project source, then saves each wiki and its LLM exchange. A run-state JSON file is rewritten
 * after every status change, and all parallel workers change and write that shared state under one
 * semaphore. Passes run inside a usage-limit resume loop, and a resume pass re-runs only topics
 * marked Failed. After the loop the run status is set from the remaining failures, and telemetry
 * is optionally posted to the cloud API. A finally block attributes probe usage and writes the
 * state one last time.
 */
using System.ComponentModel.DataAnnotations;
using Calsatix.Nori.Cli.Core.Agents;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Coordinates a wiki indexing run: configuration, topic metadata from the cloud API, the per-topic
/// agent and local persistence all meet in RunAsync.
/// </summary>
public class WikiOrchestrator
{
    private readonly ExecutorConfig _config;
    private readonly INoriApiClient _noriApiClient;
    private readonly IChatClientFactory _chatClientFactory;
    private readonly ILocalFileWriter _localFileWriter;
    private readonly ILogger<WikiOrchestrator> _logger;

    public WikiOrchestrator(
        ExecutorConfig config,
        INoriApiClient noriApiClient,
        IChatClientFactory chatClientFactory,
        ILocalFileWriter localFileWriter,
        ILogger<WikiOrchestrator> logger)
    {
        _config = config;
        _noriApiClient = noriApiClient;
        _chatClientFactory = chatClientFactory;
        _localFileWriter = localFileWriter;
        _logger = logger;
    }

    /// <summary>
    /// Drives the whole run and persists progress to the run JSON keyed by runId; gitCommit and
    /// gitBranch are copied into both the run state and each topic's metadata.
    /// </summary>
    public async Task RunAsync(string runId, List<string> topicIdentifiers, string? gitCommit, string? gitBranch, CancellationToken ct)
    {
        // Folders are created before the first run-state write below depends on them.
        _localFileWriter.EnsureFolders();
        
        var projectDir = _config.Project.RootDirectory;
        // A blank configured root falls back to the process working directory, which is then
        // passed to every chat client and agent call.
        if (string.IsNullOrWhiteSpace(projectDir)) projectDir = Environment.CurrentDirectory;

        var runStart = DateTimeOffset.UtcNow;
        LoggerExtensions.LogExecutorInfo(_logger, $"Starting Wiki Indexing Run: {runId} for {topicIdentifiers.Count} topics.");

        var runState = new WikiRunState
        {
            RunId = runId,
            RequestedTopicIdentifiers = topicIdentifiers,
            Timestamp = runStart,
            GitCommit = gitCommit,
            GitBranch = gitBranch,
            Status = WikiRunStatus.InProgress
        };

        foreach (var topic in topicIdentifiers)
        {
            // Seeding an entry per topic lets later code index runState.Topics[topic] directly; a
            // duplicate identifier maps to a single shared entry.
            runState.Topics[topic] = new TopicExecutionState { Status = WikiTopicStatus.Pending };
        }

        // The first write makes the run and its Pending topics visible before any model work
        // starts.
        await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);

        LoggerExtensions.LogExecutorProgress(_logger, 0, "Initializing Wiki Indexing Run...");

        var modelConfig = _config.GetWikiModel();
        runState.Model = $"{modelConfig.Provider}/{modelConfig.ModelId}";

        // General documentation block — shared, verbatim, across all topics
        var generalDocsBlock = await BuildGeneralDocsBlockAsync(projectDir);

        var allTopics = new List<WikiTopicDto>();
        // Metadata is fetched only when both a base URL and a non-empty policy id are set; on
        // failure allTopics stays empty and prompts fall back to the raw identifier as the topic
        // name.
        if (!string.IsNullOrEmpty(_config.CloudApi.BaseUrl) && _config.Project.PolicyId != Guid.Empty)
        {
            try
            {
                var topics = await _noriApiClient.WikiTopicsAsync(_config.Project.PolicyId, ct);
                if (topics != null) allTopics.AddRange(topics);
            }
            catch (Exception ex)
            {
                LoggerExtensions.LogExecutorError(_logger, ex, "Failed to fetch wiki topics metadata from CloudApi. Falling back to identifiers.");
            }
        }

        // Probe usage ledger for this run. Usage-limit wait/retry wraps the resume policy so wiki
        // runs sleep-and-resume when the AI window closes.
        var runProbeUsage = new Core.Usage.UsageAccumulator();
        try
        {
            var resumeOptions = UsageLimitResumeOptions.Build(
                _config.Wiki.WaitForLimitReset,
                _config.Wiki.LimitPollMinutes,
                _config.Wiki.MaxLimitWaitMinutes);

            // With no topics this returns from inside the try, so the finally block still runs and
            // turns the InProgress status into Completed.
            int totalTopics = topicIdentifiers.Count;
            if (totalTopics == 0)
            {
                return;
            }

            int completedTopics = 0;

            LoggerExtensions.LogExecutorProgress(_logger, 5, "Resolved topic metadata. Starting generation...");

            // A single-slot semaphore serialises every mutation and JSON write of runState across
            // parallel workers.
            var stateWriteLock = new SemaphoreSlim(1, 1);
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = _config.Wiki.Parallelism > 0 ? _config.Wiki.Parallelism : 5,
                CancellationToken = ct
            };

            // A 429 / usage-limit rejection is the AI window closing: the resume pass re-attempts
            // the topics that failed once it resets.
            int limitSeen = 0; // 0/1, attempt-local

            // One pass over the topics, handed to the resume loop; it reports how many requested
            // topics are still incomplete and whether any failure was a usage-limit rejection.
            async Task<ResumePassResult> RunWikiPassAsync(bool isResumePass, CancellationToken attemptCt)
            {
                // The limit flag is reset per pass so a limit hit in an earlier pass does not
                // trigger another wait.
                Interlocked.Exchange(ref limitSeen, 0);
                var effectiveSkip = _config.Wiki.SkipExisting;
                // A resume pass keeps only Failed topics; the first pass takes every requested
                // identifier, in order.
                var topics = isResumePass ? topicIdentifiers.Where(t => runState.Topics.TryGetValue(t, out var st) && st.Status == WikiTopicStatus.Failed).ToList() : topicIdentifiers;
                // Progress resumes from the topics already settled: with 10 topics and 3 failed,
                // the counter starts at 7, so the retried topics report 8/10 to 10/10.
                if (isResumePass) Interlocked.Exchange(ref completedTopics, totalTopics - topics.Count);
                await Parallel.ForEachAsync(
                    topics,
                    parallelOptions,
                    async (topic, token) =>
                {
                    try
                    {
                        // With SkipExisting set, any non-blank wiki already on disk marks the
                        // topic Completed without a model call and adds no token counts.
                        if (effectiveSkip && !string.IsNullOrWhiteSpace(await _localFileWriter.ReadWikiTopicAsync(topic)))
                        {
                            await stateWriteLock.WaitAsync(token);
                            try
                            {
                                runState.Topics[topic].Status = WikiTopicStatus.Completed;
                                runState.Topics[topic].EndedAt = DateTimeOffset.UtcNow;
                                await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
                            }
                            finally
                            {
                                stateWriteLock.Release();
                            }
                            LoggerExtensions.LogExecutorInfo(_logger, "Skipped wiki '{TopicIdentifier}' — already exists on disk.", topic);
                            return;
                        }

                        // Each topic gets its own chat client; CLI-backed clients also report
                        // probe usage into the run-wide accumulator read in the finally block.
                        var chatClient = _chatClientFactory.CreateClient(modelConfig, projectDir);
                        if (chatClient is CliChatClient cliClient)
                        {
                            cliClient.RunProbeSink = runProbeUsage;
                        }
                        var builder = new WikiBuilderAgent(chatClient);

                        await stateWriteLock.WaitAsync(token);
                        try
                        {
                            runState.Topics[topic].Status = WikiTopicStatus.Executing;
                            runState.Topics[topic].StartedAt = DateTimeOffset.UtcNow;
                            await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
                        }
                        finally
                        {
                            stateWriteLock.Release();
                        }

                        LoggerExtensions.LogExecutorInfo(_logger, "Building Wiki for Topic: {TopicIdentifier}", topic);

                        // Metadata is matched by exact identifier; with no match the name is the
                        // identifier and the category and description lines are omitted.
                        var topicDetails = allTopics.FirstOrDefault(t => t.Identifier == topic);
                        string topicName = topicDetails?.Name ?? topic;
                        string descriptionAddition = string.IsNullOrWhiteSpace(topicDetails?.Description) ? "" : $"\nDescription: {topicDetails.Description}";
                        string categoryAddition = string.IsNullOrWhiteSpace(topicDetails?.Category) ? "" : $"\nCategory: {topicDetails.Category}";

                        string conciseClause = _config.Wiki.Concise
                            ? " Be CONCISE and structured: prioritise concrete facts, file paths, configuration values and decision-relevant details; use short bullet points; omit prose padding, restated boilerplate and exhaustive enumeration. This wiki is injected into every downstream evaluator, so brevity directly lowers analysis cost."
                            : "";

                        // The prompt is assembled in a fixed order: request line, category,
                        // description, general documentation block, concise clause, then the
                        // output instruction.
                        string prompt = $"Generate a {(_config.Wiki.Concise ? "concise" : "detailed")} markdown wiki describing the [{topic}] {topicName} of the application based on the source code.{categoryAddition}{descriptionAddition}{generalDocsBlock}{conciseClause}\nOutput only the markdown document.";

                        var topicStart = DateTimeOffset.UtcNow;
                        var result = await builder.BuildWikiAsync(
                            topicName,
                            prompt,
                            projectDir,
                            _config.Project.DataDirectory,
                            modelConfig.TimeoutSeconds,
                            _config.Analysis.CompressWikiContext,
                            token);
                        var topicEnd = DateTimeOffset.UtcNow;
                        // Elapsed time covers only the agent call, not the state writes or file
                        // output around it.
                        double executionTimeS = (topicEnd - topicStart).TotalSeconds;

                        // Metadata stored beside the wiki markdown; Version defaults to 1.0.0 when
                        // the cloud API gave none and is also recorded on the topic state.
                        var wikiMeta = new
                        {
                            TopicIdentifier = topic,
                            TopicName = topicDetails?.Name ?? topic,
                            Category = topicDetails?.Category ?? "",
                            Version = topicDetails?.Version ?? "1.0.0",
                            GitCommit = gitCommit,
                            GitBranch = gitBranch,
                            RunId = runId,
                            Model = $"{modelConfig.Provider}/{modelConfig.ModelId}",
                            Timestamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
                        };

                        // The wiki is written before the LLM exchange; if either write throws, the
                        // catch below marks the topic Failed even though the model call succeeded.
                        await _localFileWriter.WriteWikiTopicAsync(topic, result.Markdown, wikiMeta);
                        await _localFileWriter.WriteLlmExchangeAsync(runId, topic, result.Prompt, result.RawResponse, false, true);

                        await stateWriteLock.WaitAsync(token);
                        try
                        {
                            // EndedAt uses the time the agent returned, not the time the files
                            // finished writing.
                            runState.Topics[topic].EndedAt = topicEnd;
                            runState.Topics[topic].PromptTokens = result.PromptTokens;
                            runState.Topics[topic].CompletionTokens = result.CompletionTokens;
                            runState.Topics[topic].CacheReadTokens = result.CacheReadTokens;
                            runState.Topics[topic].CacheCreationTokens = result.CacheCreationTokens;
                            runState.Topics[topic].CostUsd = result.CostUsd;
                            runState.Topics[topic].EstimatedPromptTokens = result.EstimatedPromptTokens;
                            runState.Topics[topic].EstimatedCompletionTokens = result.EstimatedCompletionTokens;

                            // Run totals only grow on success, so a topic that fails and is later
                            // retried counts its tokens once.
                            runState.TotalPromptTokens += result.PromptTokens;
                            runState.TotalCompletionTokens += result.CompletionTokens;
                            runState.TotalCacheReadTokens += result.CacheReadTokens;
                            runState.TotalCacheCreationTokens += result.CacheCreationTokens;
                            runState.TotalCostUsd += result.CostUsd;
                            runState.TotalEstimatedPromptTokens += result.EstimatedPromptTokens;
                            runState.TotalEstimatedCompletionTokens += result.EstimatedCompletionTokens;
                            // OR-ing means the run is flagged as provider-costed if any single
                            // topic reported provider cost.
                            runState.CostReportedByProvider |= result.CostReportedByProvider;

                            runState.Topics[topic].TopicVersion = wikiMeta.Version;
                            runState.Topics[topic].Status = WikiTopicStatus.Completed;
                            await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
                        }
                        finally
                        {
                            stateWriteLock.Release();
                        }

                        LoggerExtensions.LogExecutorInfo(_logger, "Successfully built wiki for '{TopicIdentifier}' in {Seconds}s (tokens: {Prompt}+{Completion})", topic, executionTimeS, result.PromptTokens, result.CompletionTokens);
                    }
                    catch (Exception ex)
                    {
                        // Only usage-limit failures raise the flag that makes the resume loop wait
                        // rather than finish.
                        if (UsageLimitException.Represents(ex)) Interlocked.Exchange(ref limitSeen, 1);
                        // CancellationToken.None ensures the failure is still recorded after the
                        // run token has been cancelled.
                        await stateWriteLock.WaitAsync(CancellationToken.None);
                        try
                        {
                            runState.Topics[topic].Status = WikiTopicStatus.Failed;
                            runState.Topics[topic].ErrorMessage = LoggerExtensions.DescribeException(ex);
                            await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
                        }
                        finally
                        {
                            stateWriteLock.Release();
                        }

                        LoggerExtensions.LogExecutorError(_logger, ex, "Error processing Wiki Topic {TopicIdentifier}", topic);
                    }
                    finally
                    {
                        // The counter advances for skipped, built and failed topics alike; with 4
                        // topics, the second finished one reports 5 + 2*90/4 = 50 percent, and the
                        // value never exceeds 95.
                        int completed = Interlocked.Increment(ref completedTopics);
                        int progressPct = Math.Min(95, 5 + (completed * 90 / totalTopics));
                        LoggerExtensions.LogExecutorProgress(_logger, progressPct, "Processed Wiki Topic {TopicIdentifier} ({Completed}/{Total})", topic, completed, totalTopics);
                    }
                });

                // Completeness is checked against the full requested list, not just the topics in
                // this pass.
                var incomplete = ResumeCompleteness.IncompleteTopics(runState, topicIdentifiers);
                return new ResumePassResult(incomplete.Count, Volatile.Read(ref limitSeen) == 1);
            }

            // The first callback runs before each wait and marks the run as paused with the
            // attempt number; the second runs before a resume pass and clears the pause flag.
            await UsageLimitResumeLoop.RunAsync(
                resumeOptions,
                RunWikiPassAsync,
                async (attempt, remaining, interval) =>
                {
                    runState.WaitingForLimitReset = true;
                    runState.LimitResumeAttempt = attempt;
                    await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
                    LoggerExtensions.LogExecutorLimitWait(_logger, attempt, interval,
                        "Paused - usage limit reached; waiting {Minutes} min before resume (attempt {Attempt}); {Remaining} topic(s) remaining.",
                        interval.TotalMinutes, attempt, remaining);
                },
                async remaining =>
                {
                    runState.WaitingForLimitReset = false;
                    await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
                    LoggerExtensions.LogExecutorLimitResume(_logger,
                        "Resuming wiki generation - {Remaining} topic(s) remaining.", remaining);
                },
                ct);
            // The pause flag is cleared here as well, so the final state never reports a wait
            // after the loop returns.
            runState.WaitingForLimitReset = false;

            LoggerExtensions.LogExecutorProgress(_logger, 95, "Finalizing wiki and submitting telemetry...");

            // The final status comes only from entries still Failed after all passes; for example,
            // 2 of 5 failing gives a Failed run whose message quotes the first failure found.
            var stillFailedTopics = runState.Topics.Where(kv => kv.Value.Status == WikiTopicStatus.Failed).ToList();
            runState.Status = stillFailedTopics.Count == 0 ? WikiRunStatus.Completed : WikiRunStatus.Failed;
            if (stillFailedTopics.Count > 0)
            {
                runState.ErrorMessage = $"{stillFailedTopics.Count} of {runState.Topics.Count} topic(s) failed. First error: {stillFailedTopics[0].Value.ErrorMessage}";
            }
            runState.CompletedAt = DateTimeOffset.UtcNow;
            await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);

            // Telemetry needs only a base URL, not a policy id; TopicsBuilt also counts topics
            // skipped because they already existed, and a submission error is logged but never
            // fails the run.
            if (!string.IsNullOrEmpty(_config.CloudApi.BaseUrl))
            {
                try
                {
                    var totalSeconds = (DateTimeOffset.UtcNow - runStart).TotalSeconds;
                    var payload = new WikiRunTelemetryDto
                    {
                        RunIdentifier = runId,
                        ProjectId = _config.Project.ProjectId,
                        Status = stillFailedTopics.Count == 0 ? RunStatus.Completed : RunStatus.Failed,
                        StartedAt = runStart,
                        CompletedAt = DateTimeOffset.UtcNow,
                        TopicsBuilt = topicIdentifiers.Count - stillFailedTopics.Count,
                        TotalExecutionTimeS = totalSeconds,
                        PromptTokens = runState.TotalPromptTokens,
                        CompletionTokens = runState.TotalCompletionTokens,
                        IsDebug = _config.Analysis.Debug
                    };
                    await _noriApiClient.WikiRunsAsync(payload, ct);
                    LoggerExtensions.LogExecutorInfo(_logger, "Wiki Telemetry successfully submitted to CloudApi.");
                }
                catch (Exception ex)
                {
                    LoggerExtensions.LogExecutorError(_logger, ex, "Failed to submit wiki telemetry to CloudApi.");
                }
            }

            LoggerExtensions.LogExecutorProgress(_logger, 100, "Wiki Indexing Complete.");
        }
        catch (Exception ex)
        {
            runState.WaitingForLimitReset = false;
            // A run already marked Failed keeps its aggregated error message; otherwise the
            // escaping exception becomes the run error before it is rethrown.
            if (runState.Status != WikiRunStatus.Failed)
            {
                runState.Status = WikiRunStatus.Failed;
                runState.ErrorMessage = LoggerExtensions.DescribeException(ex);
                await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
            }
            throw;
        }
        finally
        {
            // Finalize the run-probe audit.
            Core.Usage.UsageAttribution.AttributeWikiProbeUsage(runState, runState.RequestedTopicIdentifiers, runProbeUsage.Snapshot());
            // Probe usage is attributed on every exit path, and a run still InProgress, such as
            // the empty-topic return, is closed as Completed.
            if (runState.Status == WikiRunStatus.InProgress)
            {
                runState.Status = WikiRunStatus.Completed;
                runState.CompletedAt ??= DateTimeOffset.UtcNow;
            }
            else
            {
                runState.CompletedAt ??= DateTimeOffset.UtcNow;
            }
            // This last write captures the probe attribution and completion time whatever path led
            // here.
            await _localFileWriter.WriteWikiRunJsonAsync(runId, runState);
        }
    }

    /// <summary>
    /// Returns an empty string when no additional-config document applies to all topics; otherwise
    /// returns a General Documentation section listing each resolved file with its indexed synopsis
    /// or a bracketed reason.
    /// </summary>
    private async Task<string> BuildGeneralDocsBlockAsync(string projectDir)
    {
        var config = await _localFileWriter.ReadAdditionalConfigAsync();
        var docs = config?.Documents?.Where(d => d.AppliesToAll).ToList() ?? new();
        if (docs.Count == 0)
        {
            return "";
        }

        var manifest = await _localFileWriter.ReadDocIndexManifestAsync() ?? new DocIndexManifest();
        // Keys are case-insensitive full paths, so manifest entries and freshly resolved paths
        // match even when written in different relative forms or casing.
        var entryByPath = new Dictionary<string, DocIndexEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Documents)
        {
            if (!string.IsNullOrEmpty(entry.ResolvedPath))
            {
                // A later manifest entry for the same full path replaces an earlier one.
                entryByPath[Path.GetFullPath(entry.ResolvedPath)] = entry;
            }
        }

        var sb = new System.Text.StringBuilder();
        // Two leading blank lines keep the section apart from the description text it follows in
        // the prompt.
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine("## General Documentation");
        sb.AppendLine("Curated one-line summaries of organizational/reference documents that apply to this project");
        sb.AppendLine("(summaries, not raw files). Reflect any relevant details in the wiki you produce:");
        foreach (var doc in docs)
        {
            foreach (var path in _localFileWriter.ResolveAdditionalDocumentPaths(doc, projectDir))
            {
                string fileName = Path.GetFileName(path);
                DocIndexEntry? entry = entryByPath.TryGetValue(Path.GetFullPath(path), out var found) ? found : null;
                // A synopsis is shown only for status Indexed with non-blank text; an Indexed
                // entry with a blank synopsis falls through to the default reason.
                if (entry != null && entry.Status == "Indexed" && !string.IsNullOrWhiteSpace(entry.Synopsis))
                {
                    sb.AppendLine($"- **{fileName}**: {entry.Synopsis}");
                }
                else
                {
                    // No manifest entry, or any status not listed here, yields the NOT INDEXED
                    // reason.
                    var reason = entry?.Status switch
                    {
                        "NoText" => "NO EXTRACTABLE TEXT",
                        "Unsupported" => "UNSUPPORTED TYPE",
                        "Unavailable" => "FILE UNAVAILABLE",
                        _ => "NOT INDEXED — run Docs Indexing"
                    };
                    sb.AppendLine($"- **{fileName}**: `[{reason}]`");
                }
            }
        }

        return sb.ToString();
    }
}
