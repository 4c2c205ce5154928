/*
 * Runs one analysis run from start to finish and keeps its manifest (runState) current on disk
 * throughout. RunAsync takes a lease on the run, validates the configuration and the
 * classification scope, fetches the policy's controls and orders them. On a resume,
 * PlanResumeAsync keeps the earlier results that still stand. Controls are then evaluated in
 * parallel inside a usage-limit resume loop: each one reuses a compatible cached result, is
 * decided by the evidence gate in ShortCircuitGateAsync, or runs its evaluator agents in
 * ProcessControlAsync, after which the objective record can override the outcome. The fields
 * _runSourceDigest, _scopeGivenText and _scopeFingerprint are set early in RunAsync and read by
 * IsCacheCompatible and the findings writers, so they must be set before any control runs.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Calsatix.Nori.Cli.Core.Agents;
using Calsatix.Nori.Cli.Core.Classification;
using Calsatix.Nori.Cli.Core.Usage;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

public class Orchestrator
{
    /// <summary>
    /// The injected collaborators. They are assigned only in the constructor and are never
    /// replaced, so every control in a run shares the same API client, chat client factory and file
    /// writer.
    /// </summary>
    private readonly ExecutorConfig _config;
    private readonly INoriApiClient _noriApiClient;
    private readonly IChatClientFactory _chatClientFactory;
    private readonly ILocalFileWriter _localFileWriter;
    private readonly ILogger<Orchestrator> _logger;

    // Runtime override for the usage-limit resume poll interval. Left null normally,
    // so the configured Analysis.LimitPollMinutes value is used.
    internal TimeSpan? ResumePollIntervalOverride { get; init; }

    // The scope determination handed to evaluators for this run. null when the
    // project has no usable classification record. Written once in RunAsync before
    // any evaluator is dispatched.
    private string? _scopeGivenText;
    // Stamped onto every finding file the run writes; "none" when the run has no
    // scope determination at all.
    private string _scopeFingerprint = "none";

    /// <summary>
    /// Digest of the project's source tree, read once at run start. Stamped onto every
    /// finding file the run writes and compared when an earlier result is reused.
    /// </summary>
    private string _runSourceDigest = "";
    /// <summary>
    /// Used as the identifier for a control that has none, and as the provenance value IsKnownValue
    /// treats as absent. A commit recorded as "unknown" is therefore not compared in
    /// IsCacheCompatible.
    /// </summary>
    private const string UnknownValue = "unknown";
    /// <summary>
    /// These severity names are compared with == (ordinal, case-sensitive) in the reuse counts and
    /// in RecordFindingCounts. ResolveObjectiveRollupSeverity compares ignoring case.
    /// </summary>
    private const string SeverityFailure = "Failure";
    private const string SeverityWarning = "Warning";
    // Shown where a recorded value is missing, in messages about a cached result.
    private const string Unrecorded = "(unrecorded)";

    /// <summary>
    /// Only stores its dependencies. No file, network or model work happens until RunAsync is
    /// called.
    /// </summary>
    public Orchestrator(
        ExecutorConfig config,
        INoriApiClient noriApiClient,
        IChatClientFactory chatClientFactory,
        ILocalFileWriter localFileWriter,
        ILogger<Orchestrator> logger)
    {
        _config = config;
        _noriApiClient = noriApiClient;
        _chatClientFactory = chatClientFactory;
        _localFileWriter = localFileWriter;
        _logger = logger;
    }

    /// <param name="resume">
    /// Resume the run rather than start a new one: controls whose recorded result is
    /// still conclusive are kept, and the rest are re-evaluated into the same run.
    /// Needs the run's manifest on disk; without one the run starts fresh.
    /// </param>
    public async Task RunAsync(string runId, List<string> requestedControlIds, string gitCommit, string gitBranch, CancellationToken ct, ControlOrderingOptions? ordering = null, bool resume = false)
    {
        // The folders must exist before the manifest is read or written. The source digest is
        // computed once, here, so every findings file this run writes and every cache comparison
        // use the same value. A blank digest or root is stored on a new manifest as null, not as
        // an empty string.
        _localFileWriter.EnsureFolders();
        var digest = SourceTreeDigest.ComputeDetailed(
            SourceTreeDigest.ResolveRoot(_config.Project.RootDirectory),
            _config.Project.DataDirectory);
        _runSourceDigest = digest.Digest;

        // The same model configuration is validated below and recorded as the "Provider/ModelId"
        // string on the manifest.
        var analysisModel = _config.GetAnalysisModel();
        // A resume picks up the manifest this run wrote the last time it ran. A fresh
        // run has none, which is the normal case rather than an error.
        var prior = resume ? await _localFileWriter.ReadRunJsonAsync(runId) : null;
        // In this case prior stays null, so every later branch that tests prior takes the
        // fresh-run path, including writing a new manifest.
        if (resume && prior is null)
        {
            _logger.LogExecutorInfo(
                "Resume was requested for run {RunId} but it has no readable manifest; starting the run fresh.",
                runId);
        }
        // The set comparison ignores case and order, so passing the same ids in another order or
        // casing logs nothing. An empty selection never logs, because it means the whole policy.
        if (prior is not null)
        {
            // A resumed run keeps the control selection it was started with.
            if (requestedControlIds.Count > 0
                && !new HashSet<string>(requestedControlIds, StringComparer.OrdinalIgnoreCase).SetEquals(prior.RequestedControlIds))
            {
                _logger.LogExecutorInfo(
                    "Resuming run {RunId} keeps its original control selection; the {Count} control id(s) passed with the scope are ignored.",
                    runId,
                    requestedControlIds.Count);
            }

            requestedControlIds = prior.RequestedControlIds;
        }
        // Only a resume checks for a live holder before taking the lease. A fresh run goes
        // straight to Acquire.
        if (prior is not null)
        {
            // Refuse to resume a run another process is still working on.
            var holder = RunLease.LiveHolder(_localFileWriter.RunsFolder, runId);
            if (holder is not null)
            {
                throw new InvalidOperationException(
                    $"This run is still being run by another nori process (process {holder}), so it was not resumed. "
                    + "Wait for that run to end, or end the process, then resume it again.");
            }
        }
        // The run is held for the whole of this method and released on every exit path.
        using var runLease = RunLease.Acquire(_localFileWriter.RunsFolder, runId);

        // Whether a resume has not yet reopened the run's manifest.
        var resumePending = prior is not null;

        // This string and the wiki mode string are what ModelOrWikiModeChange compares with the
        // prior manifest, and what Reopen records when the run is resumed.
        var currentModel = analysisModel.Provider + "/" + analysisModel.ModelId;
        var currentWikiMode = _config.Analysis.WikiMode.ToString();

        // On resume the prior manifest object itself becomes runState and is changed in place. A
        // fresh run gets a new manifest with status InProgress and the caller's selection, commit
        // and branch.
        var runState = prior ?? new AnalysisRunState
        {
            RunId = runId,
            RequestedControlIds = requestedControlIds,
            Timestamp = DateTimeOffset.UtcNow,
            GitCommit = gitCommit,
            GitBranch = gitBranch,
            Status = AnalysisRunStatus.InProgress,
            Model = analysisModel.Provider + "/" + analysisModel.ModelId,
            WikiMode = _config.Analysis.WikiMode.ToString(),
            SourceDigest = string.IsNullOrWhiteSpace(digest.Digest) ? null : digest.Digest,
            SourceRoot = string.IsNullOrWhiteSpace(digest.Root) ? null : digest.Root
        };
        // These two collectors receive probe usage and attested models from every control's chat
        // client (wired in ProcessControlAsync). The outer finally writes them to the manifest, so
        // they are recorded even when the run throws.
        var runProbeUsage = new UsageAccumulator();
        var runAttestation = new ModelAttestationSink();
        // The resumed run's attestation starts from the models the earlier pass recorded, so the
        // final snapshot covers both passes.
        if (prior is not null)
        {
            runAttestation.RecordAll(prior.AttestedModels);
        }

        if (prior is null)
        {
            // Because this write happens before validation, a fresh run that the checks below
            // refuse still leaves a manifest, which the catch and finally then mark as Error.
            await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());     // create the run manifest immediately
        }

        // The outer finally runs after the inner catch has marked the run as Error and rethrown.
        // On every exit path it then records probe usage and attested models, closes controls
        // still Executing, fills Coverage, and sets the terminal status and completion time.
        try
        {
            try
            {
                // Progress runs from 0 here to 5 after resolution, 5–95 during evaluation and 100
                // at the end.
                _logger.LogExecutorProgress(0, "Initializing Analysis Run...");

                // 1. Validate Configuration/Project State
                var policyId = _config.Project.PolicyId.ToString();
                // A missing policy id or the empty GUID stops the run before any API call.
                if (string.IsNullOrEmpty(policyId) || policyId == Guid.Empty.ToString())
                {
                    // The trailing diagnostics tell why the configuration bind produced an empty value.
                    throw new InvalidOperationException($"Invalid or missing PolicyId. PolicyId bound as: '{policyId}'. Project Name: '{_config.Project.Name}'. File exists? {File.Exists(Path.Combine(Environment.CurrentDirectory, "config.json"))}");
                }
                // Only the provider is checked here. The model id is not validated before use.
                if (string.IsNullOrWhiteSpace(analysisModel.Provider))
                {
                    throw new InvalidOperationException("AI Model is not configured. Missing valid Model Provider.");
                }
                // A resume must not mix results produced under another model or wiki mode.
                if (prior is not null)
                {
                    // A non-null result is the refusal message, which is thrown as it stands. A
                    // null result lets the resume continue.
                    var stale = RunResume.ModelOrWikiModeChange(prior, currentModel, currentWikiMode);
                    if (stale is not null)
                    {
                        throw new InvalidOperationException(stale);
                    }
                }

                // Read the project's classification record so its claims are handed to
                // every control's evaluators.
                var classificationRead = ClassificationRecordReader.Read(Path.Combine(Environment.CurrentDirectory, "config.json"));
                // The validation result is acted on only after the scope snapshot is recorded
                // below. A blocked fresh run therefore still records its snapshot on the manifest
                // that the catch writes.
                var scopeValidation = ClassificationScopeValidator.Validate(
                    _config.Project.PolicyId,
                    _config.Project.ApplicabilityTags,
                    classificationRead);

                // Eligibility supplies the scope text handed to every evaluator and the
                // fingerprint stamped on every findings file. IsCacheCompatible compares cached
                // results against both, so they are set here before any control is considered.
                var eligibility = ScopeGivenEligibility.Resolve(_config, classificationRead);
                _scopeGivenText = eligibility.Given;
                _scopeFingerprint = eligibility.Fingerprint;
                if (_scopeGivenText is not null)
                {
                    _logger.LogExecutorInfo("  -> Scope determination handed to evaluators ({Fingerprint}).", _scopeFingerprint);
                }

                // Recorded on the run only when the record is actually applied.
                var scopeSnapshotRecord = eligibility.State != ScopeGivenAvailability.Eligible ? null : classificationRead?.Record;
                // A resume assigns the snapshot only after Reopen. A resume refused earlier
                // therefore does not replace the recorded scope snapshot.
                if (prior is null)
                {
                    runState.ScopeSnapshot = scopeSnapshotRecord;
                }

                // The throw ends the run as Error. On a fresh run the manifest already carries the
                // scope snapshot; on a resume it keeps the earlier one.
                if (scopeValidation.Blocks)
                {
                    throw new InvalidOperationException(
                        "The project's applicability scope cannot be trusted, so the run was not started. "
                        + scopeValidation.Reason);
                }

                // The pause options, with the runtime override applied.
                var resumeOptions = WithResumePollOverride(UsageLimitResumeOptions.Build(
                    _config.Analysis.WaitForLimitReset,
                    _config.Analysis.LimitPollMinutes,
                    _config.Analysis.MaxLimitWaitMinutes));

                // Linked to the caller's token. The policy and wiki API calls and the parallel
                // loop all use it, so cancellation by the caller stops them.
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Verdicts from reused, retained and freshly evaluated controls all land here.
                // Nothing reads them until the resume loop has finished, when they feed
                // aggregation and telemetry.
                var controlVerdicts = new ConcurrentBag<(string ControlId, ControlVerdict Verdict)>();

                var startMessage = prior is not null
                    ? $"Resuming RunId: {runState.RunId} in place (resume {runState.ResumeCount + 1}) against Policy: {policyId}"
                    : $"Starting execution of {requestedControlIds.Count} controls for RunId: {runState.RunId} against Policy: {policyId}";
                _logger.LogExecutorInfo(startMessage);

                var controlsToRun = new List<PolicyControlLightDto>();

                // One API call returns the policy and its control list. A null list is treated as
                // empty, which refuses a resume below and makes a fresh run end with zero
                // controls.
                var policyDetails = await _noriApiClient.PoliciesAsync(_config.Project.PolicyId, linkedCts.Token);
                var allControls = policyDetails.Controls ?? new List<PolicyControlLightDto>();

                if (prior is not null)
                {
                    // Checked before anything is reopened or written, so a refused resume
                    // leaves the run exactly as it stopped.
                    if (allControls.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "The project's policy listed no controls, so this run was not resumed and nothing was evaluated. "
                            + "Check the project's policy, then resume the run again.");
                    }

                    // A control the stopped run covered that the policy no longer lists.
                    var removed = RunResume.ControlsNoLongerDeclared(
                        prior,
                        allControls.Select(c => c.ControlIdentifier ?? ""));
                    if (removed.Count > 0)
                    {
                        throw new InvalidOperationException(RunResume.DescribeControlsNoLongerDeclared(removed));
                    }

                    // Reopen receives the manifest's own recorded commit and branch, plus the
                    // current model and wiki mode. Clearing resumePending afterwards means the
                    // catch block no longer forces an Error write just because a resume was
                    // pending.
                    RunResume.Reopen(prior, runState.GitCommit, runState.GitBranch, currentModel, currentWikiMode, DateTimeOffset.UtcNow);
                    runState.ScopeSnapshot = scopeSnapshotRecord;
                    resumePending = false;
                    await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                }

                // Identifiers are matched without regard to case. Controls keep the policy's order
                // here; ControlOrdering.Order decides the final order below.
                if (requestedControlIds.Any())
                {
                    // Resolve IDs to Controls
                    var requestedSet = new HashSet<string>(requestedControlIds, StringComparer.OrdinalIgnoreCase);
                    controlsToRun.AddRange(allControls.Where(c => requestedSet.Contains(c.ControlIdentifier ?? "")));
                }
                else
                {
                    // Run all controls of the project's policy
                    controlsToRun.AddRange(allControls);
                }

                // A resumed run keeps the ordering it was started with.
                var runOrdering = prior is not null
                    ? RunResume.RecordedOrdering(prior)
                    : ordering ?? ControlOrderingOptions.Default;
                // Ordering is applied before any state is recorded, so ControlOrder on the
                // manifest is the order workers receive controls.
                controlsToRun = ControlOrdering.Order(controlsToRun, runOrdering);

                // The mode, the priority categories and the resulting order are written on the
                // manifest. ControlOrder leaves out controls that have no identifier.
                runState.ControlOrdering = runOrdering.Mode.ToString();
                runState.PriorityCategories = runOrdering.PriorityCategories.ToList();
                runState.ControlOrder = controlsToRun.Select(c => c.ControlIdentifier ?? "").Where(id => id.Length > 0).ToList();

                _logger.LogExecutorInfo(
                    "Control order: {Mode}{Priority}.",
                    runOrdering.Mode,
                    runOrdering.PriorityCategories.Count > 0
                        ? " (leading with " + string.Join(", ", runOrdering.PriorityCategories) + ")"
                        : "");

                // This counts the whole policy, not the selection, so a run of 3 controls from a
                // 40-control policy records 40.
                runState.PolicyControlCount = allControls.Count;

                // A resume may reuse the policy snapshot an earlier pass of this run froze.
                var earlierSnapshot = prior is not null
                    ? await TryReadPolicySnapshotAsync(runState.RunId, runState.PolicySnapshotSha256)
                    : null;

                var profileTags = new HashSet<string>(_config.Project.ApplicabilityTags, StringComparer.Ordinal);
                // Applicability is judged against the whole policy, then against the selection.
                // Example: a policy of 10 controls with 6 applicable, and a selection of 3 of
                // which 2 are applicable, records 6 and then 2. Distinct keeps a duplicated id
                // from being counted twice.
                var profileApplicableIds = allControls
                    .Where(c => !string.IsNullOrEmpty(c.ControlIdentifier)
                        && EvidenceGateCli.IsApplicable(c.Applicability, profileTags))
                    .Select(c => c.ControlIdentifier!)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                runState.ProfileApplicableControlCount = profileApplicableIds.Count;
                runState.RequestedApplicableControlCount = controlsToRun
                    .Select(c => c.ControlIdentifier ?? "")
                    .Where(profileApplicableIds.Contains)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                // Requested control IDs the active policy doesn't know are recorded as
                // errors rather than silently dropped.
                var resolvedIds = controlsToRun
                    .Select(c => c.ControlIdentifier ?? "")
                    .Where(id => id.Length > 0)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Each unknown id gets an Error entry with reason NeverStarted and is never
                // dispatched. Such entries count in the end-of-run scan over all control states.
                foreach (var missing in requestedControlIds.Where(id => !resolvedIds.Contains(id)).Distinct())
                {
                    OrchestratorLogs.RequestedControlMissingFromPolicy(_logger, missing, policyId);
                    runState.Controls[missing] = new ControlExecutionState { Status = AnalysisControlStatus.Error, UnassessedReason = ControlUnassessedReason.NeverStarted, ErrorMessage = "This control was requested but does not exist in the policy this run used.", EndedAt = DateTimeOffset.UtcNow };
                }

                // A resume runs only what did not conclude last pass; the conclusive
                // controls keep their recorded result.
                var retainedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Filled only on resume, with the methodology of each retained control. It seeds
                // the methodology sink so the final policy snapshot covers retained controls too.
                var retainedMethodology = new Dictionary<string, ControlTaskDto>(StringComparer.OrdinalIgnoreCase);
                if (prior is not null)
                {
                    (retainedIds, controlsToRun, retainedMethodology) = await PlanResumeAsync(
                        runState.RunId, runState, controlsToRun, runState.GitCommit, earlierSnapshot, controlVerdicts, linkedCts.Token);
                    _logger.LogExecutorInfo(
                        "Resume: {Retained} control(s) keep their earlier result; {ToEvaluate} will be evaluated.",
                        retainedIds.Count,
                        controlsToRun.Count);
                }

                // Determine Total for progress calculation.
                var totalControls = controlsToRun.Count;

                // This branch is taken only when nothing runs and nothing is retained. A resume
                // whose controls are all retained falls through, so the snapshot, methodology and
                // summary are still produced.
                if (totalControls == 0 && retainedIds.Count == 0)
                {
                    _logger.LogExecutorInfo("No controls found to execute.");
                    // Entries added for requested ids the policy lacks can make this empty run end
                    // as Error and not Completed.
                    runState.Status = runState.Controls.Values.Any(c => RunResume.NeedsEvaluation(c.Status)) ? AnalysisRunStatus.Error : AnalysisRunStatus.Completed;
                    // Still freeze what the policy listed.
                    var emptyRunSnapshot = BuildPolicySnapshot(policyDetails, allControls);
                    // The content digest is computed from the snapshot before it is written. If
                    // the write fails, PolicySnapshotSha256 is stored as null.
                    runState.PolicyContentDigest = PolicyContentDigest.Compute(emptyRunSnapshot);
                    runState.PolicySnapshotSha256 = await WritePolicySnapshotAsync(runState.RunId, emptyRunSnapshot);
                    await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                    _logger.LogExecutorProgress(100, "Completed Execution Run (0 controls).");
                    return;
                }

                // Shared by all workers and only changed through Interlocked. It drives the
                // progress percentage, and a resume pass resets it.
                var completedControls = 0;

                // Every selected control is set to Pending before evaluation begins; on a
                // resume the existing entry is reset rather than replaced.
                foreach (var c in controlsToRun)
                {
                    // On resume an existing entry is passed through ResetForRerun with the current
                    // control version. Otherwise a new Pending entry is created with reason
                    // NeverStarted.
                    var cid = c.ControlIdentifier ?? "";
                    runState.Controls[cid] = prior is not null && runState.Controls.TryGetValue(cid, out var existing)
                        ? RunResume.ResetForRerun(existing, c.Version ?? "")
                        : new ControlExecutionState { Status = AnalysisControlStatus.Pending, ControlVersion = c.Version ?? "", UnassessedReason = ControlUnassessedReason.NeverStarted };
                }
                // Written before the policy snapshot, so the manifest shows every selected control
                // as Pending even if the snapshot write fails.
                await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());

                // Freeze what the policy listed onto the run before any control runs.
                var policySnapshot = BuildPolicySnapshot(policyDetails, allControls);
                // PolicyContentDigest is taken before any methodology is applied.
                // PolicySnapshotSha256 is overwritten after the run with the digest of the
                // completed snapshot.
                runState.PolicyContentDigest = PolicyContentDigest.Compute(policySnapshot);
                runState.PolicySnapshotSha256 = await WritePolicySnapshotAsync(runState.RunId, policySnapshot);
                await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());

                // Methodology fetched per control, filled from parallel workers.
                var methodologySink = new ConcurrentDictionary<string, ControlTaskDto>(StringComparer.OrdinalIgnoreCase);
                // The sink is case-insensitive, the same as the dictionary it copies from, so
                // retained and evaluated ids cannot collide by casing.
                foreach (var (cid, task) in retainedMethodology)
                {
                    methodologySink[cid] = task;
                }
                // Maps a wiki topic id to its content. It stays empty unless WikiMode is Required
                // and there are controls to evaluate, so with WikiMode None every evaluator gets
                // no wikis.
                var resolvedWikis = new Dictionary<string, string>();

                // When nothing needs evaluating, wiki resolution and compression are skipped
                // altogether.
                if (controlsToRun.Count == 0)
                {
                    _logger.LogExecutorInfo("No controls need evaluating; every retained result stands.");
                }
                else if (_config.Analysis.WikiMode == WikiMode.Required)
                {
                    // 3. Resolve Wiki Dependencies from API and local disk
                    _logger.LogExecutorInfo("Fetching wiki dependencies for target controls...");

                    // Get all control IDs we are about to run
                    var candidateIds = controlsToRun.Select(c => c.ControlIdentifier).Where(id => id != null).Select(id => id!).ToList();

                    // Narrow to controls whose applicability matches the project's tags.
                    var applicableIds = await ApplicableControlResolver.ResolveApplicableControlIdsAsync(
                        _noriApiClient,
                        _config.Project.PolicyId,
                        candidateIds,
                        new HashSet<string>(_config.Project.ApplicabilityTags, StringComparer.Ordinal),
                        _config.Analysis.Parallelism,
                        _logger,
                        linkedCts.Token);
                    // The log appears only when some candidates were pruned. For example, 12
                    // candidates with 9 applicable log "9 of 12 (3 pruned)".
                    if (applicableIds.Count != candidateIds.Count)
                    {
                        _logger.LogExecutorInfo(
                            "Scoped wiki dependency resolution to {Applicable} of {Total} controls ({Skipped} NotApplicable pruned).",
                            applicableIds.Count, candidateIds.Count, candidateIds.Count - applicableIds.Count);
                    }
                    // Filters in candidate order and does not use the order of the applicable set.
                    var applicableCandidateIds = candidateIds.Where(id => applicableIds.Contains(id)).ToList();

                    // Dependencies are requested only for applicable controls, so a wiki needed
                    // only by a pruned control is not required locally.
                    var systemWikis = await _noriApiClient.WikiDependenciesAsync(_config.Project.PolicyId, applicableCandidateIds, linkedCts.Token);

                    if (systemWikis.Any())
                    {
                        _logger.LogExecutorInfo("Resolving {Count} Domain Wikis locally...", systemWikis.Count);
                        var missingWikis = new List<string>();
                        // The identity of every wiki this run resolved, recorded on the manifest.
                        var wikiRunIds = new SortedSet<string>(StringComparer.Ordinal);

                        // Each topic is read from local disk. Blank content counts as missing, and
                        // a run id is recorded only for topics that did resolve.
                        foreach (var dep in systemWikis)
                        {
                            var wikiContent = await _localFileWriter.ReadWikiTopicAsync(dep);
                            if (!string.IsNullOrWhiteSpace(wikiContent))
                            {
                                resolvedWikis[dep] = wikiContent;
                                var wikiRunId = await _localFileWriter.ReadWikiTopicRunIdAsync(dep);
                                if (!string.IsNullOrWhiteSpace(wikiRunId))
                                {
                                    wikiRunIds.Add(wikiRunId);
                                }
                            }
                            else
                            {
                                missingWikis.Add(dep);
                                OrchestratorLogs.RequiredWikiMissingLocally(_logger, dep);
                            }
                        }

                        // Every missing topic is collected before the throw, so the message lists
                        // them all at once. The throw ends the run as Error before any control is
                        // evaluated.
                        if (missingWikis.Any())
                        {
                            throw new InvalidOperationException($"Missing Required Wiki dependencies locally: {string.Join(", ", missingWikis)}. Please generate them before running analysis.");
                        }

                        // The set is sorted with ordinal comparison and holds no duplicates, so
                        // the recorded list is stable across runs that resolve the same wikis.
                        runState.WikiRunIds = wikiRunIds.ToList();
                    }
                }
                else
                {
                    _logger.LogExecutorInfo("WikiMode=None — skipping source-code wiki resolution (Analysis-Only). Per-document evidence is unaffected.");
                }

                // Compress once, for every evaluator, rather than on every agent call.
                if (_config.Analysis.CompressWikiContext && resolvedWikis.Count > 0)
                {
                    // CompressInPlace replaces the dictionary's values, so every evaluator
                    // receives the compressed text. The measurement is recorded on the manifest
                    // and written at once.
                    var measured = WikiCompressionMeasurement.CompressInPlace(resolvedWikis);
                    measured.RecordOn(runState);
                    await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());

                    _logger.LogExecutorInfo(
                        "Compressed {Count} wiki documents: {OriginalChars} → {CompressedChars} characters ({SavedPct:F1}% of wiki characters saved)",
                        resolvedWikis.Count,
                        measured.OriginalChars,
                        measured.CompressedChars,
                        measured.SavedPercent);
                }

                // 5. Determine EffectiveProjectDir (match Executor.cs logic)
                var effectiveProjectDir = _config.Project.RootDirectory;
                // Evaluators, evidence classification and document path resolution all use this
                // directory as the project root.
                if (string.IsNullOrWhiteSpace(effectiveProjectDir)) effectiveProjectDir = Environment.CurrentDirectory;

                // 6. Parallel Execution With Progress Tracking
                _logger.LogExecutorInfo("Loading additional evidence configuration...");
                var additionalConfig = await _localFileWriter.ReadAdditionalConfigAsync();
                // A missing additional configuration means no evidence documents. The gate then
                // relies only on the configured ProvidedEvidence keys.
                var evidenceDocuments = additionalConfig?.Documents ?? new List<EvidenceDocument>();
                if (evidenceDocuments.Any())
                {
                    _logger.LogExecutorInfo("Found {Count} additional evidence document(s).", evidenceDocuments.Count);
                }

                // The evidence keys the project provides: the configured ones plus the
                // kinds its additional evidence documents declare.
                var providedEvidenceKeys = new HashSet<string>(_config.Project.ProvidedEvidence, StringComparer.Ordinal);
                // Keys are compared ordinally, so case matters, and blank kinds are skipped. The
                // resulting set decides what the evidence gate in ProcessControlAsync considers
                // provided.
                foreach (var doc in evidenceDocuments)
                {
                    foreach (var kind in doc.EvidenceKinds)
                    {
                        if (!string.IsNullOrWhiteSpace(kind))
                        {
                            providedEvidenceKeys.Add(kind);
                        }
                    }
                }
                if (providedEvidenceKeys.Count > 0)
                {
                    _logger.LogExecutorInfo(
                        "Evidence gate: {Count} provided evidence key(s) available.",
                        providedEvidenceKeys.Count);
                }

                // Both branches report progress 5. They differ only in whether source-code wikis
                // were resolved.
                if (_config.Analysis.WikiMode == WikiMode.Required)
                {
                    _logger.LogExecutorProgress(5, "Resolved {TotalControls} controls and wiki dependencies. Starting evaluation...", totalControls);
                }
                else
                {
                    _logger.LogExecutorProgress(5, "Resolved {TotalControls} controls (Analysis-Only, no source-code wikis). Starting evaluation...", totalControls);
                }

                // Controls are evaluated in parallel, bounded by Analysis.Parallelism.
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = _config.Analysis.Parallelism > 0 ? _config.Analysis.Parallelism : 5,
                    CancellationToken = linkedCts.Token
                };

                // These are the ids IncompleteControls checks after each pass. Controls without an
                // identifier are left out. Separately, a Parallelism of zero or less falls back to
                // 5 concurrent workers in parallelOptions.
                var requestedCids = controlsToRun
                    .Select(c => c.ControlIdentifier ?? "")
                    .Where(id => id.Length > 0).ToList();
                // Set to 1 when a control in the current pass stopped on a usage limit.
                var limitSeen = 0;
                // The first callback runs one pass and reports how many requested controls remain
                // incomplete and whether a usage limit was hit. The second runs before a pause,
                // and the third when the pause ends. Whether another pass follows is decided by
                // the loop from resumeOptions.
                await UsageLimitResumeLoop.RunAsync(
                    resumeOptions,
                    async (isResumePass, attemptCt) =>
                    {
                        // Reset at the start of each pass, so a limit hit in an earlier pass does
                        // not count toward this one.
                        Interlocked.Exchange(ref limitSeen, 0);
                        var effectiveSkip = _config.Analysis.SkipExisting;

                        // A resume pass re-runs only the controls that ended in error.
                        var todo = !isResumePass
                            ? controlsToRun
                            : controlsToRun
                                .Where(c => runState.Controls.TryGetValue(c.ControlIdentifier ?? "", out var st)
                                    && st.Status == AnalysisControlStatus.Error)
                                .ToList();
                        // Progress on a retry pass starts from the controls not being retried.
                        // Example: with 20 controls and 3 in Error, the counter becomes 17 and
                        // this pass counts up to 20.
                        if (isResumePass) Interlocked.Exchange(ref completedControls, totalControls - todo.Count);

                        // Workers share runState, controlVerdicts, methodologySink and the
                        // counters. Every change to runState is made under lock (runState), and
                        // each worker then writes a full manifest snapshot.
                        await Parallel.ForEachAsync(
                            todo,
                            parallelOptions,
                            async (control, token) =>
                            {
                                // The worker keys runState.Controls with this id, so it must match
                                // the key set in the Pending step above.
                                var cid = control.ControlIdentifier ?? UnknownValue;
                                // This control's attributed usage, recorded on failure when
                                // the conclusion did not already record it.
                                var pendingUsage = new UsageAccumulator();
                                // Set once the verdict's usage has been applied, so the catch
                                // below does not charge the same usage a second time.
                                var usageAlreadyRecorded = false;
                                try
                                {
                                    try
                                    {
                                        if (effectiveSkip)
                                        {
                                            // HEAD holds the latest findings for the control from
                                            // whichever run wrote them last, not necessarily this
                                            // run.
                                            var cached = await _localFileWriter.ReadHeadFindingsAsync(cid);
                                            // A cached NO-AGENT-RESULT finding is never reused.
                                            // Control falls through to a full evaluation.
                                            if (cached?.Findings?.Any(f => string.Equals(f.Id, "NO-AGENT-RESULT", StringComparison.Ordinal)) == true)
                                            {
                                                _logger.LogExecutorInfo(
                                                    "Re-running control '{ControlId}': the cached result records that no evaluator produced anything, which is an execution failure worth retrying.",
                                                    cid);
                                            }
                                            else if (cached?.Findings?.Any() == true && !IsCacheCompatible(cached, control, gitCommit, cid))
                                            {
                                                // After logging, control falls through to a full
                                                // evaluation exactly as if there were no cache.
                                                _logger.LogExecutorInfo(
                                                    "Re-running control '{ControlId}': its cached result was produced against a different source revision or control version, so it is not evidence for this run.",
                                                    cid);
                                            }
                                            else if (cached?.Findings?.Any() == true)
                                            {
                                                // Reuse needs at least one cached finding. A cached
                                                // file with an empty findings list goes through full
                                                // evaluation.
                                                _logger.LogExecutorInfo(
                                                    "Skipped control '{ControlId}' — HEAD findings already exist for this run ({Count} findings, score {Score}).",
                                                    cid,
                                                    cached.Findings.Count,
                                                    cached.Score);

                                                // The latest reviewer feedback per finding is applied to the reused findings.
                                                var feedbackById = ((await _localFileWriter.ReadFeedbackAsync(cid)) ?? new List<FeedbackItemDto>())
                                                    .Where(fb => !string.IsNullOrWhiteSpace(fb.FindingId))
                                                    .GroupBy(fb => fb.FindingId, StringComparer.Ordinal)
                                                    .ToDictionary(g => g.Key, g => g.OrderBy(x => x.UpdatedAt).Last(), StringComparer.Ordinal);
                                                // Feedback is grouped by finding id, and the entry
                                                // with the latest UpdatedAt wins. A finding with no
                                                // feedback has its override and comment cleared, so
                                                // overrides stored in the cached file do not survive
                                                // on their own.
                                                foreach (var finding in cached.Findings)
                                                {
                                                    var hasFeedback = feedbackById.TryGetValue(finding.Id ?? "", out var feedbackItem);
                                                    // A blank override in the feedback is treated as no
                                                    // override.
                                                    finding.StatusOverride = hasFeedback && !string.IsNullOrWhiteSpace(feedbackItem!.StatusOverride) ? feedbackItem.StatusOverride : null;
                                                    finding.FeedbackComment = hasFeedback ? feedbackItem!.Comment : null;
                                                }

                                                // A finding the reviewer has resolved no longer counts.
                                                var reused = new ControlVerdict
                                                {
                                                    Score = cached.Score,
                                                    GateOutcome = ControlOutcomeResolver.GateStatus(cached),
                                                    GateReason = ControlOutcomeResolver.GateReason(cached),
                                                    Findings = cached.Findings,
                                                    MarkdownContent = cached.MarkdownReport,
                                                    NarrativeIsHostAuthored = cached.NarrativeIsHostAuthored,
                                                    FailureCount = cached.Findings.Count(f => f.Severity == SeverityFailure
                                                        && f.StatusOverride is not ("FalsePositive" or "AcceptedRisk" or "Mitigated" or "NotApplicable")),
                                                    WarningCount = cached.Findings.Count(f => f.Severity == SeverityWarning
                                                        && f.StatusOverride is not ("FalsePositive" or "AcceptedRisk" or "Mitigated" or "NotApplicable"))
                                                };
                                                // The counts above leave out findings overridden as
                                                // FalsePositive, AcceptedRisk, Mitigated or
                                                // NotApplicable. Example: 2 active Failures, 1
                                                // Failure marked Mitigated and 1 Warning give 2 and
                                                // 1. ReapplyObjectiveOutcome then may add objective
                                                // findings and change the score and gate on both the
                                                // verdict and the cached file.
                                                ReapplyObjectiveOutcome(reused, cached, cid);
                                                // Runs after the objective outcome, because it reads
                                                // the resolved outcome. It may set
                                                // NarrativeIsHostAuthored, which is copied onto the
                                                // file on the next line.
                                                cached.MarkdownReport = GuardPersistedNarrative(reused, cid);
                                                cached.NarrativeIsHostAuthored = reused.NarrativeIsHostAuthored;

                                                lock (controlVerdicts)
                                                {
                                                    controlVerdicts.Add((cid, reused));
                                                }

                                                // The status is resolved from the cached file
                                                // together with the reused gate outcome and the
                                                // dispute count. Evidence files are derived from the
                                                // cached findings and objectives against the current
                                                // project directory.
                                                lock (runState)
                                                {
                                                    var state = runState.Controls[cid];
                                                    var disputes = ControlOutcomeResolver.ScopeDisputeCount(cached);
                                                    reused.ScopeDisputeCount = disputes;
                                                    state.Status = ControlOutcomeResolver.ToStatus(ControlOutcomeResolver.Resolve(cached), reused.GateOutcome, disputes > 0);
                                                    state.ScopeGiven = cached.ScopeGiven;
                                                    state.ScopeFingerprint = cached.ScopeFingerprint;
                                                    state.UnassessedReason = ControlUnassessedReason.None;
                                                    state.GateReason = reused.GateReason;
                                                    state.FindingsSchemaVersion = cached.SchemaVersion;
                                                    state.Score = cached.Score;
                                                    state.EndedAt = DateTimeOffset.UtcNow;
                                                    RecordFindingCounts(
                                                        state,
                                                        cached.Findings,
                                                        ControlEvidenceFiles.From(cached.Findings, cached.Objectives, effectiveProjectDir, _config.Project.DataDirectory));
                                                }

                                                // RunId is changed to this run before the file is
                                                // stored as this run's snapshot. The HEAD file
                                                // itself is not rewritten here.
                                                cached.RunId = runId;
                                                await _localFileWriter.WriteRunFindingsSnapshotAsync(runId, cid, cached);

                                                // The reused control's methodology, for the policy snapshot.
                                                try
                                                {
                                                    // Fetched only for the policy snapshot. A failure is
                                                    // logged and leaves this control without
                                                    // methodology, which keeps the snapshot marked
                                                    // incomplete.
                                                    methodologySink[cid] = await _noriApiClient.ControlsAsync(_config.Project.PolicyId, control.ControlIdentifier ?? "", token);
                                                }
                                                catch (Exception methodologyEx)
                                                {
                                                    OrchestratorLogs.ReusedControlMethodologyNotRecorded(_logger, methodologyEx, cid);
                                                }

                                                // Returning skips evaluation for this control. The
                                                // finally below still counts it toward progress.
                                                await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                                                return;
                                            }
                                        }

                                        var startedAt = DateTimeOffset.UtcNow;
                                        // The control is marked Executing with its start time
                                        // before any agent work, so the manifest shows what is
                                        // running.
                                        lock (runState)
                                        {
                                            var state = runState.Controls[cid];
                                            state.Status = AnalysisControlStatus.Executing;
                                            state.StartedAt = startedAt;
                                        }
                                        // Written before the long evaluation. If the run ends
                                        // while this control is still Executing, the outer finally
                                        // records it as Error with reason StillRunning.
                                        await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());

                                        // ProcessControlAsync writes the control's HEAD and run
                                        // findings itself. pendingUsage collects each agent's
                                        // usage as the agent finishes, so it is still available if
                                        // this call throws.
                                        var verdict = await ProcessControlAsync(
                                            control,
                                            runId,
                                            effectiveProjectDir,
                                            resolvedWikis,
                                            evidenceDocuments,
                                            providedEvidenceKeys,
                                            gitCommit,
                                            gitBranch,
                                            pendingUsage,
                                            runProbeUsage,
                                            runAttestation,
                                            methodologySink,
                                            token);

                                        lock (controlVerdicts)
                                        {
                                            controlVerdicts.Add((cid, verdict));
                                        }

                                        var endedAt = DateTimeOffset.UtcNow;
                                        lock (runState)
                                        {
                                            var state = runState.Controls[cid];
                                            // A verdict marked EvaluationIncomplete becomes Error
                                            // with reason ProviderError, whatever its gate and
                                            // findings say. Otherwise the status comes from the
                                            // gate outcome, the failure count and whether any
                                            // objective disputes the scope.
                                            state.Status = verdict.EvaluationIncomplete
                                                ? AnalysisControlStatus.Error
                                                : ControlOutcomeResolver.ToStatus(
                                                    ControlOutcomeResolver.Resolve(verdict.GateOutcome, verdict.FailureCount, disputes: verdict.ScopeDisputeCount > 0),
                                                    verdict.GateOutcome,
                                                    verdict.ScopeDisputeCount > 0);
                                            state.ScopeGiven = verdict.ResolveScopeGiven(_scopeGivenText is not null);
                                            state.ScopeFingerprint = _scopeFingerprint;
                                            state.GateReason = verdict.GateReason;
                                            // Matches the schema version ProcessControlAsync and
                                            // ShortCircuitGateAsync stamp on the findings file.
                                            state.FindingsSchemaVersion = 5;
                                            if (verdict.EvaluationIncomplete)
                                            {
                                                state.ErrorMessage = "No evaluator produced a result for this control.";
                                            }
                                            state.UnassessedReason = verdict.EvaluationIncomplete
                                                ? ControlUnassessedReason.ProviderError
                                                : ControlUnassessedReason.None;
                                            state.Score = verdict.Score;
                                            state.EndedAt = endedAt;
                                            RecordFindingCounts(state, verdict.Findings, verdict.EvidenceFiles);
                                        }

                                        // The verdict's totals are applied to the manifest, which
                                        // includes any summarize agent and any discarded attempts
                                        // folded into the findings.
                                        UsageAttribution.ApplyControlUsage(
                                            runState,
                                            cid,
                                            new AgentUsage(
                                                verdict.PromptTokens, verdict.CompletionTokens, verdict.CacheReadTokens, verdict.CacheCreationTokens,
                                                verdict.CostUsd, verdict.NumTurns,
                                                verdict.EstimatedPromptTokens, verdict.EstimatedCompletionTokens,
                                                verdict.CostReportedByProvider, verdict.TurnsReportedByProvider));
                                        usageAlreadyRecorded = true;
                                        await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only a usage-limit failure sets the flag. The pass
                                        // result reports it to the loop, which decides whether to
                                        // pause.
                                        if (UsageLimitException.Represents(ex))
                                        {
                                            Interlocked.Exchange(ref limitSeen, 1);
                                        }

                                        // Cancellation is recorded as Cancelled and every other
                                        // failure as ProviderError. The exception is not rethrown,
                                        // so the other controls in the pass continue.
                                        lock (runState)
                                        {
                                            var state = runState.Controls[cid];
                                            state.Status = AnalysisControlStatus.Error;
                                            state.ErrorMessage = LoggerExtensions.DescribeException(ex);
                                            state.UnassessedReason = ex is OperationCanceledException
                                                ? ControlUnassessedReason.Cancelled
                                                : ControlUnassessedReason.ProviderError;
                                            state.EndedAt = DateTimeOffset.UtcNow;
                                        }

                                        // Whatever the control spent before it failed is still recorded.
                                        if (!usageAlreadyRecorded)
                                        {
                                            // Whatever the control's agents spent before the
                                            // failure, including discarded retry attempts, is
                                            // charged to the control.
                                            UsageAttribution.ApplyControlUsage(
                                                runState,
                                                cid,
                                                pendingUsage.Snapshot());
                                        }

                                        await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                                        _logger.LogExecutorError(ex, "Error processing control {ControlId}", cid);
                                    }
                                }
                                finally
                                {
                                    int completedCount = Interlocked.Increment(ref completedControls);
                                    int calculatedProgress = Math.Min(95, 5 + completedCount * 90 / totalControls);
                                    _logger.LogExecutorProgress(calculatedProgress, "Processed Control {ControlId} ({Completed}/{Total})", cid, completedCount, totalControls);
                                }
                            });

                        // Counted against the manifest after the pass, so controls that ended in
                        // Error in this pass count as remaining.
                        return new ResumePassResult(
                            ResumeCompleteness.IncompleteControls(runState, requestedCids).Count,
                            Volatile.Read(ref limitSeen) == 1);
                    },
                    async (attempt, remaining, interval) =>
                    {
                        // The waiting flag and attempt number are written before the pause, so the
                        // manifest shows why the run is idle.
                        runState.WaitingForLimitReset = true;
                        runState.LimitResumeAttempt = attempt;
                        await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                        _logger.LogExecutorLimitWait(
                            attempt,
                            interval,
                            "Paused - usage limit reached; waiting {Minutes} min before resume (attempt {Attempt}); {Remaining} control(s) remaining.",
                            interval.TotalMinutes,
                            attempt,
                            remaining);
                    },
                    async remaining =>
                    {
                        // Cleared and written as the pause ends, before the next pass starts.
                        runState.WaitingForLimitReset = false;
                        await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                        _logger.LogExecutorLimitResume("Resuming analysis - {Remaining} control(s) remaining.", remaining);
                    },
                    linkedCts.Token);

                // Also cleared here in case the loop ended during a pause. Next, the snapshot is
                // rewritten with methodology for evaluated and retained controls, and its digest
                // replaces the one stored earlier.
                runState.WaitingForLimitReset = false;

                // Complete the policy snapshot with the methodology fetched during the run.
                runState.PolicySnapshotSha256 = await WritePolicySnapshotAsync(
                    runId,
                    ApplyMethodology(
                        policySnapshot,
                        methodologySink,
                        controlsToRun
                            .Select(c => c.ControlIdentifier ?? "")
                            .Where(id => id.Length > 0)
                            .Concat(retainedIds)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList()));

                // Aggregation covers every verdict gathered in all passes, including reused and
                // retained ones.
                _logger.LogExecutorProgress(95, "Aggregating findings and generating summary...");
                var summary = await PolicySupervisorAgent.AggregateAsync(controlVerdicts.ToList());
                summary.RunId = runId;
                summary.ProjectId = _config.Project.ProjectId.ToString();
                summary.PolicyId = policyId;
                summary.Timestamp = DateTimeOffset.UtcNow;
                summary.GitCommit = gitCommit;
                summary.GitBranch = gitBranch;
                // Reads every HEAD findings file in the findings folder, not only those this run
                // wrote.
                summary.DistinctRootCauseCount = TryCountDistinctRootCauses();

                var evaluationsFolder = Path.Combine(_config.Project.DataDirectory, "evaluations", runId);
                try
                {
                    if (Directory.Exists(evaluationsFolder))
                    {
                        // Removed recursively. A failure is ignored and does not change the run's
                        // status.
                        Directory.Delete(evaluationsFolder, true);
                    }
                }
                catch
                {
                    // A leftover evaluation folder does not affect the run's result.
                }

                // The run score is published to the manifest before the terminal status is
                // decided.
                PolicySupervisorAgent.PublishRunScore(runState, summary.OverallScore);
                // Any control whose status NeedsEvaluation reports, including requested ids
                // missing from the policy, makes the whole run end as Error.
                var incomplete = runState.Controls.Values.Any(c => RunResume.NeedsEvaluation(c.Status));
                runState.Status = incomplete ? AnalysisRunStatus.Error : AnalysisRunStatus.Completed;

                // Telemetry is sent only when a CloudApi base URL is configured. Any failure is
                // logged and leaves the run's status unchanged.
                if (!string.IsNullOrEmpty(_config.CloudApi.BaseUrl))
                {
                    try
                    {
                        var totalSeconds = (DateTimeOffset.UtcNow - runState.Timestamp).TotalSeconds;
                        // The duration is measured from the manifest's Timestamp. A depth that
                        // does not parse, ignoring case, is reported as Medium. The analyzed,
                        // passed and failed counts are recomputed from controlVerdicts, so reused
                        // and retained controls count too.
                        var telemetry = new AnalysisRunTelemetryDto
                        {
                            RunIdentifier = runId,
                            ProjectId = _config.Project.ProjectId,
                            Status = incomplete ? RunStatus.Failed : RunStatus.Completed,
                            StartedAt = runState.Timestamp,
                            CompletedAt = DateTimeOffset.UtcNow,
                            AnalysisDepth = Enum.TryParse<AnalysisDepth>(_config.Analysis.Depth, true, out var depth) ? depth : AnalysisDepth.Medium,
                            ControlsAnalyzed = controlVerdicts.Count(c => ControlOutcomeResolver.Resolve(c.Verdict.GateOutcome, c.Verdict.FailureCount, disputes: c.Verdict.ScopeDisputeCount > 0) != ControlOutcome.NotAssessed),
                            ControlsPassed = controlVerdicts.Count(c => ControlOutcomeResolver.Resolve(c.Verdict.GateOutcome, c.Verdict.FailureCount, disputes: c.Verdict.ScopeDisputeCount > 0) == ControlOutcome.Pass),
                            ControlsFailed = controlVerdicts.Count(c => ControlOutcomeResolver.Resolve(c.Verdict.GateOutcome, c.Verdict.FailureCount, disputes: c.Verdict.ScopeDisputeCount > 0) == ControlOutcome.Fail),
                            TotalExecutionTimeS = totalSeconds,
                            PromptTokens = runState.TotalPromptTokens,
                            CompletionTokens = runState.TotalCompletionTokens,
                            IsDebug = _config.Analysis.Debug
                        };
                        await _noriApiClient.AnalysisRunsAsync(telemetry, linkedCts.Token);
                        _logger.LogExecutorInfo("Telemetry successfully submitted to CloudApi.");
                    }
                    catch (Exception telemetryEx)
                    {
                        _logger.LogExecutorError(telemetryEx, "Failed to submit telemetry to CloudApi. This does not affect local execution.");
                    }
                }

                _logger.LogExecutorProgress(100, "Analysis Execution Complete.");
            }
            catch (Exception ex)
            {
                runState.WaitingForLimitReset = false;
                // The error is written unless the manifest already says Error. A pending resume
                // always writes, because an Error status at that point may belong to the earlier
                // pass and not to this failure.
                if (runState.Status != AnalysisRunStatus.Error || resumePending)
                {
                    runState.Status = AnalysisRunStatus.Error;
                    runState.ErrorMessage = ex.Message;
                    await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
                }
                // Rethrown after the manifest write. The outer finally still runs afterwards.
                throw;
            }
        }
        finally
        {
            // The run-level probe usage and attested models are recorded on every exit.
            UsageAttribution.AttributeProbeUsage(
                runState,
                runState.RequestedControlIds,
                runProbeUsage.Snapshot());
            // Replaces the attested models with everything the sink collected, including models
            // seeded from a resumed manifest.
            runState.AttestedModels = runAttestation.Snapshot();

            // A control still executing when the run ended is recorded as an error.
            lock (runState)
            {
                foreach (var state in runState.Controls.Values)
                {
                    // Existing ErrorMessage and EndedAt values are kept. Only missing ones are
                    // filled.
                    if (state.Status == AnalysisControlStatus.Executing)
                    {
                        state.Status = AnalysisControlStatus.Error;
                        state.UnassessedReason = ControlUnassessedReason.StillRunning;
                        state.ErrorMessage ??= "The evaluation was still running when the run ended.";
                        state.EndedAt ??= DateTimeOffset.UtcNow;
                    }
                }

                // Coverage is computed only when the manifest does not already carry it.
                runState.Coverage ??= RunCoverage.CountManifest(runState);
            }

            // A run still InProgress here ended through a path that wrote no terminal status.
            if (runState.Status == AnalysisRunStatus.InProgress)
            {
                // CompletedAt is overwritten in this branch, while the other branch keeps an
                // existing value.
                runState.Status = AnalysisRunStatus.Error;
                runState.CompletedAt = DateTimeOffset.UtcNow;
                await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
            }
            else
            {
                runState.CompletedAt ??= DateTimeOffset.UtcNow;
                await _localFileWriter.WriteRunJsonAsync(runId, runState.Snapshot());
            }
        }
    }

    /// <summary>
    /// Splits a resumed run's selection into the controls whose earlier result still
    /// stands and the controls to evaluate again. A retained control's methodology is
    /// restored from the earlier policy snapshot, or fetched when the snapshot lacks it.
    /// </summary>
    private async Task<(HashSet<string> Retained, List<PolicyControlLightDto> ToEvaluate, Dictionary<string, ControlTaskDto> Methodology)> PlanResumeAsync(
        string runId,
        AnalysisRunState runState,
        List<PolicyControlLightDto> selection,
        string gitCommit,
        PolicySnapshot? earlierSnapshot,
        ConcurrentBag<(string ControlId, ControlVerdict Verdict)> controlVerdicts,
        CancellationToken ct)
    {
        // All three collections are case-insensitive, matching how the manifest and methodology
        // sink are keyed elsewhere.
        var retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var toEvaluate = new List<PolicyControlLightDto>();
        var methodology = new Dictionary<string, ControlTaskDto>(StringComparer.OrdinalIgnoreCase);

        foreach (var control in selection)
        {
            var cid = control.ControlIdentifier ?? "";
            // A control with no manifest entry, or one whose status NeedsEvaluation reports, is
            // evaluated again without its snapshot being read.
            if (!runState.Controls.TryGetValue(cid, out var state) || RunResume.NeedsEvaluation(state.Status))
            {
                toEvaluate.Add(control);
                continue;
            }

            // This reads the run's own findings snapshot, not the HEAD file, so a later run
            // overwriting HEAD does not affect what a resume keeps.
            var snapshot = await _localFileWriter.ReadRunFindingsSnapshotAsync(runId, cid);
            if (snapshot is null)
            {
                _logger.LogExecutorInfo(
                    "Re-running control '{ControlId}': its earlier result has no findings snapshot in this run to stand on.",
                    cid);
                toEvaluate.Add(control);
                continue;
            }

            // The caller passes the manifest's recorded commit, so the commit check compares
            // against the run as it was started.
            if (!IsCacheCompatible(snapshot, control, gitCommit, cid))
            {
                toEvaluate.Add(control);
                continue;
            }

            // A result whose outcome changes under the objective-evidence rule does not stand.
            var verdict = RunResume.VerdictFromSnapshot(snapshot);
            // Example: a stored Pass with FailureCount 0 whose objective record now adds a Failure
            // becomes FailureCount 1. The tuples differ, so the control is evaluated again. The
            // rule changes nothing when EnforceObjectiveEvidence is off.
            var before = (verdict.GateOutcome, verdict.FailureCount, verdict.WarningCount, verdict.Score);
            ReapplyObjectiveOutcome(verdict, snapshot, cid);
            if (before != (verdict.GateOutcome, verdict.FailureCount, verdict.WarningCount, verdict.Score))
            {
                _logger.LogExecutorInfo(
                    "Re-running control '{ControlId}': its earlier result does not stand under the objective-evidence rule as this run applies it.",
                    cid);
                toEvaluate.Add(control);
                continue;
            }

            retained.Add(cid);
            // Retained verdicts join the bag directly. This loop is sequential, so it does not
            // race with the workers, which start later.
            controlVerdicts.Add((cid, verdict));

            // Methodology comes from the earlier snapshot when that snapshot passed its digest
            // check. Otherwise it is fetched, and a failed fetch is logged and leaves the final
            // snapshot incomplete.
            var recorded = earlierSnapshot?.Find(cid)?.Methodology;
            if (recorded is not null)
            {
                methodology[cid] = recorded;
            }
            else
            {
                try
                {
                    methodology[cid] = await _noriApiClient.ControlsAsync(_config.Project.PolicyId, cid, ct);
                }
                catch (Exception ex)
                {
                    OrchestratorLogs.RetainedControlMethodologyNotRecorded(_logger, ex, cid);
                }
            }
        }

        return (retained, toEvaluate, methodology);
    }

    /// <summary>
    /// Reads back the policy snapshot an earlier pass of this run froze (see
    /// <see cref="WritePolicySnapshotAsync"/>). Returns null when the file is missing,
    /// unreadable, or does not match the digest recorded on the run.
    /// </summary>
    private async Task<PolicySnapshot?> TryReadPolicySnapshotAsync(string runId, string? recordedSha256)
    {
        try
        {
            // The path is built the same way as in WritePolicySnapshotAsync, so both use the run's
            // own folder.
            var path = Path.Combine(_localFileWriter.RunsFolder, runId, PolicySnapshotFileName);
            if (!File.Exists(path)) return null;

            var json = await File.ReadAllTextAsync(path);
            // With no recorded digest, the file is accepted without checking. With one, it must
            // match ignoring case.
            if (!string.IsNullOrEmpty(recordedSha256))
            {
                var actual = SnapshotDigest(json);
                if (!string.Equals(actual, recordedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    OrchestratorLogs.EarlierPolicySnapshotNotTheOneRecorded(_logger, runId, recordedSha256, actual);
                    return null;
                }
            }

            // Deserialized with the same options used to write it. A malformed file throws and is
            // handled below as unreadable.
            return JsonSerializer.Deserialize<PolicySnapshot>(json, PolicySnapshotJsonOptions);
        }
        catch (Exception ex)
        {
            // Any failure is logged and becomes null. The resume then fetches methodology for
            // retained controls from the API.
            OrchestratorLogs.EarlierPolicySnapshotReadFailed(_logger, ex, runId);
            return null;
        }
    }

    /// <summary>
    /// Captures the policy and its listed controls as the run saw them. Marked
    /// incomplete until the methodology is applied.
    /// </summary>
    internal static PolicySnapshot BuildPolicySnapshot(
        PolicyDetailsDto policy,
        ICollection<PolicyControlLightDto> allControls)
    {
        // Lists every control in the policy, not just the selection. Severity is stored as its
        // enum name, and a missing identifier, name or version becomes an empty string.
        return new PolicySnapshot
        {
            PolicyId = policy.Id,
            PolicyName = policy.Name ?? string.Empty,
            PolicyVersion = policy.Version ?? string.Empty,
            CapturedAt = DateTimeOffset.UtcNow,
            PolicyControlCount = allControls.Count,
            Complete = false,
            Controls = allControls.Select(c => new PolicySnapshotControl
            {
                ControlIdentifier = c.ControlIdentifier ?? string.Empty,
                Title = c.Title,
                Description = c.Description,
                Category = c.Category,
                Severity = c.Severity.ToString(),
                ClauseIdentifier = c.ClauseIdentifier,
                ClauseTitle = c.ClauseTitle,
                Version = c.Version
            }).ToList()
        };
    }

    /// <summary>
    /// Completes the snapshot with the methodology captured as controls were fetched.
    /// Complete means every attempted control has its methodology present.
    /// </summary>
    private static PolicySnapshot ApplyMethodology(
        PolicySnapshot snapshot,
        ConcurrentDictionary<string, ControlTaskDto> methodology,
        IReadOnlyCollection<string> attemptedControlIds)
    {
        // Lookup uses the sink's case-insensitive comparer. Methodology for an id the snapshot
        // does not list is not added.
        foreach (var control in snapshot.Controls)
        {
            if (methodology.TryGetValue(control.ControlIdentifier, out var task))
            {
                control.Methodology = task;
            }
        }
        // Example: 3 attempted controls with methodology for 2 give false. An empty attempted list
        // also gives false, so a snapshot with nothing attempted is never complete.
        snapshot.Complete = attemptedControlIds.Count > 0 && attemptedControlIds.All(methodology.ContainsKey);
        return snapshot;
    }

    /// <summary>
    /// Writes the snapshot beside the run's own artifacts and returns its content
    /// digest (SHA-256, lowercase hex). Null means the snapshot could not be written.
    /// </summary>
    private async Task<string?> WritePolicySnapshotAsync(string runId, PolicySnapshot snapshot)
    {
        try
        {
            // The digest is taken over exactly the text that is written, so the reader's
            // recomputation matches only if the file's text is unchanged.
            var json = JsonSerializer.Serialize(snapshot, PolicySnapshotJsonOptions);
            var runFolder = Path.Combine(_localFileWriter.RunsFolder, runId);
            // Creates the run folder if it is missing, so the snapshot can be written even before
            // other run artifacts exist.
            Directory.CreateDirectory(runFolder);
            await File.WriteAllTextAsync(Path.Combine(runFolder, PolicySnapshotFileName), json);
            return SnapshotDigest(json);
        }
        catch (Exception ex)
        {
            _logger.LogExecutorError(ex,
                "Failed to write the policy snapshot for run {RunId}. The report will fall back to the live API and flag its provenance as unverified.",
                runId);
            // Null is stored as PolicySnapshotSha256. A later TryReadPolicySnapshotAsync then
            // accepts the file without a digest check.
            return null;
        }
    }

    /// <summary>
    /// The fingerprint procedure shared by the snapshot writer and reader.
    /// </summary>
    internal static string SnapshotDigest(string json) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();

    /// <summary>
    /// Closes a control the pre-execution gate decided: a single gate finding, the
    /// HEAD findings file and the run's findings snapshot.
    /// </summary>
    private async Task<ControlVerdict> ShortCircuitGateAsync(
        PolicyControlLightDto control,
        string runId,
        ModelConfig analysisModelConfig,
        string gitCommit,
        string gitBranch,
        ControlGateDecision gate)
    {
        // Shares the same identifier fallback as the worker, so the HEAD and snapshot files match
        // the manifest key.
        var cid = control.ControlIdentifier ?? UnknownValue;
        // Any gate outcome other than NotApplicable is presented as Insufficient Evidence.
        var notApplicable = gate.Outcome == ControlGateOutcome.NotApplicable;
        var title = notApplicable ? "Not Applicable" : "Insufficient Evidence";
        _logger.LogExecutorInfo("Gate: control '{ControlId}' -> {Outcome}. {Reason}", cid, title, gate.Reason);

        var narrativeReason = gate.Reason;
        // The hint names the missing evidence keys and only appears on Insufficient Evidence.
        // Example: missing "sla" and "dpa" appends "[sla, dpa]".
        if (!notApplicable && gate.MissingEvidence.Count > 0)
        {
            narrativeReason +=
                $" Provide it via config.json `project.providedEvidence`: [{string.Join(", ", gate.MissingEvidence)}].";
        }

        // The score is 100 either way. Insufficient Evidence carries one Warning and Not
        // Applicable none, and the gate outcome is what marks the control as not passed.
        var verdict = new ControlVerdict
        {
            Score = 100,
            GateOutcome = gate.Outcome,
            GateReason = gate.Cause,
            GatedBeforeEvaluation = true,
            WarningCount = notApplicable ? 0 : 1,
            Findings = new List<FindingItemDto>
            {
                new()
                {
                    // The "-GATE" suffix keeps this finding's id separate from evaluator and
                    // objective findings on the same control.
                    Id = cid + "-GATE",
                    Title = title,
                    Description = narrativeReason,
                    Severity = notApplicable ? "NotApplicable" : SeverityWarning
                }
            },
            MarkdownContent = "## " + title + "\n\n" + narrativeReason
        };

        // SourceDigest, scope fields and schema version are stamped the same as for an evaluated
        // control, so a gated result can also be reused by a later run.
        var findingsFile = new ControlFindingsFile
        {
            ControlId = cid,
            RunId = runId,
            ControlVersion = control.Version ?? "",
            GeneratedAt = DateTimeOffset.UtcNow,
            Score = verdict.Score,
            Model = analysisModelConfig.Provider + "/" + analysisModelConfig.ModelId,
            GitCommit = gitCommit,
            GitBranch = gitBranch,
            SourceDigest = _runSourceDigest,
            Findings = verdict.Findings,
            MarkdownReport = verdict.MarkdownContent,
            // No evaluator ran, so the narrative is always the host's own.
            NarrativeIsHostAuthored = true,
            GateOutcome = gate.Outcome,
            GateReason = gate.Cause,
            SchemaVersion = 5,
            ScopeGiven = verdict.ResolveScopeGiven(_scopeGivenText is not null),
            ScopeFingerprint = _scopeFingerprint
        };

        // HEAD is written first and then the run snapshot. Both hold the same file object.
        await _localFileWriter.WriteHeadFindingsAsync(cid, findingsFile);
        await _localFileWriter.WriteRunFindingsSnapshotAsync(runId, cid, findingsFile);
        return verdict;
    }

    /// <summary>
    /// One control's finding counts, written the same way wherever a result lands.
    /// </summary>
    private static void RecordFindingCounts(
        ControlExecutionState state,
        List<FindingItemDto>? findings,
        List<string> evidenceFiles)
    {
        // A null findings list is treated as empty.
        var all = findings ?? new List<FindingItemDto>();
        state.FindingsCount = all.Count;
        // Failure and Warning count only active findings. SuppressedCount counts every inactive
        // finding whatever its severity, and FindingsCount includes them all. Example: 3 Failures,
        // one inactive, give FailureCount 2 and SuppressedCount 1.
        state.FailureCount = all.Count(f => f.Severity == SeverityFailure && ControlOutcomeResolver.IsActive(f));
        state.WarningCount = all.Count(f => f.Severity == SeverityWarning && ControlOutcomeResolver.IsActive(f));
        state.SuppressedCount = all.Count(f => !ControlOutcomeResolver.IsActive(f));
        state.EvidenceFiles = evidenceFiles;
    }

    /// <summary>
    /// Applies the objective record's verdict on top of the evaluator's own. A violated
    /// objective becomes a finding; an objective nobody established blocks a pass. With
    /// Analysis.EnforceObjectiveEvidence off, the outcome is left unchanged.
    /// </summary>
    private void ApplyObjectiveOutcome(ControlVerdict verdict, List<ObjectiveAssessmentDto> objectives, string cid)
    {
        var block = ObjectiveReconciler.ClassifyBlock(objectives);
        var blocked = block != ObjectiveBlockReason.None;
        var violated = ObjectiveReconciler.HasViolation(objectives);
        // With nothing blocked and nothing violated, the verdict is left exactly as the evaluator
        // produced it.
        if (!blocked && !violated)
        {
            return;
        }

        // With enforcement on, the narrative is replaced by the per-objective record before the
        // outcome changes below. The FailureCount passed in is the pre-rollup count.
        if (_config.Analysis.EnforceObjectiveEvidence)
        {
            verdict.MarkdownContent = DescribeObjectiveOutcome(
                objectives, block, violated, verdict.FailureCount > 0);
            verdict.NarrativeIsHostAuthored = true;
        }

        // With enforcement off, only the log records what the rule would have done. Findings,
        // score and gate are left alone.
        if (!_config.Analysis.EnforceObjectiveEvidence)
        {
            _logger.LogExecutorInfo(
                "  -> Control {ControlId}: the objective record would {Effect} under the positive-evidence rule, but Analysis.EnforceObjectiveEvidence is off, so the outcome is unchanged (report-only).",
                cid,
                violated ? "fail this control" : "block a pass");
            return;
        }

        if (violated)
        {
            // The verdict may arrive without a findings list. Rollup findings need one to be
            // appended to.
            verdict.Findings ??= new List<FindingItemDto>();
            // An objective that already has a finding with id cid-OBJ-id is skipped, so applying
            // this again to a cached verdict does not duplicate rollups.
            var violations = objectives
                .Where(o => o.Verdict == ObjectiveVerdict.Violated)
                .Where(o => !verdict.Findings.Any(f => string.Equals(f.Id, cid + "-OBJ-" + o.ObjectiveId, StringComparison.Ordinal)))
                .ToList();

            var escalated = 0;
            foreach (var o in violations)
            {
                // The rollup's severity follows the findings already linked to that objective. It
                // falls back to the advisory flag when there are none.
                var severity = ResolveObjectiveRollupSeverity(cid, o.ObjectiveId, verdict.Findings, o.Advisory);
                if (severity == SeverityFailure)
                {
                    escalated++;
                }

                verdict.Findings.Add(new FindingItemDto
                {
                    Id = cid + "-OBJ-" + o.ObjectiveId,
                    Title = "Objective not met: " + o.Name,
                    Description = string.IsNullOrWhiteSpace(o.Rationale)
                        ? "The evaluator reported this objective as violated."
                        : o.Rationale,
                    Severity = severity,
                    ObjectiveId = o.ObjectiveId,
                    EvidenceClass = FindingEvidenceClass.Unknown
                });
            }

            // The score is recomputed from the total counts and replaces the evaluator's own
            // score. Example: FailureCount 1 and WarningCount 2 give 100 - 20 - 10 = 70. Five
            // failures or more clamp the score to 0.
            verdict.FailureCount += escalated;
            verdict.WarningCount += violations.Count - escalated;
            verdict.Score = Math.Max(0, 100 - (verdict.FailureCount * 20) - (verdict.WarningCount * 5));
            _logger.LogExecutorInfo(
                "  -> Control {ControlId}: {Count} objective(s) reported as violated — {Escalated} raised as Failure, {Advisory} clamped to Warning because their evidence carried no Failure (score {Score}).",
                cid, violations.Count, escalated, violations.Count - escalated, verdict.Score);
        }

        if (blocked)
        {
            if (!violated)
            {
                // A violation already decides the outcome through findings, so the gate is
                // downgraded only when the objectives are blocked without one.
                verdict.GateOutcome = ControlGateOutcome.InsufficientEvidence;
                // An EvaluationIncomplete reason is kept, so a failed evaluation is not restated
                // as a scope or evidence problem.
                if (verdict.GateReason != ControlGateReason.EvaluationIncomplete)
                {
                    verdict.GateReason = block switch
                    {
                        ObjectiveBlockReason.Unestablished => ControlGateReason.ObjectivesUnestablished,
                        ObjectiveBlockReason.EvidenceNotPresent => ControlGateReason.CitedEvidenceAbsent,
                        ObjectiveBlockReason.AllNotApplicable => ControlGateReason.ReportedNotApplicable,
                        _ => verdict.GateReason
                    };
                }
            }

            // Logs the Unverifiable count, which may differ from the block's own cause, for
            // example when the block is AllNotApplicable.
            _logger.LogExecutorInfo(
                "  -> Control {ControlId}: {Count} objective(s) were assigned but never established.",
                cid,
                objectives.Count(o => o.Verdict == ObjectiveVerdict.Unverifiable));
        }
    }

    /// <summary>
    /// Applies the objective outcome to a result that is already on disk, and writes
    /// the settled values back onto the file. Only acts on a file that carries an
    /// objective record.
    /// </summary>
    private void ReapplyObjectiveOutcome(ControlVerdict verdict, ControlFindingsFile file, string cid)
    {
        // Files at a schema without objective evidence, or with no objectives, keep their stored
        // outcome untouched.
        if (!ControlFindingsSchema.CarriesObjectiveEvidence(file) || file.Objectives.Count == 0)
        {
            return;
        }

        ApplyObjectiveOutcome(verdict, file.Objectives, cid);
        // The new values are written onto the in-memory file only. The caller decides whether to
        // persist it.
        file.Findings = verdict.Findings ?? file.Findings;
        file.Score = verdict.Score;
        file.GateOutcome = verdict.GateOutcome;
        file.GateReason = verdict.GateReason;
        file.MarkdownReport = verdict.MarkdownContent;
        file.NarrativeIsHostAuthored = verdict.NarrativeIsHostAuthored;
    }

    /// <summary>
    /// The severity an objective-rollup finding for <paramref name="objectiveId"/> on this
    /// control is written with: follows the highest-severity finding already carried for
    /// the objective, or the objective's advisory flag when there is none.
    /// </summary>
    internal static string ResolveObjectiveRollupSeverity(
        string controlId,
        string objectiveId,
        IReadOnlyList<FindingItemDto> findings,
        bool advisory)
    {
        // A rollup must not count itself.
        var rollupId = controlId + "-OBJ-" + objectiveId;
        // Only findings linked to the same objective count. Ids are matched exactly, so the rollup
        // for another control's objective is not excluded.
        var others = (findings ?? Array.Empty<FindingItemDto>())
            .Where(f => string.Equals(f.ObjectiveId, objectiveId, StringComparison.Ordinal))
            .Where(f => !string.Equals(f.Id, rollupId, StringComparison.Ordinal))
            .ToList();

        // Example: no other finding for the objective gives Warning when advisory and Failure when
        // not.
        if (others.Count == 0)
        {
            return advisory ? SeverityWarning : SeverityFailure;
        }

        // One linked finding of Failure severity, in any casing, makes the rollup a Failure.
        // Otherwise it is a Warning even if the objective is not advisory.
        return others.Any(f => string.Equals(f.Severity, SeverityFailure, StringComparison.OrdinalIgnoreCase))
            ? SeverityFailure
            : SeverityWarning;
    }

    /// <summary>
    /// The block that replaces the control's own summary in the published report,
    /// stating the per-objective record.
    /// </summary>
    internal static string DescribeObjectiveOutcome(
        List<ObjectiveAssessmentDto> objectives,
        ObjectiveBlockReason reason,
        bool violated,
        bool alreadyFailing)
    {
        var sb = new StringBuilder();
        // The marker comes first, as the block's first line.
        sb.AppendLine(ObjectiveReconciler.DetailMarker);
        sb.AppendLine();
        sb.AppendLine(DescribeObjectiveHeadline(objectives, reason, violated));
        sb.AppendLine();

        foreach (var o in objectives)
        {
            // Names are flattened so a multi-line name stays on one bold line.
            sb.AppendLine($"**{Flatten(o.Name)}** — {DescribeVerdict(o)}");
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(o.Rationale))
            {
                // Rationale text is flattened, then sanitized, before it goes into the report.
                sb.AppendLine(FindingLocationNormalizer.SanitizeFreeText(Flatten(o.Rationale)));
                sb.AppendLine();
            }

            foreach (var line in DescribeEvidenceLines(o))
            {
                sb.AppendLine(line);
            }

            sb.AppendLine();
        }

        // The wording depends on whether the objective rollup turned a control with no failures
        // into a failing one. Otherwise it uses the general statement.
        sb.AppendLine(violated && !alreadyFailing
            ? "_The results above are the evaluator's, recorded per objective. Its overall summary of the control is not reproduced: that summary was written before these results were recorded and described a different outcome._"
            : "_The results above are the evaluator's, recorded per objective. Its overall summary of the control is not reproduced — a generated summary is not the authority on the outcome; this record is._");

        // TrimEnd drops the trailing blank lines left by the last AppendLine calls.
        return sb.ToString().TrimEnd();
    }

    private static string DescribeObjectiveHeadline(
        List<ObjectiveAssessmentDto> objectives,
        ObjectiveBlockReason reason,
        bool violated)
    {
        // Local helpers for singular and plural agreement. Example: 1 gives "objective was", 3
        // give "objectives were".
        string Were(int n) => n == 1 ? "objective was" : "objectives were";
        string Came(int n) => n == 1 ? "objective came" : "objectives came";
        var total = objectives.Count;

        // A violation takes precedence over any block reason for the headline.
        if (violated)
        {
            var n = objectives.Count(o => o.Verdict == ObjectiveVerdict.Violated);
            return $"**This control did not pass** — {n} of {total} {Were(n)} assessed as not met.";
        }

        switch (reason)
        {
            case ObjectiveBlockReason.Unestablished:
            {
                // n counts Unverifiable objectives. synthesized counts objectives the host created
                // because the analysis never reported them.
                var n = objectives.Count(o => o.Verdict == ObjectiveVerdict.Unverifiable);
                var synthesized = objectives.Count(o => o.SynthesizedByHost);
                // The message states what was shown, distinguishing objectives the
                // analysis never reported from ones it examined and could not establish.
                var lead =
                    $"**This control could not be confirmed** — {n} of {total} {Came(n)} back without an " +
                    "assessable result, so it is not reported as satisfied. **This is not a failure**: nothing here states that the requirement is unmet.";
                // Example with 4 objectives: 4 synthesized picks the first text, 1 to 3 the
                // second, and 0 the third.
                return synthesized == total
                    ? lead + " No per-objective record came back at all. Either the evidence these objectives need is not present in what was analysed, or the analysis did not return its record — returning nothing at all points at the analysis, but this record cannot settle it. **Re-run the control first**; if it comes back the same way, the objectives are genuinely unevidenced."
                    : synthesized > 0
                        ? lead + $" {synthesized} of them were never reported back by the analysis; the evaluator " +
                          "examined the rest and could not establish them. **Re-running the control** settles the first " +
                          "and is the cheapest way to see what remains."
                        : lead + " The evaluator examined each of them and could not establish a result, which usually " +
                          "means the evidence they need is not present in what was analysed rather than that the " +
                          "analysis fell short.";
            }
            case ObjectiveBlockReason.EvidenceNotPresent:
                return "**The evidence cited for this control is not present in what was analysed** — an objective was reported as met on the strength of file paths that do not exist at this revision, so the result is not accepted as a pass.";
            case ObjectiveBlockReason.AllNotApplicable:
                return "**Every objective was reported as not applicable, which is not accepted as a pass** — whether a control applies is decided from the project's declared scope before analysis begins, not by the analysis itself. If it genuinely does not apply, declare that in the project configuration so the exclusion is recorded and auditable.";
            default:
                return "**This control is not reported as satisfied** — its per-objective record does not support a pass.";
        }
    }

    private static string DescribeVerdict(ObjectiveAssessmentDto o)
    {
        // The default arm covers Unverifiable and any other verdict. The host-synthesized flag
        // picks between the two warning texts.
        return o.Verdict switch
        {
            ObjectiveVerdict.Satisfied => "✅ met",
            ObjectiveVerdict.Violated => "❌ not met",
            ObjectiveVerdict.NotApplicable => "➖ reported as not applicable",
            _ => o.SynthesizedByHost ? "⚠\uFE0F no result returned by the analysis" : "⚠\uFE0F could not be established"
        };
    }

    private static IEnumerable<string> DescribeEvidenceLines(ObjectiveAssessmentDto o)
    {
        // Claims with any other status are not listed in the evidence lines.
        var examined = o.Evidence.Where(c => c.Status == EvidenceClaimStatus.ClaimedAndPresent).ToList();
        var absent = o.Evidence.Where(c => c.Status == EvidenceClaimStatus.ClaimedButAbsentAtRevision).ToList();
        var unchecked_ = o.Evidence.Where(c => c.Status == EvidenceClaimStatus.NotValidatable).ToList();

        if (examined.Count > 0)
        {
            yield return $"- _Examined:_ {FormatClaims(examined)}";
        }

        if (absent.Count > 0)
        {
            // The same absent paths are worded as missing evidence for a Satisfied objective, and
            // as searched-for and not found otherwise.
            yield return o.Verdict == ObjectiveVerdict.Satisfied
                ? $"- _Cited as evidence but not present at this revision:_ {FormatClaims(absent)}"
                : $"- _Looked for, not found:_ {FormatClaims(absent)}";
        }

        if (unchecked_.Count > 0)
        {
            yield return $"- _Cited, could not be checked:_ {FormatClaims(unchecked_)}";
        }

        // The no-files line is skipped for synthesized objectives, which the analysis never
        // reported at all.
        if (o.Evidence.Count == 0 && !o.SynthesizedByHost)
        {
            yield return "- _The evaluator cited no files for this objective._";
        }
    }

    /// <summary>The first few cited paths for a one-line status, with the remainder counted rather than listed.</summary>
    internal static string FormatClaims(IEnumerable<EvidenceClaimDto> claims)
    {
        var items = claims.Select(c => "`" + Flatten(c.Path) + "`").ToList();
        // Example: 8 claims give the first 6 paths followed by ", +2 more". Six or fewer are all
        // listed.
        return items.Count <= 6
            ? string.Join(", ", items)
            : string.Join(", ", items.Take(6)) + $", +{items.Count - 6} more";
    }

    /// <summary>
    /// Line breaks become spaces and pipes are escaped, so text stays on one Markdown line and
    /// cannot split a table cell. Null or blank input gives "".
    /// </summary>
    private static string Flatten(string? text) =>
        string.IsNullOrWhiteSpace(text) ? "" : text.Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|").Trim();

    /// <summary>
    /// Clears a finding's objective link when no reconciled objective of this run
    /// carries that id, so the finding keeps its severity but leaves the cross-reference.
    /// </summary>
    private static void ScrubUnassignedObjectiveLinks(
        IEnumerable<FindingItemDto>? findings,
        IReadOnlyList<ObjectiveAssessmentDto> objectives)
    {
        if (findings is null)
        {
            return;
        }

        // Ids are compared ignoring case. A finding with no objective id is left untouched.
        var assigned = objectives.Select(o => o.ObjectiveId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var finding in findings)
        {
            if (!string.IsNullOrEmpty(finding.ObjectiveId) && !assigned.Contains(finding.ObjectiveId))
            {
                finding.ObjectiveId = null;
            }
        }
    }

    /// <summary>
    /// Whether a result an earlier run left on disk can stand as this run's own: same
    /// commit, same source digest, same control version, same scope determination.
    /// </summary>
    private bool IsCacheCompatible(ControlFindingsFile cached, PolicyControlLightDto control, string gitCommit, string cid)
    {
        // Commits are compared when either side has a known value.
        if (IsKnownValue(cached.GitCommit) || IsKnownValue(gitCommit))
        {
            // Example: a cached "unknown" against the current "abc" is compared and fails. When
            // both are blank or "unknown", the commit check is skipped.
            if (!string.Equals(cached.GitCommit, gitCommit, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogExecutorInfo(
                    "Cached result for '{ControlId}' was produced at commit {Cached}, this run is at {Current}.",
                    cid,
                    string.IsNullOrWhiteSpace(cached.GitCommit) ? Unrecorded : cached.GitCommit,
                    gitCommit);
                return false;
            }
        }

        // Catches an uncommitted edit: the commit is unchanged, the source is not.
        if (!SourceTreeDigest.Matches(cached.SourceDigest, _runSourceDigest))
        {
            // A blank digest on either side gives the "could not be established" wording.
            // Otherwise the digests differ.
            _logger.LogExecutorInfo(
                "Cached result for '{ControlId}' cannot be shown to describe the current source: its content fingerprint {State}.",
                cid,
                string.IsNullOrWhiteSpace(cached.SourceDigest) || string.IsNullOrWhiteSpace(_runSourceDigest)
                    ? "could not be established"
                    : "has changed since the cached result was produced");
            return false;
        }

        // `control.Version` is optional on the wire; without it there is nothing to compare.
        if (IsKnownValue(control.Version)
            && !string.Equals(cached.ControlVersion, control.Version, StringComparison.OrdinalIgnoreCase))
        {
            // When the current control reports no version, a cached version of any value is
            // accepted.
            _logger.LogExecutorInfo(
                "Cached result for '{ControlId}' was produced against control version {Cached}, this run uses {Current}.",
                cid,
                string.IsNullOrWhiteSpace(cached.ControlVersion) ? Unrecorded : cached.ControlVersion,
                control.Version);
            return false;
        }

        // The scope determination the result was reasoned under, against the one governing now.
        if (!ScopeGivenRenderer.FingerprintMatches(cached.ScopeFingerprint, _scopeFingerprint))
        {
            // Fingerprint comparison belongs to ScopeGivenRenderer. A missing cached fingerprint
            // is shown as "(unrecorded)".
            _logger.LogExecutorInfo(
                "Cached result for '{ControlId}' was produced under a different scope determination ({Cached}); this run uses {Current}.",
                cid,
                string.IsNullOrWhiteSpace(cached.ScopeFingerprint) ? Unrecorded : cached.ScopeFingerprint,
                _scopeFingerprint);
            return false;
        }

        // With a classification in force, a result stands only if it records that it
        // was evaluated under one, at a schema that carries the objective scope, with a
        // resolvable gate status.
        var hasScope = _scopeGivenText is not null;
        // All three conditions must hold. A cached file with no ScopeGiven value counts as not
        // evaluated under a classification.
        if (hasScope
            && (!(cached.ScopeGiven ?? false)
                || !ControlFindingsSchema.CarriesObjectiveScope(cached)
                || ControlOutcomeResolver.GateStatus(cached) is null))
        {
            _logger.LogExecutorInfo(
                "Cached result for '{ControlId}' cannot be shown to have been evaluated under this run's recorded classification (scopeGiven: {Cached}, schema: {Schema}, gate: {Gate}) - re-running.",
                cid,
                cached.ScopeGiven?.ToString() ?? Unrecorded,
                cached.SchemaVersion,
                ControlOutcomeResolver.GateStatus(cached)?.ToString() ?? "none");
            return false;
        }

        // The reverse case: a result reasoned under a classification cannot stand for a run that
        // has none.
        if (!hasScope && (cached.ScopeGiven ?? false))
        {
            _logger.LogExecutorInfo(
                "Cached result for '{ControlId}' was evaluated with a recorded classification in force, which this run does not have - re-running.",
                cid);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Replaces an evaluator-authored narrative when the resolved outcome is not a pass,
    /// so generated prose is never persisted as the authority on a failing outcome.
    /// </summary>
    private string GuardPersistedNarrative(ControlVerdict verdict, string cid)
    {
        // A null narrative is treated as empty.
        var text = verdict.MarkdownContent ?? "";
        var resolved = ControlOutcomeResolver.Resolve(
            verdict.GateOutcome, verdict.FailureCount,
            disputes: verdict.ScopeDisputeCount > 0);
        // A passing outcome or an empty narrative is returned unchanged.
        if (resolved is ControlOutcome.Pass || string.IsNullOrWhiteSpace(text))
        {
            return text;
        }

        // A narrative the host wrote itself is kept.
        if (verdict.NarrativeIsHostAuthored)
        {
            // Only evaluator-written prose on a non-passing outcome reaches the replacement below.
            return text;
        }

        _logger.LogExecutorInfo(
            "  -> Control {ControlId}: the recorded outcome is {Outcome}, so the generated narrative is replaced rather than persisted.",
            cid, resolved);
        // The flag is set on the verdict, so the caller must read NarrativeIsHostAuthored after
        // this call to persist the right value.
        verdict.NarrativeIsHostAuthored = true;
        return "_The generated narrative for this control was not stored: the recorded outcome is not a pass, and generated prose is not an authority on the outcome. See the findings and objectives below._";
    }

    /// <summary>
    /// A finding's usage as an <see cref="AgentUsage"/>.
    /// </summary>
    private static AgentUsage FindingUsage(SubAgentFinding f) => new(
        f.PromptTokens, f.CompletionTokens, f.CacheReadTokens, f.CacheCreationTokens,
        f.CostUsd, f.NumTurns,
        f.EstimatedPromptTokens, f.EstimatedCompletionTokens,
        f.CostReportedByProvider, f.TurnsReportedByProvider);

    /// <summary>
    /// Folds the cost of discarded attempts into the finding the agent finally
    /// returned, so the agent is charged for every attempt that ran.
    /// </summary>
    private static void AddWastedUsage(SubAgentFinding finding, AgentUsage wasted)
    {
        // Numeric fields are summed. The two reported flags are ORed, so the finding counts as
        // provider-reported if any attempt was.
        finding.PromptTokens += wasted.PromptTokens;
        finding.CompletionTokens += wasted.CompletionTokens;
        finding.CacheReadTokens += wasted.CacheReadTokens;
        finding.CacheCreationTokens += wasted.CacheCreationTokens;
        finding.CostUsd += wasted.CostUsd;
        finding.NumTurns += wasted.NumTurns;
        finding.EstimatedPromptTokens += wasted.EstimatedPromptTokens;
        finding.EstimatedCompletionTokens += wasted.EstimatedCompletionTokens;
        finding.CostReportedByProvider |= wasted.CostReported;
        finding.TurnsReportedByProvider |= wasted.TurnsReported;
    }

    /// <summary>
    /// Evaluates one control. It fetches the task definition, applies the evidence gate and builds
    /// the reference list from the document index. It then runs the evaluators in parallel with
    /// retries, optionally summarizes, aggregates, reconciles objectives, and writes the HEAD and
    /// run findings. Usage is added to pendingUsage as each agent finishes, so the caller can still
    /// charge it if a later step throws.
    /// </summary>
    private async Task<ControlVerdict> ProcessControlAsync(
        PolicyControlLightDto control,
        string runId,
        string projectRootPath,
        Dictionary<string, string> resolvedWikis,
        List<EvidenceDocument> evidenceDocuments,
        IReadOnlySet<string> providedEvidenceKeys,
        string gitCommit,
        string gitBranch,
        UsageAccumulator pendingUsage,
        UsageAccumulator runProbeUsage,
        ModelAttestationSink runAttestation,
        ConcurrentDictionary<string, ControlTaskDto> methodologySink,
        CancellationToken ct)
    {
        var cid = control.ControlIdentifier ?? UnknownValue;

        _logger.LogExecutorInfo("Processing Control: {ControlId}", cid);

        // Bounds how many of this control's agents run at once.
        using var agentSemaphore = new SemaphoreSlim(_config.Analysis.MaxParallelAgents);

        // One chat client per control, shared by all its agents and by the summarizer. Only a
        // CliChatClient is wired to the run-level probe and attestation collectors.
        var analysisModelConfig = _config.GetAnalysisModel();
        var client = _chatClientFactory.CreateClient(analysisModelConfig, projectRootPath);
        if (client is CliChatClient runCli)
        {
            runCli.RunProbeSink = runProbeUsage;
            runCli.RunAttestationSink = runAttestation;
        }

        // 3A. Fetch Task Definition from API server
        var taskDef = await _noriApiClient.ControlsAsync(_config.Project.PolicyId, control.ControlIdentifier ?? "", ct);

        // Recorded before any agent runs, for the policy snapshot.
        methodologySink[cid] = taskDef;

        // A control that cannot apply, or lacks the evidence it requires, never
        // reaches its evaluators.
        var gate = EvidenceGateCli.Decide(
            taskDef.Applicability,
            taskDef.EvidenceRequirements,
            new HashSet<string>(_config.Project.ApplicabilityTags, StringComparer.Ordinal),
            providedEvidenceKeys);
        // The task definition reaches methodologySink before this check, so gated controls also
        // get methodology in the policy snapshot.
        if (gate.Outcome != ControlGateOutcome.Evaluate)
        {
            return await ShortCircuitGateAsync(control, runId, analysisModelConfig, gitCommit, gitBranch, gate);
        }

        // 3B. Extract static preceding agent prompts from API
        var evalAgents = taskDef.SubAgents?.Where(a => a.Phase == AgentPhase.Evaluate).ToList() ?? new List<AgentDefinitionDto>();
        // A control with no Evaluate-phase agents but with static context gets a single synthetic
        // "Evaluator". With neither, no evaluator runs and allFindings starts empty.
        if (!evalAgents.Any() && !string.IsNullOrWhiteSpace(taskDef.StaticContext))
        {
            evalAgents.Add(new AgentDefinitionDto
            {
                Name = "Evaluator",
                Phase = AgentPhase.Evaluate,
                PromptTemplate = taskDef.StaticContext
            });
        }

        // Fetch previous findings for context
        var prevFindings = await _localFileWriter.ReadHeadFindingsAsync(cid);
        // The same feedback goes to every evaluator and later to VerdictAggregator.
        var feedback = await _localFileWriter.ReadFeedbackAsync(cid);

        // Build additional references from the doc index — evidence
        // documents (contracts, SLAs, policy files) that apply to this control.
        var docIndexManifest = await _localFileWriter.ReadDocIndexManifestAsync() ?? new DocIndexManifest();

        // The user-declared evidence entries, keyed by absolute path: single files,
        // folders, and entries declared triage-only.
        var manualByPath = new Dictionary<string, (List<string> Controls, bool AppliesToAll)>(StringComparer.OrdinalIgnoreCase);
        var manualFolders = new List<(HashSet<string> Paths, List<string> Controls, bool AppliesToAll)>();
        var triageOnlyPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var triageOnlyDocKeys = new HashSet<string>(StringComparer.Ordinal);

        // An entry tied to no control, and not applying to all, takes no part in matching. Among
        // those, triage-only entries without evidence kinds are collected so that the index's own
        // suggestions for those files are suppressed.
        foreach (var doc in evidenceDocuments)
        {
            var entryControls = doc.Controls ?? new List<string>();
            if (!doc.AppliesToAll && entryControls.Count == 0)
            {
                if (doc.TriageOnly && (doc.EvidenceKinds?.Count ?? 0) == 0)
                {
                    if (doc.IsFolder)
                    {
                        foreach (var derivedPath in _localFileWriter.ResolveAdditionalDocumentPaths(doc, projectRootPath))
                        {
                            triageOnlyPaths.Add(Path.GetFullPath(derivedPath));
                            triageOnlyDocKeys.Add(_localFileWriter.GetDocKey(derivedPath, projectRootPath));
                        }
                    }
                    else
                    {
                        var resolved = _localFileWriter.ResolveAdditionalDocumentPath(doc.File, projectRootPath);
                        if (resolved is not null) triageOnlyPaths.Add(Path.GetFullPath(resolved));
                        triageOnlyDocKeys.Add(_localFileWriter.GetDocKey(doc.File, projectRootPath));
                    }
                }
                continue;
            }

            // A single file that resolves is keyed by its full path, and a later entry for the
            // same path replaces the earlier one. Otherwise the entry is expanded through
            // ResolveAdditionalDocumentPaths and kept as a folder group if it yields any paths.
            var singleResolved = doc.IsFolder ? null : _localFileWriter.ResolveAdditionalDocumentPath(doc.File, projectRootPath);
            if (singleResolved is not null)
            {
                manualByPath[Path.GetFullPath(singleResolved)] = (entryControls, doc.AppliesToAll);
            }
            else
            {
                var folderPaths = new HashSet<string>(
                    _localFileWriter.ResolveAdditionalDocumentPaths(doc, projectRootPath).Select(Path.GetFullPath),
                    StringComparer.OrdinalIgnoreCase);
                if (folderPaths.Count > 0)
                {
                    manualFolders.Add((folderPaths, entryControls, doc.AppliesToAll));
                }
            }
        }

        // Control ids in declarations are matched to this control ignoring case.
        bool ControlMatches(IEnumerable<string> controls) =>
            controls.Any(c => string.Equals(c, cid, StringComparison.OrdinalIgnoreCase));

        // Resolves which controls a doc-index entry applies to: a declared file entry
        // first, then a declared folder, then triage-only, then the entry's own
        // suggestion.
        (List<string> Controls, bool AppliesToAll) FallbackSuggestion(DocIndexEntry e)
        {
            // Order of precedence: an exact declared file, then the first declared folder
            // containing the path, then a triage-only match (which applies to nothing), and
            // finally the index's own suggestion.
            var resolvedKey = e.ResolvedPath is not null ? Path.GetFullPath(e.ResolvedPath) : null;
            if (resolvedKey is not null && manualByPath.TryGetValue(resolvedKey, out var manual)) return manual;
            if (resolvedKey is not null)
            {
                foreach (var folder in manualFolders)
                {
                    if (folder.Paths.Contains(resolvedKey)) return (folder.Controls, folder.AppliesToAll);
                }
            }
            if ((resolvedKey is not null && triageOnlyPaths.Contains(resolvedKey))
                || (e.DocKey is not null && triageOnlyDocKeys.Contains(e.DocKey))) return (new List<string>(), false);
            return (e.SuggestedControls ?? new List<string>(), e.SuggestedAppliesToAll);
        }

        var sb = new StringBuilder();
        // Folder entries in the index are never listed themselves. Only file entries are.
        foreach (var entry in docIndexManifest.Documents.Where(d => !d.IsFolder))
        {
            var (fileControls, fileAppliesToAll) = FallbackSuggestion(entry);
            // An entry is listed only if it applies to all controls or names this control.
            if (!fileAppliesToAll && !ControlMatches(fileControls)) continue;

            var name = Path.GetFileName(entry.File);
            // Non-indexed files are still listed, with a status tag, so an evaluator sees that the
            // document exists but has no readable summary.
            if (entry.Status != "Indexed")
            {
                var reason = entry.Status switch
                {
                    "Unsupported" => "UNSUPPORTED TYPE",
                    "NoText" => "NO EXTRACTABLE TEXT — index with a Claude CLI model",
                    "Unavailable" => "FILE UNAVAILABLE",
                    _ => "NOT INDEXED — run Docs Indexing"
                };
                sb.AppendLine($"- **{name}**: `[{reason}]`");
            }
            else if (fileAppliesToAll)
            {
                // General documents get only the one-line synopsis. Documents tied to this control
                // get their full summary below.
                sb.AppendLine($"- **{name}** (general documentation): {entry.Synopsis}");
            }
            else
            {
                // Falls back to the synopsis, then to "", when the stored summary cannot be read.
                var body = await _localFileWriter.ReadDocIndexAsync(entry.DocKey);
                sb.AppendLine($"- **{name}** — document summary:");
                sb.AppendLine(IndentQuote(body ?? entry.Synopsis ?? ""));
            }
        }

        // Declared documents the index has no entry for yet.
        var indexedResolvedPaths = new HashSet<string>(docIndexManifest.Documents
            .Where(d => d.ResolvedPath is not null)
            .Select(d => Path.GetFullPath(d.ResolvedPath!)), StringComparer.OrdinalIgnoreCase);
        // Only declared single files are checked here. Declared folders that the index lacks are
        // not listed.
        foreach (var (path, (fileControls, fileAppliesToAll)) in manualByPath)
        {
            if (indexedResolvedPaths.Contains(path)) continue;
            if (!fileAppliesToAll && !ControlMatches(fileControls)) continue;
            sb.AppendLine($"- **{Path.GetFileName(path)}**: `[NOT INDEXED — run Docs Indexing]`");
        }

        var additionalReferences = sb.ToString();

        // One record per evaluator attempt: the wikis it declared against the wikis it
        // was actually handed.
        var groundingRecords = new List<EvaluatorGroundingRecord>();

        // 4. Run Evaluations through Agents (All in Parallel)
        var findingsTasks = evalAgents.Select(async subAgent =>
        {
            // The wait sits outside the try, so a wait cancelled by ct never reaches the finally's
            // Release.
            await agentSemaphore.WaitAsync(ct);

            // The cost of this agent's discarded attempts.
            var wastedUsage = AgentUsage.Empty;

            // Whether the returned result's usage has reached pendingUsage.
            var resultRecorded = false;

            try
            {
                // The callback runs for each failed attempt. Only an AgentResponseException
                // carries usage, and that usage is added to wastedUsage.
                var result = await RetryPolicy.ExecuteAsync(
                    async () =>
                    {
                        // A new agent instance per attempt.
                        var evalAgent = new ControlEvaluatorAgent(client);
                        // Per-agent wiki filter: an agent that declares its wikis gets only
                        // those; otherwise it gets the control's declared wikis.
                        var agentWikiIds = subAgent.WikiDependencies;
                        Dictionary<string, string> dependentWikis;
                        // A declared list, even an empty one, overrides the control's own wiki
                        // list. An empty list gives the agent no wikis.
                        if (agentWikiIds is not null)
                        {
                            var filter = agentWikiIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
                            dependentWikis = resolvedWikis
                                .Where(kvp => filter.Contains(kvp.Key))
                                .ToDictionary(k => k.Key, v => v.Value);
                            OrchestratorLogs.WikiFilterApplied(
                                _logger,
                                control.ControlIdentifier,
                                subAgent.Id,
                                dependentWikis.Count,
                                resolvedWikis.Count,
                                string.Join(", ", dependentWikis.Keys));
                        }
                        else
                        {
                            // Without its own declaration, the agent gets only the wikis the
                            // control declares. The match is case-sensitive, unlike the per-agent
                            // filter above.
                            dependentWikis = resolvedWikis
                                .Where(kvp => taskDef.WikiDependencies?.Contains(kvp.Key) ?? false)
                                .ToDictionary(k => k.Key, v => v.Value);
                            OrchestratorLogs.WikiFilterFallbackToAll(
                                _logger,
                                control.ControlIdentifier,
                                subAgent.Id,
                                dependentWikis.Count);
                        }

                        var declaredWikiIds = agentWikiIds ?? taskDef.WikiDependencies ?? new List<string>();
                        // Agents run in parallel, so the list is locked. One record is added per
                        // attempt, so a retried agent contributes several records.
                        lock (groundingRecords)
                        {
                            groundingRecords.Add(new EvaluatorGroundingRecord
                            {
                                ControlId = control.ControlIdentifier ?? UnknownValue,
                                EvaluatorId = subAgent.Id ?? UnknownValue,
                                DeclaredWikiIds = declaredWikiIds.ToList(),
                                ResolvedWikiIds = dependentWikis.Keys.ToList(),
                                Outcome = EvaluatorGroundingRecord.Derive(
                                    declaredWikiIds.Count,
                                    dependentWikis.Count,
                                    taskDef.WikiDependencies?.Count ?? 0)
                            });
                        }

                        // Previous findings are narrowed to the ones this agent generated.
                        var agentPrevFindings = prevFindings;
                        // Narrowing by id prefix ignores case. The narrowed copy carries only
                        // identity, version, score and the filtered findings.
                        if (agentPrevFindings?.Findings?.Any() == true && !string.IsNullOrWhiteSpace(subAgent.IdGenerationPrefix))
                        {
                            var agentPrefix = subAgent.IdGenerationPrefix;
                            var filteredPrev = agentPrevFindings.Findings.Where(f => f.Id.StartsWith(agentPrefix, StringComparison.OrdinalIgnoreCase)).ToList();
                            OrchestratorLogs.FindingsFilterApplied(_logger, control.ControlIdentifier, subAgent.Id, filteredPrev.Count, agentPrevFindings.Findings.Count, agentPrefix);
                            agentPrevFindings = new ControlFindingsFile
                            {
                                ControlId = agentPrevFindings.ControlId,
                                RunId = agentPrevFindings.RunId,
                                ControlVersion = agentPrevFindings.ControlVersion,
                                GeneratedAt = agentPrevFindings.GeneratedAt,
                                Score = agentPrevFindings.Score,
                                Findings = filteredPrev
                            };
                        }

                        return await evalAgent.EvaluateAsync(subAgent, dependentWikis, _config.Analysis.Depth, projectRootPath, _config.Project.DataDirectory, agentPrevFindings, feedback, additionalReferences, _config.Analysis.CompressWikiContext, ct, _scopeGivenText);
                    },
                    _config.Analysis.RetryCount,
                    _config.Analysis.RetryDelayMs,
                    ex =>
                    {
                        if (ex is AgentResponseException failedAttempt)
                        {
                            wastedUsage = wastedUsage.Plus(failedAttempt.Usage);
                        }
                    });

                // Charge the agent for its discarded attempts too.
                AddWastedUsage(result, wastedUsage);

                // Recorded before the result files are written, so a write failure below still
                // leaves the usage charged, and the catch does not add wastedUsage again.
                pendingUsage.Add(FindingUsage(result));
                resultRecorded = true;

                // Save Agent output
                await _localFileWriter.WriteAgentResultAsync(runId, control.ControlIdentifier + "-" + subAgent.Id, result);
                // Also save full exchange context
                await _localFileWriter.WriteLlmExchangeAsync(runId, control.ControlIdentifier + "-" + subAgent.Id, result.PromptReceived ?? "", result.RawResponse, result.DidError, false);

                return result;
            }
            catch
            {
                // The cost of the attempts that ran is still recorded.
                if (!resultRecorded)
                {
                    // Added only when the result's usage was not recorded, so discarded attempts
                    // are charged once.
                    pendingUsage.Add(wastedUsage);
                }
                // A rethrown failure faults Task.WhenAll, so one failing evaluator fails the whole
                // control and the worker marks it Error.
                throw;
            }
            finally
            {
                // Released on every path after a successful wait, letting the next waiting agent
                // of this control start.
                agentSemaphore.Release();
            }
        }).ToList();

        // Awaits every evaluator and, if any failed, rethrows the first failure. Results keep the
        // order of evalAgents.
        var allFindings = new List<SubAgentFinding>(await Task.WhenAll(findingsTasks));

        // 4.5. Generate the human-facing findings summary via the control's
        // declared Summarize agent, from the evaluators' findings.
        if (taskDef.SummarizeMode == SummarizeMode.Agent)
        {
            // Only the first Summarize-phase agent runs. SummarizeMode Agent with no such agent
            // produces no summary and no log.
            var summarizeAgentDef = taskDef.SubAgents
                ?.FirstOrDefault(a => a.Phase == AgentPhase.Summarize);
            if (summarizeAgentDef is not null)
            {
                _logger.LogExecutorInfo("  -> Summarizing report for {ControlId} (Agent mode)...",
                    control.ControlIdentifier ?? UnknownValue);
                var summarizer = new SummarizeAgent(client);

                // The cost of discarded summarize attempts.
                var summarizeWastedUsage = AgentUsage.Empty;
                SubAgentFinding summaryFinding;
                try
                {
                    // The summarizer receives a copy of the evaluators' findings, so adding the
                    // summary below does not change its input.
                    summaryFinding = await RetryPolicy.ExecuteAsync(
                        async () => await summarizer.SummarizeAsync(
                            summarizeAgentDef,
                            allFindings.ToList(),
                            projectRootPath,
                            _config.Analysis.CompressWikiContext,
                            ct),
                        _config.Analysis.RetryCount,
                        _config.Analysis.RetryDelayMs,
                        ex =>
                        {
                            if (ex is AgentResponseException failedAttempt)
                            {
                                summarizeWastedUsage = summarizeWastedUsage.Plus(failedAttempt.Usage);
                            }
                        });
                }
                catch
                {
                    // A failed summarize task is still spend.
                    pendingUsage.Add(summarizeWastedUsage);
                    // The summarize failure propagates and fails the control after its evaluators'
                    // usage has already been added.
                    throw;
                }
                // The summary is charged for its discarded attempts, the same as the evaluators
                // are.
                AddWastedUsage(summaryFinding, summarizeWastedUsage);
                pendingUsage.Add(FindingUsage(summaryFinding));

                await _localFileWriter.WriteAgentResultAsync(runId, (control.ControlIdentifier ?? UnknownValue) + "-" + summarizeAgentDef.Id, summaryFinding);
                await _localFileWriter.WriteLlmExchangeAsync(runId, (control.ControlIdentifier ?? UnknownValue) + "-" + summarizeAgentDef.Id, summaryFinding.PromptReceived ?? "", summaryFinding.RawResponse, summaryFinding.DidError, false);

                // The summary finding joins allFindings, so aggregation and objective
                // reconciliation see it along with the evaluators' results.
                allFindings.Add(summaryFinding);
            }
        }
        else
        {
            _logger.LogExecutorInfo(
                "  -> Generating static report for {ControlId}...",
                control.ControlIdentifier ?? UnknownValue);
        }

        // Compute Aggregated Verdict dynamically based on all returned findings.
        var verdict = VerdictAggregator.Aggregate(allFindings, feedback);

        // 5. Save Results
        // The objective record is reconciled before the report is written, because it
        // can change the outcome and the narrative.
        var objectives = ObjectiveReconciler.Reconcile(
            evalAgents,
            allFindings,
            projectRootPath,
            _scopeGivenText is not null);

        // How many objectives dispute the recorded scope determination.
        verdict.ScopeDisputeCount = _scopeGivenText is null
            ? 0
            : objectives.Count(o => o.Scope?.RecordedScopeRelation == RecordedScopeRelation.Disputes);
        // With no objectives at all, the objective outcome is not applied and the evaluators'
        // verdict stands.
        if (objectives.Count > 0)
        {
            // The rate compares the objectives the analysis reported with those it was assigned.
            // Host-synthesized ones count as not reported.
            var complianceRate = ObjectiveReconciler.ComplianceRate(objectives);
            _logger.LogExecutorInfo(
                "  -> Objective contract for {ControlId} on {Provider}: {Reported}/{Assigned} reported ({Rate:P0}).",
                control.ControlIdentifier ?? UnknownValue,
                analysisModelConfig.Provider,
                objectives.Count(o => !o.SynthesizedByHost),
                objectives.Count,
                complianceRate);
            ApplyObjectiveOutcome(
                verdict,
                objectives,
                control.ControlIdentifier ?? UnknownValue);
        }

        // Runs after the objective outcome, so rollup findings are checked too. They link only to
        // reconciled objectives, so they keep their link.
        ScrubUnassignedObjectiveLinks(verdict.Findings, objectives);

        // Classify each finding's evidence and whether the finding's own declaration
        // contradicted it.
        foreach (var finding in verdict.Findings ?? new List<FindingItemDto>())
        {
            // The finding's declared class is passed in, and classification returns the current
            // class together with the declared one.
            var (current, declared) = FindingTaxonomy.Classify(
                finding,
                projectRootPath,
                finding.EvidenceClass);
            finding.EvidenceClass = current;
            finding.EvidenceClassDeclared = declared;
        }

        verdict.EvidenceFiles = ControlEvidenceFiles.From(
            verdict.Findings, objectives, projectRootPath, _config.Project.DataDirectory);

        // Object initializer assignments run in order, so NarrativeIsHostAuthored reads the flag
        // after GuardPersistedNarrative may have set it.
        var findingsFile = new ControlFindingsFile
        {
            ControlId = control.ControlIdentifier ?? UnknownValue,
            RunId = runId,
            ControlVersion = control.Version ?? "",
            GeneratedAt = DateTimeOffset.UtcNow,
            SchemaVersion = 5,
            ScopeGiven = _scopeGivenText is not null,
            ScopeFingerprint = _scopeFingerprint,
            Objectives = objectives,
            ObjectiveAssignmentAvailable =
                evalAgents.Any(a => (a.Objectives?.Count ?? 0) > 0),
            Score = verdict.Score,
            Model = analysisModelConfig.Provider + "/" + analysisModelConfig.ModelId,
            GitCommit = gitCommit,
            GitBranch = gitBranch,
            SourceDigest = _runSourceDigest,
            Findings = verdict.Findings ?? new List<FindingItemDto>(),
            GateOutcome = verdict.GateOutcome,
            GateReason = verdict.GateReason,
            MarkdownReport = GuardPersistedNarrative(verdict, control.ControlIdentifier ?? UnknownValue),
            NarrativeIsHostAuthored = verdict.NarrativeIsHostAuthored,
            Grounding = groundingRecords.Count > 0 ? groundingRecords : null
        };

        // HEAD is the latest state; the snapshot preserves this run.
        await _localFileWriter.WriteHeadFindingsAsync(control.ControlIdentifier ?? UnknownValue, findingsFile);
        // The HEAD and run snapshot files hold the same content. A later run can overwrite HEAD,
        // but not this run's snapshot.
        await _localFileWriter.WriteRunFindingsSnapshotAsync(runId, control.ControlIdentifier ?? UnknownValue, findingsFile);

        _logger.LogExecutorInfo("  -> Finished Control: {ControlId}", control.ControlIdentifier ?? UnknownValue);
        return verdict;
    }

    /// <summary>
    /// Counts the distinct root causes across the HEAD findings files. Null when
    /// there is nothing to count or the folder cannot be read.
    /// </summary>
    private int? TryCountDistinctRootCauses()
    {
        try
        {
            // A missing folder gives null, not zero.
            var findingsFolder = _localFileWriter.FindingsFolder;
            if (!Directory.Exists(findingsFolder))
            {
                return null;
            }

            var files = new List<ControlFindingsFile>();
            foreach (var path in Directory.GetFiles(findingsFolder, "*.json"))
            {
                try
                {
                    // Property names are matched ignoring case. A file that deserializes to null
                    // is skipped the same as an unreadable one.
                    var file = JsonSerializer.Deserialize<ControlFindingsFile>(File.ReadAllText(path), RootCauseJsonOptions);
                    if (file is not null)
                    {
                        files.Add(file);
                    }
                }
                catch
                {
                    // An unreadable findings file is left out of the count.
                }
            }

            // Zero readable files gives null. Otherwise the result is the number of consolidated
            // root causes across all files.
            return files.Count != 0 ? RootCauseConsolidator.Consolidate(files).Count : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies <see cref="ResumePollIntervalOverride"/> to enabled resume options.
    /// </summary>
    private UsageLimitResumeOptions WithResumePollOverride(UsageLimitResumeOptions options)
    {
        // The override applies only when waiting is enabled. It replaces the poll interval and
        // keeps MaxWait.
        if (ResumePollIntervalOverride is { } interval && options.Enabled)
        {
            return new UsageLimitResumeOptions
            {
                Enabled = true,
                PollInterval = interval,
                MaxWait = options.MaxWait
            };
        }

        return options;
    }

    /// <summary>
    /// The reader and the writer both build the path from this name inside the run's folder.
    /// </summary>
    internal const string PolicySnapshotFileName = "policy-snapshot.json";

    /// <summary>
    /// Indented, with null properties left out. The written text is also what the digest is
    /// computed over.
    /// </summary>
    private static readonly JsonSerializerOptions PolicySnapshotJsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Used only for counting root causes, reading findings files with property names matched
    /// ignoring case.
    /// </summary>
    private static readonly JsonSerializerOptions RootCauseJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>True for a provenance value worth comparing: present and not
    /// <c>unknown</c>.</summary>
    internal static bool IsKnownValue(string? v) =>
        !string.IsNullOrWhiteSpace(v)
        && !string.Equals(v, UnknownValue, StringComparison.OrdinalIgnoreCase);

    /// <summary>Blockquote-prefixes every line of a document, so its own Markdown
    /// structure cannot merge with the surrounding listing.</summary>
    internal static string IndentQuote(string s)
    {
        // Example: "a\nb" becomes "  > a\n  > b". Null or surrounding whitespace is trimmed first,
        // and a "\r" before each line break is kept in place.
        return "  > " + (s ?? "").Trim().Replace("\n", "\n  > ");
    }
}
