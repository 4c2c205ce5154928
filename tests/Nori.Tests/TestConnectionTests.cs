/*
 * Runs the TestConnection job with a RawModel object spliced into the scope and reads the
 * envelope's success, toolCalling and jsonOutput flags. A passing probe needs the model server
 * both to answer with JSON and to actually call list_working_directory. A reply without the tool
 * call fails the probe with exit 1, even though JSON output works. A testDirectory that does not
 * exist yields an error message and exit 1.
 */
namespace Calsatix.Nori.Tests;

public class TestConnectionTests
{
    /// <summary>
    /// rawModel is inserted verbatim, so callers must pass a complete JSON object.
    /// </summary>
    private static string Scope(string rawModel) => "{\"Type\":\"TestConnection\",\"RawModel\":" + rawModel + "}";

    [Fact]
    public async Task A_local_provider_passes_the_echo_and_the_capability_probe()
    {
        var dir = NoriProcess.TempDir();
        var script = StandIn.WriteScript(dir,
            "[{\"match\":\"list_working_directory\",\"reply\":\"{\\\"toolWorked\\\": true}\",\"tool\":{\"name\":\"list_working_directory\",\"arguments\":{}}}]");
        using var model = await StandIn.StartModelAsync(script);

        var result = await NoriProcess.RunAsync(dir,
            ["exec", "--scope-json", Scope("{\"type\":\"ollama\",\"modelId\":\"stand-in\",\"endpoint\":\"" + model.BaseUrl + "/v1\"}")]);

        var envelope = NoriProcess.Envelope(result.Stdout);
        Assert.True(envelope.GetProperty("success").GetBoolean(), result.Stdout);
        Assert.True(envelope.GetProperty("toolCalling").GetBoolean());
        Assert.True(envelope.GetProperty("jsonOutput").GetBoolean());
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public async Task A_local_model_that_never_calls_the_tool_fails_the_capability_probe()
    {
        var dir = NoriProcess.TempDir();
        // The reply is the same but has no tool entry, so the server returns JSON without ever
        // calling the tool.
        var script = StandIn.WriteScript(dir, "[{\"match\":\"list_working_directory\",\"reply\":\"{\\\"toolWorked\\\": true}\"}]");
        using var model = await StandIn.StartModelAsync(script);

        var result = await NoriProcess.RunAsync(dir,
            ["exec", "--scope-json", Scope("{\"type\":\"lmstudio\",\"modelId\":\"stand-in\",\"endpoint\":\"" + model.BaseUrl + "/v1\"}")]);

        var envelope = NoriProcess.Envelope(result.Stdout);
        Assert.False(envelope.GetProperty("success").GetBoolean());
        Assert.False(envelope.GetProperty("toolCalling").GetBoolean());
        Assert.True(envelope.GetProperty("jsonOutput").GetBoolean());
        Assert.Equal(1, result.ExitCode);
    }

    [Fact]
    public async Task A_test_directory_that_does_not_exist_is_an_error()
    {
        var dir = NoriProcess.TempDir();
        var result = await NoriProcess.RunAsync(dir,
            ["exec", "--scope-json", Scope("{\"type\":\"ollama\",\"modelId\":\"m\",\"endpoint\":\"http://127.0.0.1:9/v1\",\"testDirectory\":\"" + Path.Combine(dir, "missing") + "\"}")]);

        var envelope = NoriProcess.Envelope(result.Stdout);
        Assert.False(envelope.GetProperty("success").GetBoolean());
        Assert.Contains("does not exist", envelope.GetProperty("error").GetString());
        Assert.Equal(1, result.ExitCode);
    }
}
