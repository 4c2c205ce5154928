namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Carries the output of a document extraction operation.
/// <paramref name="Text"/> is the extracted plain text content.
/// <paramref name="PageCount"/> is the page count of the document.
/// <paramref name="HasExtractableText"/> indicates whether the document contained extractable text.
/// <paramref name="SourceType"/> names the kind of source document.
/// </summary>
public record DocumentExtractResult(string Text, int PageCount, bool HasExtractableText, string SourceType);
