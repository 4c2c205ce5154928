namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// Per-document index entry stored at .nori/doc-indexes/{docKey}.json.
/// Captures derived characteristics of a catalog entry: source type, extractability,
/// summary mode, synopsis, and suggested Nori controls.
/// </summary>
public class DocIndexEntry
{
    /// <summary>
    /// Names the index file {docKey}.json, so it must be usable as a file name.
    /// </summary>
    public string DocKey { get; set; } = string.Empty;
    public string File { get; set; } = string.Empty;
    public string? ResolvedPath { get; set; }

    /// <summary>Guard value for incremental reruns; copied from DocExecutionState.</summary>
    public string? ContentHash { get; set; }

    public long SourceSizeBytes { get; set; }
    public DateTimeOffset? SourceMTimeUtc { get; set; }

    /// <summary>One of: text, pdf, docx, folder, tool-owned, synthetic, unsupported, unknown.</summary>
    public string SourceType { get; set; } = "unsupported";

    /// <summary>Relative path to the index JSON file: docs/{docKey}.json.</summary>
    public string? IndexFile { get; set; }

    /// <summary>Relative path to extracted text artifact when extraction succeeded.</summary>
    public string? ExtractedTextFile { get; set; }

    public bool HasExtractableText { get; set; }

    /// <summary>One of: full_text, partial_text, metadata_only, not_applicable.</summary>
    public string? SummaryMode { get; set; }

    public string? Synopsis { get; set; }

    /// <summary>Suggested Nori controls for wiki/summary execution. Never mutates the catalog.</summary>
    public List<string> SuggestedControls { get; set; } = [];

    public bool SuggestedAppliesToAll { get; set; }
    /// <summary>
    /// A plain string, unlike the enum-typed run statuses, so no converter checks it; any value
    /// reads back as written.
    /// </summary>
    public string Status { get; set; } = "Indexed";
    public string? Model { get; set; }
    public DateTimeOffset? GeneratedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsFolder { get; set; }
    /// <summary>
    /// Starts empty, so an entry that is not a folder still serializes an empty list, not null.
    /// </summary>
    public List<string> MemberDocKeys { get; set; } = [];
}
