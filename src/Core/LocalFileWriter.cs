using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Writes analysis results to local files for testing.
/// Structure is parallel to Storage blob container structure.
/// </summary>
public class LocalFileWriter : ILocalFileWriter
{
    private readonly ExecutorConfig _config;
    private readonly ILogger<LocalFileWriter> _logger;

    private const string RunFileName = "run.json";
    private const int MaxFolderFiles = 100;

    private static readonly JsonSerializerOptions CamelCaseRead = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private static readonly JsonSerializerOptions CamelCaseWrite = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public string RunsFolder => Path.Combine(_config.Project.DataDirectory, "runs");
    public string WikiRunsFolder => Path.Combine(_config.Project.DataDirectory, "wiki-runs");
    public string FindingsFolder => Path.Combine(_config.Project.DataDirectory, "findings");
    public string WikiFolder => Path.Combine(_config.Project.DataDirectory, "wiki");
    public string FeedbackFolder => Path.Combine(_config.Project.DataDirectory, "feedback");
    public string AdditionalFolder => Path.Combine(_config.Project.DataDirectory, "additional");
    public string AdditionalFilesFolder => Path.Combine(AdditionalFolder, "files");
    public string WikiFileFolder => Path.Combine(_config.Project.DataDirectory, "wiki-file");
    public string WikiFileRunsFolder => Path.Combine(_config.Project.DataDirectory, "wiki-file-runs");

    /// <summary>
    /// Each semaphore serialises one file family within this instance only. Other instances or
    /// processes are not coordinated.
    /// </summary>
    private readonly SemaphoreSlim _runJsonLock = new(1, 1);
    private readonly SemaphoreSlim _wikiRunJsonLock = new(1, 1);
    private readonly SemaphoreSlim _docIndexRunJsonLock = new(1, 1);
    private readonly SemaphoreSlim _manifestLock = new(1, 1);
    private readonly SemaphoreSlim _probeCacheLock = new(1, 1);

    public LocalFileWriter(ExecutorConfig config, ILogger<LocalFileWriter> logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Ensures all required folders exist.
    /// </summary>
    public void EnsureFolders()
    {
        // CreateDirectory is a no-op for existing folders, so this may run repeatedly.
        Directory.CreateDirectory(RunsFolder);
        Directory.CreateDirectory(WikiRunsFolder);
        Directory.CreateDirectory(FindingsFolder);
        Directory.CreateDirectory(WikiFolder);
        Directory.CreateDirectory(FeedbackFolder);
        Directory.CreateDirectory(AdditionalFolder);
        Directory.CreateDirectory(AdditionalFilesFolder);
        Directory.CreateDirectory(WikiFileFolder);
        Directory.CreateDirectory(WikiFileRunsFolder);
    }

    // ==================== Head Findings ====================

    /// <summary>
    /// Writes the head findings for a control. This is the canonical source of truth.
    /// </summary>
    public async Task WriteHeadFindingsAsync(string controlId, ControlFindingsFile findingsFile)
    {
        // This overwrites any earlier head file for the control. The camelCase naming must match
        // the reader below.
        string filePath = Path.Combine(FindingsFolder, $"{controlId}.json");
        string json = JsonSerializer.Serialize(findingsFile, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        await File.WriteAllTextAsync(filePath, json);
        LocalFileWriterLogs.HeadFindingsSaved(_logger, filePath);
    }

    /// <summary>
    /// Reads the head findings for a control.
    /// </summary>
    public async Task<ControlFindingsFile?> ReadHeadFindingsAsync(string controlId)
    {
        string filePath = Path.Combine(FindingsFolder, $"{controlId}.json");
        if (!File.Exists(filePath))
            return null;

        string json = await File.ReadAllTextAsync(filePath);
        // There is no catch here, so a malformed head file throws to the caller.
        return JsonSerializer.Deserialize<ControlFindingsFile>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    // ==================== Run-Scoped Findings Snapshot ====================

    /// <summary>
    /// Writes a run-scoped findings snapshot. This is the historical record of findings
    /// produced by a specific run, independent of head findings which get overwritten.
    /// </summary>
    public async Task WriteRunFindingsSnapshotAsync(string runId, string controlId, ControlFindingsFile findingsFile)
    {
        // Snapshots live under the run folder, so later head writes never touch them.
        string snapshotFolder = Path.Combine(RunsFolder, runId, "findings");
        Directory.CreateDirectory(snapshotFolder);
        string filePath = Path.Combine(snapshotFolder, $"{controlId}.json");

        string json = JsonSerializer.Serialize(findingsFile, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        await File.WriteAllTextAsync(filePath, json);
    }

    /// <summary>
    /// Reads a run-scoped findings snapshot. Returns null if no snapshot exists
    /// (e.g., for runs made before snapshots were introduced).
    /// </summary>
    public async Task<ControlFindingsFile?> ReadRunFindingsSnapshotAsync(string runId, string controlId)
    {
        string filePath = Path.Combine(RunsFolder, runId, "findings", $"{controlId}.json");
        if (!File.Exists(filePath))
            return null;

        try
        {
            string json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<ControlFindingsFile>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
        catch (Exception ex)
        {
            // A corrupt snapshot is logged and reported the same as a missing one.
            LocalFileWriterLogs.RunFindingsSnapshotReadFailed(_logger, ex, controlId, runId);
            return null;
        }
    }

    // ==================== Agent Results ====================

    /// <summary>
    /// Writes subagent result with YAML frontmatter and original response as body.
    /// </summary>
    public async Task WriteAgentResultAsync(string runId, string agentName, SubAgentFinding result)
    {
        // Outside debug mode only errored results are written, and then as a crash dump.
        if (!_config.Analysis.Debug && !result.DidError)
        {
            return;
        }

        string agentFolder = Path.Combine(RunsFolder, runId, "agents");
        Directory.CreateDirectory(agentFolder);
        string filePath = Path.Combine(agentFolder, $"{agentName}.md");
        if (!_config.Analysis.Debug && result.DidError)
        {
            LocalFileWriterLogs.AgentCrashDumpSaved(_logger, agentName, filePath);
        }

        // YAML frontmatter (all fields except RawResponse)
        var frontmatter = new
        {
            result.AgentId,
            result.AgentName,
            result.Phase,
            result.Score,
            result.PromptTokens,
            result.CompletionTokens,
            result.CacheReadTokens,
            result.CacheCreationTokens,
            result.CostUsd,
            result.NumTurns,
            result.EstimatedPromptTokens,
            result.EstimatedCompletionTokens,
            result.DidError,
            result.ErrorMessage
        };

        var serializer = new SerializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();
        string yamlFrontmatter = serializer.Serialize(frontmatter);

        // Combine frontmatter and body
        string content = $"---\n{yamlFrontmatter}---\n\n{result.RawResponse}";
        await File.WriteAllTextAsync(filePath, content);
    }

    // ==================== LLM Debug ====================

    /// <summary>
    /// Writes raw prompt and response to separate md files.
    /// </summary>
    public async Task WriteLlmExchangeAsync(string runId, string identifier, string prompt, string response, bool isError, bool isWikiRun = false)
    {
        if (!_config.Analysis.Debug && !isError)
        {
            return;
        }

        // Wiki runs get their own tree so their ids cannot collide with analysis runs.
        string runsFolder = isWikiRun ? WikiRunsFolder : RunsFolder;
        string debugFolder = Path.Combine(runsFolder, runId, "debug", identifier);
        Directory.CreateDirectory(debugFolder);

        string promptPath = Path.Combine(debugFolder, "prompt.md");
        string responsePath = Path.Combine(debugFolder, "response.md");

        // Prompt and response are written concurrently, one folder per identifier.
        await Task.WhenAll(
            File.WriteAllTextAsync(promptPath, prompt),
            File.WriteAllTextAsync(responsePath, response));
    }

    // ==================== Run Tracking ====================

    /// <summary>
    /// Writes/updates the run.json file for a given run.
    /// </summary>
    public async Task WriteRunJsonAsync(string runId, object runData)
    {
        await _runJsonLock.WaitAsync();
        try
        {
            string runFolder = Path.Combine(RunsFolder, runId);
            Directory.CreateDirectory(runFolder);

            string filePath = Path.Combine(runFolder, RunFileName);

            // No naming policy is set, so property names stay as declared, matching the default
            // options used by ReadRunJsonAsync.
            string json = JsonSerializer.Serialize(runData, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(filePath, json);
            LocalFileWriterLogs.RunJsonSaved(_logger, filePath);
        }
        finally
        {
            _runJsonLock.Release();
        }
    }

    /// <summary>
    /// Reads the run.json file directly for a given run id (avoids re-scanning all run folders).
    /// </summary>
    public async Task<AnalysisRunState?> ReadRunJsonAsync(string runId)
    {
        string filePath = Path.Combine(RunsFolder, runId, RunFileName);
        if (!File.Exists(filePath))
        {
            return null;
        }

        // The writer's lock is shared, so a read in this instance never sees a half-written
        // run.json.
        await _runJsonLock.WaitAsync();
        try
        {
            string json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<AnalysisRunState>(json);
        }
        catch (Exception ex)
        {
            LocalFileWriterLogs.RunJsonReadFailed(_logger, ex, runId);
            return null;
        }
        finally
        {
            _runJsonLock.Release();
        }
    }

    /// <summary>
    /// Writes/updates the wiki-run.json file for a given wiki run.
    /// </summary>
    public async Task WriteWikiRunJsonAsync(string runId, object runData)
    {
        await _wikiRunJsonLock.WaitAsync();
        try
        {
            string runFolder = Path.Combine(WikiRunsFolder, runId);
            Directory.CreateDirectory(runFolder);

            string filePath = Path.Combine(runFolder, RunFileName);

            string json = JsonSerializer.Serialize(runData, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(filePath, json);
            LocalFileWriterLogs.WikiRunJsonSaved(_logger, filePath);
        }
        finally
        {
            _wikiRunJsonLock.Release();
        }
    }

    // ==================== Wiki Topics ====================

    /// <summary>
    /// Writes a wiki topic as markdown.
    /// </summary>
    public async Task WriteWikiTopicAsync(string topicIdentifier, string markdownContent, object? frontmatter = null)
    {
        string filePath = Path.Combine(WikiFolder, $"{topicIdentifier}.md");

        // A JSON {"result": ...} wrapper is unwrapped first. Only when new frontmatter is supplied
        // is any existing block replaced. Otherwise the body is kept as-is.
        markdownContent = ExtractWikiResult(markdownContent);
        if (frontmatter is not null)
        {
            markdownContent = StripFrontmatter(markdownContent);
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
            string yamlContent = serializer.Serialize(frontmatter);
            markdownContent = $"---\n{yamlContent}---\n\n{markdownContent}";
        }

        await File.WriteAllTextAsync(filePath, markdownContent);
        LocalFileWriterLogs.WikiSaved(_logger, filePath);
    }

    /// <summary>
    /// Reads a wiki topic.
    /// </summary>
    public async Task<string?> ReadWikiTopicAsync(string topicIdentifier)
    {
        string filePath = Path.Combine(WikiFolder, $"{topicIdentifier}.md");

        if (File.Exists(filePath))
        {
            string raw = await File.ReadAllTextAsync(filePath);
            // The order is the reverse of the write path: the stored file starts with frontmatter,
            // so it is stripped before any JSON wrapper is looked for.
            raw = StripFrontmatter(raw);
            return ExtractWikiResult(raw);
        }

        return null;
    }

    /// <summary>
    /// Reads the run id recorded in an existing wiki topic's frontmatter.
    /// </summary>
    public async Task<string?> ReadWikiTopicRunIdAsync(string topicIdentifier)
    {
        string? filePath = WikiTopicFilePath(topicIdentifier);
        if (filePath is null || !File.Exists(filePath))
        {
            return null;
        }

        string raw = await File.ReadAllTextAsync(filePath);
        return WikiFrontMatter.TryReadRunId(raw);
    }

    /// <summary>
    /// Resolves a topic identifier to a file within the wiki folder, rejecting anything that could
    /// escape the directory. The identifier becomes a file name, so it must not carry separators or
    /// <c>..</c> segments; the combined path is also re-checked against the wiki folder as a guard.
    /// </summary>
    private string? WikiTopicFilePath(string topicIdentifier)
    {
        // Example: "a/b", "a\b" and "x..y" are all rejected, because any ".." substring is
        // refused.
        if (string.IsNullOrEmpty(topicIdentifier)
            || topicIdentifier.Contains('/')
            || topicIdentifier.Contains('\\')
            || topicIdentifier.Contains("..", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            string wikiRoot = Path.GetFullPath(WikiFolder);
            string candidate = Path.GetFullPath(Path.Combine(wikiRoot, $"{topicIdentifier}.md"));
#pragma warning disable RCS1271
            // The appended separator stops a sibling such as "wiki2" from passing as inside
            // "wiki".
            return candidate.StartsWith(wikiRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? candidate : null;
#pragma warning restore RCS1271
        }
        catch (ArgumentException)
        {
            // GetFullPath throws ArgumentException for some invalid spellings, and that is treated
            // as unresolvable.
            return null;
        }
    }

    /// <summary>
    /// If content is a JSON object with a "result" field, return that field's string value.
    /// Otherwise return content unchanged.
    /// </summary>
    private static string ExtractWikiResult(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return content;
        }

        // Non-JSON content is also returned trimmed.
        content = content.Trim();

        if (!content.StartsWith('{')) return content;

        try
        {
            using var doc = JsonDocument.Parse(content);
            if (doc.RootElement.TryGetProperty("result", out var resultProp))
            {
                // A JSON null result keeps the whole trimmed content.
                return resultProp.GetString() ?? content;
            }
        }
        catch (JsonException)
        {
            // Not valid JSON
        }

        return content;
    }

    /// <summary>
    /// Removes a leading YAML frontmatter block (--- ... ---) from markdown content.
    /// Handles optional leading whitespace that may appear before the opening ---.
    /// </summary>
    private static string StripFrontmatter(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return content;
        }

        // Example: "---\ntitle: x\n---\nBody" becomes "Body". The lazy body stops at the first
        // closing "---" line, and a closing "---" with no newline after it is not stripped.
        var match = Regex.Match(content, @"^\s*---\s*\n[\s\S]*?\n---\s*\n", RegexOptions.None, TimeSpan.FromSeconds(2));
        if (!match.Success)
        {
            return content;
        }

        // Blank lines between the block and the body are removed too.
        return content[match.Length..].TrimStart();
    }

    /// <summary>
    /// Reads feedback items for a control.
    /// </summary>
    public async Task<List<FeedbackItemDto>?> ReadFeedbackAsync(string controlId)
    {
        string filePath = Path.Combine(FeedbackFolder, $"{controlId}.json");
        if (!File.Exists(filePath))
        {
            return null;
        }

        string json = await File.ReadAllTextAsync(filePath);
        // A missing file gives null, but malformed JSON throws.
        return JsonSerializer.Deserialize<List<FeedbackItemDto>>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    /// <summary>
    /// Writes feedback items for a control.
    /// </summary>
    public async Task WriteFeedbackAsync(string controlId, List<FeedbackItemDto> feedbackItems)
    {
        string filePath = Path.Combine(FeedbackFolder, $"{controlId}.json");
        string json = JsonSerializer.Serialize(feedbackItems, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
        await File.WriteAllTextAsync(filePath, json);
        LocalFileWriterLogs.FeedbackSaved(_logger, filePath);
    }

    // ==================== Additional Evidence ====================

    /// <summary>
    /// Reads the additional evidence config from <c>data/additional/config.json</c>.
    /// Returns null if the file does not exist or is malformed.
    /// </summary>
    public async Task<AdditionalEvidenceConfig?> ReadAdditionalConfigAsync()
    {
        string filePath = Path.Combine(AdditionalFolder, "config.json");
        if (!File.Exists(filePath))
        {
            return null;
        }

        try
        {
            string json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<AdditionalEvidenceConfig>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
        catch (Exception ex)
        {
            LocalFileWriterLogs.AdditionalEvidenceConfigParseFailed(_logger, ex, filePath);
            return null;
        }
    }

    /// <summary>
    /// Resolves a relative (or absolute) document path.
    /// Checks, in order: <c>data/additional/files/</c>, project root, then the raw path.
    /// Returns null when not found.
    /// </summary>
    public string? ResolveAdditionalDocumentPath(string relativePath, string projectRootPath)
    {
        // 1. files/ directory (full relative path preserved, e.g. "processes/change.pdf")
        string candidate1 = Path.GetFullPath(Path.Combine(AdditionalFilesFolder, relativePath));
        // Additional files win over the project root when both hold the same relative path.
        if (File.Exists(candidate1))
            return candidate1;

        // 2. project root
        string candidate2 = Path.GetFullPath(Path.Combine(projectRootPath, relativePath));
        if (File.Exists(candidate2))
            return candidate2;

        // 3. absolute path (already rooted – return as-is if it exists)
        if (Path.IsPathRooted(relativePath) && File.Exists(relativePath))
            return Path.GetFullPath(relativePath);

        // Both probed candidates are logged so a miss can be traced.
        LocalFileWriterLogs.AdditionalEvidenceFileNotFound(_logger, relativePath, candidate1, candidate2);
        return null;
    }

    /// <summary>Supported additional-evidence file extensions (shared with the tool whitelist).</summary>
    private static IReadOnlySet<string> AllowedEvidenceExtensions => EvidenceFileTypes.All;

    /// <summary>
    /// Resolves an evidence entry into the concrete file paths to feed the model.
    /// A file entry yields its resolved file; a folder entry (explicit
    /// <c>isFolder: true</c>) or a path that resolves to a directory yields every
    /// allow-listed file in that folder tree, sorted for determinism. Empty when
    /// nothing resolves.
    /// </summary>
    public List<string> ResolveAdditionalDocumentPaths(
        EvidenceDocument doc, string projectRootPath)
    {
        string? resolvedFolder = null;

        // Directories are probed in the same order as files, and the first existing one wins.
        foreach (string? candidate in new[]
        {
            Path.GetFullPath(Path.Combine(AdditionalFilesFolder, doc.File)),
            Path.GetFullPath(Path.Combine(projectRootPath, doc.File)),
            Path.IsPathRooted(doc.File) ? Path.GetFullPath(doc.File) : null
        })
        {
            if (candidate is not null && Directory.Exists(candidate))
            {
                resolvedFolder = candidate;
                break;
            }
        }

        // A path that resolves to a directory is expanded even without isFolder. With isFolder set
        // and no directory found, an empty list is returned.
        if (doc.IsFolder || resolvedFolder is not null)
        {
            if (resolvedFolder is null)
            {
                LocalFileWriterLogs.AdditionalEvidenceFolderNotFound(_logger, doc.File);
                return new List<string>();
            }

            // Sorting makes the output and the cap below independent of enumeration order.
            List<string> files = Directory
                .EnumerateFiles(resolvedFolder, "*", SearchOption.AllDirectories)
                .Where(f => AllowedEvidenceExtensions.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The cap applies after sorting, so the kept files are the first 100 by name.
            if (files.Count > MaxFolderFiles)
            {
                LocalFileWriterLogs.AdditionalEvidenceFolderCapped(
                    _logger, resolvedFolder, files.Count, MaxFolderFiles);
                files = files.Take(MaxFolderFiles).ToList();
            }

            return files;
        }

        string? single = ResolveAdditionalDocumentPath(doc.File, projectRootPath);
        return single is not null ? new List<string> { single } : new List<string>();
    }

    // ==================== File-Index Artifacts ====================

    /// <summary>
    /// Derives the stable key for a document file: the path relative to
    /// <c>additional/files</c> (slash-separated, sanitized) for files under it,
    /// otherwise a hash-suffixed name for external (relative-outside or absolute)
    /// paths. Accepts the same project-relative forms the extension tool resolves,
    /// so the key matches what the indexing model passes to ExtractDocumentText.
    /// </summary>
    public string GetDocKey(string file, string projectRootPath)
    {
        // Relative paths use the same lookup order as the extraction side, so both derive the same
        // key.
        string? absolute = Path.IsPathRooted(file)
            ? Path.GetFullPath(file)
            : ResolveAdditionalDocumentPath(file, projectRootPath) is { } resolved
                ? Path.GetFullPath(resolved)
                : null;
        string filesRoot = Path.GetFullPath(AdditionalFilesFolder);

        // The separator stops a sibling such as "files2" from matching. Comparison ignores case.
        if (absolute is not null &&
            absolute.StartsWith(filesRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            // Example: "files/processes/change.pdf" gives "processes_change_pdf".
            return SanitizeKey(Path.GetRelativePath(filesRoot, absolute));
        }

        if (absolute is not null)
        {
            return ExternalKey(absolute);
        }

        // Unresolved: best-effort stable key from the raw path.
        return SanitizeKey(file);
    }

    /// <summary>
    /// Every character outside [A-Za-z0-9_-] becomes "_". Example: "a b.pdf" gives "a_b_pdf". Only
    /// empty input yields empty, and that maps to "doc".
    /// </summary>
    private static string SanitizeKey(string s) =>
        string.IsNullOrEmpty(Regex.Replace(s, "[^A-Za-z0-9_-]", "_", RegexOptions.None, TimeSpan.FromSeconds(2)))
            ? "doc"
            : Regex.Replace(s, "[^A-Za-z0-9_-]", "_", RegexOptions.None, TimeSpan.FromSeconds(2));

    private static string ExternalKey(string absolutePath)
    {
        string baseName = Path.GetFileNameWithoutExtension(absolutePath);
        string extension = Path.GetExtension(absolutePath).TrimStart('.');
        // Case and separators are normalised before hashing, so "C:\Docs\X.pdf" and
        // "c:/docs/x.pdf" share a key.
        string normalized = absolutePath.Replace('\\', '/').ToLowerInvariant();
        string hash = Convert
            .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))
            .ToLowerInvariant();
        // Example: "/ext/Policy.PDF" gives "Policy_PDF-" plus the first 12 hex characters (48
        // bits) of the path hash.
        return $"{SanitizeKey($"{baseName}_{extension}")}-{hash[..12]}";
    }

    /// <summary>
    /// Computes the lowercase-hex SHA-256 content hash of the file at the absolute path.
    /// </summary>
    public async Task<string> ComputeContentHashAsync(string absolutePath)
    {
        // The file is streamed rather than loaded whole. The result is 64 lowercase hex
        // characters.
        await using FileStream stream = File.OpenRead(absolutePath);
        byte[] hash = await SHA256.HashDataAsync(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// A missing, malformed or JSON-null manifest yields an empty manifest rather than an error.
    /// </summary>
    public async Task<DocIndexManifest> ReadDocIndexManifestAsync()
    {
        string filePath = Path.Combine(WikiFileFolder, "manifest.json");
        if (!File.Exists(filePath))
        {
            return new DocIndexManifest();
        }

        try
        {
            string json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<DocIndexManifest>(json, CamelCaseRead) ?? new DocIndexManifest();
        }
        catch (Exception ex)
        {
            LocalFileWriterLogs.DocIndexManifestParseFailed(_logger, ex, filePath);
            return new DocIndexManifest();
        }
    }

    public async Task WriteDocIndexManifestAsync(DocIndexManifest manifest)
    {
        // Only writes are serialised; reads take no lock.
        await _manifestLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(WikiFileFolder);
            string filePath = Path.Combine(WikiFileFolder, "manifest.json");
            await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(manifest, CamelCaseWrite));
        }
        finally
        {
            _manifestLock.Release();
        }
    }

    private string ProbeCacheFilePath => Path.Combine(_config.Project.DataDirectory, "sandbox-probe-cache.json");

    /// <summary>
    /// Reads the sandbox probe cache. Falls back to an empty cache when the file is missing or malformed.
    /// </summary>
    public async Task<SandboxProbeCache> ReadSandboxProbeCacheAsync()
    {
        string filePath = ProbeCacheFilePath;
        if (!File.Exists(filePath))
        {
            return new SandboxProbeCache();
        }

        try
        {
            string json = await File.ReadAllTextAsync(filePath);
            return JsonSerializer.Deserialize<SandboxProbeCache>(json, CamelCaseRead) ?? new SandboxProbeCache();
        }
        catch (Exception ex)
        {
            LocalFileWriterLogs.SandboxProbeCacheParseFailed(_logger, ex, filePath);
            return new SandboxProbeCache();
        }
    }

    public async Task WriteSandboxProbeCacheAsync(SandboxProbeCache cache)
    {
        await _probeCacheLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(_config.Project.DataDirectory);
            string filePath = ProbeCacheFilePath;
            // A unique temp name per write stops concurrent writers from sharing a temp file.
            string tmpPath = $"{filePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllTextAsync(tmpPath, JsonSerializer.Serialize(cache, CamelCaseWrite));
                // The move replaces the target whole, so readers see the old or the new cache,
                // never a partial one.
                File.Move(tmpPath, filePath, overwrite: true);
            }
            catch
            {
                try
                {
                    if (File.Exists(tmpPath)) File.Delete(tmpPath);
                }
                catch
                {
                    // best-effort
                }
                // The temp file is removed first, and then the original failure is rethrown.
                throw;
            }
        }
        finally
        {
            _probeCacheLock.Release();
        }
    }

    /// <summary>
    /// This uses the same unwrap and frontmatter rules as wiki topics, stored under wiki-file.
    /// </summary>
    public Task WriteDocIndexAsync(string docKey, string markdownContent, object? frontmatter = null)
        => WriteIndexMarkdownAsync(Path.Combine(WikiFileFolder, $"{docKey}.md"), markdownContent, frontmatter);

    public Task<string?> ReadDocIndexAsync(string docKey)
        => ReadIndexMarkdownAsync(Path.Combine(WikiFileFolder, $"{docKey}.md"));

    private async Task WriteIndexMarkdownAsync(string filePath, string markdownContent, object? frontmatter)
    {
        Directory.CreateDirectory(WikiFileFolder);
        markdownContent = ExtractWikiResult(markdownContent);
        if (frontmatter is not null)
        {
            markdownContent = StripFrontmatter(markdownContent);
            var serializer = new SerializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .Build();
            markdownContent = $"---\n{serializer.Serialize(frontmatter)}---\n\n{markdownContent}";
        }
        await File.WriteAllTextAsync(filePath, markdownContent);
    }

    private static async Task<string?> ReadIndexMarkdownAsync(string filePath)
    {
        if (!File.Exists(filePath))
        {
            return null;
        }
        string raw = StripFrontmatter(await File.ReadAllTextAsync(filePath));
        return ExtractWikiResult(raw);
    }

    public async Task WriteExtractedTextAsync(string docKey, string text)
    {
        Directory.CreateDirectory(WikiFileFolder);
        await File.WriteAllTextAsync(Path.Combine(WikiFileFolder, $"{docKey}.extracted.txt"), text);
    }

    public async Task<string?> ReadExtractedTextAsync(string docKey)
    {
        string filePath = Path.Combine(WikiFileFolder, $"{docKey}.extracted.txt");
        return File.Exists(filePath) ? await File.ReadAllTextAsync(filePath) : null;
    }

    public void DeleteDocIndexArtifacts(string docKey)
    {
        // No-op when absent so a removed document is simply forgotten.
        foreach (string suffix in new[] { ".md", ".extracted.txt" })
        {
            string filePath = Path.Combine(WikiFileFolder, docKey + suffix);
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is logged and the loop goes on, so the other artifact is still
                // tried.
                LocalFileWriterLogs.IndexArtifactDeleteFailed(_logger, ex, filePath);
            }
        }
    }

    /// <summary>
    /// Writes/updates the run.json file for a given file-index run. Lives under
    /// <c>data/wiki-file-runs/{runId}/</c> so it doesn't collide with analysis or wiki runs.
    /// </summary>
    public async Task WriteDocIndexRunJsonAsync(string runId, object runData)
    {
        // This has its own lock and folder, so file-index runs never contend with analysis run
        // writes.
        await _docIndexRunJsonLock.WaitAsync();
        try
        {
            string runFolder = Path.Combine(WikiFileRunsFolder, runId);
            Directory.CreateDirectory(runFolder);

            string filePath = Path.Combine(runFolder, RunFileName);

            string json = JsonSerializer.Serialize(runData, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(filePath, json);
        }
        finally
        {
            _docIndexRunJsonLock.Release();
        }
    }
}
