using UglyToad.PdfPig;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Extracts raw text from PDF files using PdfPig.
/// Returns the full text, page count, and whether any text was found.
/// </summary>
public class PdfPigTextExtractor : IDocumentTextExtractor
{
    /// <inheritdoc />
    public bool CanExtract(string filePath) =>
        EvidenceFileTypes.Pdf.Contains(Path.GetExtension(filePath));

    /// <inheritdoc />
    public Task<DocumentExtractResult> ExtractAsync(string filePath, CancellationToken ct)
    {
        var sb = new System.Text.StringBuilder();
        int pageCount = 0;

        using (var document = PdfDocument.Open(filePath))
        {
            foreach (var page in document.GetPages())
            {
                ct.ThrowIfCancellationRequested();
                pageCount++;
                if (!string.IsNullOrWhiteSpace(page.Text))
                    sb.AppendLine(page.Text);
            }
        }

        var text = sb.ToString();
        return Task.FromResult(new DocumentExtractResult(
            Text:          text,
            PageCount:     pageCount,
            HasExtractableText: !string.IsNullOrWhiteSpace(text),
            SourceType:    "pdf"));
    }
}
