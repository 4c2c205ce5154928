/*
 * Runs the built nori.dll through dotnet in a chosen working directory and returns its exit code
 * and output, with a time limit. It also gives tests a fresh temporary folder per call and picks
 * the job's JSON envelope out of stdout.
 */
using System.Diagnostics;
using System.Text;

namespace Calsatix.Nori.Tests;

/// <summary>Runs the built <c>nori</c> program as a separate process, as a user would.</summary>
internal static class NoriProcess
{
    public static string RepoRoot { get; } = FindRepoRoot();

    /// <summary>
    /// Walks up parent folders from the test binaries until one holds nori.slnx. RepoRoot is a
    /// static initializer, so this runs on first use of any member, and a missing file throws then.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "nori.slnx")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("Repository root not found.");
    }

    /// <summary>The program's dll, built beside this test assembly through the project reference.</summary>
    public static string NoriDll => Path.Combine(AppContext.BaseDirectory, "nori.dll");

    public sealed record Result(int ExitCode, string Stdout, string Stderr);

    public static async Task<Result> RunAsync(
        string workingDirectory,
        IEnumerable<string> args,
        string? stdin = null,
        IDictionary<string, string>? environment = null,
        TimeSpan? timeout = null)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        info.ArgumentList.Add(NoriDll);
        foreach (var a in args) info.ArgumentList.Add(a);
        if (environment is not null)
            foreach (var (k, v) in environment) info.Environment[k] = v;

        using var process = Process.Start(info)!;
        // Both streams are drained before the wait so a full pipe cannot stall the child; stdin is
        // always closed so the program sees end of input.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (stdin is not null) await process.StandardInput.WriteAsync(stdin);
        process.StandardInput.Close();
        // After three minutes by default, the whole process tree is killed and a TimeoutException
        // carries the stdout read so far.
        using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromMinutes(3));
        try
        {
            await process.WaitForExitAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw new TimeoutException("nori did not finish in time. stdout: " + await stdout);
        }
        return new Result(process.ExitCode, await stdout, await stderr);
    }

    /// <summary>A fresh temporary folder.</summary>
    public static string TempDir()
    {
        // The N format gives hex digits without hyphens, of which the first twelve are used.
        var dir = Path.Combine(Path.GetTempPath(), "nori-test-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The last stdout line that is a JSON object: the job's envelope.</summary>
    public static System.Text.Json.JsonElement Envelope(string stdout)
    {
        // Lines starting with {"Timestamp are skipped; Last throws if no line qualifies.
        var line = stdout.Split('\n').Select(l => l.Trim()).Last(l => l.StartsWith('{') && l.EndsWith('}') && !l.StartsWith("{\"Timestamp"));
        return System.Text.Json.JsonDocument.Parse(line).RootElement.Clone();
    }
}
