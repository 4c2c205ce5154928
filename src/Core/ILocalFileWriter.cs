/*
 * Declares local storage for analysis artifacts: folder paths, plus reads and writes keyed by
 * control id, run id, topic identifier or document key. Findings come in two forms, a head copy
 * per control and a snapshot per run and control. The doc index has a manifest plus per-document
 * markdown and extracted text, and DeleteDocIndexArtifacts takes the same document key.
 */
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Cli.Core;

public interface ILocalFileWriter
{
    string RunsFolder { get; }
    string WikiRunsFolder { get; }
    string FindingsFolder { get; }
    string WikiFolder { get; }
    string FeedbackFolder { get; }
    string AdditionalFolder { get; }
    string AdditionalFilesFolder { get; }
    string WikiFileFolder { get; }
    string WikiFileRunsFolder { get; }

    void EnsureFolders();
    Task<AdditionalEvidenceConfig> ReadAdditionalConfigAsync();
    string ResolveAdditionalDocumentPath(string relativePath, string projectRootPath);
    List<string> ResolveAdditionalDocumentPaths(EvidenceDocument doc, string projectRootPath);
    /// <summary>
    /// Head findings are keyed by control id alone, while the snapshot methods below also take a
    /// run id.
    /// </summary>
    Task WriteHeadFindingsAsync(string controlId, ControlFindingsFile findingsFile);
    Task<ControlFindingsFile> ReadHeadFindingsAsync(string controlId);
    Task WriteRunFindingsSnapshotAsync(string runId, string controlId, ControlFindingsFile findingsFile);
    Task<ControlFindingsFile> ReadRunFindingsSnapshotAsync(string runId, string controlId);
    Task WriteAgentResultAsync(string runId, string agentName, SubAgentFinding result);
    /// <summary>
    /// isWikiRun is optional and is false unless it is passed.
    /// </summary>
    Task WriteLlmExchangeAsync(string runId, string identifier, string prompt, string response, bool isError, bool isWikiRun = false);
    Task WriteRunJsonAsync(string runId, object runData);
    Task<AnalysisRunState> ReadRunJsonAsync(string runId);
    Task WriteWikiRunJsonAsync(string runId, object runData);
    /// <summary>
    /// frontmatter is optional and may be null; the same holds for WriteDocIndexAsync.
    /// </summary>
    Task WriteWikiTopicAsync(string topicIdentifier, string markdownContent, object? frontmatter = null);
    Task<string> ReadWikiTopicAsync(string topicIdentifier);
    Task<string> ReadWikiTopicRunIdAsync(string topicIdentifier);
    Task<List<FeedbackItemDto>> ReadFeedbackAsync(string controlId);
    Task WriteFeedbackAsync(string controlId, List<FeedbackItemDto> feedbackItems);
    /// <summary>
    /// Builds a document key from a file and the project root; the doc index methods below take a
    /// docKey string.
    /// </summary>
    string GetDocKey(string file, string projectRootPath);
    Task<string> ComputeContentHashAsync(string absolutePath);
    Task<DocIndexManifest> ReadDocIndexManifestAsync();
    Task WriteDocIndexManifestAsync(DocIndexManifest manifest);
    Task WriteDocIndexAsync(string docKey, string markdownContent, object? frontmatter = null);
    Task<string> ReadDocIndexAsync(string docKey);
    Task WriteExtractedTextAsync(string docKey, string text);
    Task<string> ReadExtractedTextAsync(string docKey);
    void DeleteDocIndexArtifacts(string docKey);
    Task WriteDocIndexRunJsonAsync(string runId, object runData);
    Task<SandboxProbeCache> ReadSandboxProbeCacheAsync();
    Task WriteSandboxProbeCacheAsync(SandboxProbeCache cache);
}
