namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// The evidence-eligible file types a Project can hold, by extension class
/// (CLI-SPEC §4.5.1). Kept apart from the text extractor so this list describes
/// eligibility without pulling in any document-parser dependency.
/// </summary>
public static class EvidenceFileTypes
{
    public static readonly IReadOnlySet<string> Text = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".md", ".json", ".txt", ".yaml", ".yml", ".xml",
        ".csv", ".adoc", ".toml", ".ini", ".conf", ".properties",
    };

    public static readonly IReadOnlySet<string> Image = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp",
    };

    public static readonly IReadOnlySet<string> Office = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".xlsx", ".pptx",
    };

    public static readonly IReadOnlySet<string> Pdf = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf",
    };

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below the four sets it
    /// reads, or Concat would get null and throw.
    /// </summary>
    public static readonly IReadOnlySet<string> All = new HashSet<string>(
        Text.Concat(Image).Concat(Office).Concat(Pdf), StringComparer.OrdinalIgnoreCase);

    /// <summary>The extractor family a file belongs to, or <c>"unsupported"</c>.</summary>
    public static string Classify(string filePath)
    {
        var ext = Path.GetExtension(filePath);
        // The four sets share no extension, so check order never changes the result; anything in
        // All classifies to something other than "unsupported".
        if (Pdf.Contains(ext)) return "pdf";
        if (Office.Contains(ext)) return "office";
        if (Image.Contains(ext)) return "image";
        if (Text.Contains(ext)) return "text";
        return "unsupported";
    }
}
