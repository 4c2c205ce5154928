/*
 * Locates a Codex thread's rollout JSONL file and turns the shell calls it records into
 * SandboxCommandOutcome values marked ViaCodeMode. FindSessionLog picks one file, and
 * ReadCodeModeCommands reads all of it. While reading, it keeps the command calls in file order
 * and stores the outputs by call id, then pairs them once the whole file is read, so an output may
 * come before or after its call. CommandOf, ReadOutput, Join and Str are lenient parsers for
 * arguments, outputs and fields: malformed JSON falls back to raw text instead of throwing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Calsatix.Nori.Cli.Core.Sandbox;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Finds Codex's session log (the rollout file <c>$CODEX_HOME/sessions/YYYY/MM/DD/rollout-…-&lt;thread id&gt;.jsonl</c>)
/// and reads the shell commands a code-mode turn ran, which <c>codex exec --json</c> reports no
/// command events for.
/// </summary>
public static class CodexSessionLog
{
    /// <summary>The tool calls that run a shell command.</summary>
    private static readonly HashSet<string> ShellTools = new(StringComparer.Ordinal)
    {
        "shell", "local_shell", "container.exec", "exec_command", "exec", "unified_exec",
    };

    /// <summary>
    /// Finds an exit code stated in plain-text output, such as "Process exited with code 1" or
    /// "Exit code: -2", ignoring case; only the first match counts.
    /// </summary>
    private static readonly Regex ExitCodeLine = new(
        @"(?:Process exited with code|Exit code:)\s*(-?\d+)", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));

    /// <summary>The newest rollout file for <paramref name="threadId"/> under <paramref name="codexHome"/>, or null.</summary>
    public static string? FindSessionLog(string codexHome, string threadId)
    {
        var sessions = Path.Combine(codexHome, "sessions");
        // A blank thread id is refused because the pattern would then be "rollout-*.jsonl" and
        // match every rollout.
        if (string.IsNullOrWhiteSpace(threadId) || !Directory.Exists(sessions))
            return null;
        try
        {
            // Searches every date subfolder; when several files end with the id, the one written
            // last wins, and none gives null through FirstOrDefault.
            return Directory.EnumerateFiles(sessions, $"rollout-*{threadId}.jsonl", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that is unreadable or vanishes during the search is treated as no log.
            return null;
        }
    }

    /// <summary>
    /// The shell commands the session log records, each paired with its output (by call id), as
    /// code-mode outcomes. An unreadable log or line is skipped.
    /// </summary>
    public static IReadOnlyList<SandboxCommandOutcome> ReadCodeModeCommands(string path)
    {
        string[] lines;
        try
        {
            // FileShare.ReadWrite lets the log be read while another process still has it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            // Splitting on '\n' leaves any '\r' at line ends, which the Trim below removes; a
            // half-written last line fails to parse and is skipped.
            lines = reader.ReadToEnd().Split('\n');
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<SandboxCommandOutcome>();
        }

        // Calls stay a list so their order and repeats are kept; for outputs, a later output with
        // the same id replaces the earlier one.
        var calls = new List<(string CallId, string Command)>();
        var outputs = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] != '{')
                continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                // An entry may be wrapped in a "payload" object or be the line itself; both shapes
                // are read alike.
                var item = root.TryGetProperty("payload", out var p) && p.ValueKind == JsonValueKind.Object ? p : root;
                var type = Str(item, "type");
                // Without "call_id" or "id" the key is "", so every id-less call pairs with the
                // last id-less output.
                var callId = Str(item, "call_id") ?? Str(item, "id") ?? string.Empty;
                if (type is "function_call" or "custom_tool_call" && Str(item, "name") is { } name && ShellTools.Contains(name))
                {
                    // Function calls carry JSON "arguments"; custom tool calls carry "input",
                    // which may be freeform text.
                    var command = CommandOf(Str(item, "arguments") ?? Str(item, "input"));
                    if (command is not null)
                        calls.Add((callId, command));
                }
                else if (type == "local_shell_call" && item.TryGetProperty("action", out var action)
                         && action.ValueKind == JsonValueKind.Object && action.TryGetProperty("command", out var argv))
                {
                    // The argv is joined with single spaces and no quoting: ["bash","-lc","ls -a"]
                    // becomes "bash -lc ls -a".
                    calls.Add((callId, Join(argv)));
                }
                else if (type is "function_call_output" or "custom_tool_call_output" or "local_shell_call_output")
                {
                    // A string output is kept as it is; an object output is kept as raw JSON so
                    // ReadOutput can still find its exit code; a missing output is "".
                    outputs[callId] = item.TryGetProperty("output", out var o)
                        ? o.ValueKind == JsonValueKind.String ? o.GetString() ?? "" : o.GetRawText()
                        : "";
                }
            }
            catch (JsonException)
            {
                // a partial or foreign line — tolerate.
            }
        }

        return calls.Select(c =>
        {
            outputs.TryGetValue(c.CallId, out var output);
            // A call with no recorded output gets a null code and null text.
            var (exitCode, text) = ReadOutput(output);
            // Success is passed as exitCode == 0, so a null or unreadable code counts as a
            // failure; text over 2000 characters goes through CliFailureDetector.Truncate.
            return new SandboxCommandOutcome(c.Command, exitCode, exitCode == 0,
                text is null ? null : CliFailureDetector.Truncate(text, 2000), ViaCodeMode: true);
        }).ToList();
    }

    /// <summary>The command of a shell call's arguments: <c>command</c> (argv or text) or <c>cmd</c>, or the raw input.</summary>
    private static string? CommandOf(string? arguments)
    {
        // Null here makes the caller drop the call.
        if (string.IsNullOrWhiteSpace(arguments))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(arguments);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // "command" wins over "cmd": {"command":["ls","-la"]} gives "ls -la", and
                // {"cmd":"git status"} gives "git status".
                if (root.TryGetProperty("command", out var command))
                    return Join(command);
                if (root.TryGetProperty("cmd", out var cmd))
                    return Join(cmd);
            }
        }
        catch (JsonException)
        {
            // freeform input is the command itself.
        }
        // Reached for non-JSON input, a JSON value that is not an object, or an object with
        // neither key; in that last case the raw JSON text becomes the command.
        return arguments.Trim();
    }

    /// <summary>The exit code and text of a call's output: JSON <c>{output, metadata.exit_code}</c> or plain text.</summary>
    private static (int? ExitCode, string? Text) ReadOutput(string? output)
    {
        if (output is null)
            return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(output);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // metadata.exit_code comes first, then a top-level exit_code; non-numbers are
                // ignored. {"output":"hi","metadata":{"exit_code":1}} gives (1, "hi").
                int? code = root.TryGetProperty("metadata", out var meta) && meta.ValueKind == JsonValueKind.Object
                            && meta.TryGetProperty("exit_code", out var ec) && ec.ValueKind == JsonValueKind.Number
                    ? ec.GetInt32()
                    : root.TryGetProperty("exit_code", out var top) && top.ValueKind == JsonValueKind.Number ? top.GetInt32() : null;
                // When there is no "output" string, the whole JSON text serves as the text.
                return (code, Str(root, "output") ?? output);
            }
        }
        catch (JsonException)
        {
            // plain text output.
        }
        // Plain text, or JSON that is not an object, lands here: "Exit code: 0" gives 0, and no
        // match gives a null code with the text kept.
        var match = ExitCodeLine.Match(output);
        return (match.Success ? int.Parse(match.Groups[1].Value) : null, output);
    }

    /// <summary>
    /// Arrays join with spaces, with non-string items as raw JSON; strings are used as they are;
    /// any other value becomes its raw JSON text.
    /// </summary>
    private static string Join(JsonElement value) => value.ValueKind == JsonValueKind.Array
        ? string.Join(' ', value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()))
        : value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();

    /// <summary>
    /// Gives null unless obj is an object and the property is a string, so a numeric call_id or
    /// name is ignored.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
