namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Extracts the text of Office Open XML documents (.docx, .xlsx, .pptx).
/// </summary>
public class OpenXmlTextExtractor
{
    public Task<DocumentExtractResult> ExtractAsync(string filePath, CancellationToken ct) =>
        throw new NotImplementedException(
            "The DocIndex job: indexing documents (text, Markdown, PDF, Word, Excel, PowerPoint)");
}
