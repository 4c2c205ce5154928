using System.Text.Json;
using Calsatix.Nori.Cli.Core.Agents;
using Calsatix.Nori.Cli.Core.Classification;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Drives the classification attunement channel
/// (<c>docs/intent/cli_classification.md</c>), deliberately separated from
/// <see cref="IncidentChatOrchestrator"/> per invariant 10: it reuses only the
/// per-message seam (<see cref="IChatClientFactory"/>). Each call performs
/// exactly ONE turn — a single provider round-trip — writes one NDJSON record
/// carrying a <see cref="ClassificationTurnKind.Question"/> or
/// <see cref="ClassificationTurnKind.Proposal"/> to stdout, and persists the
/// updated session before returning. The browser re-invokes the CLI once per
/// transcript message. The understanding view is <b>write-only</b> (invariant 18):
/// nothing here reads it back into any classification or capture path.
/// </summary>
public class ClassificationOrchestrator
{
    /// <summary>
    /// Written into every persisted session.
    /// </summary>
    public const int ClassificationSessionSchemaVersion = 1;
    public const string Channel = "classifier";

    /// <summary>
    /// Copied into Claude AllowedTools and DisallowedTools by ApplyReadOnlyBound.
    /// </summary>
    private static readonly IReadOnlyList<string> ReadOnlyTools = new[] { "Read", "Glob", "Grep" };
    private static readonly IReadOnlyList<string> BlockedTools =
        new[] { "Bash", "Write", "Edit", "NotebookEdit", "WebFetch", "WebSearch", "Task" };
    /// <summary>
    /// Camel case applies to nested objects such as the proposal; the anonymous envelope's names
    /// are already lower case.
    /// </summary>
    private static readonly JsonSerializerOptions TurnJson = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly ExecutorConfig _config;
    private readonly INoriApiClient _api;
    private readonly IChatClientFactory _chatClientFactory;
    private readonly Microsoft.Extensions.Logging.ILogger<ClassificationOrchestrator> _logger;

    public ClassificationOrchestrator(
        ExecutorConfig config,
        INoriApiClient api,
        IChatClientFactory chatClientFactory,
        Microsoft.Extensions.Logging.ILogger<ClassificationOrchestrator> logger)
    {
        _config = config;
        _api = api;
        _chatClientFactory = chatClientFactory;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task RunAsync(ClassifyExecutionScope scope, CancellationToken cancellationToken = default)
    {
        var policyId = _config.Project.PolicyId;

        // A null response and a null DecisionPathKnowledge both end the turn with the exception
        // below.
        string? definitionText = (await _api.ClassificationAsync(policyId, cancellationToken))?.DecisionPathKnowledge;
        if (definitionText is null)
        {
            // Triage without a classification definition makes no sense — fail
            // loudly rather than prompt with an empty taxonomy.
            throw new InvalidOperationException($"Policy {policyId} exposes no classification definition; triage is not available.");
        }

        var summaries = LoadAttachedSummaries(scope.AttachedDocKeys);
        var prompt = ClassificationAgent.ComposePrompt(definitionText, scope.Transcript, summaries);

        // Route classification through the ONE bounded read-only provider
        // construction the definition refiner uses — reuse the IChatClientFactory
        // seam rather than constructing a provider client or hand-rolling a
        // server-side completer (invariants 2 and 10).
        var model = BuildBoundedReadOnlyModel();
        var chatClient = _chatClientFactory.CreateClient(model, ResolveRootDirectory());
        // A non-positive configured timeout falls back to 1200 s.
        var turnTimeoutSeconds = model.TimeoutSeconds > 0 ? model.TimeoutSeconds : 1200;
        // Either caller cancellation or the timeout cancels the call, and the exception propagates
        // before anything is persisted or emitted.
        using var turnTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        turnTimeout.CancelAfter(TimeSpan.FromSeconds(turnTimeoutSeconds));

        var response = await chatClient.GetResponseAsync(
            new[] { new ChatMessage(ChatRole.User, prompt) }, cancellationToken: turnTimeout.Token);
        // A null response text is parsed as empty.
        var turn = ClassificationAgent.ParseTurn(response.Text ?? string.Empty);

        // Resolved for every turn; for a turn with no proposal all three fields are null.
        var resolution = ResolveProposalTags(policyId, turn.Proposal);

        // The scope transcript is copied rather than mutated, and the assistant reply is appended.
        var transcript = new List<ClassificationChatMessage>(scope.Transcript)
        {
            new() { Role = "assistant", Content = turn.Message }
        };

        // A missing SessionId gets a fresh one. Nothing is copied from an earlier session, so a
        // Question turn persists without any earlier proposal.
        var session = new ClassificationSession
        {
            SchemaVersion = ClassificationSessionSchemaVersion,
            SessionId = scope.SessionId ?? Guid.NewGuid().ToString("N"),
            PolicyId = policyId,
            Transcript = transcript,
            UpdatedUtc = DateTime.UtcNow.ToString("O"),
        };

        if (turn.Kind == ClassificationTurnKind.Proposal && turn.Proposal is not null)
        {
            session.LatestProposal = turn.Proposal;
            session.LatestProposalUtc = DateTime.UtcNow.ToString("O");
            session.LatestResolvedTags = resolution.Tags;
            session.LatestResolveError = resolution.Error;
            session.LatestProposalDefinitionVersion = resolution.DefinitionVersion;
        }

        // Persisting before emitting means a failed write produces no stdout record, so the
        // browser never sees an unsaved turn.
        PersistSession(session);

        EmitTurn(turn, resolution);
        _logger.TriageTurnCompleted(turn.Kind);
    }

    private void EmitTurn(ClassificationTurnResult result, ProposalResolution resolution)
    {
        var line = JsonSerializer.Serialize(new
        {
            channel = Channel,
            type = "turn",
            kind = result.Kind.ToString(),
            message = result.Message,
            proposal = result.Proposal,
            resolvedTags = resolution.Tags,
            resolveError = resolution.Error,
            definitionVersion = resolution.DefinitionVersion,
        }, TurnJson);
        // One serialized line per turn; the serializer escapes newlines inside message text.
        Console.Out.WriteLine(line);
    }

    /// <summary>
    /// Resolves the symbolic proposal to applicability tags through the SHARED
    /// <see cref="ICliClassificationDefinition"/> — the same resolver capture's
    /// <c>--describe</c> path runs (invariant 16). Unknown symbols are a hard
    /// error, never a silent default. A missing local resolver (no compatible
    /// CLI definition for the policy) is surfaced the same non-throwing way as
    /// unknown symbols — the loop would otherwise break on an unregistered
    /// policy; the server re-validates against the canonical definition at
    /// commit regardless.
    /// </summary>
    private ProposalResolution ResolveProposalTags(Guid policyId, ClassificationProposal? proposal)
    {
        if (proposal is null)
        {
            return new ProposalResolution(null, null, null);
        }

        if (!CliClassificationRegistry.TryGet(policyId, out var resolver))
        {
            // No definition version is reported because no resolver exists.
            return new ProposalResolution(null, $"Policy {policyId} has no local classification resolver.", null);
        }

        try
        {
            // Unknown outcome or role names, and unknown trigger ids from ResolveTags, all arrive
            // as ArgumentException below.
            var outcome = ParseFlagsStrict<CliRiskOutcome>(proposal.Outcomes, resolver.KnownOutcomes, "outcome");
            var role = ParseFlagsStrict<CliOperatorRole>(proposal.Roles, resolver.KnownRoles, "role");

            // Trigger ids are normalised the same way as Canonicalize: blanks dropped, then
            // trimmed and de-duplicated ordinally.
            var triggers = (proposal.Triggers ?? new List<string>())
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var tags = resolver.ResolveTags(outcome, role, triggers);
            return new ProposalResolution(tags.ToList(), null, resolver.DefinitionVersion);
        }
        catch (ArgumentException ex)
        {
            _logger.ApplicabilityTagsUnresolved(ex.Message);
            // Here the resolver was found, so its version accompanies the error.
            return new ProposalResolution(null, ex.Message, resolver.DefinitionVersion);
        }
    }

    /// <summary>
    /// Strict flag parser: every name is validated against the vocabulary and
    /// OR-composed. A model-authored proposal must not silently drop an unknown
    /// name, since that would resolve to under-escalated tags with no visible
    /// error. Empty list → None, matching the empty-manifest-list convention.
    /// </summary>
    internal static T ParseFlagsStrict<T>(IEnumerable<string>? names, IReadOnlyList<string> vocabulary, string kind)
        where T : struct, Enum
    {
        // A long holds any enum underlying type, and duplicates are harmless under |.
        long bits = 0;
        foreach (var raw in names ?? Enumerable.Empty<string>())
        {
            // Blank names are skipped, so ["", " "] parses to None.
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            var trimmed = raw.Trim();
            // Checking the vocabulary first matters because Enum.Parse alone would also accept
            // numeric strings or comma lists. For example, ["HighRisk", "Transparency"] gives 4 |
            // 16 = 20.
            if (!vocabulary.Contains(trimmed, StringComparer.Ordinal))
                throw new ArgumentException($"Unrecognised {kind} '{trimmed}'. Known: {string.Join(", ", vocabulary)}.");

            bits |= Convert.ToInt64(Enum.Parse<T>(trimmed));
        }
        return (T)Enum.ToObject(typeof(T), bits);
    }

    /// <summary>
    /// Forces the resolved analysis model into the declared bounded read-only
    /// mode (<c>cli_classification.md</c> read-only guarantee), layering on top
    /// of the user's chosen provider/model and preserving its timeout.
    /// </summary>
    private ModelConfig BuildBoundedReadOnlyModel()
    {
        var bounded = _config.GetAnalysisModel();
        ApplyReadOnlyBound(bounded);
        return bounded;
    }

    /// <summary>
    /// Applies the provider's own read-only controls to <paramref name="model"/>:
    /// <list type="bullet">
    ///   <item><c>claude</c>: AllowedTools = Read/Glob/Grep, the mutating tool names in
    ///         DisallowedTools, permission mode <c>default</c> and output format
    ///         <c>json</c>.</item>
    ///   <item><c>openai</c>: a fresh Codex configuration with the <c>read-only</c>
    ///         sandbox.</item>
    ///   <item><c>antigravity</c>: a fresh default configuration, carrying over no
    ///         configured surface.</item>
    ///   <item><c>cursor</c>: a fresh configuration in <c>ask</c> (read-only) mode.</item>
    ///   <item><c>none</c> and any unlisted provider: nothing to bound.</item>
    /// </list>
    /// </summary>
    internal static void ApplyReadOnlyBound(ModelConfig model)
    {
        // The provider is matched case-insensitively, and a null provider gets no bound.
        switch ((model.Provider ?? string.Empty).ToLowerInvariant())
        {
            case "claude":
            {
                // Existing Claude settings survive; only these four fields are overwritten.
                model.Claude ??= new ClaudeCliConfig();
                // Copied so the config never shares the static tool lists.
                model.Claude.AllowedTools = [.. ReadOnlyTools];
                model.Claude.DisallowedTools = [.. BlockedTools];
                model.Claude.PermissionMode = "default";
                model.Claude.OutputFormat = "json";
                break;
            }

            case "openai":
                // Replaced wholesale, which discards any configured Codex settings.
                model.Codex = new CodexCliConfig { Sandbox = "read-only" };
                break;

            case "antigravity":
                model.Antigravity = new AntigravityCliConfig();
                break;

            case "cursor":
                model.Cursor = new CursorCliConfig { Mode = "ask" };
                break;
        }
    }

    private string ResolveRootDirectory()
    {
        var rootDirectory = _config.Project.RootDirectory;
        // A relative path resolves against the process working directory.
        return Path.IsPathRooted(rootDirectory) ? rootDirectory : Path.GetFullPath(rootDirectory, Environment.CurrentDirectory);
    }

    private string DataDirectory()
    {
        var dataDirectory = _config.Project.DataDirectory;
        return Path.IsPathRooted(dataDirectory) ? dataDirectory : Path.GetFullPath(dataDirectory, Environment.CurrentDirectory);
    }

    /// <summary>
    /// Loads the per-document summaries for attached documents from the governed
    /// document index — the CLI's own index seam (<c>wiki-file/manifest.json</c>)
    /// rather than server wiki retrieval. The summaries are consumed here only as
    /// read-only context — never used to compute a tag set (invariant 19 /
    /// <c>cli_classification.md</c> trust boundary).
    /// </summary>
    internal IReadOnlyList<string> LoadAttachedSummaries(IReadOnlyList<string> docKeys)
    {
        var summaries = new List<string>();
        // With no keys attached, no file is touched.
        if (docKeys.Count == 0)
        {
            return summaries;
        }

        var indexDirectory = Path.Combine(DataDirectory(), "wiki-file");
        var manifestPath = Path.Combine(indexDirectory, "manifest.json");
        if (!File.Exists(manifestPath))
        {
            // A missing manifest yields no summaries and logs nothing.
            return summaries;
        }

        DocIndexManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<DocIndexManifest>(
                File.ReadAllText(manifestPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable index degrades to no document context — the
            // chat turn still runs against the definition alone.
            _logger.DocumentIndexManifestUnreadable(exception, manifestPath);
            return summaries;
        }

        var attached = new HashSet<string>(docKeys, StringComparer.Ordinal);
        var rootFullPath = Path.GetFullPath(indexDirectory);
        // The trailing separator stops a sibling directory sharing the name prefix from passing
        // the ordinal prefix checks.
        var rootWithSep = rootFullPath + Path.DirectorySeparatorChar;

        foreach (var document in manifest?.Documents ?? new List<DocIndexEntry>())
        {
            // Entries with no DocKey, an unattached key or no IndexFile are skipped.
            if (document.DocKey is null || !attached.Contains(document.DocKey) || String.IsNullOrEmpty(document.IndexFile))
            {
                continue;
            }

            // Only Indexed entries are admitted; entries in other states carry
            // no governed summary yet.
            if (document.Status is not null && document.Status != "Indexed")
            {
                // Only a non-null Status other than "Indexed" is skipped here; an entry without a
                // Status is admitted.
                continue;
            }

            try
            {
                var candidate = Path.GetFullPath(Path.Combine(indexDirectory, document.IndexFile));
                if (!candidate.StartsWith(rootWithSep, StringComparison.Ordinal))
                {
                    _logger.DocumentIndexEntryResolvesOutside(document.DocKey);
                    continue; // traversal attempt — never read it
                }

                if (!File.Exists(candidate))
                {
                    continue;
                }

                // Follow the link to the real target and re-check it — a
                // symlinked index file must not read content outside the root.
                var resolved = File.ResolveLinkTarget(candidate, returnFinalTarget: true)?.FullName;
                // ResolveLinkTarget returns null for a non-link, which has already passed the
                // prefix check above.
                if (resolved is not null && !resolved.StartsWith(rootWithSep, StringComparison.Ordinal))
                {
                    _logger.DocumentIndexEntryLinksOutside(document.DocKey);
                    continue;
                }

                // Summaries follow manifest order, not the order of docKeys.
                summaries.Add(File.ReadAllText(candidate));
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // A failure skips only this entry; the remaining entries are still read.
                _logger.DocumentIndexEntrySummaryUnreadable(exception, document.DocKey);
            }
        }

        return summaries;
    }

    /// <summary>
    /// Atomic persist using a tmp + rename pattern — a crash mid-write leaves the
    /// prior session intact. The session file is never a governed artifact;
    /// the browser cannot persist to it directly, which is why the CLI owns it.
    /// </summary>
    private void PersistSession(ClassificationSession session)
    {
        var dataDirectory = DataDirectory();
        var sessionDirectory = Path.Combine(dataDirectory, "classification");
        Directory.CreateDirectory(sessionDirectory);

        var sessionPath = Path.Combine(sessionDirectory, "session.json");
        // A unique temp name keeps concurrent runs from writing the same temp file.
        var tempPath = Path.Combine(sessionDirectory, $"session.{Guid.NewGuid():N}.tmp");
        var json = JsonSerializer.Serialize(session, new JsonSerializerOptions { WriteIndented = true });
        try
        {
            File.WriteAllText(tempPath, json);
            // Overwrite replaces any existing session; the last writer wins.
            File.Move(tempPath, sessionPath, overwrite: true);
        }
        finally
        {
            // The temp file still exists only if the write or the move failed.
            if (File.Exists(tempPath))
            {
                // Cleanup errors are swallowed so they cannot replace the original exception.
                try { File.Delete(tempPath); } catch { }
            }
        }
    }

    /// <summary>
    /// Reads the persisted triage session, or <c>null</c> when none exists or the
    /// file is unreadable. Static and side-effect-free.
    /// </summary>
    public static ClassificationSession? ReadSession(string dataDirectory)
    {
        // Must match the path PersistSession writes.
        var sessionPath = Path.Combine(dataDirectory, "classification", "session.json");
        try
        {
            if (!File.Exists(sessionPath))
            {
                return null;
            }

            return JsonSerializer.Deserialize<ClassificationSession>(
                File.ReadAllText(sessionPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable file reads as no session; other exception types propagate.
            return null;
        }
    }

    /// <summary>
    /// Tags null with Error set marks a failed resolution; all three null means there was no
    /// proposal.
    /// </summary>
    private sealed record ProposalResolution(List<string>? Tags, string? Error, string? DefinitionVersion);
}

internal static partial class ClassificationOrchestratorLogs
{
    [LoggerMessage(Level = LogLevel.Information, Message = "Triage turn complete: {Kind}.")]
    public static partial void TriageTurnCompleted(this ILogger<ClassificationOrchestrator> logger, ClassificationTurnKind kind);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not resolve the proposal's applicability tags: {Reason}")]
    public static partial void ApplicabilityTagsUnresolved(this ILogger<ClassificationOrchestrator> logger, string reason);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not read the document index manifest at {Path}; continuing without attached summaries.")]
    public static partial void DocumentIndexManifestUnreadable(this ILogger<ClassificationOrchestrator> logger, Exception exception, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Ignoring document index entry {DocKey}: indexFile resolves outside the index directory.")]
    public static partial void DocumentIndexEntryResolvesOutside(this ILogger<ClassificationOrchestrator> logger, string docKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Ignoring document index entry {DocKey}: indexFile links outside the index directory.")]
    public static partial void DocumentIndexEntryLinksOutside(this ILogger<ClassificationOrchestrator> logger, string docKey);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Skipping document index entry {DocKey}: its summary could not be read.")]
    public static partial void DocumentIndexEntrySummaryUnreadable(this ILogger<ClassificationOrchestrator> logger, Exception exception, string docKey);
}
