/*
 * Exercises document indexing end to end. Most tests build a temporary project with the Project
 * helper, write source documents through the Make builders (text, Markdown, PDF, Word, Excel,
 * PowerPoint), start the cloud and model services, and run the nori program with an exec scope.
 * The model answers from a script of regex rules, so a reply only comes when the prompt carries
 * the expected document text, which shows what text was extracted. Results are read back from
 * run.json, the wiki-file manifest and each document's Markdown under .nori. The theory test calls
 * OpenXmlTextExtractor directly instead of the program.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Core;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Calsatix.Nori.Tests;

/// <summary>
/// Each test builds its own Project or temporary folder, so no files or services are shared between
/// tests.
/// </summary>
public class DocIndexTests
{
    /// <summary>A summariser rule: answers for <paramref name="file"/> when the prompt holds <paramref name="text"/>.</summary>
    private static JsonObject Summary(string file, string text, string linkage, string synopsis) => new()
    {
        ["match"] = $"named '{System.Text.RegularExpressions.Regex.Escape(file)}'.*<document_text>.*{text}",
        ["reply"] = $"LINKAGE: {linkage}\nSYNOPSIS: {synopsis}\n\n# {file}\n\n{synopsis} Summary body.",
    };

    /// <summary>A project folder with config.json, the documents declared in additional/config.json and the stand-ins started.</summary>
    private sealed class Project : IDisposable
    {
        /// <summary>
        /// The folder is nori's working directory for ExecAsync and holds config.json, the .nori
        /// data folder and the repo folder.
        /// </summary>
        public string Dir { get; } = NoriProcess.TempDir();
        /// <summary>
        /// Docs is repo/docs; because RootDirectory is ./repo, a file written here is declared as
        /// docs/&lt;name&gt;.
        /// </summary>
        public string Docs { get; }
        /// <summary>
        /// Both stay null until StartAsync runs.
        /// </summary>
        private StandIn? _cloud, _model;

        public Project() => Docs = Directory.CreateDirectory(Path.Combine(Dir, "repo", "docs")).FullName;

        /// <summary>
        /// Writes the document declaration and the reply script, starts both services, then writes
        /// config.json last, because config.json embeds the base URLs that the started services
        /// report.
        /// </summary>
        public async Task StartAsync(object documents, params JsonObject[] rules)
        {
            Directory.CreateDirectory(Path.Combine(Dir, ".nori", "additional"));
            // Produces an object with a single documents array; each entry names a file relative
            // to the repo folder and may add a controls list, as policy.docx does.
            File.WriteAllText(Path.Combine(Dir, ".nori", "additional", "config.json"), JsonSerializer.Serialize(new { documents }));
            Script(rules);
            _cloud = await StandIn.StartCloudAsync(Path.Combine(Dir, "telemetry.jsonl"));
            _model = await StandIn.StartModelAsync(Path.Combine(Dir, "replies.json"));
            // Web options write camelCase property names, unlike the PascalCase of run.json read
            // by DocRun. The cloud URL keeps a trailing slash, and the model endpoint gets /v1
            // appended.
            File.WriteAllText(Path.Combine(Dir, "config.json"), JsonSerializer.Serialize(new
            {
                CloudApi = new { BaseUrl = _cloud.BaseUrl + "/", ApiKey = "local" },
                Project = new { PolicyId = StandIn.SamplePolicyId, RootDirectory = "./repo", DataDirectory = ".nori", ApplicabilityTags = Array.Empty<string>() },
                Model = new { Provider = "ollama", ConnectionType = "DirectAPI", Endpoint = _model.BaseUrl + "/v1", ModelId = "stand-in" },
            }, JsonSerializerOptions.Web));
        }

        /// <summary>Replaces the model's reply script (re-read on every request).</summary>
        public void Script(params JsonObject[] rules) => StandIn.WriteScript(Dir, new JsonArray(rules).ToJsonString());

        /// <summary>
        /// Runs nori exec with the scope JSON in the project folder; a non-zero exit fails the test
        /// and shows stdout and stderr together.
        /// </summary>
        public async Task<NoriProcess.Result> ExecAsync(string scope)
        {
            var result = await NoriProcess.RunAsync(Dir, ["exec", "--scope-json", scope]);
            Assert.True(result.ExitCode == 0, result.Stdout + result.Stderr);
            return result;
        }

        /// <summary>
        /// Path segments are joined under Dir/.nori; Clone returns an element that no longer
        /// depends on the parsed document.
        /// </summary>
        public JsonElement Json(params string[] path) => JsonDocument.Parse(File.ReadAllText(Path.Combine([Dir, ".nori", .. path]))).RootElement.Clone();

        /// <summary>The manifest entry of a declared file.</summary>
        public JsonElement Entry(string file) => Json("wiki-file", "manifest.json").GetProperty("documents").EnumerateArray().Single(d => d.GetProperty("file").GetString() == file);

        /// <summary>Each document's status in a DocIndex run's run.json, by declared file, and the run's own status.</summary>
        public (string Status, Dictionary<string, string> Documents) DocRun(string runId)
        {
            // run.json of a DocIndex run is named by its run id under wiki-file-runs.
            var run = Json("wiki-file-runs", runId, "run.json");
            // The Documents object is enumerated property by property and re-keyed by each value's
            // File, so tests look documents up by declared path; two entries with the same File
            // would make ToDictionary throw.
            return (run.GetProperty("Status").GetString()!, run.GetProperty("Documents").EnumerateObject()
                .ToDictionary(d => d.Value.GetProperty("File").GetString()!, d => d.Value.GetProperty("Status").GetString()!));
        }

        /// <summary>
        /// Stops whichever services were started; the null-conditional calls cover a Project
        /// disposed before StartAsync.
        /// </summary>
        public void Dispose() { _cloud?.Dispose(); _model?.Dispose(); }
    }

    /// <summary>
    /// Indexes a Markdown note, a PDF and a Word file in one run, checks the manifest and each
    /// Markdown summary, then runs an evaluation that depends on one of those summaries.
    /// </summary>
    [Fact]
    public async Task DocIndex_summarises_text_pdf_and_docx_and_a_run_sees_the_document_of_its_control()
    {
        using var project = new Project();
        File.WriteAllText(Path.Combine(project.Docs, "notes.md"), "# Notes\n\nAI literacy training was held in March.\n");
        MakePdf(Path.Combine(project.Docs, "techdoc.pdf"), "Technical documentation of the model");
        MakeDocx(Path.Combine(project.Docs, "policy.docx"), Para("Usage policy"), Para("Operators read the usage guide."));
        // Each Summary rule matches only a prompt that names the file and later holds the given
        // text after a <document_text> marker. The text is a raw pattern while the file name is
        // escaped, which is why policy.docx's two paragraphs are joined by \r?\n. The last rule
        // answers the evaluator only when its prompt holds the text Article 4 followed by
        // policy.docx's summary body.
        await project.StartAsync(new object[]
            {
                new { file = "docs/notes.md" }, new { file = "docs/techdoc.pdf" },
                new { file = "docs/policy.docx", controls = new[] { "AIA-GOV-01" } },
            },
            Summary("notes.md", "AI literacy training was held in March", "AIA-GOV-01", "Training notes."),
            Summary("techdoc.pdf", "Technical documentation of the model", "GENERAL", "Model documentation."),
            Summary("policy.docx", @"Usage policy\r?\nOperators read the usage guide", "AIA-GOV-02, NO-SUCH-CONTROL", "The usage policy."),
            new JsonObject
            {
                ["match"] = @"Article 4.*policy\.docx.*The usage policy\. Summary body",
                ["reply"] = new JsonObject
                {
                    ["findings"] = new JsonArray(),
                    ["objectives"] = new JsonArray(
                        new JsonObject { ["objectiveId"] = "GOV01-O1", ["verdict"] = "Satisfied", ["rationale"] = "policy.docx", ["evidence"] = new JsonArray() },
                        new JsonObject { ["objectiveId"] = "GOV01-O2", ["verdict"] = "Satisfied", ["rationale"] = "notes.md", ["evidence"] = new JsonArray() }),
                },
            });

        // DocKeys and Files are empty and Force is false; the assertions below expect every
        // declared document to be indexed.
        await project.ExecAsync("{\"Type\":\"DocIndex\",\"DocIndexRunId\":\"d1\",\"DocKeys\":[],\"Files\":[],\"Force\":false}");

        Assert.Equal("Completed", project.DocRun("d1").Status);
        Assert.All(project.DocRun("d1").Documents.Values, s => Assert.Equal("Indexed", s));
        // Expected values trace the LINKAGE answers: notes.md's AIA-GOV-01 is kept, techdoc.pdf's
        // GENERAL gives an empty list, and policy.docx's "AIA-GOV-02, NO-SUCH-CONTROL" keeps only
        // AIA-GOV-02, the id the catalog knows. suggestedAppliesToAll must be true exactly when
        // the list is empty.
        foreach (var (file, sourceType, controls, synopsis) in new[]
        {
            ("docs/notes.md", "text", new[] { "AIA-GOV-01" }, "Training notes."),
            ("docs/techdoc.pdf", "pdf", Array.Empty<string>(), "Model documentation."),
            ("docs/policy.docx", "office", new[] { "AIA-GOV-02" }, "The usage policy."),
        })
        {
            var entry = project.Entry(file);
            // docKey names both the summary Markdown and the extracted text file under
            // .nori/wiki-file.
            var key = entry.GetProperty("docKey").GetString()!;
            Assert.Equal(("Indexed", sourceType, synopsis), (entry.GetProperty("status").GetString(), entry.GetProperty("sourceType").GetString(), entry.GetProperty("synopsis").GetString()));
            Assert.Equal(controls, entry.GetProperty("suggestedControls").EnumerateArray().Select(c => c.GetString()));
            Assert.Equal(controls.Length == 0, entry.GetProperty("suggestedAppliesToAll").GetBoolean());
            var markdown = File.ReadAllText(Path.Combine(project.Dir, ".nori", "wiki-file", key + ".md"));
            // The Markdown starts with front matter whose first fields are docKey then file, and
            // ends with the last line of the scripted reply.
            Assert.StartsWith($"---\ndocKey: {key}\nfile: {file}\n", markdown);
            Assert.Contains($"synopsis: {synopsis}\n", markdown);
            Assert.Contains($"suggestedControls: {string.Join(", ", controls)}", markdown);
            Assert.EndsWith($"{synopsis} Summary body.", markdown);
            // Every indexed document keeps its extracted text beside the summary.
            Assert.True(File.Exists(Path.Combine(project.Dir, ".nori", "wiki-file", key + ".extracted.txt")));
        }

        // The Run's evaluator only answers when the control's document summary is in its prompt.
        await project.ExecAsync("{\"Type\":\"Run\",\"RunId\":\"a1\",\"ControlIds\":[\"AIA-GOV-01\"]}");
        // The evaluator rule needs policy.docx's summary, and policy.docx is tied to AIA-GOV-01
        // only by its declared controls, since the model linked it to AIA-GOV-02.
        Assert.Equal("Completed", project.Json("runs", "a1", "run.json").GetProperty("Controls").GetProperty("AIA-GOV-01").GetProperty("Status").GetString());
    }

    /// <summary>
    /// Four DocIndex runs over one project: a first full pass, an unchanged pass, a pass after
    /// editing one file, and a forced pass.
    /// </summary>
    [Fact]
    public async Task A_second_run_skips_unchanged_documents_reindexes_a_changed_one_and_Force_reindexes_all()
    {
        using var project = new Project();
        File.WriteAllText(Path.Combine(project.Docs, "a.txt"), "First document.");
        MakeDocx(Path.Combine(project.Docs, "b.docx"), Para("Second document."));
        // Both rules are needed here because the first run summarises every declared document.
        JsonObject[] firstPass = [Summary("a.txt", "First document", "GENERAL", "Pass one."), Summary("b.docx", "Second document", "GENERAL", "Pass one.")];
        await project.StartAsync(new object[] { new { file = "docs/a.txt" }, new { file = "docs/b.docx" } }, firstPass);
        await project.ExecAsync("{\"Type\":\"DocIndex\",\"DocIndexRunId\":\"d1\"}");

        // Nothing changed: no model call (the script has no rule left), both skipped, the index kept.
        project.Script();
        await project.ExecAsync("{\"Type\":\"DocIndex\",\"DocIndexRunId\":\"d2\"}");
        // Each run id gets its own run.json, so d2's statuses are read separately from d1's.
        Assert.Equal(("Completed", "Skipped", "Skipped"), (project.DocRun("d2").Status, project.DocRun("d2").Documents["docs/a.txt"], project.DocRun("d2").Documents["docs/b.docx"]));
        // The synopsis from d1 survives the skipped run, so a skip leaves the manifest entry in
        // place.
        Assert.Equal("Pass one.", project.Entry("docs/b.docx").GetProperty("synopsis").GetString());

        // A changed document is summarised again, the unchanged one still skipped.
        File.WriteAllText(Path.Combine(project.Docs, "a.txt"), "First document, revised.");
        // The new rule matches only the revised wording, so a reply proves the changed content
        // reached the model.
        project.Script(Summary("a.txt", "First document, revised", "GENERAL", "Pass two."));
        await project.ExecAsync("{\"Type\":\"DocIndex\",\"DocIndexRunId\":\"d3\"}");
        // The script has no rule for b.docx, yet it stays Skipped because its file was not
        // rewritten.
        Assert.Equal(("Indexed", "Skipped"), (project.DocRun("d3").Documents["docs/a.txt"], project.DocRun("d3").Documents["docs/b.docx"]));
        Assert.Equal("Pass two.", project.Entry("docs/a.txt").GetProperty("synopsis").GetString());

        // Force summarises the unchanged documents too.
        project.Script(Summary("a.txt", "First document, revised", "GENERAL", "Forced."), Summary("b.docx", "Second document", "GENERAL", "Forced."));
        // Neither file changed since d3, yet both are summarised again; each needs its own rule,
        // and b.docx's synopsis moves from Pass one. to Forced.
        await project.ExecAsync("{\"Type\":\"DocIndex\",\"DocIndexRunId\":\"d4\",\"Force\":true}");
        Assert.All(project.DocRun("d4").Documents.Values, s => Assert.Equal("Indexed", s));
        Assert.Equal("Forced.", project.Entry("docs/b.docx").GetProperty("synopsis").GetString());
    }

    /// <summary>
    /// A Word file with one empty paragraph and a PDF page with nothing drawn on it are both
    /// expected to end as NoText.
    /// </summary>
    [Fact]
    public async Task An_empty_docx_and_an_image_only_pdf_are_recorded_as_no_text_and_the_run_completes()
    {
        using var project = new Project();
        MakeDocx(Path.Combine(project.Docs, "blank.docx"), new W.Paragraph());
        MakePdf(Path.Combine(project.Docs, "scan.pdf"), null);
        // No rules are scripted, so these documents get no scripted model reply.
        await project.StartAsync(new object[] { new { file = "docs/blank.docx" }, new { file = "docs/scan.pdf" } });

        await project.ExecAsync("{\"Type\":\"DocIndex\",\"DocIndexRunId\":\"d1\"}");

        Assert.Equal(("Completed", "NoText", "NoText"), (project.DocRun("d1").Status, project.DocRun("d1").Documents["docs/blank.docx"], project.DocRun("d1").Documents["docs/scan.pdf"]));
        // Each format leaves its own stub sentence in the index file, which is found through
        // indexFile because no extracted text file exists.
        foreach (var (file, stub) in new[] { ("docs/blank.docx", "This file contains no text"), ("docs/scan.pdf", "has no extractable text") })
        {
            var entry = project.Entry(file);
            // NoText entries report hasExtractableText false and a null extractedTextFile.
            Assert.Equal(("NoText", false), (entry.GetProperty("status").GetString(), entry.GetProperty("hasExtractableText").GetBoolean()));
            Assert.Equal(JsonValueKind.Null, entry.GetProperty("extractedTextFile").ValueKind);
            Assert.Contains(stub, File.ReadAllText(Path.Combine(project.Dir, ".nori", "wiki-file", entry.GetProperty("indexFile").GetString()!)));
        }
    }

    /// <summary>
    /// Each case builds a full and an empty file of one format; expected text is compared after
    /// line endings are normalised to \n.
    /// </summary>
    [Theory]
    [InlineData(".docx", "Intro\nSee the guide\nOwner\nCISO\nClosing\n")]
    [InlineData(".xlsx", "## Risks\nRisk\tScore\nBias\t7\n## Owners\nCISO\n")]
    [InlineData(".pptx", "## Slide 1\nNotice\nUsers are told\n## Slide 3\nLast\n")]
    public async Task OpenXml_text_comes_in_reading_order_and_an_empty_document_has_none(string extension, string expected)
    {
        var dir = NoriProcess.TempDir();
        // Both files go in one fresh temporary folder, named by the extension under test.
        var (full, empty) = (Path.Combine(dir, "full" + extension), Path.Combine(dir, "empty" + extension));
        switch (extension)
        {
            case ".docx":
                // Expected docx trace: Intro; the run "See the " and the hyperlink's "guide" join
                // into one line; each table cell gives its own line (Owner, CISO); the empty
                // paragraph adds no line; then Closing.
                MakeDocx(full, Para("Intro"), new W.Paragraph(Run("See the "), new W.Hyperlink(Run("guide"))),
                    new W.Table(new W.TableRow(new W.TableCell(Para("Owner")), new W.TableCell(Para("CISO")))), new W.Paragraph(), Para("Closing"));
                MakeDocx(empty, new W.Paragraph());
                break;
            case ".xlsx":
                // Expected xlsx trace: each sheet with rows starts with "## " and its name, cells
                // of a row are joined by tabs, and the rowless sheet named Empty adds nothing, so
                // Risks is followed directly by Owners.
                MakeXlsx(full, ("Risks", [["Risk", "Score"], ["Bias", "7"]]), ("Empty", []), ("Owners", [["CISO"]]));
                MakeXlsx(empty, ("Sheet1", []));
                break;
            default:
                // Expected pptx trace: slides are headed by position, and the empty second slide
                // is left out while the third keeps the heading Slide 3.
                MakePptx(full, ["Notice", "Users are told"], [], ["Last"]);
                MakePptx(empty, []);
                break;
        }

        var text = await new OpenXmlTextExtractor().ExtractAsync(full, CancellationToken.None);
        Assert.Equal(expected, text.Text.ReplaceLineEndings("\n"));
        Assert.True(text.HasExtractableText);
        var none = await new OpenXmlTextExtractor().ExtractAsync(empty, CancellationToken.None);
        // An empty document gives an empty string and HasExtractableText false.
        Assert.Equal(("", false), (none.Text, none.HasExtractableText));
    }

    // ── Documents made by the tests ─────────────────────────────────────────

    /// <summary>A PDF of one page holding <paramref name="text"/>, or no text at all.</summary>
    private static void MakePdf(string path, string? text)
    {
        // Builds a one-page PDF in memory and writes its bytes to path.
        var builder = new PdfDocumentBuilder();
        // Page width and height are given in PDF points.
        var page = builder.AddPage(595, 842);
        // PDF coordinates start at the bottom left, so y 780 places the line near the top; with
        // null text the page is left with nothing drawn on it.
        if (text is not null) page.AddText(text, 12, new PdfPoint(50, 780), builder.AddStandard14Font(Standard14Font.Helvetica));
        File.WriteAllBytes(path, builder.Build());
    }

    /// <summary>
    /// Preserve keeps the trailing blank of "See the ", so the hyperlink text joins it as "See the
    /// guide".
    /// </summary>
    private static W.Run Run(string text) => new(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });

    private static W.Paragraph Para(string text) => new(Run(text));

    /// <summary>A Word document whose body holds <paramref name="content"/> (paragraphs, tables).</summary>
    private static void MakeDocx(string path, params OpenXmlElement[] content)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // The using declaration saves and closes the package when the method returns.
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(content));
    }

    /// <summary>A workbook of the given sheets; text cells go through the shared string table, numbers stay numbers.</summary>
    private static void MakeXlsx(string path, params (string Name, string[][] Rows)[] sheets)
    {
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var workbook = doc.AddWorkbookPart();
        workbook.Workbook = new S.Workbook(new S.Sheets());
        // One shared string table serves every sheet, so string indexes keep rising across sheets.
        var strings = new S.SharedStringTable();
        workbook.AddNewPart<SharedStringTablePart>().SharedStringTable = strings;
        // Sheet ids start at 1 and follow the order the sheets are given.
        uint id = 1;
        foreach (var (name, rows) in sheets)
        {
            var part = workbook.AddNewPart<WorksheetPart>();
            part.Worksheet = new S.Worksheet(new S.SheetData(rows.Select(r => new S.Row(r.Select(v =>
            {
                // Values that parse as double are stored inline as numeric cells, such as 7 in
                // Risks.
                if (double.TryParse(v, out _)) return new S.Cell { CellValue = new S.CellValue(v) };
                strings.Append(new S.SharedStringItem(new S.Text(v)));
                // A string cell holds the zero-based index of its new table entry: Risk 0, Score
                // 1, Bias 2, then CISO 3 in Owners.
                return new S.Cell { DataType = S.CellValues.SharedString, CellValue = new S.CellValue((strings.Count() - 1).ToString()) };
            })))));
            // The relationship id links the Sheets entry to its worksheet part; Sheets is not null
            // because the workbook was created with it just above.
            workbook.Workbook.Sheets!.Append(new S.Sheet { Id = workbook.GetIdOfPart(part), SheetId = id++, Name = name });
        }
    }

    /// <summary>A presentation of the given slides, one text box per slide holding one paragraph per line.</summary>
    private static void MakePptx(string path, params string[][] slides)
    {
        using var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
        var presentation = doc.AddPresentationPart();
        presentation.Presentation = new P.Presentation(new P.SlideIdList());
        uint id = 256;
        foreach (var lines in slides)
        {
            var part = presentation.AddNewPart<SlidePart>();
            // A shape tree holding the group properties and one text shape whose body starts with
            // body properties, followed by one paragraph per line; an empty slide gets a body with
            // no paragraphs.
            var tree = new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(),
                new P.Shape(
                    new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Text" }, new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(),
                    new P.TextBody(new OpenXmlElement[] { new A.BodyProperties() }.Concat(lines.Select(l => new A.Paragraph(new A.Run(new A.Text(l))))))));
            part.Slide = new P.Slide(new P.CommonSlideData(tree));
            // The order of SlideIdList is the slide order, so the pptx test's empty slide sits
            // between slides 1 and 3.
            presentation.Presentation.SlideIdList!.Append(new P.SlideId { Id = id++, RelationshipId = presentation.GetIdOfPart(part) });
        }
    }
}
