using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Calsatix.Nori.Tests;

/// <summary>
/// Starts a stand-in from stubs/ (built with the solution) on a free loopback port, and stops it
/// when disposed.
/// </summary>
internal sealed class StandIn : IDisposable
{
    /// <summary>
    /// Owned by this instance: Dispose kills and releases it.
    /// </summary>
    private readonly Process _process;

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    private StandIn(Process process, int port)
    {
        _process = process;
        Port = port;
    }

    public static string StubsDir => Path.Combine(NoriProcess.RepoRoot, "stubs");

    /// <summary>The PATH with stubs/bin first, so nori runs the stand-in agent CLIs.</summary>
    public static string PathWithStubs =>
        Path.Combine(StubsDir, "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");

    /// <summary>Writes a model reply script: a list of {match, reply, tool?} rules.</summary>
    public static string WriteScript(string dir, string json)
    {
        var path = Path.Combine(dir, "replies.json");
        File.WriteAllText(path, json);
        return path;
    }

    /// <summary>The model stand-in's HTTP faces, answering from <paramref name="scriptPath"/>.</summary>
    public static Task<StandIn> StartModelAsync(string scriptPath)
        => StartAsync(Path.Combine(StubsDir, "out", "ModelStandIn", "ModelStandIn.dll"),
            port => ["serve", "--port", port.ToString()],
            new Dictionary<string, string> { ["NORI_STANDIN_SCRIPT"] = scriptPath });

    /// <summary>The cloud API replacement, serving the sample catalog and recording telemetry to <paramref name="telemetryPath"/>.</summary>
    public static Task<StandIn> StartCloudAsync(string telemetryPath)
        => StartAsync(Path.Combine(StubsDir, "out", "CloudApi", "CloudApi.dll"),
            port => ["--port", port.ToString(), "--catalog", Path.Combine(StubsDir, "catalog.sample.json"), "--telemetry", telemetryPath],
            new Dictionary<string, string>());

    /// <summary>The id of the sample catalog's policy.</summary>
    public const string SamplePolicyId = "74d6d5e3-c7a9-ca54-a7b6-64276b506524";

    private static async Task<StandIn> StartAsync(string dll, Func<int, string[]> args, IDictionary<string, string> env)
    {
        // The port is chosen before the start because the command line built by args must carry
        // it.
        var port = FreePort();
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var a in args(port)) info.ArgumentList.Add(a);
        foreach (var (k, v) in env) info.Environment[k] = v;
        var process = Process.Start(info)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var client = new HttpClient();
        // Polls up to 100 times with 100 ms pauses, about 10 s plus request time. Any HTTP
        // response, even a 404, counts as started; only a failed connection retries.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                await client.GetAsync($"http://127.0.0.1:{port}/");
                return new StandIn(process, port);
            }
            catch (HttpRequestException)
            {
                await Task.Delay(100);
            }
        }
        // Kills the whole tree so the dotnet host and its children do not outlive a failed start.
        process.Kill(entireProcessTree: true);
        throw new InvalidOperationException($"{Path.GetFileName(dll)} did not start.");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill throws if the process already exited. That is swallowed so the handle is still
        // disposed.
        try { _process.Kill(entireProcessTree: true); } catch { }
        _process.Dispose();
    }
}
