/*
 * Tests regulatory report generation over a saved run built by SavedRun, once through the nori
 * program and otherwise through SavedRun.ReportAsync in process. Cases cover a released report
 * with its coherence record, a blocked report that needs an override reason, a policy snapshot
 * edited after it was saved, model narration with fallback when the model fails, and a
 * current-state report whose findings carry scope fingerprints from different classifications.
 */
using System.Text.Json;
using Calsatix.Nori.Cli;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Core.Classification;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Tests;

public class RegulatoryReportTests
{
    [Fact]
    public async Task RegulatoryReport_of_a_saved_run_writes_the_report_and_its_coherence_through_the_program()
    {
        // WriteAsync returns the project folder and its config; the assertions expect AUTH_01 to
        // fail on a weak-hash finding.
        var (dir, config) = await SavedRun.WriteAsync();

        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", $"{{\"Type\":\"RegulatoryReport\",\"RunId\":\"{SavedRun.RunId}\"}}"]);

        Assert.Equal(0, result.ExitCode);
        var report = File.ReadAllText(SavedRun.ReportPath(config));
        Assert.Contains("**Release state:** Released", report);
        Assert.Contains("### `AUTH_01` Authentication", report);
        Assert.Contains("- **Outcome:** Fail", report);
        Assert.Contains("[Failure] Weak hash (`src/hash.js:3`)", report);
        using var coherence = JsonDocument.Parse(File.ReadAllText(Path.Combine(SavedRun.RunFolder(config), "coherence.json")));
        Assert.Equal("Released", coherence.RootElement.GetProperty("State").GetString());
        // Coherence is written in the run folder and also at the top of the data directory.
        Assert.True(File.Exists(Path.Combine(config.Project.DataDirectory, "coherence.json")));
    }

    [Fact]
    public async Task A_blocked_report_is_written_only_under_an_override_which_it_records()
    {
        var (_, config) = await SavedRun.WriteAsync();
        // With CRYP_01's findings file gone, a report without an override is refused with a
        // BLOCKED message and no report file, yet coherence.json still records Blocked.
        File.Delete(Path.Combine(SavedRun.RunFolder(config), "findings", "CRYP_01.json"));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => SavedRun.ReportAsync(config, RegulatoryReportMode.Deterministic));
        Assert.Contains("BLOCKED", refused.Message);
        Assert.Contains("no findings file exists on disk", refused.Message);
        Assert.False(File.Exists(SavedRun.ReportPath(config)));
        Assert.Contains("\"Blocked\"", File.ReadAllText(Path.Combine(SavedRun.RunFolder(config), "coherence.json")));

        // With an override reason the report is written, the reason shows in its banner and in
        // coherence.json, and CRYP_01 appears as NotAssessed.
        await SavedRun.ReportAsync(config, RegulatoryReportMode.Deterministic, "auditor asked for the partial report");
        var report = File.ReadAllText(SavedRun.ReportPath(config));
        Assert.Contains("exported under an explicit override.** Reason: auditor asked for the partial report", report);
        Assert.Contains("### `CRYP_01` Cryptography", report);
        Assert.Contains("- **Outcome:** NotAssessed: not evaluated.", report);
        Assert.Contains("auditor asked for the partial report", File.ReadAllText(Path.Combine(SavedRun.RunFolder(config), "coherence.json")));
    }

    [Fact]
    public async Task A_policy_snapshot_that_does_not_match_its_digest_is_refused()
    {
        var (_, config) = await SavedRun.WriteAsync();
        var path = Path.Combine(SavedRun.RunFolder(config), Orchestrator.PolicySnapshotFileName);
        // Changing one severity string alters the snapshot's contents without touching any
        // findings.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Critical\"", "\"Low\""));

        await Assert.ThrowsAsync<InvalidOperationException>(() => SavedRun.ReportAsync(config, RegulatoryReportMode.Deterministic));
        // The override lets the report through, but the edited snapshot is not used: severity
        // shows as unknown, not the edited Low.
        await SavedRun.ReportAsync(config, RegulatoryReportMode.Deterministic, "review");

        var report = File.ReadAllText(SavedRun.ReportPath(config));
        Assert.Contains("**Policy record:** refused", report);
        Assert.DoesNotContain("**Severity:** Low", report);
        Assert.Contains("**Severity:** unknown", report);
    }

    [Fact]
    public async Task Narration_is_used_only_for_a_passing_control_and_falls_back_when_it_fails()
    {
        var (_, config) = await SavedRun.WriteAsync();
        var model = new ScriptedModel(_ => "NARRATED BODY");

        // In Hybrid mode exactly one prompt is sent, naming AUTH_01; its section holds the
        // narrated text beside the Objectives block, and CRYP_01's section has none. Splitting on
        // "### " gives one chunk per control heading.
        await SavedRun.ReportAsync(config, RegulatoryReportMode.Hybrid, model: model);
        var sections = File.ReadAllText(SavedRun.ReportPath(config)).Split("### ");
        Assert.Single(model.Prompts);
        Assert.Contains("'AUTH_01'", model.Prompts[0]);
        Assert.Contains("NARRATED BODY", sections.Single(s => s.StartsWith("`AUTH_01`")));
        Assert.Contains("**Objectives**", sections.Single(s => s.StartsWith("`AUTH_01`")));
        Assert.DoesNotContain("NARRATED BODY", sections.Single(s => s.StartsWith("`CRYP_01`")));

        // Every model call throws here, yet LlmNarrated mode still writes a report with the
        // non-narrated text, such as "MFA is required."
        await SavedRun.ReportAsync(config, RegulatoryReportMode.LlmNarrated, model: new ScriptedModel(_ => throw new HttpRequestException("down")));
        var fallback = File.ReadAllText(SavedRun.ReportPath(config));
        Assert.DoesNotContain("NARRATED BODY", fallback);
        Assert.Contains("MFA is required.", fallback);
    }

    [Fact]
    public async Task A_current_state_report_flags_findings_evaluated_under_another_classification()
    {
        var dir = NoriProcess.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "repo"));
        File.WriteAllText(Path.Combine(dir, "repo", "README.md"), "# Demo\n");
        var configPath = Path.Combine(dir, "config.json");
        // config.json records a generated classification with the same policy and applicability
        // tags that the in-memory config below uses.
        File.WriteAllText(configPath, $$"""
            {"project": {"policyId": "{{StandIn.SamplePolicyId}}", "rootDirectory": "./repo", "dataDirectory": ".nori", "applicabilityTags": ["ai-system"],
              "classification": {"schemaVersion": 1, "source": "generated", "policyId": "{{StandIn.SamplePolicyId}}", "recordedUtc": "2026-01-05T10:00:00Z", "applicabilityTags": ["ai-system"]} } }
            """);
        var config = new ExecutorConfig();
        config.Project.PolicyId = Guid.Parse(StandIn.SamplePolicyId);
        config.Project.ApplicabilityTags = ["ai-system"];
        // Resolves the scope fingerprint from the recorded classification so one findings file can
        // carry exactly that value.
        var recorded = ScopeGivenEligibility.Resolve(config, ClassificationRecordReader.Read(configPath)).Fingerprint;
        Assert.StartsWith("sha256:", recorded);
        var findings = Directory.CreateDirectory(Path.Combine(dir, ".nori", "findings")).FullName;
        // AUTH_01 carries the resolved fingerprint, and CRYP_01 carries a different one.
        foreach (var (id, fingerprint) in new[] { ("AUTH_01", recorded), ("CRYP_01", "sha256:0ld") })
            File.WriteAllText(Path.Combine(findings, id + ".json"), JsonSerializer.Serialize(new ControlFindingsFile
                { SchemaVersion = 5, ControlId = id, Score = 100, GateOutcome = ControlGateOutcome.Evaluate, ScopeFingerprint = fingerprint }));

        // No RunId is given, so the report covers the findings under .nori instead of a saved run,
        // and its coherence and report files land directly there.
        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", "{\"Type\":\"RegulatoryReport\"}"]);

        Assert.Equal(0, result.ExitCode);
        using var coherence = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, ".nori", "coherence.json")));
        var issue = coherence.RootElement.GetProperty("Issues").EnumerateArray().Single(i => i.GetProperty("Kind").GetString() == "HeadScopeProvenance");
        // Exactly one HeadScopeProvenance issue is expected, naming only CRYP_01, whose
        // fingerprint differs from the resolved one.
        Assert.Equal(["CRYP_01"], issue.GetProperty("Controls").EnumerateArray().Select(c => c.GetString()));
        Assert.Contains("evaluated under a different classification", File.ReadAllText(Path.Combine(dir, ".nori", "reports", "regulatory-report.md")));
    }
}
