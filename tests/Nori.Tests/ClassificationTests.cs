/*
 * Drives the nori CLI's classification commands end to end. Each test prepares a temp directory
 * holding config.json, runs `exec --scope-json` with a Classify or ConfirmClassification request,
 * and checks the JSON envelope, the exit code and the files on disk. Classify turns go to a model
 * server that replies according to match rules on the prompt. The CLI keeps the conversation in
 * .nori/classification/session.json, which ConfirmClassification later reads to write the
 * applicability tags and the confirming actor into config.json. The theory skips Classify and
 * writes session.json directly, so each refusal code of confirm is checked alone with config.json
 * left byte-for-byte unchanged.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Core.Classification;
using Calsatix.Nori.Cli.Models;

namespace Calsatix.Nori.Tests;

public class ClassificationTests
{
    /// <summary>
    /// Wraps proposal JSON in a ```json fence, the shape of a model reply; the first test also puts
    /// prose ("Understood.") before the fence.
    /// </summary>
    private static string Fenced(string proposalJson) => "```json\n" + proposalJson + "\n```";

    /// <summary>
    /// Builds the scope JSON for a Classify request. Roles alternate by index, so even indexes are
    /// user and odd are assistant: ("a", "b", "c") gives user, assistant, user. Every request
    /// attaches DocKey "brief", which only the first test indexes on disk.
    /// </summary>
    private static string Classify(string sessionId, params string[] turns) =>
        JsonSerializer.Serialize(new
        {
            Type = "Classify",
            SessionId = sessionId,
            Transcript = turns.Select((t, i) => new { Role = i % 2 == 0 ? "user" : "assistant", Content = t }),
            AttachedDocKeys = new[] { "brief" },
        });

    /// <summary>
    /// Starts a cloud server that logs telemetry to telemetry.jsonl and a model server scripted by
    /// the serialized rules, then writes config.json pointing at both. The cloud baseUrl ends in
    /// "/" and the model endpoint in "/v1". policyId is StandIn.SamplePolicyId, which the tests
    /// parse as a Guid. applicabilityTags starts empty so a confirm's rewrite shows. The caller
    /// owns both returned servers and disposes them.
    /// </summary>
    private static async Task<(StandIn Cloud, StandIn Model, string Dir)> StartAsync(object rules)
    {
        var dir = NoriProcess.TempDir();
        var cloud = await StandIn.StartCloudAsync(Path.Combine(dir, "telemetry.jsonl"));
        var model = await StandIn.StartModelAsync(StandIn.WriteScript(dir, JsonSerializer.Serialize(rules)));
        // config.json names "./repo" as rootDirectory, so this folder has to exist before the CLI
        // runs.
        Directory.CreateDirectory(Path.Combine(dir, "repo"));
        File.WriteAllText(Path.Combine(dir, "config.json"), $$"""
            {
              "cloudApi": { "baseUrl": "{{cloud.BaseUrl}}/", "apiKey": "local" },
              "project": { "policyId": "{{StandIn.SamplePolicyId}}", "rootDirectory": "./repo", "dataDirectory": ".nori", "applicabilityTags": [] },
              "model": { "provider": "ollama", "endpoint": "{{model.BaseUrl}}/v1", "modelId": "stand-in" }
            }
            """);
        return (cloud, model, dir);
    }

    /// <summary>
    /// Passes the scope JSON as a single argument after --scope-json.
    /// </summary>
    private static Task<NoriProcess.Result> Exec(string dir, string scope) => NoriProcess.RunAsync(dir, ["exec", "--scope-json", scope]);

    [Fact]
    public async Task A_question_then_a_proposal_then_the_confirmation_rewrite_config_json()
    {
        // Outcome Transparency, role Provider and one trigger; the resolvedTags expected on the
        // second turn come from this proposal.
        var proposal = Fenced("""
            {"kind":"proposal","summary":"A support chatbot the organisation builds and markets.","confidence":"High",
             "outcomes":["Transparency"],"roles":["Provider"],"triggers":["art50-synthetic-content-generation"],
             "rationale":[{"step":"Transparency","article":"Art. 50(1)","determination":"Transparency","explanation":"It talks to customers and writes text."}]}
            """);
        // The proposal rule needs the attached document's summary in the prompt.
        var (cloud, model, dir) = await StartAsync(new object[]
        {
            new { match = "Brief: a support chatbot.*User: We are the provider", reply = "Understood.\n" + proposal },
            new { match = "User: We build a chatbot", reply = "Do you place it on the market under your own name?" },
        });
        // These using declarations dispose both servers when the test ends, including when an
        // assertion throws.
        using var _c = cloud;
        using var _m = model;
        // The manifest maps DocKey "brief", the key every Classify request attaches, to brief.md
        // with Status "Indexed"; this is where the brief text in the prompt comes from.
        var index = Path.Combine(dir, ".nori", "wiki-file");
        Directory.CreateDirectory(index);
        File.WriteAllText(Path.Combine(index, "brief.md"), "Brief: a support chatbot that writes answers.");
        File.WriteAllText(Path.Combine(index, "manifest.json"),
            """{"Documents":[{"DocKey":"brief","File":"docs/brief.pdf","IndexFile":"brief.md","Status":"Indexed"}]}""");

        // The first request holds a single user turn, so its prompt has neither the brief's
        // summary followed by "We are the provider" nor anything else the proposal rule needs, and
        // the reply is the question.
        var first = await Exec(dir, Classify("s-1", "We build a chatbot."));
        Assert.Equal(0, first.ExitCode);
        Assert.Equal("Question", NoriProcess.Envelope(first.Stdout).GetProperty("kind").GetString());
        // After a question turn, session.json already holds two transcript entries: the user turn
        // plus the assistant's question.
        var session = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, ".nori", "classification", "session.json")))!;
        Assert.Equal("s-1", (string?)session["SessionId"]);
        Assert.Equal(2, session["Transcript"]!.AsArray().Count);

        // The whole transcript is resent as three turns (user, assistant, user), so the prompt now
        // contains "User: We are the provider" after the brief.
        var second = await Exec(dir, Classify("s-1", "We build a chatbot.", "Do you place it on the market under your own name?", "We are the provider."));
        var turn = NoriProcess.Envelope(second.Stdout);
        Assert.Equal("Proposal", turn.GetProperty("kind").GetString());
        string[] tags = ["ai-system", "transparency", "transparency-provider-synthetic", "transparency-triggers-assessed"];
        // resolvedTags is sorted before comparing because its order in the envelope is not what is
        // being tested; the tags literal is written in sorted order.
        Assert.Equal(tags, turn.GetProperty("resolvedTags").EnumerateArray().Select(t => t.GetString()).Order());
        Assert.Equal(EuAiActClassificationDefinitionCli.DefinitionVersionValue, turn.GetProperty("definitionVersion").GetString());

        // The confirm request carries only the session id and the actor; the proposal to record is
        // taken from session.json.
        var confirm = await Exec(dir, """{"Type":"ConfirmClassification","SessionId":"s-1","Actor":{"Name":"Ada"}}""");
        Assert.Equal(0, confirm.ExitCode);
        var envelope = NoriProcess.Envelope(confirm.Stdout);
        Assert.True(envelope.GetProperty("succeeded").GetBoolean());
        // Unlike the proposal turn, these tags are compared unsorted, so confirm returns them in
        // the same order as tags.
        Assert.Equal(tags, envelope.GetProperty("applicabilityTags").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal(EuAiActClassificationDefinitionCli.DefinitionVersionValue, envelope.GetProperty("definitionVersion").GetString());

        // config.json is rewritten in place: the tags replace the empty list and
        // project.classification.confirmedBy.name holds the actor's name.
        var config = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "config.json")))!;
        Assert.Equal(tags, config["project"]!["applicabilityTags"]!.AsArray().Select(t => (string?)t));
        Assert.Equal("Ada", (string?)config["project"]!["classification"]!["confirmedBy"]!["name"]);
        // What the next Run's gate reads: the record, and the tags held to it.
        var record = ClassificationRecordReader.Read(Path.Combine(dir, "config.json"));
        // record.Reason is the assertion message and only shows when IsRecorded is false.
        Assert.True(record.IsRecorded, record.Reason);
        Assert.False(ClassificationScopeValidator.Validate(Guid.Parse(StandIn.SamplePolicyId), tags, record).Blocks);
        // Without a record, one tag spelling the producible set run together is not that set.
        Assert.True(ClassificationScopeValidator.Validate(Guid.Parse(StandIn.SamplePolicyId), [string.Concat(tags)], null).Blocks);
    }

    [Fact]
    public async Task Classify_refuses_an_empty_transcript_and_reports_a_proposal_it_cannot_resolve()
    {
        // The single rule replies with a proposal that has no "kind" field and includes the
        // unknown outcome "VeryRisky".
        var (cloud, model, dir) = await StartAsync(new object[]
        {
            new { match = "User: unknown outcome", reply = Fenced("""
                {"summary":"s","confidence":"High","outcomes":["Transparency","VeryRisky"],"roles":["Provider"],
                 "rationale":[{"step":"4","article":"Art. 50","determination":"d","explanation":"e"}]}
                """) },
        });
        using var _c = cloud;
        using var _m = model;
        // Snapshot of config.json so the test can prove that neither the refused Classify nor the
        // failed confirm writes to it.
        var configBefore = File.ReadAllText(Path.Combine(dir, "config.json"));

        // A Classify request with an empty transcript ends with exit code 1.
        Assert.Equal(1, (await Exec(dir, """{"Type":"Classify","SessionId":"s-2","Transcript":[]}""")).ExitCode);

        // An unresolvable proposal is still returned as kind "Proposal" with exit 0. Its
        // resolvedTags is JSON null and resolveError names the unknown outcome.
        var unknown = await Exec(dir, Classify("s-2", "unknown outcome"));
        Assert.Equal(0, unknown.ExitCode);
        var turn = NoriProcess.Envelope(unknown.Stdout);
        Assert.Equal("Proposal", turn.GetProperty("kind").GetString());
        Assert.Equal(JsonValueKind.Null, turn.GetProperty("resolvedTags").ValueKind);
        Assert.Contains("VeryRisky", turn.GetProperty("resolveError").GetString());

        // Confirming that session fails with the UnknownTriggerFact code as the exit code and
        // "succeeded" false.
        var confirm = await Exec(dir, """{"Type":"ConfirmClassification","SessionId":"s-2"}""");
        Assert.Equal((int)ConfirmClassificationCode.UnknownTriggerFact, confirm.ExitCode);
        Assert.False(NoriProcess.Envelope(confirm.Stdout).GetProperty("succeeded").GetBoolean());
        Assert.Equal(configBefore, File.ReadAllText(Path.Combine(dir, "config.json")));
    }

    /// <summary>
    /// Each row holds the session id sent to confirm, the proposal outcome, comma-separated roles,
    /// the exclusion basis, the confidence and the expected code. "other" does not match the stored
    /// "s-3", and a null outcome stores no proposal; both give NoUsableSession. "low" gives
    /// ConfidenceTooLow. HighRisk with no role needs a role. OutOfScope without a basis, or
    /// MinimalRisk with one, gives ScopeExclusionBasisRequired. The bases "notAnAiSystem", "None"
    /// and "1" are unknown. Only OutOfScope with "NotAnAiSystem" succeeds.
    /// </summary>
    [Theory]
    [InlineData("other", "Transparency", "Provider", null, "High", ConfirmClassificationCode.NoUsableSession)]
    [InlineData("s-3", null, null, null, null, ConfirmClassificationCode.NoUsableSession)]
    [InlineData("s-3", "Transparency", "Provider", null, "low", ConfirmClassificationCode.ConfidenceTooLow)]
    [InlineData("s-3", "HighRisk", "", null, "High", ConfirmClassificationCode.OperatorRoleRequired)]
    [InlineData("s-3", "OutOfScope", "", null, "High", ConfirmClassificationCode.ScopeExclusionBasisRequired)]
    [InlineData("s-3", "MinimalRisk", "Provider", "NotAnAiSystem", "High", ConfirmClassificationCode.ScopeExclusionBasisRequired)]
    [InlineData("s-3", "OutOfScope", "", "notAnAiSystem", "High", ConfirmClassificationCode.UnknownExclusionBasis)]
    [InlineData("s-3", "OutOfScope", "", "None", "High", ConfirmClassificationCode.UnknownExclusionBasis)]
    [InlineData("s-3", "OutOfScope", "", "1", "High", ConfirmClassificationCode.UnknownExclusionBasis)]
    [InlineData("s-3", "OutOfScope", "", "NotAnAiSystem", "High", ConfirmClassificationCode.Success)]
    public async Task Confirm_refuses_what_cannot_be_recorded_and_leaves_config_json_unchanged(
        string confirmSession, string? outcomes, string? roles, string? basis, string? confidence, ConfirmClassificationCode expected)
    {
        var dir = NoriProcess.TempDir();
        var configPath = Path.Combine(dir, "config.json");
        // A minimal config with no cloudApi or model section; these confirms run with no servers
        // started. The triple-$ raw string keeps single braces literal.
        File.WriteAllText(configPath, $$$"""{"project":{"policyId":"{{{StandIn.SamplePolicyId}}}","dataDirectory":".nori","applicabilityTags":[]}}""");
        var configBefore = File.ReadAllText(configPath);
        var definition = new EuAiActClassificationDefinitionCli();
        // PolicyId matches the config's policyId, and SessionId is fixed at "s-3" for every row.
        var session = new ClassificationSession { SchemaVersion = 1, SessionId = "s-3", PolicyId = Guid.Parse(StandIn.SamplePolicyId) };
        if (outcomes is not null)
        {
            // Roles "" splits to an empty list because of RemoveEmptyEntries. The roles! and
            // confidence! assertions rely on each row that has outcomes also having roles and
            // confidence.
            session.LatestProposal = new ClassificationProposal
            {
                Outcomes = [outcomes], Roles = roles!.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList(),
                ExclusionBasis = basis, Confidence = confidence!, Summary = "s",
                Rationale = [new() { Step = "1", Article = "Art. 2", Determination = "d", Explanation = "e" }],
            };
            session.LatestProposalUtc = DateTime.UtcNow.ToString("O");
            // The stored tags come from the same definition the CLI uses. An empty roles string
            // maps to CliOperatorRole.None, because Enum.Parse would throw on "".
            session.LatestResolvedTags = definition.ResolveTags(Enum.Parse<CliRiskOutcome>(outcomes),
                roles.Length == 0 ? CliOperatorRole.None : Enum.Parse<CliOperatorRole>(roles), []).ToList();
            session.LatestProposalDefinitionVersion = definition.DefinitionVersion;
        }
        Directory.CreateDirectory(Path.Combine(dir, ".nori", "classification"));
        File.WriteAllText(Path.Combine(dir, ".nori", "classification", "session.json"), JsonSerializer.Serialize(session));

        // The same call as Exec, written out here because this test builds its directory without
        // StartAsync.
        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", $$"""{"Type":"ConfirmClassification","SessionId":"{{confirmSession}}"}"""]);

        Assert.Equal((int)expected, result.ExitCode);
        // The confirm code is reported twice, as the process exit code and as the envelope's
        // "code" field, and both must match.
        Assert.Equal((int)expected, NoriProcess.Envelope(result.Stdout).GetProperty("code").GetInt32());
        // The one success row, OutOfScope with NotAnAiSystem, records "scope-exclusion-assessed"
        // as the first applicability tag.
        if (expected == ConfirmClassificationCode.Success)
            Assert.Equal("scope-exclusion-assessed", (string?)JsonNode.Parse(File.ReadAllText(configPath))!["project"]!["applicabilityTags"]![0]);
        else
            Assert.Equal(configBefore, File.ReadAllText(configPath));
    }
}
