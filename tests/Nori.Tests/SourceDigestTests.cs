/*
 * Runs nori exec against a temporary project and checks the SourceDigest envelope on stdout: the
 * file count and digest of the configured root, leaving out the configured data directory. The
 * first test also covers reading the scope from stdin with a log file, and a data directory nested
 * deeper and given a trailing separator. The second test checks that a missing config.json gives
 * exit code 1 and names the file.
 */
namespace Calsatix.Nori.Tests;

public class SourceDigestTests
{
    [Fact]
    public async Task SourceDigest_prints_the_envelope_of_the_project_tree_without_the_data_directory()
    {
        var dir = NoriProcess.TempDir();
        var root = Path.Combine(dir, "repo");
        Directory.CreateDirectory(Path.Combine(root, "lib"));
        File.WriteAllText(Path.Combine(root, "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "lib", "b.cs"), "class B {}");
        Directory.CreateDirectory(Path.Combine(root, ".nori"));
        File.WriteAllText(Path.Combine(root, ".nori", "run.json"), "{}");
        // Backslashes are doubled so Windows paths remain valid JSON string escapes. The data
        // directory sits inside the root, so its run.json must not be counted.
        File.WriteAllText(Path.Combine(dir, "config.json"),
            "{\"project\":{\"rootDirectory\":\"" + root.Replace("\\", "\\\\") + "\",\"dataDirectory\":\"" +
            Path.Combine(root, ".nori").Replace("\\", "\\\\") + "\"}}");

        var first = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", "{\"Type\":\"SourceDigest\"}"]);
        Assert.Equal(0, first.ExitCode);
        var envelope = NoriProcess.Envelope(first.Stdout);
        // Two files are expected, a.txt and lib/b.cs, because .nori/run.json is excluded.
        Assert.Equal(2, envelope.GetProperty("fileCount").GetInt32());
        var digest = envelope.GetProperty("digest").GetString();
        Assert.False(string.IsNullOrEmpty(digest));

        // The same scope from stdin, with a log file.
        File.WriteAllText(Path.Combine(root, "a.txt"), "alpha changed");
        var second = await NoriProcess.RunAsync(dir,
            ["exec", "--scope-json", "-", "--log-file", "run.log"], stdin: "{\"Type\":\"SourceDigest\"}");
        Assert.Equal(0, second.ExitCode);
        // a.txt was changed between the runs, so the digest must differ; this shows the value
        // depends on file contents, not only on names.
        Assert.NotEqual(digest, NoriProcess.Envelope(second.Stdout).GetProperty("digest").GetString());
        Assert.True(File.Exists(Path.Combine(dir, "run.log")));

        // A data directory deeper in the tree, configured with a trailing separator, is left out too.
        var state = Path.Combine(root, "lib", "state") + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(state);
        File.WriteAllText(Path.Combine(state, "run.json"), "{}");
        File.WriteAllText(Path.Combine(dir, "config.json"),
            "{\"project\":{\"rootDirectory\":\"" + root.Replace("\\", "\\\\") + "\",\"dataDirectory\":\"" + state.Replace("\\", "\\\\") + "\"}}");
        var third = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", "{\"Type\":\"SourceDigest\"}"]);
        Assert.Equal(2, NoriProcess.Envelope(third.Stdout).GetProperty("fileCount").GetInt32());
    }

    [Fact]
    public async Task A_job_without_config_json_fails_with_exit_1()
    {
        var dir = NoriProcess.TempDir();
        var result = await NoriProcess.RunAsync(dir, ["exec", "--scope-json", "{\"Type\":\"SourceDigest\"}"]);
        Assert.Equal(1, result.ExitCode);
        Assert.Contains("config.json", result.Stdout);
    }
}
