using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Calsatix.Nori.Cli.Core;

/// <summary>
/// Extracts the text of Office Open XML documents (.docx, .xlsx, .pptx) in reading order:
/// a Word body paragraph by paragraph, a workbook sheet by sheet and row by row (cells split by tabs),
/// a presentation slide by slide. Returns the text, the sheet or slide count, and whether any text was found.
/// </summary>
public class OpenXmlTextExtractor
{
    /// <summary>
    /// The work is synchronous, and the returned task is already complete. An unrecognised
    /// extension yields empty text, a count of 0 and HasExtractableText false.
    /// </summary>
    public Task<DocumentExtractResult> ExtractAsync(string filePath, CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Lowercased first, so ".DOCX" matches as well.
        int pageCount = Path.GetExtension(filePath).ToLowerInvariant() switch
        {
            ".docx" => ExtractWord(filePath, sb, ct),
            ".xlsx" => ExtractWorkbook(filePath, sb, ct),
            ".pptx" => ExtractPresentation(filePath, sb, ct),
            _ => 0,
        };

        var text = sb.ToString();
        return Task.FromResult(new DocumentExtractResult(
            Text:          text,
            PageCount:     pageCount,
            HasExtractableText: !string.IsNullOrWhiteSpace(text),
            SourceType:    "office"));
    }

    private static int ExtractWord(string filePath, StringBuilder sb, CancellationToken ct)
    {
        using var doc = WordprocessingDocument.Open(filePath, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null) return 0;
        foreach (var p in body.Descendants<W.Paragraph>())
        {
            ct.ThrowIfCancellationRequested();
            var line = ParagraphText<W.Text>(p);
            if (!string.IsNullOrWhiteSpace(line)) sb.AppendLine(line);
        }
        // A Word body has no sheet or slide count, so 0 is returned even when text was found.
        return 0;
    }

    private static int ExtractWorkbook(string filePath, StringBuilder sb, CancellationToken ct)
    {
        using var doc = SpreadsheetDocument.Open(filePath, false);
        var workbookPart = doc.WorkbookPart;
        if (workbookPart?.Workbook?.Sheets is null) return 0;
        // Cells of shared-string type hold an index into this list, so its order must follow the
        // table's item order. A workbook without the part gets an empty list.
        var shared = workbookPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>()
            .Select(i => i.InnerText).ToList() ?? new List<string>();
        int sheets = 0;
        foreach (var sheet in workbookPart.Workbook.Sheets.Elements<Sheet>())
        {
            ct.ThrowIfCancellationRequested();
            // Counted before the part lookup, so a sheet whose part cannot be resolved still
            // counts toward the returned total.
            sheets++;
            if (sheet.Id?.Value is not { } relId || workbookPart.GetPartById(relId) is not WorksheetPart sheetPart) continue;
            // Empty cells keep their tab so the remaining columns stay aligned. Only trailing tabs
            // are trimmed.
            AppendSection(sb, $"## {sheet.Name}", sheetPart.Worksheet.Descendants<Row>()
                .Select(row => string.Join('\t', row.Elements<Cell>().Select(c => CellText(c, shared))).TrimEnd('\t')));
        }
        return sheets;
    }

    private static int ExtractPresentation(string filePath, StringBuilder sb, CancellationToken ct)
    {
        using var doc = PresentationDocument.Open(filePath, false);
        var presentationPart = doc.PresentationPart;
        var slideIds = presentationPart?.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>();
        if (presentationPart is null || slideIds is null) return 0;
        int slides = 0;
        foreach (var slideId in slideIds)
        {
            ct.ThrowIfCancellationRequested();
            slides++;
            if (slideId.RelationshipId?.Value is not { } relId || presentationPart.GetPartById(relId) is not SlidePart slidePart) continue;
            // The heading number is the slide's position in the list, counting slides that were
            // skipped. Slide 3 stays "Slide 3" even when slide 2 had no part.
            AppendSection(sb, $"## Slide {slides}", slidePart.Slide.Descendants<A.Paragraph>()
                .Select(p => ParagraphText<A.Text>(p)));
        }
        return slides;
    }

    /// <summary>The paragraph's own text runs, leaving out those of a paragraph nested in it (a text box).</summary>
    private static string ParagraphText<TText>(OpenXmlElement paragraph) where TText : OpenXmlLeafTextElement =>
        string.Concat(paragraph.Descendants<TText>()
            .Where(t => t.Ancestors().First(a => a.GetType() == paragraph.GetType()) == paragraph)
            .Select(t => t.Text));

    private static string CellText(Cell cell, List<string> shared)
    {
        // An inline string has no CellValue, so its text is read from the element itself.
        if (cell.DataType?.Value == CellValues.InlineString) return cell.InlineString?.InnerText ?? "";
        var value = cell.CellValue?.Text ?? "";
        // A shared-string index that does not parse or falls outside the table returns the raw
        // cell value instead of throwing.
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(value, out var i) && i >= 0 && i < shared.Count)
            return shared[i];
        return value;
    }

    /// <summary>A sheet's or slide's heading and its non-blank lines; nothing when it holds no text.</summary>
    private static void AppendSection(StringBuilder sb, string heading, IEnumerable<string> lines)
    {
        var text = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
        if (text.Count == 0) return;
        sb.AppendLine(heading);
        foreach (var l in text) sb.AppendLine(l);
    }
}
