/*
 * Tests the analysis run from end to end, plus the gate, parser, outcome and usage logic directly.
 * Project builds a temporary project folder containing a small repository, an evidence-document
 * config and a config.json. Run launches the CLI's exec job with a scope JSON and points the
 * environment at a file of scripted replies. Json then reads back what the job wrote under .nori.
 * Each scripted reply is chosen by an objective id appearing in the prompt, so every evaluated
 * control gets its own fixed evaluator answer. The later tests call EvidenceGateCli,
 * VerdictParser, ControlOutcomeResolver and AgentUsage in process with inline cases.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;

namespace Calsatix.Nori.Tests;

public class RunTests
{
    // Evaluator replies per control of the sample policy, matched on the objective ids in the prompt.
    private const string Gov01Reply = "{\"findings\":[{\"id\":\"GOV01-1\",\"title\":\"No training\",\"description\":\"None found.\",\"severity\":\"Warning\",\"location\":\"README.md:1\",\"objectiveId\":\"GOV01-O2\"}]," +
        "\"objectives\":[{\"objectiveId\":\"GOV01-O1\",\"verdict\":\"Satisfied\",\"rationale\":\"Documented.\",\"evidence\":[{\"path\":\"README.md\"}]}," +
        "{\"objectiveId\":\"GOV01-O2\",\"verdict\":\"Satisfied\",\"rationale\":\"Mentioned.\",\"evidence\":[{\"path\":\"README.md\"}]}]}";

    /// <summary>
    /// The reply wraps its JSON in prose and comes after a fenced sh block, so the parser must pick
    /// out the json fence. TRN01-O1 is Violated and its finding has Failure severity, which is what
    /// makes AIA-TRN-01 end Failed.
    /// </summary>
    private const string Trn01Reply = "Checked with:\n```sh\ngrep -n disclosure src/chat.js\n```\n```json\n{\"findings\":[{\"id\":\"TRN01-1\",\"title\":\"No AI disclosure\",\"description\":\"The chat shows none.\",\"severity\":\"Failure\",\"location\":\"src/chat.js:1\",\"objectiveId\":\"TRN01-O1\"}]," +
        "\"objectives\":[{\"objectiveId\":\"TRN01-O1\",\"verdict\":\"Violated\",\"rationale\":\"No disclosure.\",\"evidence\":[{\"path\":\"src/chat.js\"}]}," +
        "{\"objectiveId\":\"TRN01-O2\",\"verdict\":\"Satisfied\",\"rationale\":\"Text only.\",\"evidence\":[{\"path\":\"src/chat.js\"}]}]}\n```";

    /// <summary>
    /// This reply holds no JSON at all, so the verdict parser errors on it. With retryCount 0 it
    /// puts a control into Error on the first attempt.
    /// </summary>
    private const string Unparseable = "I reviewed the code; it looks fine.";

    /// <summary>
    /// Builds the rule array the model answers from: a prompt containing GOV01-O1 gets gov01, and
    /// one containing TRN01-O1 gets trn01. No other objective id has a rule, so only the two
    /// evaluated controls can get a scripted answer.
    /// </summary>
    private static string Script(string gov01, string trn01) => new JsonArray(
        new JsonObject { ["match"] = "GOV01-O1", ["reply"] = gov01 },
        new JsonObject { ["match"] = "TRN01-O1", ["reply"] = trn01 }).ToJsonString();

    /// <summary>A project folder: a small repository and a config.json for the sample policy.</summary>
    private static string Project(string cloudUrl, JsonObject model, int retryCount = 2)
    {
        // Layout: dir/repo is the repository (rootDirectory ./repo), dir/.nori is the data
        // directory and dir/config.json holds the settings the exec job reads.
        var dir = NoriProcess.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "repo", "src"));
        File.WriteAllText(Path.Combine(dir, "repo", "README.md"), "# Helper\n\nA chat assistant; it can be wrong.\n");
        File.WriteAllText(Path.Combine(dir, "repo", "src", "chat.js"), "export const Chat = () => '<div>Hello</div>';\n");
        // An evidence document for every control that declares no evidence kinds.
        Directory.CreateDirectory(Path.Combine(dir, ".nori", "additional"));
        File.WriteAllText(Path.Combine(dir, ".nori", "additional", "config.json"), "{\"documents\":[{\"file\":\"README.md\",\"appliesToAll\":true}]}");
        // The trailing slash on baseUrl lets relative routes such as api/telemetry/analysis-runs
        // resolve beneath it instead of replacing its last segment. The two applicability tags are
        // what leave AIA-TRN-02 NotApplicable in the first test. retryDelayMs 10 keeps any retries
        // short.
        File.WriteAllText(Path.Combine(dir, "config.json"), new JsonObject
        {
            ["cloudApi"] = new JsonObject { ["baseUrl"] = cloudUrl + "/", ["apiKey"] = "local" },
            ["project"] = new JsonObject
            {
                ["policyId"] = StandIn.SamplePolicyId,
                ["rootDirectory"] = "./repo",
                ["dataDirectory"] = ".nori",
                ["applicabilityTags"] = new JsonArray("high-risk-provider", "ai-system"),
            },
            ["model"] = model,
            ["analysis"] = new JsonObject { ["retryCount"] = retryCount, ["retryDelayMs"] = 10 },
        }.ToJsonString());
        return dir;
    }

    /// <summary>
    /// Runs the CLI as a child process with exec --scope-json. PATH is set to StandIn.PathWithStubs
    /// so CLI providers resolve to the executables there, and NORI_STANDIN_SCRIPT carries the path
    /// of the reply script they answer from.
    /// </summary>
    private static Task<NoriProcess.Result> Run(string dir, string scope, string script)
        => NoriProcess.RunAsync(dir, ["exec", "--scope-json", scope], environment: new Dictionary<string, string>
        {
            ["PATH"] = StandIn.PathWithStubs,
            ["NORI_STANDIN_SCRIPT"] = script,
        });

    /// <summary>
    /// Reads a JSON file below dir/.nori. Clone copies the root element so it no longer depends on
    /// the parsed JsonDocument.
    /// </summary>
    private static JsonElement Json(string dir, params string[] path)
        => JsonDocument.Parse(File.ReadAllText(Path.Combine([dir, ".nori", .. path]))).RootElement.Clone();

    /// <summary>
    /// Reads Controls.&lt;cid&gt;.Status from a run.json root. GetProperty throws if the control is
    /// absent, which fails the test rather than returning null.
    /// </summary>
    private static string Status(JsonElement run, string cid)
        => run.GetProperty("Controls").GetProperty(cid).GetProperty("Status").GetString()!;

    /// <summary>
    /// Runs once per provider. ollama talks over HTTP to a model server at model.BaseUrl/v1, while
    /// claude uses connectionType CLI. Both answer from the same script, so every assertion below
    /// holds for both.
    /// </summary>
    [Theory]
    [InlineData("ollama")]
    [InlineData("claude")]
    public async Task A_run_evaluates_the_applicable_controls_gates_the_rest_and_records_the_run(string provider)
    {
        // Each request the cloud server receives is recorded here as one JSON line with route and
        // body; the file is read back at the end.
        var telemetry = Path.Combine(NoriProcess.TempDir(), "telemetry.jsonl");
        using var cloud = await StandIn.StartCloudAsync(telemetry);
        var scriptDir = NoriProcess.TempDir();
        var script = StandIn.WriteScript(scriptDir, Script(Gov01Reply, Trn01Reply));
        // Only the ollama case needs a model server; for claude the variable is null and using
        // skips disposing it.
        using var model = provider == "ollama" ? await StandIn.StartModelAsync(script) : null;
        var dir = Project(cloud.BaseUrl, provider == "ollama"
            ? new JsonObject { ["provider"] = "ollama", ["endpoint"] = model!.BaseUrl + "/v1", ["modelId"] = "stand-in" }
            : new JsonObject { ["provider"] = "claude", ["connectionType"] = "CLI", ["modelId"] = "sonnet" });

        var result = await Run(dir, "{\"Type\":\"Run\",\"RunId\":\"r1\"}", script);
        // Stdout is passed as the failure message so that a failing run shows the job's output.
        Assert.True(result.ExitCode == 0, result.Stdout);

        // The verdicts come from the scripted replies (the fenced one too); the gated controls never
        // reached the model, which has no rule for them.
        var run = Json(dir, "runs", "r1", "run.json");
        Assert.Equal("Completed", run.GetProperty("Status").GetString());
        Assert.Equal(provider + (provider == "ollama" ? "/stand-in" : "/sonnet"), run.GetProperty("Model").GetString());
        Assert.Equal("Completed", Status(run, "AIA-GOV-01"));
        Assert.Equal("Failed", Status(run, "AIA-TRN-01"));
        // GOV-02 is gated for missing required evidence and TRN-02 by the applicability tags.
        // Coverage therefore counts 2 evaluated (GOV-01, TRN-01) and 2 gated.
        Assert.Equal("InsufficientEvidence", Status(run, "AIA-GOV-02"));
        Assert.Equal("RequiredEvidenceMissing", run.GetProperty("Controls").GetProperty("AIA-GOV-02").GetProperty("GateReason").GetString());
        Assert.Equal("NotApplicable", Status(run, "AIA-TRN-02"));
        Assert.Equal(2, run.GetProperty("Coverage").GetProperty("EvaluatedCount").GetInt32());
        Assert.Equal(2, run.GetProperty("Coverage").GetProperty("GatedCount").GetInt32());

        // Findings are written to .nori/findings/<cid>.json; a Failure in TRN-01's file is what
        // its Failed status rests on.
        var trn = Json(dir, "findings", "AIA-TRN-01.json");
        Assert.Contains(trn.GetProperty("findings").EnumerateArray(), f => f.GetProperty("id").GetString() == "TRN01-1" && f.GetProperty("severity").GetString() == "Failure");
        Assert.All(Json(dir, "findings", "AIA-GOV-01.json").GetProperty("findings").EnumerateArray(), f => Assert.NotEqual("Failure", f.GetProperty("severity").GetString()));
        // A gated control still gets a findings file, whose first finding id is the control id
        // followed by -GATE.
        Assert.Equal("AIA-GOV-02-GATE", Json(dir, "findings", "AIA-GOV-02.json").GetProperty("findings")[0].GetProperty("id").GetString());
        // Every control, gated or evaluated, also gets a copy in the run's own findings folder.
        foreach (var cid in new[] { "AIA-GOV-01", "AIA-GOV-02", "AIA-TRN-01", "AIA-TRN-02" })
            Assert.True(File.Exists(Path.Combine(dir, ".nori", "runs", "r1", "findings", cid + ".json")), cid);

        var snapshot = File.ReadAllBytes(Path.Combine(dir, ".nori", "runs", "r1", "policy-snapshot.json"));
        // The digest is recomputed as lowercase hex SHA-256 of the snapshot file's bytes, so
        // run.json must record the hash of the exact bytes on disk.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(snapshot)).ToLowerInvariant(), run.GetProperty("PolicySnapshotSha256").GetString());

        // Single throws unless exactly one request went to the analysis-runs route, so the run is
        // posted once.
        var posted = File.ReadAllLines(telemetry).Select(l => JsonNode.Parse(l)!).Single(l => (string?)l["route"] == "api/telemetry/analysis-runs")["body"]!;
        Assert.Equal("r1", (string?)posted["runIdentifier"]);
        Assert.Equal("Completed", (string?)posted["status"]);
        // (2, 1, 1) means two controls analyzed, GOV-01 passed and TRN-01 failed; the two gated
        // controls are not counted as analyzed.
        Assert.Equal((2, 1, 1), ((int)posted["controlsAnalyzed"]!, (int)posted["controlsPassed"]!, (int)posted["controlsFailed"]!));
        // The telemetry reports the run's own start and the tokens its controls used (the sandbox probe's are added after it).
        Assert.Equal(run.GetProperty("Timestamp").GetDateTimeOffset(), (DateTimeOffset)posted["startedAt"]!);
        // The lower bound 1 shows tokens were counted; the upper bound is the run.json total.
        Assert.InRange((long)posted["promptTokens"]!, 1, run.GetProperty("TotalPromptTokens").GetInt64());
        Assert.InRange((long)posted["completionTokens"]!, 1, run.GetProperty("TotalCompletionTokens").GetInt64());
    }

    [Fact]
    public async Task An_unparseable_reply_errors_its_control_and_a_resume_evaluates_only_what_is_unfinished()
    {
        using var cloud = await StandIn.StartCloudAsync(Path.Combine(NoriProcess.TempDir(), "telemetry.jsonl"));
        var scriptDir = NoriProcess.TempDir();
        var script = StandIn.WriteScript(scriptDir, Script(Gov01Reply, Unparseable));
        using var model = await StandIn.StartModelAsync(script);
        // With retryCount 0 the unparseable TRN-01 reply errors on its first attempt, and the
        // model is not asked again.
        var dir = Project(cloud.BaseUrl, new JsonObject { ["provider"] = "ollama", ["endpoint"] = model.BaseUrl + "/v1", ["modelId"] = "stand-in" }, retryCount: 0);

        // ControlIds limits the run; TRN-01's reply cannot be parsed, the run goes on with GOV-01.
        var first = await Run(dir, "{\"Type\":\"Run\",\"RunId\":\"r2\",\"ControlIds\":[\"AIA-TRN-01\",\"AIA-GOV-01\"]}", script);
        // The first run's exit code is not checked, only the run state it left behind.
        var run = Json(dir, "runs", "r2", "run.json");
        Assert.Equal("Error", run.GetProperty("Status").GetString());
        // Order() sorts the names, so the check is on the set: exactly the two ControlIds, none of
        // the policy's other controls.
        Assert.Equal(new[] { "AIA-GOV-01", "AIA-TRN-01" }, run.GetProperty("Controls").EnumerateObject().Select(p => p.Name).Order());
        Assert.Equal("Error", Status(run, "AIA-TRN-01"));
        // UnassessedReason records why the errored control has no verdict.
        Assert.Equal("ProviderError", run.GetProperty("Controls").GetProperty("AIA-TRN-01").GetProperty("UnassessedReason").GetString());
        Assert.Equal("Completed", Status(run, "AIA-GOV-01"));
        // An errored control writes no findings file. GOV-02 lies outside ControlIds, so it is
        // neither gated nor written.
        Assert.False(File.Exists(Path.Combine(dir, ".nori", "findings", "AIA-TRN-01.json")));
        Assert.False(File.Exists(Path.Combine(dir, ".nori", "findings", "AIA-GOV-02.json")), first.Stdout);

        // The resume evaluates only the errored control: GOV-01's reply now could not be parsed.
        File.WriteAllText(script, Script(Unparseable, Trn01Reply));
        // The resume reuses run id r2 and names no controls; which controls to take up comes from
        // the saved run.json.
        await Run(dir, "{\"Type\":\"Run\",\"RunId\":\"r2\",\"Resume\":true}", script);
        run = Json(dir, "runs", "r2", "run.json");
        Assert.Equal("Completed", run.GetProperty("Status").GetString());
        Assert.Equal(("Completed", "Failed"), (Status(run, "AIA-GOV-01"), Status(run, "AIA-TRN-01")));
        // ResumeCount counts resumes of this run id: one so far.
        Assert.Equal(1, run.GetProperty("ResumeCount").GetInt32());

        // A run killed while GOV-01 was evaluating leaves it Executing: a resume takes up only that one.
        var node = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, ".nori", "runs", "r2", "run.json")))!;
        // Run status and control status are both edited so the file matches a run stopped
        // mid-control.
        node["Status"] = "InProgress";
        node["Controls"]!["AIA-GOV-01"]!["Status"] = "Executing";
        File.WriteAllText(Path.Combine(dir, ".nori", "runs", "r2", "run.json"), node.ToJsonString());
        // The script now fails TRN-01 again; TRN-01 staying Failed shows that this resume left it
        // untouched.
        File.WriteAllText(script, Script(Gov01Reply, Unparseable));
        await Run(dir, "{\"Type\":\"Run\",\"RunId\":\"r2\",\"Resume\":true}", script);
        run = Json(dir, "runs", "r2", "run.json");
        Assert.Equal("Completed", run.GetProperty("Status").GetString());
        Assert.Equal(("Completed", "Failed"), (Status(run, "AIA-GOV-01"), Status(run, "AIA-TRN-01")));
    }

    /// <summary>
    /// Builds a tech-doc requirement that the user must supply. When applicability tags are given,
    /// they limit which projects the requirement applies to.
    /// </summary>
    private static ResolvedEvidenceRequirementDto Requirement(EvidenceObligation obligation, params string[] applicability)
        => new() { Key = "tech-doc", Obligation = obligation, RequiresUserProvision = true, Applicability = applicability };

    /// <summary>
    /// Columns are control applicability, requirements, project tags, expected outcome and reason.
    /// Empty applicability applies everywhere; otherwise a shared tag is needed (high-risk with
    /// ai-system evaluates against ai-system, high-risk alone is NotApplicable). Only Required
    /// gates, and a Required requirement scoped to high-risk does not gate an ai-system project.
    /// </summary>
    public static TheoryData<string[], ResolvedEvidenceRequirementDto[], string[], ControlGateOutcome, ControlGateReason?> GateCases => new()
    {
        { [], [], [], ControlGateOutcome.Evaluate, null },
        { ["high-risk", "ai-system"], [], ["ai-system"], ControlGateOutcome.Evaluate, null },
        { ["high-risk"], [], ["ai-system"], ControlGateOutcome.NotApplicable, null },
        { [], [Requirement(EvidenceObligation.Required)], [], ControlGateOutcome.InsufficientEvidence, ControlGateReason.RequiredEvidenceMissing },
        { [], [Requirement(EvidenceObligation.Recommended), Requirement(EvidenceObligation.Optional)], [], ControlGateOutcome.Evaluate, null },
        { [], [Requirement(EvidenceObligation.Required, "high-risk")], ["ai-system"], ControlGateOutcome.Evaluate, null },
    };

    [Theory]
    [MemberData(nameof(GateCases))]
    public void The_evidence_gate_decides_from_applicability_and_required_evidence(
        string[] applicability, ResolvedEvidenceRequirementDto[] requirements, string[] tags, ControlGateOutcome outcome, ControlGateReason? cause)
    {
        // The last argument is the set of evidence keys present; it is empty here, so any
        // applicable Required requirement counts as missing.
        var decision = EvidenceGateCli.Decide(applicability, requirements, tags.ToHashSet(), new HashSet<string>());
        Assert.Equal((outcome, cause), (decision.Outcome, decision.Cause));
        if (requirements.Length > 0 && outcome == ControlGateOutcome.InsufficientEvidence)
        {
            Assert.Equal(new[] { "tech-doc" }, decision.MissingEvidence);
            // Supplying tech-doc turns the same case into Evaluate, which shows the gate matches
            // evidence by the requirement's Key.
            Assert.Equal(ControlGateOutcome.Evaluate, EvidenceGateCli.Decide(applicability, requirements, tags.ToHashSet(), new HashSet<string> { "tech-doc" }).Outcome);
        }
    }

    /// <summary>
    /// Cases: bare JSON; JSON in prose and fences; prose only; malformed JSON; a well-formed object
    /// with neither findings nor any objective; and an empty string.
    /// </summary>
    [Theory]
    [InlineData(Gov01Reply, false, 1)]
    [InlineData("Here is my assessment:\n" + Trn01Reply + "\nDone.", false, 1)]
    [InlineData(Unparseable, true, 0)]
    [InlineData("{\"findings\": [ {\"id\": \"X-1\", ] }", true, 0)]
    [InlineData("{\"objectives\": []}", true, 0)]
    [InlineData("", true, 0)]
    public void The_verdict_parser_reads_the_evaluator_json_and_errors_on_anything_else(string raw, bool errored, int findings)
    {
        var finding = VerdictParser.ParseFinding("Evaluator", AgentPhase.Evaluate, raw);
        Assert.Equal(errored, finding.DidError);
        // Findings is non-null even when parsing errors, with a count of 0.
        Assert.Equal(findings, finding.Findings!.Count);
        Assert.Equal(errored, finding.ErrorMessage is not null);
        if (!errored)
            Assert.Equal(2, finding.Objectives!.Count);
        // The TRN reply lists TRN01-O1 first as Violated, and with its one Failure finding the
        // score is expected to be 80.
        if (raw.Contains("TRN01-1"))
            Assert.Equal((ObjectiveVerdict.Violated, 80), (finding.Objectives![0].Verdict, finding.Score));
    }

    /// <summary>
    /// Cases map gate, failure count and disputes to a status. No gate with no failures is
    /// Completed, and Evaluate with failures is Failed. A NotApplicable or InsufficientEvidence
    /// gate decides the status even with a failure. A dispute with no gate gives ScopeDisputed
    /// despite a failure.
    /// </summary>
    [Theory]
    [InlineData(null, 0, false, AnalysisControlStatus.Completed)]
    [InlineData(ControlGateOutcome.Evaluate, 2, false, AnalysisControlStatus.Failed)]
    [InlineData(ControlGateOutcome.NotApplicable, 0, false, AnalysisControlStatus.NotApplicable)]
    [InlineData(ControlGateOutcome.InsufficientEvidence, 1, false, AnalysisControlStatus.InsufficientEvidence)]
    [InlineData(null, 1, true, AnalysisControlStatus.ScopeDisputed)]
    public void A_control_outcome_resolves_from_its_gate_failures_and_disputes(ControlGateOutcome? gate, int failures, bool disputes, AnalysisControlStatus status)
        => Assert.Equal(status, ControlOutcomeResolver.ToStatus(ControlOutcomeResolver.Resolve(gate, failures, disputes), gate, disputes));

    [Fact]
    public void A_findings_file_resolves_on_its_active_failures_its_gate_and_its_recorded_disputes()
    {
        var disputing = new ObjectiveAssessmentDto { ObjectiveId = "O1", Scope = new ObjectiveScopeDto { RecordedScopeRelation = RecordedScopeRelation.Disputes } };
        // Every file has one Failure finding and the one disputing objective; the arguments vary
        // the finding's override, the gate and ScopeGiven.
        ControlFindingsFile Make(string? overrideStatus, ControlGateOutcome? gate = null, bool? scopeGiven = false) => new()
        {
            SchemaVersion = 5,
            ScopeGiven = scopeGiven,
            GateOutcome = gate,
            GateReason = gate is null ? null : ControlGateReason.RequiredEvidenceMissing,
            Findings = [new FindingItemDto { Id = "F-1", Severity = "Failure", StatusOverride = overrideStatus }],
            Objectives = [disputing],
        };

        Assert.Equal(ControlOutcome.Fail, ControlOutcomeResolver.Resolve(Make(null)));
        // A FalsePositive override removes the only active failure, giving Pass; Open keeps it
        // active, giving Fail.
        Assert.Equal(ControlOutcome.Pass, ControlOutcomeResolver.Resolve(Make("FalsePositive")));
        Assert.Equal(ControlOutcome.Fail, ControlOutcomeResolver.Resolve(Make("Open")));
        // With ScopeGiven true the recorded dispute counts, so the control becomes NotAssessed and
        // one dispute is reported.
        Assert.Equal(ControlOutcome.NotAssessed, ControlOutcomeResolver.Resolve(Make(null, scopeGiven: true)));
        Assert.Equal(1, ControlOutcomeResolver.ScopeDisputeCount(Make(null, scopeGiven: true)));
        // An Evaluate gate yields no gate status or reason; only a gating outcome such as
        // InsufficientEvidence reports one.
        Assert.Null(ControlOutcomeResolver.GateStatus(Make(null, ControlGateOutcome.Evaluate)));
        Assert.Null(ControlOutcomeResolver.GateReason(Make(null, ControlGateOutcome.Evaluate)));
        Assert.Equal(ControlGateReason.RequiredEvidenceMissing, ControlOutcomeResolver.GateReason(Make(null, ControlGateOutcome.InsufficientEvidence)));
        var held = Make(null);
        // An integrity hold makes the same failing file NotAssessed.
        held.IntegrityHold = new ManifestIntegrityHold(HoldReason.Discrepancy, [ManifestDiscrepancyKind.ScoreClaim]);
        Assert.Equal(ControlOutcome.NotAssessed, ControlOutcomeResolver.Resolve(held));
    }

    [Fact]
    public void Usage_is_read_from_the_cli_properties_and_from_the_openai_usage()
    {
        // The CLI-style response carries cached tokens, cost and turns in AdditionalProperties,
        // with cost and turns each paired with a *_reported flag.
        var cli = new ChatResponse(new ChatMessage(ChatRole.Assistant, "x"))
        {
            Usage = new UsageDetails { InputTokenCount = 100, OutputTokenCount = 20 },
            AdditionalProperties = new() { ["cache_read_input_tokens"] = 30L, ["cost_usd"] = 0.25, ["cost_reported"] = true, ["num_turns"] = 3, ["turns_reported"] = true },
        };
        var openAi = new ChatResponse(new ChatMessage(ChatRole.Assistant, "x"))
        {
            Usage = new UsageDetails { InputTokenCount = 50, OutputTokenCount = 5, CachedInputTokenCount = 40 },
        };

        // Expected values are placed as input, output, cached input, cost fifth, turns sixth and
        // the two reported flags last. The second response takes its cached count from
        // CachedInputTokenCount and reports neither cost nor turns.
        Assert.Equal(new AgentUsage(100, 20, 30, 0, 0.25, 3, 0, 0, true, true), AgentUsage.FromResponse(cli));
        Assert.Equal(new AgentUsage(50, 5, 40, 0, 0, 0, 0, 0, false, false), AgentUsage.FromResponse(openAi));
    }
}
