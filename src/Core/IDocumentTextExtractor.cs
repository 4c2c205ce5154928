/*
 * Reports whether a file path can be extracted, and extracts its text asynchronously.
 */
namespace Calsatix.Nori.Cli.Core;

public interface IDocumentTextExtractor
{
    bool CanExtract(string filePath);
    Task<DocumentExtractResult> ExtractAsync(string filePath, CancellationToken ct);
}
