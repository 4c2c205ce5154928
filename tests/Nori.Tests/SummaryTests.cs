/*
 * Drives the Summary job through nori exec, with findings files written beforehand under
 * .nori/findings and a scripted model server, then checks which top-10 markdown files appear.
 * Finding and WriteFindings build the per-control JSON a Run writes. WriteConfig points the model
 * endpoint at the server's base URL. Each script rule matches only a prompt that carries the
 * expected findings, so a wrong prompt leaves its category without a file. The second test checks
 * that a missing findings folder gives a warning, exit 0 and no markdown.
 */
namespace Calsatix.Nori.Tests;

public class SummaryTests
{
    /// <summary>
    /// Doubles backslashes so Windows paths survive inside JSON string literals.
    /// </summary>
    private static string Json(string s) => s.Replace("\\", "\\\\");

    /// <summary>One finding in the shape a Run writes it into findings/{controlId}.json.</summary>
    private static string Finding(string id, string severity, string location, string? statusOverride = null) =>
        $$"""{"id":"{{id}}","title":"Title {{id}}","description":"About {{id}}.","severity":"{{severity}}","location":"{{Json(location)}}","snippet":"x()","statusOverride":{{(statusOverride is null ? "null" : $"\"{statusOverride}\"")}}}""";

    /// <summary>
    /// A null gateOutcome is written as JSON null. Per the test's own comments, a value of 2 marks
    /// a control gated as InsufficientEvidence, and that control's failures are left out of the
    /// summary.
    /// </summary>
    private static void WriteFindings(string findingsDir, string controlId, int? gateOutcome, params string[] findings) =>
        File.WriteAllText(Path.Combine(findingsDir, controlId + ".json"),
            $$"""{"schemaVersion":5,"controlId":"{{controlId}}","runId":"run1","score":40,"gateOutcome":{{gateOutcome?.ToString() ?? "null"}},"findings":[{{string.Join(",", findings)}}]}""");

    private static void WriteConfig(string dir, string root, string modelUrl) =>
        File.WriteAllText(Path.Combine(dir, "config.json"), $$"""
            {"project": {"rootDirectory": "{{Json(root)}}", "dataDirectory": ".nori"},
             "model": {"provider": "ollama", "endpoint": "{{modelUrl}}/v1", "modelId": "stand-in"} }
            """);

    [Fact]
    public async Task Summary_writes_a_top10_file_for_each_category_with_active_failures()
    {
        var dir = NoriProcess.TempDir();
        var root = Path.Combine(dir, "repo");
        var findings = Directory.CreateDirectory(Path.Combine(dir, ".nori", "findings")).FullName;
        // In O.Cryp_1 only F-1 and F-8 stay active. F-2 has a FalsePositive override and F-3 is a
        // Warning, so the crypto rule's negative lookahead rejects any prompt that contains them.
        // F-1 and F-8 carry absolute paths written with each separator, and the rule expects both
        // reduced to src/ relative locations.
        WriteFindings(findings, "O.Cryp_1", null,
            Finding("F-1", "Failure", root + "/src/Crypto.cs:12"),
            Finding("F-2", "Failure", "src/Hash.cs:3", "FalsePositive"),
            Finding("F-3", "Warning", "src/Tls.cs:1"),
            Finding("F-8", "Failure", root.Replace('/', '\\') + "\\src\\Kms.cs:4"));   // the root spelled with the other separator
        // The location ./src/../src/Login.cs:7 must be normalised to src/Login.cs:7 for the auth
        // rule to match. Gate outcome 0 still lets the finding through.
        WriteFindings(findings, "O.Auth_2", 0, Finding("F-4", "Failure", "./src/../src/Login.cs:7"));
        WriteFindings(findings, "O.Data_1", 2, Finding("F-5", "Failure", "src/Data.cs:1"));        // gated: InsufficientEvidence
        WriteFindings(findings, "O.Resi_1", null, Finding("F-6", "Failure", "src/Retry.cs:1", "AcceptedRisk"));
        WriteFindings(findings, "O.Plat_1", null, Finding("F-7", "Failure", "src/Boot.cs:1"));     // no reply scripted: the model fails
        // Each rule answers only the prompt it expects: the category's active failures, locations repository-relative.
        var script = StandIn.WriteScript(dir, """
            [{"match": "category 'Cryptography & KMS'(?!.*\"F-[23]\").*\"FindingId\": \"F-1\".*\"Location\": \"src/Crypto\\.cs:12\".*\"Location\": \"src/Kms\\.cs:4\"", "reply": "# Crypto top 10"},
             {"match": "category 'Auth & MFA'.*\"Location\": \"src/Login\\.cs:7\"", "reply": "{\"type\":\"result\",\"result\":\"# Auth top 10\"}"}]
            """);
        using var model = await StandIn.StartModelAsync(script);
        WriteConfig(dir, root, model.BaseUrl);

        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", """{"Type":"Summary","RunId":"run1"}"""]);

        Assert.Equal(0, result.ExitCode);
        var top10 = Path.Combine(dir, ".nori", "top10");
        // Only crypto and auth get files. O.Data_1 is gated, O.Resi_1's only failure is
        // AcceptedRisk, and O.Plat_1's prompt matches no rule, so its generation fails. The auth
        // reply is wrapped in a result object, yet it is written out as plain markdown.
        Assert.Equal("top10-auth.md,top10-crypto.md", string.Join(",", Directory.GetFiles(top10).Select(Path.GetFileName).Order()));
        Assert.Equal("# Crypto top 10", File.ReadAllText(Path.Combine(top10, "top10-crypto.md")));
        Assert.Equal("# Auth top 10", File.ReadAllText(Path.Combine(top10, "top10-auth.md")));
        Assert.Contains("No failing findings for category Privacy & Auditing. Skipping.", result.Stdout);
        Assert.Contains("No failing findings for category Infrastructure & Resilience. Skipping.", result.Stdout);
        Assert.Contains("Failed to generate LLM summary for category General & Architecture", result.Stdout);
    }

    [Fact]
    public async Task Without_a_findings_folder_the_summary_warns_and_ends_cleanly()
    {
        var dir = NoriProcess.TempDir();
        // No model server is started here; the test expects the job to end before any model call,
        // since there are no findings.
        WriteConfig(dir, Path.Combine(dir, "repo"), "http://127.0.0.1:9");

        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", """{"Type":"Summary","TargetDirectory":"out"}"""]);

        Assert.Equal(0, result.ExitCode);
        Assert.Matches(@"WRN\].*Findings folder does not exist", result.Stdout);
        Assert.Empty(Directory.GetFiles(dir, "*.md", SearchOption.AllDirectories));
    }
}
