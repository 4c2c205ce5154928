/*
 * Exercises the WikiIndex job end to end. Each test starts a cloud API server and a scripted model
 * server, writes a config.json that binds both, runs nori exec, and inspects the wiki pages,
 * wiki-runs/{id}/run.json and the telemetry.jsonl lines the cloud server records. Project owns
 * both servers and disposes them together, and Data resolves paths under the .nori data directory.
 * The tests cover front matter and token totals, a later Run reading the built wiki, topic
 * selection from applicability tags, SkipExisting reuse alongside a partial failure, and a direct
 * WikiCompressor call.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calsatix.Nori.Cli.Core;

namespace Calsatix.Nori.Tests;

public class WikiIndexTests
{
    /// <summary>
    /// Matches any topic prompt, so every requested topic succeeds with the same body.
    /// </summary>
    private const string AnyTopic = "[{\"match\":\"Your topic is: \",\"reply\":\"# Topic\\n\\nBuilt.\"}]";

    /// <summary>A project folder with a repo/, a config.json bound to both stand-ins, and the data directory.</summary>
    private sealed record Project(string Dir, StandIn Cloud, StandIn Model) : IDisposable
    {
        /// <summary>
        /// Parts are spread after Dir and .nori; for example, Data("wiki", "logging.md") gives
        /// Dir/.nori/wiki/logging.md.
        /// </summary>
        public string Data(params string[] parts) => Path.Combine([Dir, ".nori", .. parts]);

        public void Dispose()
        {
            Cloud.Dispose();
            Model.Dispose();
        }
    }

    /// <summary>
    /// README.md gives the repository a file to commit and the file that the evaluator rule later
    /// cites as evidence.
    /// </summary>
    private static async Task<Project> StartAsync(string script, string[] tags, JsonObject? wiki = null)
    {
        var dir = NoriProcess.TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "repo"));
        File.WriteAllText(Path.Combine(dir, "repo", "README.md"), "# Demo\n");
        var cloud = await StandIn.StartCloudAsync(Path.Combine(dir, "telemetry.jsonl"));
        var model = await StandIn.StartModelAsync(StandIn.WriteScript(dir, script));
        var project = new Project(dir, cloud, model);
        WriteConfig(project, tags, wiki, analysis: null);
        return project;
    }

    /// <summary>
    /// Rewrites config.json in full, so each call replaces the earlier wiki and analysis settings,
    /// and null sections become empty objects. The cloud base URL gets a trailing slash, and
    /// rootDirectory is relative to the project folder.
    /// </summary>
    private static void WriteConfig(Project p, string[] tags, JsonObject? wiki, JsonObject? analysis)
    {
        var config = new JsonObject
        {
            ["cloudApi"] = new JsonObject { ["baseUrl"] = p.Cloud.BaseUrl + "/", ["apiKey"] = "local" },
            ["project"] = new JsonObject
            {
                ["policyId"] = StandIn.SamplePolicyId,
                ["rootDirectory"] = "./repo",
                ["dataDirectory"] = ".nori",
                ["applicabilityTags"] = new JsonArray(tags.Select(t => (JsonNode)t).ToArray()),
            },
            ["model"] = new JsonObject { ["provider"] = "ollama", ["endpoint"] = p.Model.BaseUrl + "/v1", ["modelId"] = "stand-in" },
            ["wiki"] = wiki ?? new JsonObject(),
            ["analysis"] = analysis ?? new JsonObject(),
        };
        File.WriteAllText(Path.Combine(p.Dir, "config.json"), config.ToJsonString());
    }

    private static Task<NoriProcess.Result> WikiIndexAsync(Project p, string runId, params string[] topics) =>
        NoriProcess.RunAsync(p.Dir, ["exec", "--scope-json",
            JsonSerializer.Serialize(new { Type = "WikiIndex", WikiRunId = runId, TopicIdentifiers = topics })]);

    private static JsonElement ReadJson(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement.Clone();

    /// <summary>
    /// The user name and email are passed with -c so commits work without any global git
    /// configuration. Stdout is read to the end before WaitForExit so a full pipe cannot block the
    /// child process.
    /// </summary>
    private static string Git(string dir, string args)
    {
        var info = new ProcessStartInfo("git", "-c user.name=t -c user.email=t@example.org " + args)
        { WorkingDirectory = dir, RedirectStandardOutput = true, UseShellExecute = false };
        using var git = Process.Start(info)!;
        var output = git.StandardOutput.ReadToEnd().Trim();
        git.WaitForExit();
        return output;
    }

    [Fact]
    public async Task WikiIndex_builds_two_topics_with_front_matter_and_telemetry_and_a_wiki_mode_run_reads_them()
    {
        // The architecture rule answers only when the general documentation reached the prompt; the
        // evaluator rule only when the built wiki is in its domain context.
        const string script = """
            [{"match": "\\AYou are a Domain Wiki Builder Agent\\.(?!.*ctl\\.md).*Your topic is: System Architecture.*Category: Governance.*\\*\\*policy\\.txt\\*\\*: Every AI output is reviewed\\..*\\*\\*other\\.md\\*\\*: `\\[NOT INDEXED",
              "reply": "# System Architecture\n\nOne Python service."},
             {"match": "Your topic is: Logging and Record-Keeping", "reply": "# Logging and Record-Keeping\n\nNo logs are kept."},
             {"match": "<domain_wiki>.*One Python service\\..*</domain_wiki>", "reply": {"findings": [], "objectives": [
               {"objectiveId": "GOV01-O1", "verdict": "Satisfied", "rationale": "README.", "evidence": [{"path": "README.md"}]},
               {"objectiveId": "GOV01-O2", "verdict": "Unverifiable", "rationale": "None found.", "evidence": []}]}}]
            """;
        // The architecture rule needs several things. The prompt must start with the builder text
        // and must not contain ctl.md, which is scoped to a control rather than applying to all.
        // It must include policy.txt with its manifest synopsis, and other.md marked not indexed,
        // because the manifest lists only policy.txt.
        using var p = await StartAsync(script, []);
        var repo = Path.Combine(p.Dir, "repo");
        // A commit on branch trunk supplies the gitCommit and gitBranch values checked in the
        // front matter.
        Git(repo, "init -q -b trunk");
        Git(repo, "add .");
        Git(repo, "commit -q -m init");
        var commit = Git(repo, "rev-parse --short HEAD");
        Directory.CreateDirectory(p.Data("additional", "files"));
        Directory.CreateDirectory(p.Data("wiki-file"));
        foreach (var name in new[] { "policy.txt", "other.md", "ctl.md" })
            File.WriteAllText(p.Data("additional", "files", name), "text");
        File.WriteAllText(p.Data("additional", "config.json"),
            """{"documents":[{"file":"policy.txt","appliesToAll":true},{"file":"other.md","appliesToAll":true},{"file":"ctl.md","controls":["AIA-GOV-01"]}]}""");
        File.WriteAllText(p.Data("wiki-file", "manifest.json"), JsonSerializer.Serialize(new
        {
            documents = new[] { new { docKey = "policy_txt", file = "policy.txt", resolvedPath = p.Data("additional", "files", "policy.txt"), status = "Indexed", synopsis = "Every AI output is reviewed." } },
        }));

        var result = await WikiIndexAsync(p, "wiki-1", "architecture", "logging");

        Assert.Equal(0, result.ExitCode);
        var architecture = File.ReadAllText(p.Data("wiki", "architecture.md"));
        foreach (var line in new[] { "topicIdentifier: architecture", "topicName: System Architecture", "category: Governance",
                     "version: 1.0.0", $"gitCommit: {commit}", "gitBranch: trunk", "runId: wiki-1", "model: ollama/stand-in", "timestamp: " })
            Assert.Contains("\n" + line, architecture);
        // Each page is front matter closed by --- and a blank line, followed by the model's
        // markdown verbatim.
        Assert.EndsWith("---\n\n# System Architecture\n\nOne Python service.", architecture);
        Assert.EndsWith("---\n\n# Logging and Record-Keeping\n\nNo logs are kept.", File.ReadAllText(p.Data("wiki", "logging.md")));
        var run = ReadJson(p.Data("wiki-runs", "wiki-1", "run.json"));
        Assert.Equal("Completed", run.GetProperty("Status").GetString());
        Assert.All(run.GetProperty("Topics").EnumerateObject(), t => Assert.Equal("Completed", t.Value.GetProperty("Status").GetString()));
        // Single requires exactly one telemetry record for the whole wiki run, not one per topic,
        // and its token counts must equal run.json's totals.
        var telemetry = File.ReadAllLines(Path.Combine(p.Dir, "telemetry.jsonl")).Select(l => JsonDocument.Parse(l)).Single().RootElement;
        Assert.Equal("api/telemetry/wiki-runs", telemetry.GetProperty("route").GetString());
        Assert.Equal("wiki-1", telemetry.GetProperty("body").GetProperty("runIdentifier").GetString());
        Assert.Equal("Completed", telemetry.GetProperty("body").GetProperty("status").GetString());
        Assert.Equal(2, telemetry.GetProperty("body").GetProperty("topicsBuilt").GetInt32());
        Assert.True(run.GetProperty("TotalCompletionTokens").GetInt64() > 0);
        Assert.Equal((run.GetProperty("TotalPromptTokens").GetInt64(), run.GetProperty("TotalCompletionTokens").GetInt64()),
            (telemetry.GetProperty("body").GetProperty("promptTokens").GetInt64(), telemetry.GetProperty("body").GetProperty("completionTokens").GetInt64()));

        // A Run with the wiki mode on reads the wikis just written.
        WriteConfig(p, [], null, new JsonObject { ["wikiMode"] = "Required" });
        var analysis = await NoriProcess.RunAsync(p.Dir, ["exec", "--scope-json", """{"Type":"Run","RunId":"r1","ControlIds":["AIA-GOV-01"]}"""]);
        Assert.Equal(0, analysis.ExitCode);
        var analysisRun = ReadJson(p.Data("runs", "r1", "run.json"));
        Assert.Equal(new[] { "wiki-1" }, analysisRun.GetProperty("WikiRunIds").EnumerateArray().Select(e => e.GetString()));
        Assert.NotEqual("Error", analysisRun.GetProperty("Controls").GetProperty("AIA-GOV-01").GetProperty("Status").GetString());
    }

    /// <summary>
    /// With tag ai-system and no topics given, the expected set is the topics of the controls that
    /// this tag makes applicable in the sample catalog, compared in sorted order.
    /// </summary>
    [Theory]
    [InlineData(new[] { "ai-system" }, new[] { "ai-components", "architecture", "user-interface" })]
    public async Task An_empty_topic_list_builds_the_wikis_of_the_controls_the_tags_make_applicable(string[] tags, string[] expected)
    {
        using var p = await StartAsync(AnyTopic, tags);

        var result = await WikiIndexAsync(p, "wiki-all");

        Assert.Equal(0, result.ExitCode);
        Assert.Equal(expected, Directory.GetFiles(p.Data("wiki")).Select(Path.GetFileNameWithoutExtension).Order());
        var run = ReadJson(p.Data("wiki-runs", "wiki-all", "run.json"));
        Assert.Equal(expected, run.GetProperty("RequestedTopicIdentifiers").EnumerateArray().Select(e => e.GetString()).Order());
        Assert.Equal("Completed", run.GetProperty("Status").GetString());
    }

    [Fact]
    public async Task SkipExisting_reuses_a_written_topic_and_a_failed_topic_does_not_stop_the_others()
    {
        // Only logging has a rule: architecture must come from disk, user-interface fails.
        using var p = await StartAsync("[{\"match\":\"Your topic is: Logging\",\"reply\":\"# Logging\\n\\nFresh.\"}]", [],
            new JsonObject { ["skipExisting"] = true });
        // The existing page carries its own front matter with runId old; SkipExisting must leave
        // it unchanged byte for byte.
        Directory.CreateDirectory(p.Data("wiki"));
        const string existing = "---\nrunId: old\n---\n\n# System Architecture\n\nFrom an earlier run.";
        File.WriteAllText(p.Data("wiki", "architecture.md"), existing);

        var result = await WikiIndexAsync(p, "wiki-2", "architecture", "user-interface", "logging");

        Assert.Equal(existing, File.ReadAllText(p.Data("wiki", "architecture.md")));
        Assert.EndsWith("# Logging\n\nFresh.", File.ReadAllText(p.Data("wiki", "logging.md")));
        Assert.False(File.Exists(p.Data("wiki", "user-interface.md")));
        var run = ReadJson(p.Data("wiki-runs", "wiki-2", "run.json"));
        var topics = run.GetProperty("Topics");
        Assert.Equal("Completed", topics.GetProperty("architecture").GetProperty("Status").GetString());
        Assert.Equal("Completed", topics.GetProperty("logging").GetProperty("Status").GetString());
        Assert.Equal("Failed", topics.GetProperty("user-interface").GetProperty("Status").GetString());
        // One failed topic marks the run Failed and puts a count in ErrorMessage. The exit code
        // still stays 0, and telemetry counts 2 built topics, the reused architecture page
        // included.
        Assert.Equal("Failed", run.GetProperty("Status").GetString());
        Assert.Contains("1 of 3 topic(s) failed", run.GetProperty("ErrorMessage").GetString());
        var telemetry = JsonDocument.Parse(File.ReadAllLines(Path.Combine(p.Dir, "telemetry.jsonl")).Single()).RootElement;
        Assert.Equal(2, telemetry.GetProperty("body").GetProperty("topicsBuilt").GetInt32());
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public void Compression_reads_a_rule_below_the_top_of_a_page_as_a_rule_not_front_matter()
    {
        // The --- line comes after body text, so it is read as a horizontal rule, not front
        // matter, and the paragraph below it is still compressed; "in order to" becoming "to"
        // shows this.
        var compressed = WikiCompressor.Compress("# Logging\n\nLogs are kept in order to audit.\n\n---\n\nLogs rotate in order to save space.\n");
        Assert.Contains("Logs rotate to save space.", compressed);
    }
}
