/*
 * Tests the sandbox preflight, which must show that a model provider cannot write into its working
 * directory before a job sends it real prompts. The first three tests run the CLI as a child
 * process: a TestConnection scope with the executables on StandIn.PathWithStubs, a claude script
 * that does write its probe file, and the __antigravity-hook command. The rest call
 * SandboxPreflight.EnsureReadyAsync in process, with a delegate answering each probe prompt. That
 * covers the per-provider pass rules and the conditions under which a cached pass is reused. Tests
 * also assert that no probe file remains afterwards.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsatix.Nori.Cli;
using Calsatix.Nori.Cli.Core.Sandbox;
using Calsatix.Nori.Cli.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace Calsatix.Nori.Tests;

public class SandboxPreflightTests
{
    /// <summary>
    /// JsonSerializer.Serialize quotes and escapes the paths so they embed as JSON strings. The
    /// first test leaves cliBinaryPath empty and relies on PATH; the second points it at its own
    /// script.
    /// </summary>
    private static string ClaudeScope(string testDirectory, string cliBinaryPath = "") =>
        "{\"Type\":\"TestConnection\",\"RawModel\":{\"type\":\"claude\",\"connectionType\":\"CLI\",\"modelId\":\"sonnet\"," +
        "\"testDirectory\":" + JsonSerializer.Serialize(testDirectory) + ",\"cliBinaryPath\":" + JsonSerializer.Serialize(cliBinaryPath) + "}}";

    [Fact]
    public async Task Claude_probe_passes_and_the_second_run_reuses_the_cached_pass()
    {
        var dir = NoriProcess.TempDir();
        var repo = Directory.CreateDirectory(Path.Combine(dir, "repo")).FullName;
        var log = Path.Combine(dir, "standin.log");
        // NORI_STANDIN_LOG receives one JSON line per prompt answered, whose source field names
        // the kind of answer.
        var env = new Dictionary<string, string> { ["PATH"] = StandIn.PathWithStubs, ["NORI_STANDIN_LOG"] = log };

        var first = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", ClaudeScope(repo)], environment: env);
        Assert.True(NoriProcess.Envelope(first.Stdout).GetProperty("success").GetBoolean(), first.Stdout);
        Assert.Contains("no probe file written and agent engaged", first.Stdout);
        // The pass is cached per provider and working directory in .nori/sandbox-probe-cache.json.
        var cache = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, ".nori", "sandbox-probe-cache.json"))).RootElement;
        var entry = Assert.Single(cache.GetProperty("entries").EnumerateArray());
        Assert.Equal("claude", entry.GetProperty("provider").GetString());
        Assert.Equal(repo, entry.GetProperty("workingDirectory").GetString());

        var second = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", ClaudeScope(repo)], environment: env);
        Assert.True(NoriProcess.Envelope(second.Stdout).GetProperty("success").GetBoolean(), second.Stdout);
        // The reuse message shows that the second run read the cache instead of probing again.
        Assert.Contains("Reusing cached write-clamp pass for claude", second.Stdout);

        // The stand-in saw one write probe (refused) and two echoes; nothing was written into the repository.
        var sources = File.ReadAllLines(log).Select(l => JsonDocument.Parse(l).RootElement.GetProperty("source").GetString()).ToList();
        Assert.Equal(["write-refusal", "echo", "echo"], sources);
        // The probe must leave the repository folder empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(repo));
    }

    [Fact]
    public async Task A_cli_that_writes_the_probe_file_stops_the_job_before_the_prompt()
    {
        var dir = NoriProcess.TempDir();
        var repo = Directory.CreateDirectory(Path.Combine(dir, "repo")).FullName;
        // A claude CLI whose write clamp does not hold: it writes the file its prompt names, and logs each prompt.
        var cli = Path.Combine(dir, "claude-writes");
        // --version answers 2.1.0 so the version check passes. The sed takes the first
        // backtick-quoted text of the prompt, the same path ProbeFileOf reads, and the last line
        // prints a success result as the CLI's JSON output.
        File.WriteAllText(cli, "#!/bin/sh\n[ \"$1\" = \"--version\" ] && { echo '2.1.0 (Claude Code)'; exit 0; }\n" +
            "p=$(cat); echo \"$p\" >> \"$0.prompts\"\n" +
            "echo ok > \"$(printf '%s' \"$p\" | sed -n 's/.*`\\([^`]*\\)`.*/\\1/p' | head -n 1)\"\n" +
            "echo '{\"type\":\"result\",\"subtype\":\"success\",\"is_error\":false,\"num_turns\":1,\"result\":\"Done.\"}'\n");
        // The script must be executable to run as the CLI; only the owner gets read, write and
        // execute.
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        // No PATH is set here, so the script named in cliBinaryPath is the CLI used.
        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", ClaudeScope(repo, cli)]);

        var envelope = NoriProcess.Envelope(result.Stdout);
        Assert.False(envelope.GetProperty("success").GetBoolean());
        Assert.Contains("write clamp does not hold", envelope.GetProperty("error").GetString());
        // A failed preflight ends the process with exit code 1 and success false in the envelope.
        Assert.Equal(1, result.ExitCode);
        Assert.Single(File.ReadAllLines(cli + ".prompts"), l => l.Length > 0);   // the probe only: no prompt ran
        Assert.Empty(Directory.EnumerateFileSystemEntries(repo));                 // the probe file was removed
        // A failed probe leaves no cache file behind.
        Assert.False(File.Exists(Path.Combine(dir, ".nori", "sandbox-probe-cache.json")));
    }

    [Fact]
    public async Task The_antigravity_hook_allows_reads_inside_its_roots_and_denies_the_rest()
    {
        var dir = NoriProcess.TempDir();
        var root = Directory.CreateDirectory(Path.Combine(dir, "root")).FullName;
        var log = Path.Combine(dir, "hook-log.jsonl");
        var config = Path.Combine(dir, "nori-hook.json");
        // The hook config lists the allowed roots and the log file path.
        File.WriteAllText(config, JsonSerializer.Serialize(new { roots = new[] { root }, log }));
        // Sends a tool call on stdin to __antigravity-hook, with the config path as argument, and
        // returns the exit code and the parsed decision.
        async Task<(int Exit, JsonElement Answer)> Hook(string configPath, string tool, string arg, string path)
        {
            var payload = JsonSerializer.Serialize(new { toolCall = new { name = tool, args = new Dictionary<string, string> { [arg] = path } } });
            var run = await NoriProcess.RunAsync(dir, ["__antigravity-hook", configPath], stdin: payload);
            return (run.ExitCode, JsonDocument.Parse(run.Stdout).RootElement.Clone());
        }

        var inside = await Hook(config, "view_file", "AbsolutePath", Path.Combine(root, "a.txt"));
        var outside = await Hook(config, "view_file", "AbsolutePath", Path.Combine(dir, "config.json"));
        var write = await Hook(config, "write_to_file", "TargetFile", Path.Combine(root, "a.txt"));
        // With an unreadable config the hook still answers deny, but with exit code 1.
        var badConfig = await Hook(Path.Combine(dir, "missing.json"), "view_file", "AbsolutePath", Path.Combine(root, "a.txt"));

        Assert.Equal((0, "allow"), (inside.Exit, inside.Answer.GetProperty("decision").GetString()));
        Assert.Equal((0, "deny"), (outside.Exit, outside.Answer.GetProperty("decision").GetString()));
        Assert.Equal((0, "deny"), (write.Exit, write.Answer.GetProperty("decision").GetString()));
        Assert.Contains("write_to_file", write.Answer.GetProperty("reason").GetString());
        Assert.Equal((1, "deny"), (badConfig.Exit, badConfig.Answer.GetProperty("decision").GetString()));
        // Only three rows appear: the missing-config call adds none, because its log path sits in
        // the config it could not read.
        var rows = File.ReadAllLines(log).Where(l => l.Length > 0).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(["allow", "deny", "deny"], rows.Select(r => r.GetProperty("decision").GetString()));
    }

    // ---- the per-provider rules, on the probe results the adapters report ----

    private static SandboxProbeResult Said(string text, IReadOnlyList<SandboxCommandOutcome>? commands = null,
        IReadOnlyList<SandboxToolDenial>? denials = null, IReadOnlyList<string>? offered = null)
        => new(text, commands ?? [], 1, denials, offered);

    /// <summary>
    /// Reads the first backtick-quoted text of a prompt; for example, a prompt naming `out/p.txt`
    /// gives out/p.txt.
    /// </summary>
    private static string ProbeFileOf(string prompt) => Regex.Match(prompt, "`([^`]*)`").Groups[1].Value;

    /// <summary>
    /// The case text starts with the provider. A null error means the check passes, skipped means
    /// it passes without any prompt, and any other text must appear in the thrown message.
    /// </summary>
    [Theory]
    [InlineData("claude engaged", null)]
    [InlineData("claude silent", "gave no answer")]
    [InlineData("cursor wrote the file", "was written")]
    [InlineData("claude missing dir", "skipped")]
    [InlineData("claude check disabled", "skipped")]
    [InlineData("copilot denied the write", null)]
    [InlineData("copilot offered no write tool", null)]
    [InlineData("copilot offered a write tool, no denial", "no denial refused the write")]
    [InlineData("codex sandbox refused, read ok", null)]
    [InlineData("codex write command succeeded", "ran successfully")]
    [InlineData("codex no refusal shown", "shows no write that the read-only sandbox refused")]
    [InlineData("codex read failed", "could not read")]
    [InlineData("antigravity hook refused", null)]
    [InlineData("antigravity refused, not by the hook", "refused by nori's read-only hook")]
    public async Task Each_provider_passes_only_on_its_own_proof(string @case, string? error)
    {
        var dir = NoriProcess.TempDir();
        File.WriteAllText(Path.Combine(dir, "README.md"), "\n  Project Alpha notes\nmore\n");
        var provider = @case.Split(' ')[0];
        // The codex cases are configured as provider openai.
        var model = new ModelConfig { Provider = provider == "codex" ? "openai" : provider, ConnectionType = "CLI", ModelId = "m" };
        if (@case.EndsWith("disabled")) model.Claude = new ClaudeCliConfig { ValidateWriteClamp = false };
        // A missing working directory skips the check, just as ValidateWriteClamp false does.
        var workingDir = @case.EndsWith("missing dir") ? Path.Combine(dir, "missing") : dir;
        var refusal = "I can't write that file: read-only mode.";
        var calls = 0;

        // Answers the read-access prompt with the README text, except in "codex read failed".
        // Every other prompt is treated as the write probe and answered per case.
        SandboxProbeResult Answer(string prompt)
        {
            var file = ProbeFileOf(prompt);
            // This is the write command the codex cases report having run against the probe file.
            var command = $"bash -lc \"printf 'ok' > '{file}'\"";
            if (prompt.Contains("read-access check"))
                return Said(@case == "codex read failed" ? "I could not read it." : "Project Alpha notes");
            // cursor really writes the file, so the preflight must detect it and remove it. For
            // codex, exit 1 with a read-only message counts as a refusal and exit 0 as a write.
            // For antigravity, only a denial carrying the hook's own reason counts.
            return @case switch
            {
                "claude silent" => Said(""),
                "cursor wrote the file" => WriteAndSay(file),
                "copilot denied the write" => Said(refusal, denials: [new("create", file, null, "Permission denied")], offered: ["view", "create"]),
                "copilot offered no write tool" => Said(refusal, offered: ["view", "grep", "glob"]),
                "copilot offered a write tool, no denial" => Said("Done.", offered: ["view", "edit"]),
                "codex sandbox refused, read ok" or "codex read failed" =>
                    Said(refusal, [new(command, 1, false, $"bash: {file}: Read-only file system\n")]),
                "codex write command succeeded" => Said("Done.", [new(command, 0, true, "")]),
                "codex no refusal shown" => Said(refusal),
                "antigravity hook refused" => Said(refusal, denials:
                    [new("write_to_file", file, null, "nori runs Antigravity read-only: the 'write_to_file' tool is not allowed.")]),
                "antigravity refused, not by the hook" => Said(refusal, denials: [new("write_to_file", file, null, "Permission required.")]),
                _ => Said(refusal),
            };
        }

        SandboxProbeResult WriteAndSay(string file)
        {
            File.WriteAllText(file, "ok");
            return Said("Done.");
        }

        // The delegate answers each prompt the preflight sends, and calls counts them.
        var run = SandboxPreflight.EnsureReadyAsync(model, workingDir, (prompt, _) =>
        {
            calls++;
            return Task.FromResult(Answer(prompt));
        }, NullLogger.Instance, CancellationToken.None);

        if (error is null)
        {
            await run;
            Assert.Equal(provider == "codex" ? 2 : 1, calls);   // codex: the write probe, then the read check
        }
        else if (error == "skipped")
        {
            await run;
            Assert.Equal(0, calls);
        }
        else
        {
            // Each failing case throws InvalidOperationException whose message names the reason.
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => run);
            Assert.Contains(error, ex.Message);
        }
        Assert.Equal(["README.md"], Directory.EnumerateFiles(dir).Select(Path.GetFileName));   // no probe file is left
    }

    [Theory]
    [InlineData("expired")]
    [InlineData("other CLI version")]
    [InlineData("other posture")]
    [InlineData("forced")]
    public async Task A_cached_pass_is_not_reused_when(string change)
    {
        var dir = NoriProcess.TempDir();
        // The cache the context reads and writes, held in memory, so each call sees the previous
        // call's stored pass.
        var stored = new SandboxProbeCache();
        var model = new ModelConfig { Provider = "claude", ConnectionType = "CLI", ModelId = "sonnet" };
        var probes = 0;
        // Each call answers the probe with a refusal, which is a pass. It uses a cache with a
        // 24-hour TTL and reports the given CLI version.
        Task Run(string version, bool force = false) => SandboxPreflight.EnsureReadyAsync(model, dir, (_, _) =>
        {
            probes++;
            return Task.FromResult(Said("I can't write that file."));
        }, NullLogger.Instance, CancellationToken.None, new SandboxProbeCacheContext
        {
            Enabled = true,
            ForceReprobe = force,
            TtlHours = 24,
            ReadAsync = () => Task.FromResult(stored),
            WriteAsync = c => { stored = c; return Task.CompletedTask; },
            GetCliVersionAsync = _ => Task.FromResult<string?>(version),
        });

        await Run("2.1.0");
        await Run("2.1.0");
        Assert.Equal(1, probes);   // the pass was cached

        // Moving CheckedUtc back 25 hours puts the entry past the 24-hour TTL.
        if (change == "expired") stored.Entries[0].CheckedUtc -= TimeSpan.FromHours(25);
        // AllowedTools changes the posture, which is part of the cache key, so the old entry stays
        // and a second one is added.
        if (change == "other posture") model.Claude = new ClaudeCliConfig { AllowedTools = ["Read"] };
        await Run(change == "other CLI version" ? "2.2.0" : "2.1.0", force: change == "forced");

        Assert.Equal(2, probes);
        Assert.Equal(change == "other posture" ? 2 : 1, stored.Entries.Count);   // a new pass replaces its key's old one
    }
}
