/*
 * Builds a finished run on disk for tests of later jobs, and runs the regulatory report job in
 * process against it. WriteAsync writes the config and repository, then the policy snapshot, a
 * findings snapshot per control, and run.json last. run.json's digests are computed from the same
 * snapshot string and object that were written. ReportAsync builds RegulatoryReportOrchestrator
 * over that config, with a factory that returns one fixed IChatClient; by default that is a
 * ScriptedModel that throws on any prompt.
 */
using System.Text.Json;
using Calsatix.Nori.Cli;
using Calsatix.Nori.Cli.Core;
using Calsatix.Nori.Cli.Generated;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calsatix.Nori.Tests;

/// <summary>
/// A finished run's files as the Run job writes them: run.json, the findings snapshot and the
/// policy snapshot whose digests run.json records. AUTH_01 passed, CRYP_01 failed.
/// </summary>
internal static class SavedRun
{
    /// <summary>
    /// RunId is shared by WriteAsync, RunFolder, ReportPath and ReportAsync, so they all address
    /// the same run folder.
    /// </summary>
    public const string RunId = "run-1";

    /// <summary>Writes the project (config.json, a repository) and the run into a fresh folder.</summary>
    public static async Task<(string Dir, ExecutorConfig Config)> WriteAsync()
    {
        var dir = NoriProcess.TempDir();
        var repo = Path.Combine(dir, "repo");
        Directory.CreateDirectory(repo);
        File.WriteAllText(Path.Combine(repo, "package.json"), "{}");
        // The in-memory config and the written config.json name the same directories, so
        // in-process code and a child process see one project.
        var config = new ExecutorConfig();
        config.Project.RootDirectory = repo;
        config.Project.DataDirectory = Path.Combine(dir, ".nori");
        config.Model.Provider = "ollama";
        File.WriteAllText(Path.Combine(dir, "config.json"), JsonSerializer.Serialize(new
        {
            Project = new { config.Project.RootDirectory, config.Project.DataDirectory },
            Model = new { config.Model.Provider, ConnectionType = "DirectAPI", Endpoint = "http://127.0.0.1:9/v1", ModelId = "stand-in" }
        }, JsonSerializerOptions.Web));

        var writer = new LocalFileWriter(config, NullLogger<LocalFileWriter>.Instance);
        var snapshot = new PolicySnapshot
        {
            PolicyId = Guid.NewGuid(), PolicyName = "Test policy", PolicyVersion = "1", Complete = true, PolicyControlCount = 2,
            Controls =
            [
                new() { ControlIdentifier = "AUTH_01", Title = "Authentication", Severity = "High", Methodology = new ControlTaskDto
                {
                    ControlId = "AUTH_01",
                    SubAgents = [new AgentDefinitionDto { Name = "Auth evaluator", Phase = AgentPhase.Evaluate, Objectives = [new AgentObjectiveDto { ObjectiveId = "AUTH_01-O1", Name = "MFA enforced" }] }]
                } },
                new() { ControlIdentifier = "CRYP_01", Title = "Cryptography", Severity = "Critical" },
            ]
        };
        // Nulls are omitted, and this exact string is both written to disk and digested, so
        // PolicySnapshotSha256 matches the file.
        var snapshotJson = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        });
        Directory.CreateDirectory(Path.Combine(writer.RunsFolder, RunId));
        File.WriteAllText(Path.Combine(writer.RunsFolder, RunId, Orchestrator.PolicySnapshotFileName), snapshotJson);

        // AUTH_01 has no findings, giving score 100 and Completed; CRYP_01 has one Failure, giving
        // score 40 and Failed.
        var pass = Findings("AUTH_01", []);
        pass.Objectives.Add(new ObjectiveAssessmentDto { ObjectiveId = "AUTH_01-O1", Name = "MFA enforced", Verdict = ObjectiveVerdict.Satisfied, Rationale = "MFA is required." });
        var fail = Findings("CRYP_01", [new FindingItemDto { Id = "CRYP_01-1", Title = "Weak hash", Severity = "Failure", Location = "src/hash.js:3", Description = "MD5 is used." }]);
        var state = new AnalysisRunState
        {
            RunId = RunId, Status = AnalysisRunStatus.Completed, Timestamp = DateTimeOffset.UtcNow, GitCommit = "0123abc", Model = "ollama/stand-in",
            SourceRoot = repo, PolicyControlCount = 2, RequestedControlIds = ["AUTH_01", "CRYP_01"],
            PolicySnapshotSha256 = Orchestrator.SnapshotDigest(snapshotJson),
            PolicyContentDigest = PolicyContentDigest.Compute(snapshot),
        };
        foreach (var file in new[] { pass, fail })
        {
            await writer.WriteRunFindingsSnapshotAsync(RunId, file.ControlId, file);
            // Only findings with Severity Failure are counted, and any one of them makes the
            // control Failed.
            var failures = file.Findings.Count(f => f.Severity == "Failure");
            state.Controls[file.ControlId] = new ControlExecutionState
            {
                Status = failures > 0 ? AnalysisControlStatus.Failed : AnalysisControlStatus.Completed,
                FindingsSchemaVersion = 5, Score = file.Score, FindingsCount = file.Findings.Count, FailureCount = failures, WarningCount = 0, SuppressedCount = 0,
            };
        }
        // run.json is written only after every control entry is filled.
        await writer.WriteRunJsonAsync(RunId, state.Snapshot());
        return (dir, config);
    }

    /// <summary>
    /// The score is 40 when there are findings and 100 otherwise. GateOutcome Evaluate marks both
    /// controls as evaluated, not gated.
    /// </summary>
    private static ControlFindingsFile Findings(string id, List<FindingItemDto> findings) => new()
    {
        SchemaVersion = 5, ControlId = id, RunId = RunId, Score = findings.Count > 0 ? 40 : 100,
        GitCommit = "0123abc", GateOutcome = ControlGateOutcome.Evaluate, Findings = findings,
    };

    public static string RunFolder(ExecutorConfig config) => Path.Combine(config.Project.DataDirectory, "runs", RunId);

    /// <summary>
    /// This is the path where the report job is expected to write its markdown for this run.
    /// </summary>
    public static string ReportPath(ExecutorConfig config) => Path.Combine(config.Project.DataDirectory, "reports", $"regulatory-report-{RunId}.md");

    /// <summary>The job in-process, with the given model in place of the configured one.</summary>
    public static Task ReportAsync(ExecutorConfig config, RegulatoryReportMode mode, string? overrideReason = null, IChatClient? model = null) =>
        new RegulatoryReportOrchestrator(
                config,
                new NoriApiClient(string.Empty, new HttpClient()),
                new ModelFactory(model ?? new ScriptedModel(_ => throw new InvalidOperationException("no model in this test"))),
                new LocalFileWriter(config, NullLogger<LocalFileWriter>.Instance),
                NullLogger<RegulatoryReportOrchestrator>.Instance)
            .RunAsync(RunId, mode, null, CancellationToken.None, overrideReason);

    /// <summary>
    /// Ignores the model config and working directory and returns the one client for every request,
    /// so any prompt the report job sends goes to the supplied or default model.
    /// </summary>
    private sealed class ModelFactory(IChatClient client) : IChatClientFactory
    {
        public IChatClient CreateClient(ModelConfig model, string workingDirectory) => client;
    }
}

/// <summary>A model stand-in answering every prompt through <paramref name="reply"/>; records the prompts.</summary>
internal sealed class ScriptedModel(Func<string, string> reply) : IChatClient
{
    /// <summary>
    /// Holds each call's prompt in call order, for tests to inspect.
    /// </summary>
    public List<string> Prompts { get; } = [];

    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        // string.Concat joins the message texts with no separator.
        var prompt = string.Concat(messages.Select(m => m.Text));
        Prompts.Add(prompt);
        return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply(prompt))));
    }

    /// <summary>
    /// Only GetResponseAsync answers; streaming is not supported.
    /// </summary>
    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException();

    public object? GetService(Type serviceType, object? serviceKey = null) => null;

    public void Dispose() { }
}
