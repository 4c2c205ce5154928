/*
 * Indexes every document declared in the additional-files config. RunAsync builds a deduplicated
 * list of files and folder members, optionally narrows it to requested keys or paths, then runs
 * each item through ProcessDocumentAsync in parallel inside a usage-limit resume loop. Each item
 * is skipped on a content-hash match against the manifest read before the run, marked Unavailable,
 * Unsupported or NoText, or summarized by one model call. Two shared objects change concurrently:
 * the run state, guarded by a per-run semaphore and rewritten to run.json after each change, and
 * the manifest, guarded by _manifestPersistLock and rewritten after each upsert. After the
 * parallel phase, folder entries are upserted, orphans are pruned on full runs, and the run's
 * final status comes from its failed documents.
 */
using System.Text.Json;
using Calsatix.Nori.Cli.Core.Agents;
using Calsatix.Nori.Cli.Core.Cli;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Drives a document-indexing run (<c>.nori/docindex/run.json</c>).
///
/// Each document/folder in <c>.nori/configs/additional.json</c> goes through: one local file read + hash (the idempotency check),
/// then one summary model call writes <c>.nori/docindex/&lt;DocKey&gt;.md</c>. Full text is staged in
/// <c>.nori/cache/extract/</c> so a later Analyze can query it without re-reading the file.
/// Scoped exactly like Analyze: manifest <c>documents[]</c> + the project directory, nothing more.
/// </summary>
public class DocIndexOrchestrator
{
    private readonly ExecutorConfig _config;
    private readonly Generated.INoriApiClient _noriApiClient;
    private readonly IChatClientFactory _chatClientFactory;
    private readonly ILocalFileWriter _localFileWriter;
    private readonly IDocumentTextExtractor _extractor;
    private readonly ILogger<DocIndexOrchestrator> _logger;
    /// <summary>
    /// Serializes manifest upserts and writes across parallel document tasks. It lives on the
    /// instance, unlike the per-run state lock created inside RunAsync, so the two locks never
    /// guard the same object.
    /// </summary>
    private readonly SemaphoreSlim _manifestPersistLock = new(1, 1);

    public DocIndexOrchestrator(
        ExecutorConfig config,
        Generated.INoriApiClient noriApiClient,
        IChatClientFactory chatClientFactory,
        ILocalFileWriter localFileWriter,
        IDocumentTextExtractor extractor,
        ILogger<DocIndexOrchestrator> logger)
    {
        _config = config;
        _noriApiClient = noriApiClient;
        _chatClientFactory = chatClientFactory;
        _localFileWriter = localFileWriter;
        _extractor = extractor;
        _logger = logger;
    }

    /// <summary>
    /// A non-empty docKeys or files list makes this a partial run; force turns off the
    /// unchanged-hash skip. files may be null and is treated as empty, but docKeys is read directly
    /// and must not be null.
    /// </summary>
    public async Task RunAsync(string runId, List<string> docKeys, List<string> files, bool force,
        string gitCommit, string gitBranch, CancellationToken ct)
    {
        files ??= new List<string>();
        // Folders are ensured before any manifest, run.json or extract read or write below.
        _localFileWriter.EnsureFolders();
        var projectDir = _config.Project.RootDirectory;
        // With no configured root, paths resolve against the process's current directory.
        if (string.IsNullOrWhiteSpace(projectDir)) projectDir = Environment.CurrentDirectory;

        var modelConfig = _config.GetDocIndexModel();
        var modelLabel = $"{modelConfig.Provider}/{modelConfig.ModelId}";
        var isCliTransport = modelConfig.UsesCliTransport;

        _logger.LogExecutorInfo("Starting Document Indexing Run: {RunId} (model {Model}, cli={IsCli}).", runId, modelLabel, isCliTransport);

        // Additional-file scopes are enforced the same way Analyze enforces them:
        // the document-linkage classification draws on the project's active policy catalog, identifiers only.
        var controlsCatalog = await FetchControlsCatalogAsync(ct);

        // Build ordered list of work items (FR-4.14)
        var (workItems, folders) = await BuildWorkListAsync(projectDir);

        // Partial run: scope to the documents/folders the user asked for.
        // Extension point: a per-document review can target exactly the file it cited by passing -File.
        var partialRun = docKeys.Count > 0 || files.Count > 0;
        // An item is kept when its own key, its folder's key, or its file path was requested. For
        // example, passing a folder's DocKey keeps every member of that folder, even though no
        // member key was named.
        if (partialRun)
        {
            var wantedKeys = docKeys.ToHashSet(StringComparer.Ordinal);
            // Paths compare case-insensitively, while keys compare ordinally.
            var wantedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                wantedFiles.Add(f);
                // Rooted inputs are also stored in normalized form, so a path such as a\..\b.pdf
                // given absolutely still matches the resolved path.
                if (Path.IsPathRooted(f)) wantedFiles.Add(Path.GetFullPath(f));
            }
            // Checks the declared File, the resolved AbsolutePath, and the normalized
            // AbsolutePath, so either spelling of a path matches.
            bool MatchesFile(DocWork w) => wantedFiles.Contains(w.File)
                || (w.AbsolutePath != null && (wantedFiles.Contains(w.AbsolutePath) || wantedFiles.Contains(Path.GetFullPath(w.AbsolutePath))));
            workItems = workItems.Where(w => wantedKeys.Contains(w.DocKey)
                || (w.FolderDocKey != null && wantedKeys.Contains(w.FolderDocKey))
                || MatchesFile(w)).ToList();
            // A folder survives when it is named, when it holds a requested member key, or when
            // any surviving item belongs to it. Selecting one member by path therefore still
            // refreshes its folder's metadata entry.
            folders = folders.Where(f => wantedKeys.Contains(f.DocKey)
                || f.MemberDocKeys.Any(wantedKeys.Contains)
                || workItems.Any(w => w.FolderDocKey == f.DocKey)).ToList();
        }

        // Pre-run index — the per-document idempotency check (FR-4.3) compares content hashes against this.
        var manifest = await _localFileWriter.ReadDocIndexManifestAsync();
        // If the manifest holds duplicate keys, the later entry wins. Ordinal comparison matches
        // how DocKeys are compared everywhere else in this class.
        var preRunIndex = new Dictionary<string, DocIndexEntry>(StringComparer.Ordinal);
        foreach (var e in manifest.Documents) preRunIndex[e.DocKey] = e;

        // RequestedDocKeys reflects the filtered scope. The finally block uses it to attribute
        // probe usage.
        var runState = new DocIndexRunState
        {
            RunId = runId,
            RequestedDocKeys = workItems.Select(w => w.DocKey).ToList(),
            Timestamp = DateTimeOffset.UtcNow,
            GitCommit = gitCommit,
            GitBranch = gitBranch,
            Model = modelLabel,
            Status = WikiRunStatus.InProgress
        };
        // Every item starts as Pending, so run.json lists the full scope before any document is
        // touched. ProcessDocumentAsync and the failure handler index runState.Documents by key
        // and rely on these entries existing.
        foreach (var w in workItems)
            runState.Documents[w.DocKey] = new DocExecutionState { Status = DocStatus.Pending, File = w.File };

        // The first run.json write makes the run visible before the controls catalog work or any
        // model call starts.
        await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState);

        // Guards runState across parallel tasks. Each mutation and its run.json write happen under
        // this lock, so concurrent += on the totals are not lost.
        var stateLock = new SemaphoreSlim(1, 1);
        // completed is shared by the tasks and changed only through Interlocked.
        int total = workItems.Count, completed = 0;

        // Usage limits (NFR-4): retry each pass's documents that hit a limit until none remain limit-blocked or the wait budget zeroes.
        var runProbeUsage = new Core.Usage.UsageAccumulator();

        try
        {
            LoggerExtensions.LogExecutorProgress(_logger, 0, "Initializing Document Indexing Run...");

            // FR-4.10 guarded (opt-in) usage-limit retry — one pass re-runs the still-Failed documents, fail-open to the immediate-failure contract.
            var resumeOptions = UsageLimitResumeOptions.Build(_config.DocIndex.WaitForLimitReset, _config.DocIndex.LimitPollMinutes, _config.DocIndex.MaxLimitWaitMinutes);
            // A snapshot of the scope that the completeness check counts against on every pass.
            var requestedDocKeys = workItems.Select(w => w.DocKey).ToList();
            // Set to 1 by any task whose failure is a usage limit. It is an int so that
            // Interlocked and Volatile can act on it.
            int limitSeen = 0;
            await UsageLimitResumeLoop.RunAsync(
                resumeOptions,
                async (isResumePass, _) =>
                {
                    // Reset at the start of each pass, so only this pass's failures report a limit
                    // hit.
                    Interlocked.Exchange(ref limitSeen, 0);
                    // The first pass runs every item. A resume pass reruns only items whose state
                    // is Failed, so Unavailable, Unsupported, NoText, Skipped and Indexed items
                    // are never retried.
                    var items = isResumePass
                        ? workItems.Where(w => runState.Documents.TryGetValue(w.DocKey, out var d) && d.Status == DocStatus.Failed).ToList()
                        : workItems;
                    // On a resume pass, progress restarts from the items not being retried. For
                    // example, with total 10 and 3 failed, completed becomes 7 and the pass counts
                    // up from 7/10.
                    if (isResumePass) Interlocked.Exchange(ref completed, total - items.Count);
                    if (items.Count > 0)
                    {
                        // bounded docindex concurrency
                        var parallelOptions = new ParallelOptions
                        {
                            MaxDegreeOfParallelism = _config.DocIndex.Parallelism > 0 ? _config.DocIndex.Parallelism : 5,
                            CancellationToken = ct
                        };
                        // Each document's exception is caught inside its own task, so one failure
                        // does not end the ForEachAsync over the others.
                        await Parallel.ForEachAsync(items, parallelOptions, async (work, token) =>
                        {
                            try
                            {
                                await ProcessDocumentAsync(work, manifest, preRunIndex, runState, runId, modelConfig,
                                    modelLabel, force, controlsCatalog, stateLock, runProbeUsage, token);
                            }
                            catch (Exception ex)
                            {
                                // Only usage-limit failures set the flag that the resume loop
                                // receives.
                                if (UsageLimitException.Represents(ex)) Interlocked.Exchange(ref limitSeen, 1);
                                // The failure is recorded in both run state and manifest. The
                                // Failed manifest entry replaces any prior entry and carries no
                                // ContentHash, so the prior hash no longer counts toward a skip.
                                await UpdateStateAsync(stateLock, runState, runId, () =>
                                {
                                    var st = runState.Documents[work.DocKey];
                                    st.Status = DocStatus.Failed;
                                    st.ErrorMessage = LoggerExtensions.DescribeException(ex);
                                    st.EndedAt = DateTimeOffset.UtcNow;
                                });
                                await PersistManifestAsync(manifest, new DocIndexEntry
                                {
                                    DocKey = work.DocKey,
                                    File = work.File,
                                    ResolvedPath = work.AbsolutePath,
                                    Status = "Failed",
                                    ErrorMessage = LoggerExtensions.DescribeException(ex)
                                });
                                _logger.LogExecutorError(ex, "Error indexing document {DocKey}", work.DocKey);
                            }
                            finally
                            {
                                // Runs for success and failure alike. Progress maps into the 5 to
                                // 90 band: with 4 of 10 done, 5 + 4*85/10 = 39. Math.Max keeps the
                                // divisor at least 1.
                                var done = Interlocked.Increment(ref completed);
                                LoggerExtensions.LogExecutorProgress(_logger, Math.Min(90, 5 + done * 85 / Math.Max(1, total)),
                                    "Indexed {Done}/{Total} documents", done, total);
                            }
                        });
                    }
                    // The pass reports how many requested documents remain incomplete and whether
                    // a limit was seen. The resume loop uses both values.
                    var incomplete = ResumeCompleteness.IncompleteDocuments(runState, requestedDocKeys);
                    return new ResumePassResult(incomplete.Count, Volatile.Read(ref limitSeen) == 1);
                },
                async (attempt, remaining, interval) =>
                {
                    // Project the wait pause onto run.json, then log it — waiting, never failed (NFR-4).
                    runState.WaitingForLimitReset = true;
                    // The pause and its attempt number are written to run.json before logging, so
                    // a reader of run.json sees a wait and not a failure.
                    runState.LimitResumeAttempt = attempt;
                    await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState);
                    LoggerExtensions.LogExecutorLimitWait(_logger, attempt, interval,
                        "Paused - usage limit reached; waiting {Minutes} min before resume (attempt {Attempt}); {Remaining} document(s) remaining.",
                        interval.TotalMinutes, attempt, remaining);
                },
                async remaining =>
                {
                    // Clears the waiting flag as soon as a resume pass starts and persists it.
                    runState.WaitingForLimitReset = false;
                    await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState);
                    LoggerExtensions.LogExecutorLimitResume(_logger, "Resuming document indexing - {Remaining} document(s) remaining.", remaining);
                },
                ct);
            // Cleared after the loop whatever way it ended. The next run.json write carries the
            // cleared flag.
            runState.WaitingForLimitReset = false;

            // Folder entries (metadata only — never read-locked); members are indexed as independent documents (FR-4.15)
            foreach (var f in folders)
            {
                // Folder entries are upserted in memory only, without the lock, because the
                // parallel phase has finished. They are written once below, together with the
                // pruning.
                UpsertManifest(manifest, new DocIndexEntry
                {
                    DocKey = f.DocKey,
                    File = f.File,
                    IsFolder = true,
                    SourceType = "folder",
                    MemberDocKeys = f.MemberDocKeys,
                    Status = f.Reachable ? "Indexed" : "Unavailable",
                    ErrorMessage = f.Reachable ? null : "Folder not found.",
                    GeneratedAt = DateTimeOffset.UtcNow,
                });
            }

            // Prune orphans — never on a partial run (FR-4.8: scoped runs leave the rest of the index untouched).
            var liveKeys = workItems.Select(w => w.DocKey).Concat(folders.Select(f => f.DocKey))
                .ToHashSet(StringComparer.Ordinal);
            // liveKeys includes the folder keys, so folder entries are not pruned as orphans.
            PruneOrphans(manifest, liveKeys, partialRun);
            // A single manifest write covers both the folder upserts and the pruning.
            await _localFileWriter.WriteDocIndexManifestAsync(manifest);

            // Only Failed documents fail the run; Unavailable, Unsupported and NoText do not. For
            // example, 2 failures out of 5 give "2 of 5 document(s) failed. First error: …", where
            // the first error is whichever failure the dictionary enumerates first.
            var failedDocs = runState.Documents.Where(kv => kv.Value.Status == DocStatus.Failed).ToList();
            runState.Status = failedDocs.Count > 0 ? WikiRunStatus.Failed : WikiRunStatus.Completed;
            if (failedDocs.Count > 0)
                runState.ErrorMessage = $"{failedDocs.Count} of {runState.Documents.Count} document(s) failed. " +
                    $"First error: {failedDocs[0].Value.ErrorMessage}";
            runState.CompletedAt = DateTimeOffset.UtcNow;
            await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState);

            LoggerExtensions.LogExecutorProgress(_logger, 100, "Document Indexing Complete.");
        }
        catch (Exception ex)
        {
            // A status and message that are already Failed are kept rather than replaced by this
            // exception.
            runState.WaitingForLimitReset = false;
            if (runState.Status != WikiRunStatus.Failed)
            {
                runState.Status = WikiRunStatus.Failed;
                runState.ErrorMessage = LoggerExtensions.DescribeException(ex);
                await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState);
            }
            // The run state is recorded before the exception is rethrown to the caller.
            throw;
        }
        finally
        {
            // The finally block always attributes probe usage, ensures the status is not left
            // InProgress, and sets CompletedAt only if no earlier step set it.
            Core.Usage.UsageAttribution.AttributeDocProbeUsage(runState, runState.RequestedDocKeys, runProbeUsage.Snapshot());
            if (runState.Status == WikiRunStatus.InProgress) runState.Status = WikiRunStatus.Completed;
            runState.CompletedAt ??= DateTimeOffset.UtcNow;
            await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState);
        }
    }

    /// <summary>
    /// Steps run in order: existence check, type and size guard, content hash and skip check,
    /// Executing state, extraction, the NoText stub path, and finally one model call. Each exit
    /// except Skipped updates both run state and manifest. Skipped leaves the prior manifest entry
    /// as it was. Exceptions, including an empty summary, propagate to the caller, which records
    /// Failed.
    /// </summary>
    private async Task ProcessDocumentAsync(DocWork work, DocIndexManifest manifest,
        IReadOnlyDictionary<string, DocIndexEntry> preRunIndex,
        DocIndexRunState runState, string runId, ModelConfig modelConfig, string modelLabel, bool force,
        IReadOnlyList<(string Identifier, string Title)> controlsCatalog,
        SemaphoreSlim stateLock, Core.Usage.UsageAccumulator runProbeUsage, CancellationToken token)
    {
        // The bare file name is used in the prompt, the stub title and the error text.
        var fileName = Path.GetFileName(work.File);

        // A null or blank resolved path is treated the same way as a missing file.
        if (string.IsNullOrWhiteSpace(work.AbsolutePath) || !File.Exists(work.AbsolutePath))
        {
            await MarkAsync(stateLock, runState, runId, work.DocKey, DocStatus.Unavailable, "Source file not found.");
            await PersistManifestAsync(manifest, BuildEntry(work, status: "Unavailable", errorMessage: "Source file not found."));
            return;
        }

        var info = new FileInfo(work.AbsolutePath);
        var sourceType = EvidenceFileTypes.Classify(work.AbsolutePath);
        // Type and size are checked before hashing, so unsupported or oversized files are never
        // read in full.
        if (sourceType == "unsupported" || info.Length > _config.DocIndex.MaxSourceBytes)
        {
            // Example: with a 1000-byte guard, a 1500-byte PDF is Unsupported with the size
            // message, while an unsupported type always gets the type message.
            var reason = sourceType == "unsupported" ? "Unsupported file type." : $"File exceeds the {_config.DocIndex.MaxSourceBytes} byte size guard.";
            await MarkAsync(stateLock, runState, runId, work.DocKey, DocStatus.Unsupported, reason);
            await PersistManifestAsync(manifest, BuildEntry(work, sourceType: sourceType, size: info.Length,
                mtime: info.LastWriteTimeUtc, status: "Unsupported", errorMessage: reason));
            return;
        }

        // Content hash — also the idempotency check (FR-4.3)
        var currentHash = await _localFileWriter.ComputeContentHashAsync(work.AbsolutePath);
        // A file counts as unchanged only without force and when its prior manifest hash equals
        // the current one.
        var unchanged = !force
            && preRunIndex.TryGetValue(work.DocKey, out var prior) && prior.ContentHash == currentHash;
        // The skip also requires an existing, non-empty index markdown. If that markdown was
        // deleted, the document is summarized again even when its hash matches.
        if (unchanged && await _localFileWriter.ReadDocIndexAsync(work.DocKey) is { Length: > 0 })
        {
            await MarkAsync(stateLock, runState, runId, work.DocKey, DocStatus.Skipped, null, token);
            _logger.LogExecutorInfo("Skipped document '{DocKey}' — unchanged.", work.DocKey);
            return;
        }

        // Hash and type are recorded before the slow extraction and model call, so run.json shows
        // what is in progress.
        await UpdateStateAsync(stateLock, runState, runId, () =>
        {
            var st = runState.Documents[work.DocKey];
            st.Status = DocStatus.Executing;
            st.StartedAt = DateTimeOffset.UtcNow;
            st.ContentHash = currentHash;
            st.SourceType = sourceType;
        });

        // Text layer — cached extraction; empty for scanned/image-only sources.
        var extract = await _extractor.ExtractAsync(work.AbsolutePath, token);
        var visualModel = SupportsVisualRead(modelConfig);
        // visualModel reflects only the model's capability. useVisualRead also needs this source
        // type to open for this provider. The stub below uses visualModel to choose its message.
        var useVisualRead = visualModel && OpensForVisualRead(modelConfig, sourceType, work.AbsolutePath);

        // No text and no way to read visually → a stub changelog so the item is visible (FR-4.4 — no silent drop).
        if (!extract.HasExtractableText && !useVisualRead)
        {
            var stub = NoTextStub(fileName, sourceType, visualModel, modelLabel);
            await _localFileWriter.WriteDocIndexAsync(work.DocKey, stub,
                BuildFrontmatter(work.DocKey, work.File, currentHash, sourceType, null, "", modelLabel, runId));
            await MarkAsync(stateLock, runState, runId, work.DocKey, DocStatus.NoText, null);
            await PersistManifestAsync(manifest, BuildEntry(work, sourceType, currentHash, info.Length, info.LastWriteTimeUtc,
                false, "NoText", indexFile: work.DocKey + ".md"));
            return;
        }

        string? extractedTextFile = null;
        // Extracted text is staged only for non-image sources that have text. An image's text
        // layer is passed to the model but not cached.
        if (sourceType != "image" && extract.HasExtractableText)
        {
            await _localFileWriter.WriteExtractedTextAsync(work.DocKey, extract.Text);
            extractedTextFile = work.DocKey + ".extracted.txt";
        }

        // One model call; prompt and raw response captured to the flight-recorder (FR-4.12) with secrets masked.
        var chatClient = _chatClientFactory.CreateClient(modelConfig, _config.Project.RootDirectory);
        // CLI-only wiring: usage probes feed the run-wide accumulator, and a visual read grants
        // the CLI read access to the source file.
        if (chatClient is CliChatClient cliClient)
        {
            cliClient.RunProbeSink = runProbeUsage;
            if (useVisualRead) cliClient.ExtraReadablePaths = [work.AbsolutePath];
        }
        var agent = new DocSummarizerAgent(chatClient);
        var result = await agent.SummarizeDocumentAsync(fileName, work.AbsolutePath, extract.Text, work.Notes,
            useVisualRead, _config.DocIndex.MaxExtractChars, controlsCatalog, modelConfig.TimeoutSeconds,
            _config.Analysis.CompressWikiContext, token);

        // Recorded in the frontmatter, the manifest and the run state to show how the summary was
        // produced.
        var summaryMode = useVisualRead ? "cli-visual" : "text";

        // The exchange is still written, so the prompt and raw response can be inspected. The
        // throw then lets the caller mark the document Failed.
        if (string.IsNullOrWhiteSpace(result.Markdown))
        {
            await _localFileWriter.WriteLlmExchangeAsync(runId, work.DocKey, result.Prompt, result.RawResponse, true, false);
            throw new InvalidOperationException(
                $"The model '{modelLabel}' returned an empty summary for '{fileName}'" +
                (useVisualRead ? " while reading it visually" : "") +
                ". The CLI produced no output — check this run's log for the CLI's stderr " +
                "(a tool the agent needed may have been denied), then re-index the document.");
        }

        // The markdown is written before the manifest entry. A manifest entry marked Indexed
        // therefore always follows a completed index write.
        await _localFileWriter.WriteDocIndexAsync(work.DocKey, result.Markdown,
            BuildFrontmatter(work.DocKey, work.File, currentHash, sourceType, summaryMode, result.Synopsis,
                modelLabel, runId, result.IsGeneralSuggested, result.SuggestedControls));
        await _localFileWriter.WriteLlmExchangeAsync(runId, work.DocKey, result.Prompt, result.RawResponse, false, false);

        // Built by hand rather than through BuildEntry, because it carries the summary fields:
        // synopsis, mode, model, suggestions and the extract file.
        await PersistManifestAsync(manifest, new DocIndexEntry
        {
            DocKey = work.DocKey,
            File = work.File,
            ResolvedPath = work.AbsolutePath,
            ContentHash = currentHash,
            SourceSizeBytes = info.Length,
            SourceMTimeUtc = info.LastWriteTimeUtc,
            IndexFile = work.DocKey + ".md",
            ExtractedTextFile = extractedTextFile,
            SourceType = sourceType,
            HasExtractableText = extract.HasExtractableText,
            SummaryMode = summaryMode,
            Synopsis = result.Synopsis,
            // Document-linkage classification (FR-4.17): only identifiers the catalog supplied were resolved.
            SuggestedControls = result.SuggestedControls.ToList(),
            SuggestedAppliesToAll = result.IsGeneralSuggested,
            Model = modelLabel,
            GeneratedAt = DateTimeOffset.UtcNow,
            Status = "Indexed",
        });

        // Totals are added under the state lock. Without it, parallel documents could interleave
        // the += updates and lose counts.
        await UpdateStateAsync(stateLock, runState, runId, () =>
        {
            var st = runState.Documents[work.DocKey];
            st.Status = DocStatus.Indexed;
            st.EndedAt = DateTimeOffset.UtcNow;
            st.HasExtractableText = extract.HasExtractableText;
            st.SummaryMode = summaryMode;
            st.PromptTokens = result.PromptTokens;
            st.CompletionTokens = result.CompletionTokens;
            // Cost columns: per-document rollup, plus the run-report total.
            st.CacheReadTokens = result.CacheReadTokens;
            st.CacheCreationTokens = result.CacheCreationTokens;
            st.CostUsd = result.CostUsd;
            st.EstimatedPromptTokens = result.EstimatedPromptTokens;
            st.EstimatedCompletionTokens = result.EstimatedCompletionTokens;
            runState.TotalPromptTokens += result.PromptTokens;
            runState.TotalCompletionTokens += result.CompletionTokens;
            runState.TotalCacheReadTokens += result.CacheReadTokens;
            runState.TotalCacheCreationTokens += result.CacheCreationTokens;
            runState.TotalCostUsd += result.CostUsd;
            runState.TotalEstimatedPromptTokens += result.EstimatedPromptTokens;
            runState.TotalEstimatedCompletionTokens += result.EstimatedCompletionTokens;
            // The flag becomes true once any document reports a provider cost and stays true for
            // the rest of the run.
            runState.CostReportedByProvider |= result.CostReportedByProvider;
        });

        _logger.LogExecutorInfo("Indexed document '{DocKey}' ({Mode}, tokens {P}+{C}).",
            work.DocKey, summaryMode, result.PromptTokens, result.CompletionTokens);
    }

    /// <summary>Terms the active policy's controls are published under (lightest details endpoint). Fail-open: an API failure returns an empty catalog, which classifies everything General.</summary>
    private async Task<IReadOnlyList<(string Identifier, string Title)>> FetchControlsCatalogAsync(CancellationToken ct)
    {
        // With no API base URL or policy configured, the catalog is empty and no request is made.
        if (string.IsNullOrEmpty(_config.CloudApi.BaseUrl) || _config.Project.PolicyId == Guid.Empty)
            return Array.Empty<(string, string)>();
        try
        {
            var policy = await _noriApiClient.PoliciesAsync(_config.Project.PolicyId, ct);
            // Controls without an identifier are dropped and a missing title becomes empty. A null
            // policy or null control list yields an empty catalog.
            return policy?.Controls?
                .Where(c => !string.IsNullOrWhiteSpace(c.ControlIdentifier))
                .Select(c => (c.ControlIdentifier!, c.Title ?? ""))
                .ToList() ?? (IReadOnlyList<(string, string)>)Array.Empty<(string, string)>();
        }
        catch (Exception ex)
        {
            // The run continues with an empty catalog instead of failing.
            _logger.LogExecutorError(ex, "Failed to fetch policy controls for linkage classification — documents will be classified General.");
            return Array.Empty<(string, string)>();
        }
    }

    /// <summary>
    /// Enumerate the manifest + project directory exactly like Analyze
    /// (additional.json). Each document resolves to <c>DocKey = SHA256("/" + RelativePath)</c> and an
    /// <see cref="DocWork"/>; a folder resolves to an indexable <see cref="FolderRef"/> whose member
    /// files are indexed as independent documents, plus the folder's own metadata document (FR-4.15).
    /// </summary>
    private async Task<(List<DocWork> Work, List<FolderRef> Folders)> BuildWorkListAsync(string projectDir)
    {
        // A missing config or a null document list gives an empty work list.
        var additional = (await _localFileWriter.ReadAdditionalConfigAsync())?.Documents ?? new List<EvidenceDocument>();
        var work = new List<DocWork>();
        var folders = new List<FolderRef>();

        foreach (var def in additional)
        {
            // An entry is treated as a folder when it is flagged as one or when its path resolves
            // to an existing directory.
            if (def.IsFolder || ResolvesToDirectory(def.File, projectDir))
            {
                // The folder's key comes from its declared path, while each member is keyed by its
                // own path. Members use that path both as File and as AbsolutePath.
                var folderKey = _localFileWriter.GetDocKey(def.File, projectDir);
                var members = _localFileWriter.ResolveAdditionalDocumentPaths(def, projectDir);
                var memberKeys = new List<string>();
                foreach (var m in members)
                {
                    var memberKey = _localFileWriter.GetDocKey(m, projectDir);
                    memberKeys.Add(memberKey);
                    work.Add(new DocWork(memberKey, m, m, folderKey, def.Notes));
                }
                // Reachable is true when members were resolved or the directory exists. A flagged
                // folder whose path resolves nowhere and yields no members becomes Unavailable.
                folders.Add(new FolderRef(folderKey, def.File, def.Notes, memberKeys, members.Count > 0 || ResolvesToDirectory(def.File, projectDir)));
            }
            else
            {
                var docKey = _localFileWriter.GetDocKey(def.File, projectDir);
                // The path may come back null. ProcessDocumentAsync then marks the item
                // Unavailable.
                var path = _localFileWriter.ResolveAdditionalDocumentPath(def.File, projectDir);
                work.Add(new DocWork(docKey, def.File, path, null, def.Notes));
            }
        }

        // Dedupe (two declarations may resolve to the same file — e.g. a file and a folder containing it).
        var byKey = work.GroupBy(w => w.DocKey, StringComparer.Ordinal)
            .Select(g => g.FirstOrDefault(w => w.FolderDocKey != null) ?? g.First()).ToList();
        return (byKey, folders);
    }

    /// <summary>
    /// Checks three candidates: relative to the additional-files folder, relative to the project
    /// directory, and the path itself when rooted. Path.Combine returns a rooted second argument
    /// unchanged, so the first two also cover absolute inputs.
    /// </summary>
    private bool ResolvesToDirectory(string file, string projectDir)
    {
        foreach (var candidate in new[]
        {
            Path.GetFullPath(Path.Combine(_localFileWriter.AdditionalFilesFolder, file)),
            Path.GetFullPath(Path.Combine(projectDir, file)),
            Path.IsPathRooted(file) ? Path.GetFullPath(file) : null,
        })
        {
            if (candidate != null && Directory.Exists(candidate)) return true;
        }
        return false;
    }

    // ── Orphan pruning ───────────────────────────────────────────────────────────

    /// <summary>FR-4.8: after a full run, remove index artifacts whose source is no longer declared (bounded and scoped to DocIndex). Skipped on a partial run.</summary>
    private void PruneOrphans(DocIndexManifest manifest, HashSet<string> liveKeys, bool partialRun)
    {
        // A partial run never deletes anything.
        if (partialRun) return;
        // Orphans are collected into a list first, so removing them from manifest.Documents does
        // not change the collection being enumerated.
        var orphans = manifest.Documents.Where(e => !liveKeys.Contains(e.DocKey)).ToList();
        // Artifacts are deleted from disk and the entry is removed in memory. The caller writes
        // the manifest afterwards.
        foreach (var e in orphans) { _localFileWriter.DeleteDocIndexArtifacts(e.DocKey); manifest.Documents.Remove(e); }
        if (orphans.Count > 0) _logger.LogExecutorInfo("Pruned {Count} orphaned document index entries.", orphans.Count);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────────

    internal static bool SupportsVisualRead(ModelConfig m) =>
        m.UsesCliTransport
        && (!m.Provider.Equals("antigravity", StringComparison.OrdinalIgnoreCase)
            || AntigravityCliAdapter.SupportsImageInput(m.ModelId));

    /// <summary>
    /// Decides in order. Non-PDF and non-image sources return false. A .bmp file opens only for the
    /// one provider id named in its check. Other images return true. PDFs return false for one
    /// provider, and for another return true unless the model id starts with the listed prefix. All
    /// remaining PDFs return true.
    /// </summary>
    internal static bool OpensForVisualRead(ModelConfig m, string sourceType, string path)
    {
        if (sourceType != "pdf" && sourceType != "image") return false;
        // Lowercased once, so every provider comparison below is case-insensitive.
        var provider = m.Provider.ToLowerInvariant();
        // Codex reads visual inputs as image content parts; it rejects BMP at the wire even when it reports BMP in the supported-format contract.
        if (Path.GetExtension(path).Equals(".bmp", StringComparison.OrdinalIgnoreCase)) return provider == "openai";
        if (sourceType != "pdf") return true;
        // Copilot CLI rejects PDFs at the attachment boundary — its native PDF tool reads files referenced by a path in the prompt, which Copilot CLI 1.0.73 shows permission prompts for and a non-interactive run cannot answer.
        if (provider == "copilot") return false;
        // Antigravity's native read tool is image-only — a full PDF must never be opened natively; its Claude models receive an extracted page image instead.
        if (provider == "antigravity")
        {
            // A null model id is treated as empty, and leading whitespace is ignored before the
            // prefix test.
            return !(m.ModelId ?? string.Empty).TrimStart().StartsWith(
                "claude-",
                StringComparison.OrdinalIgnoreCase);
        }
        return true;
    }

    /// <summary>No extractable text: a visual-capable CLI model gets the honest "CLI cannot read this" stub; anything else the "configure a CLI model" stub (FR-4.4).</summary>
    private static string NoTextStub(string fileName, string sourceType, bool visualModel, string modelLabel)
    {
        // Non-PDF, non-image sources get advice to export as PDF. For PDFs and images, a
        // visual-capable model that can't open this type gets a convert message naming the
        // uppercased extension (a.pdf shows PDF); any other model gets a configure message.
        if (sourceType != "pdf" && sourceType != "image")
            return $"# {fileName}\n\nThis file contains no text, so there is nothing to index. If its content is in " +
                   "pictures (pages or slides made of scans or screenshots), export it as a PDF and index that: an agent CLI model reads a PDF's pages as images.";
        if (visualModel)
            return $"# {fileName}\n\nThis document has no extractable text, and the CLI behind the configured " +
                   $"indexing model '{modelLabel}' cannot open a " +
                   $"{Path.GetExtension(fileName).TrimStart('.').ToUpperInvariant()} " +
                   "file for a visual read. Convert it to PNG (or, for a PDF, export its pages as PNG images), " +
                   "or index it with a Codex model, then re-index to capture its visual content.";
        return $"# {fileName}\n\nThis document has no extractable text (a scanned/image-only PDF, or an " +
               $"image), and the configured indexing model '{modelLabel}' cannot read it visually. Visual " +
               "reading needs an agent CLI model — Claude, Codex, Cursor, Copilot, or Antigravity with a Gemini or Claude model. Direct Cloud API models receive text only, and Antigravity's text-only models (e.g. gpt-oss) take no image input. " +
               "Configure such a model and re-index to capture this document's visual content.";
    }

    /// <summary>
    /// Member names of the anonymous object give the frontmatter keys. Suggested controls are
    /// joined with ", ", so an empty or null list gives an empty string. indexed_at is UTC at
    /// second precision.
    /// </summary>
    private static object BuildFrontmatter(string docKey, string file, string hash, string sourceType,
        string? mode, string? synopsis, string model, string runId, bool suggestedGeneral = true, IReadOnlyList<string>? suggestedControls = null) => new
    {
        doc_key = docKey,
        file,
        content_hash = hash,
        source_type = sourceType,
        mode,
        synopsis,
        suggested_applies_to_all = suggestedGeneral,
        suggested_controls = string.Join(", ", suggestedControls ?? []),
        model,
        run_id = runId,
        indexed_at = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")
    };

    /// <summary>
    /// Used for the non-summary exits. If no source type is given, as on the missing-file path, it
    /// falls back to "unsupported", and size stays 0.
    /// </summary>
    private static DocIndexEntry BuildEntry(DocWork work, string? sourceType = null, string? hash = null,
        long size = 0, DateTimeOffset? mtime = null, bool hasText = false, string status = "Indexed",
        string? indexFile = null, string? errorMessage = null) => new()
    {
        DocKey = work.DocKey,
        File = work.File,
        ResolvedPath = work.AbsolutePath,
        ContentHash = hash,
        SourceSizeBytes = size,
        SourceMTimeUtc = mtime,
        SourceType = sourceType ?? "unsupported",
        HasExtractableText = hasText,
        IndexFile = indexFile,
        Status = status,
        ErrorMessage = errorMessage
    };

    /// <summary>
    /// Replaces an entry in place, keeping its position, or appends a new one. It does no locking
    /// itself: callers hold _manifestPersistLock or run after the parallel phase.
    /// </summary>
    private static void UpsertManifest(DocIndexManifest manifest, DocIndexEntry entry)
    {
        var idx = manifest.Documents.FindIndex(d => string.Equals(d.DocKey, entry.DocKey, StringComparison.Ordinal));
        if (idx >= 0) manifest.Documents[idx] = entry; else manifest.Documents.Add(entry);
    }

    /// <summary>Upsert under a lock and persist right away — per-document writes let a failed run resume without re-summarizing.</summary>
    private async Task PersistManifestAsync(DocIndexManifest manifest, DocIndexEntry entry)
    {
        // The wait takes no cancellation token, so a queued manifest write is not abandoned by
        // cancellation.
        await _manifestPersistLock.WaitAsync();
        try
        {
            UpsertManifest(manifest, entry);
            await _localFileWriter.WriteDocIndexManifestAsync(manifest);
        }
        finally { _manifestPersistLock.Release(); }
    }

    /// <summary>
    /// Mutation and run.json write happen under one lock. Each write therefore serializes a state
    /// that no other task is changing mid-write.
    /// </summary>
    private async Task UpdateStateAsync(SemaphoreSlim stateLock, DocIndexRunState runState, string runId,
        Action mutate, CancellationToken ct = default)
    {
        await stateLock.WaitAsync(ct);
        try { mutate(); await _localFileWriter.WriteDocIndexRunJsonAsync(runId, runState); }
        finally { stateLock.Release(); }
    }

    /// <summary>
    /// Sets a final status and end time. A null error clears any earlier message on the entry.
    /// </summary>
    private Task MarkAsync(SemaphoreSlim stateLock, DocIndexRunState runState, string runId,
        string docKey, DocStatus status, string? error, CancellationToken ct = default) =>
        UpdateStateAsync(stateLock, runState, runId, () =>
        {
            var st = runState.Documents[docKey];
            st.Status = status;
            st.ErrorMessage = error;
            st.EndedAt = DateTimeOffset.UtcNow;
        }, ct);

    /// <summary>
    /// AbsolutePath is null when resolution failed. FolderDocKey is null for documents declared on
    /// their own.
    /// </summary>
    private sealed record DocWork(string DocKey, string File, string? AbsolutePath, string? FolderDocKey, string? Notes);
    /// <summary>
    /// MemberDocKeys holds the keys of the folder's work items, which are indexed separately.
    /// Reachable selects the folder's Indexed or Unavailable status.
    /// </summary>
    private sealed record FolderRef(string DocKey, string File, string? Notes, List<string> MemberDocKeys, bool Reachable);
}
