namespace Calsatix.Nori.Cli.Models;

/// <summary>
/// The evidence documents model of <c>additional/config.json</c>: documents and folders the
/// assessor hands to the analysis beside the repository.
/// </summary>
public class AdditionalEvidenceConfig
{
    public List<EvidenceDocument> Documents { get; set; } = new();
}

public class EvidenceDocument
{
    /// <summary>Path of the file or folder: under <c>additional/files/</c>, the project root, or absolute.</summary>
    public string File { get; set; } = string.Empty;

    /// <summary>The entry names a folder; every allow-listed file under it is taken.</summary>
    public bool IsFolder { get; set; }

    /// <summary>The controls this document is evidence for.</summary>
    public List<string>? Controls { get; set; }

    /// <summary>The document is evidence for every control.</summary>
    public bool AppliesToAll { get; set; }

    /// <summary>The document only informs triage (classification), not a control.</summary>
    public bool TriageOnly { get; set; }

    /// <summary>The evidence requirement kinds this document provides.</summary>
    public List<string>? EvidenceKinds { get; set; } = new();

    /// <summary>The assessor's notes on the document, handed to its summariser.</summary>
    public string? Notes { get; set; }
}
