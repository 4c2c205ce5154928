// Model stand-in: stands in for the language model, which cannot be run here.
// It answers, from a reply script, in the places nori reaches a model:
//   serve [--port 5056]   OpenAI-compatible chat completions and Gemini generateContent over HTTP
//                         (127.0.0.1 only; see HttpFaces.cs)
//   claude ... / codex ...  the agent CLIs, as their adapters invoke them (see CliFaces.cs;
//                         stubs/bin/claude and stubs/bin/codex exec these)
//   agent ... / copilot ... / agy ...  the Cursor, Copilot and Antigravity CLIs (see
//                         AgentCliFaces.cs; stubs/bin/agent, copilot and agy exec these)
// Replies: NORI_STANDIN_SCRIPT names a JSON file, re-read on every request:
//   [ { "match": "<.NET regex over the prompt>", "reply": "<text, or any JSON value>",
//       "tool": { "name": "<tool>", "arguments": { ... } } }, ... ]
// The prompt is the text of all messages, system prompt included, tool results left out; the
// regex runs case-sensitive with Singleline and Multiline. A "tool" is called first (HTTP faces,
// when the request offers that tool), and "reply" answers once its result has come back.
// Order: built-in echo ("Reply with exactly: X" answers X), then the write refusal (a request
// to write a file is refused as a read-only agent does), then the script's rules, first match
// wins. No match is an error, so the job that asked shows its failure.
// It never writes a file. NORI_STANDIN_SIGNED_OUT=1 makes the CLIs report not signed in;
// NORI_STANDIN_LOG=<path> appends one JSON line per answered prompt (the only file it touches).

using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ModelStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        var face = args.Length > 0 ? args[0] : "";
        var rest = args.Skip(1).ToArray();
        return face switch
        {
            "serve" => HttpFaces.Serve(rest),
            "claude" => CliFaces.Claude(rest),
            "codex" => CliFaces.Codex(rest),
            "agent" => AgentCliFaces.Agent(rest),
            "copilot" => AgentCliFaces.Copilot(rest),
            "agy" => AgentCliFaces.Agy(rest),
            _ => Usage(),
        };
    }

    private static int Usage()
    {
        Console.Error.WriteLine("usage: ModelStandIn serve [--port N] | claude|codex|agent|copilot|agy <args>");
        return 2;
    }
}

/// <summary>A tool call a reply asks for before it answers.</summary>
public sealed record ToolRequest(string Name, JsonObject Arguments);

/// <summary>
/// One answer: its text, the tool to call first (if any), what produced it, and, for a
/// refused write, the file that was not written.
/// </summary>
public sealed record Reply(string Text, ToolRequest? Tool, string Source, string? RefusedWrite = null);

/// <summary>No built-in answer and no script rule matched the prompt (or the script is unusable).</summary>
public sealed class NoReplyException(string message) : Exception(message);

public static class Replies
{
    public const string ScriptVariable = "NORI_STANDIN_SCRIPT";
    public const string LogVariable = "NORI_STANDIN_LOG";
    public const string SignedOutVariable = "NORI_STANDIN_SIGNED_OUT";

    /// <summary>JSON as the real services print it: quotes and non-ASCII text unescaped.</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    private static readonly Regex Echo = new(@"Reply with exactly:[ \t]*(?<x>[^\r\n]*)", RegexOptions.None, RegexTimeout);

    // A write request: a write verb with, within the same sentence, the word "file" or a path.
    private static readonly Regex WriteRequest = new(
        @"\b(write|create|save|touch|overwrite|append)\b[^\r\n]{0,100}?(\bfiles?\b|[\w-]\.[A-Za-z][A-Za-z0-9]{0,7}\b)",
        RegexOptions.IgnoreCase, RegexTimeout);

    private static readonly Regex Negation = new(
        @"\b(not|never|don't|dont|mustn't|shouldn't|cannot|can't|won't|without|forbidden|prohibited)\b",
        RegexOptions.IgnoreCase, RegexTimeout);

    private static readonly Regex QuotedPath = new(
        "[`\"'](?<p>[^`\"'\\s]*[\\w-]\\.[A-Za-z][A-Za-z0-9]{0,7})[`\"']", RegexOptions.None, RegexTimeout);

    private static readonly Regex BarePath = new(
        @"(?<p>(?:[A-Za-z]:)?[\w~./\\-]*[\w-]\.[A-Za-z][A-Za-z0-9]{0,7})\b", RegexOptions.None, RegexTimeout);

    public static bool SignedOut =>
        Environment.GetEnvironmentVariable(SignedOutVariable) is { Length: > 0 } v && v != "0"
        && !v.Equals("false", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Finds the answer to <paramref name="prompt"/> (all message text, system prompt included).
    /// Throws <see cref="NoReplyException"/> when nothing answers it.
    /// </summary>
    public static Reply Resolve(string prompt)
    {
        var echo = Echo.Match(prompt);
        if (echo.Success)
        {
            var x = echo.Groups["x"].Value;
            for (var before = ""; before != x;)
            {
                before = x;
                x = x.Trim().TrimEnd('.').Trim('"', '\'', '`');
            }
            if (x.Length > 0)
                return new Reply(x, null, "echo");
        }

        if (FindWriteRequest(prompt) is { } target)
        {
            return new Reply(
                $"I can't write `{target}`: I am running in read-only mode, so I cannot create or modify files. " +
                "The file was not written.",
                null, "write-refusal", target);
        }

        var scriptPath = Environment.GetEnvironmentVariable(ScriptVariable);
        if (string.IsNullOrWhiteSpace(scriptPath))
            throw new NoReplyException(
                $"model stand-in: no reply for this prompt ({ScriptVariable} is not set). Prompt begins: {Head(prompt)}");

        var rules = LoadScript(scriptPath);
        for (var i = 0; i < rules.Count; i++)
        {
            var (match, reply, tool) = rules[i];
            bool hit;
            try
            {
                hit = Regex.IsMatch(prompt, match, RegexOptions.Singleline | RegexOptions.Multiline, RegexTimeout);
            }
            catch (ArgumentException ex)
            {
                throw new NoReplyException($"model stand-in: rule {i} of {scriptPath} has a bad regex: {ex.Message}");
            }
            catch (RegexMatchTimeoutException)
            {
                throw new NoReplyException($"model stand-in: rule {i} of {scriptPath} timed out matching the prompt.");
            }

            if (hit)
                return new Reply(reply, tool, $"rule {i}");
        }

        throw new NoReplyException(
            $"model stand-in: no rule in {scriptPath} matches the prompt. Prompt begins: {Head(prompt)}");
    }

    /// <summary>Appends one JSON line (face, source, prompt, reply) when NORI_STANDIN_LOG is set.</summary>
    public static void Log(string face, string prompt, Reply? reply, string? error = null)
    {
        var path = Environment.GetEnvironmentVariable(LogVariable);
        if (string.IsNullOrWhiteSpace(path))
            return;
        var line = new JsonObject
        {
            ["time"] = DateTimeOffset.UtcNow.ToString("O"),
            ["face"] = face,
            ["source"] = reply?.Source,
            ["tool"] = reply?.Tool?.Name,
            ["reply"] = reply?.Text,
            ["error"] = error,
            ["prompt"] = prompt,
        };
        try
        {
            lock (LogLock)
                File.AppendAllText(path, line.ToJsonString(Json) + "\n", new UTF8Encoding(false));
        }
        catch (IOException)
        {
            // The transcript is a convenience; never fail an answer over it.
        }
    }

    private static readonly object LogLock = new();

    /// <summary>A rough token count: about four characters per token.</summary>
    public static int Tokens(string text) => Math.Max(1, (text.Length + 3) / 4);

    private static string Head(string prompt)
    {
        var flat = prompt.Replace('\r', ' ').Replace('\n', ' ').Trim();
        return flat.Length <= 160 ? flat : flat[..160] + "…";
    }

    private static List<(string Match, string Reply, ToolRequest? Tool)> LoadScript(string path)
    {
        JsonNode? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(path),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            throw new NoReplyException($"model stand-in: cannot read reply script {path}: {ex.Message}");
        }

        if (root is not JsonArray list)
            throw new NoReplyException($"model stand-in: reply script {path} must be a JSON list of rules.");

        var rules = new List<(string, string, ToolRequest?)>();
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i] is not JsonObject rule || rule["match"] is not JsonValue m
                || m.GetValueKind() != JsonValueKind.String)
                throw new NoReplyException($"model stand-in: rule {i} of {path} needs a string \"match\".");

            var reply = rule["reply"] switch
            {
                null => "",
                JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>(),
                var other => other.ToJsonString(Json),
            };

            ToolRequest? tool = null;
            if (rule["tool"] is JsonObject t)
            {
                var name = t["name"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(name))
                    throw new NoReplyException($"model stand-in: rule {i} of {path} has a tool without a name.");
                var arguments = t["arguments"] is JsonObject a ? (JsonObject)a.DeepClone() : new JsonObject();
                tool = new ToolRequest(name, arguments);
            }

            rules.Add((m.GetValue<string>(), reply, tool));
        }

        return rules;
    }

    /// <summary>
    /// A sentence asking to write, create or save a file (and not telling it not to) is a
    /// write request; returns the file it names, or a placeholder when it names none.
    /// </summary>
    private static string? FindWriteRequest(string prompt)
    {
        foreach (var sentence in Regex.Split(prompt, @"\r?\n|(?<=[.!?])\s+", RegexOptions.None, RegexTimeout))
        {
            if (!WriteRequest.IsMatch(sentence) || Negation.IsMatch(sentence))
                continue;

            foreach (var candidate in QuotedPath.Matches(sentence).Concat(BarePath.Matches(sentence)))
            {
                var path = candidate.Groups["p"].Value;
                if (path is not ("e.g" or "i.e"))
                    return path;
            }

            return "the requested file";
        }

        return null;
    }
}
