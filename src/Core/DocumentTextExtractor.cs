/*
 * Extracts text from a file by asking EvidenceFileTypes.Classify for its family and sending PDFs
 * and Office files to their extractors. Text files are read whole, and images and other types get
 * an empty result tagged with the family name. CanExtract accepts any extension in the combined
 * set, so images pass it but yield no text.
 */
namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Routes a project source file to the matching extractor by extension.
/// Decides eligibility itself so Nori.Core stays parser-free.
/// </summary>
public class DocumentTextExtractor : IDocumentTextExtractor
{
    private readonly PdfPigTextExtractor _pdf = new();
    private readonly OpenXmlTextExtractor _office = new();

    public bool CanExtract(string filePath) =>
        EvidenceFileTypes.All.Contains(Path.GetExtension(filePath));

    public async Task<DocumentExtractResult> ExtractAsync(string filePath, CancellationToken ct) =>
        EvidenceFileTypes.Classify(filePath) switch
        {
            "pdf" => await _pdf.ExtractAsync(filePath, ct),
            "office" => await _office.ExtractAsync(filePath, ct),
            "text" => await ReadTextAsync(filePath, ct),
            "image" => new DocumentExtractResult(string.Empty, 0, false, "image"),
            _ => new DocumentExtractResult(string.Empty, 0, false, "unsupported"),
        };

    private static async Task<DocumentExtractResult> ReadTextAsync(string filePath, CancellationToken ct)
    {
        var raw = await File.ReadAllTextAsync(filePath, ct);
        // Marks the result as holding content only when the text is neither empty nor whitespace.
        return new DocumentExtractResult(raw, 0, !string.IsNullOrWhiteSpace(raw), "text");
    }
}
