using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// What <c>nori antigravity-read</c> configures. A <c>PreToolUse</c> hook runs for every tool agy is about to use
/// and answers whether that tool may run, so when nori asks for a read-only review, the hook <b>enforces</b> it
/// instead of trusting the command line.
///
/// It allows <c>view_file</c>, <c>list_dir</c>, <c>grep_search</c>, <c>find_by_name</c> and <c>read_file</c>, and
/// only on an absolute path inside the folders nori granted, and denies every other tool — the ones that write,
/// <c>run_command</c>, a browsing agent and anything added later. This is deliberately an allow-list, never a
/// deny-list: an unknown tool is the one most likely to be one that changes something. A call that carries no path
/// is denied too, so the form that reads a whole workspace is the form that is refused.
///
/// The hook's own log shows what it decided on.
/// </summary>
public static class AntigravityReadOnlyHook
{
    /// <summary>Hidden subcommand agy runs as the hook. Not for direct use.</summary>
    public const string HookCommandName = "__antigravity-hook";

    /// <summary>The hook's name in <c>hooks.json</c>.</summary>
    public const string HookName = "nori-readonly";

    /// <summary>How the launcher hands the hook to agy inside <c>hooks.json</c>: an environment variable.</summary>
    /// <remarks>
    /// The hook command spells the variable the way the host's shell expands it — <c>%NAME%</c> on Windows,
    /// <c>eval "$NAME"</c> elsewhere. The value it expands to is the quoted launcher and config path built by
    /// <see cref="BuildEnvironmentValue"/>.
    /// </remarks>
    public const string EnvironmentVariable = "NORI_ANTIGRAVITY_HOOK";

    /// <summary>The config file beside an antigravity-read overlay.</summary>
    public const string ConfigFileName = "nori-hook.json";

    /// <summary>Where every hook invocation records its decision, one JSON object per line.</summary>
    public const string LogFileName = "nori-hook-log.jsonl";

    /// <summary>How long agy waits for the hook, in seconds, as written into <c>hooks.json</c>.</summary>
    public const int TimeoutSeconds = 30;

    /// <summary>Tool argument, per tool, that names the path the tool reads.</summary>
    public static readonly IReadOnlyDictionary<string, string> ReadToolPathArguments =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["view_file"] = "AbsolutePath",
            ["list_dir"] = "DirectoryPath",
            ["grep_search"] = "SearchPath",
            ["find_by_name"] = "SearchDirectory",
            ["read_file"] = "Path",
        };

    /// <summary>Arguments a denied call's target is read from, in order, for the diagnostic log.</summary>
    private static readonly string[] TargetArguments =
        ["TargetFile", "AbsolutePath", "DirectoryPath", "SearchPath", "SearchDirectory", "FilePath", "Path", "File", "CommandLine"];

    /// <summary>How paths are compared: case-insensitively on Windows and macOS, ordinally elsewhere.</summary>
    private static readonly StringComparison PathComparison =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Separators a path is split on when looking for a <c>..</c> segment.</summary>
    private static readonly char[] PathSegmentSeparators = ['\\', '/'];

    /// <summary>Bound on the target a log line records; a command line is not needed in full to name what was asked for.</summary>
    private const int MaxLoggedTarget = 4096;

    /// <summary>
    /// The command <c>hooks.json</c> names for the hook: the environment variable, spelled for the host's shell.
    /// </summary>
    /// <param name="isWindows">Whether the spelling for the host's real shell is <c>%VAR%</c>.</param>
    public static string HooksJsonCommand(bool isWindows)
    {
        return isWindows ? $"%{EnvironmentVariable}%" : $"eval \"${EnvironmentVariable}\"";
    }

    /// <summary>The <c>hooks.json</c> registering the hook as agy's <c>PreToolUse</c> hook on every tool.</summary>
    public static string BuildHooksJson(bool isWindows)
    {
        JsonObject hook = new()
        {
            ["type"] = "command",
            ["command"] = HooksJsonCommand(isWindows),
            ["timeout"] = TimeoutSeconds,
        };
        JsonObject entry = new()
        {
            ["matcher"] = "*",
            ["hooks"] = new JsonArray(hook),
        };
        JsonObject hooksJson = new()
        {
            [HookName] = new JsonObject
            {
                ["PreToolUse"] = new JsonArray(entry),
            },
        };
        return hooksJson.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    public static string BuildConfigJson(IEnumerable<string> roots, string logPath)
    {
        JsonObject config = new()
        {
            ["roots"] = new JsonArray(roots.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray()),
            ["log"] = logPath,
        };
        return config.ToJsonString();
    }

    /// <summary>
    /// What <see cref="EnvironmentVariable"/> holds while an analysis runs: the launcher, the hook subcommand and the
    /// config path, each quoted for the host's shell.
    /// </summary>
    /// <remarks>
    /// On Windows a word holding a <c>"</c> cannot be quoted safely, so such a path is refused rather than run as the hook.
    /// </remarks>
    public static string BuildEnvironmentValue(IReadOnlyList<string> launcher, string configPath, bool isWindows)
    {
        List<string> words = [.. launcher, HookCommandName, configPath];
        if (isWindows && words.Any(p => p.Contains('"')))
            throw new ArgumentException("A path for nori's Antigravity hook contains a double quote, which Windows paths cannot.");
        return string.Join(' ', words.Select(p => isWindows ? QuoteForWindows(p) : QuoteForPosix(p)));
    }

    /// <summary>Quotes one word for <c>CommandLineToArgv</c>, doubling trailing backslashes so they do not escape the closing quote.</summary>
    internal static string QuoteForWindows(string value)
    {
        int trailing = 0;
        while (trailing < value.Length && value[value.Length - 1 - trailing] == '\\') trailing++;
        return "\"" + value + new string('\\', trailing) + "\"";
    }

    /// <summary>Quotes one word for a POSIX shell's <c>eval</c>.</summary>
    internal static string QuoteForPosix(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>
    /// The executable agy runs as the hook: nori's native launcher beside its assembly, or the <c>dotnet</c> host
    /// together with the assembly, or the running process itself when no assembly file is found beside it.
    /// </summary>
    public static IReadOnlyList<string> ResolveLauncher()
    {
        string assemblyName = typeof(AntigravityReadOnlyHook).Assembly.GetName().Name ?? "nori-cli";
        string assembly = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
        string? processPath = Environment.ProcessPath;
        if (!File.Exists(assembly))
        {
            if (!string.IsNullOrEmpty(processPath))
                return [processPath];
            throw new InvalidOperationException("nori cannot tell which executable it is running from, so it cannot start its Antigravity hook.");
        }
        string native = Path.Combine(AppContext.BaseDirectory,
            OperatingSystem.IsWindows() ? assemblyName + ".exe" : assemblyName);
        if (File.Exists(native))
            return [native];
        string dotnet;
        if (!string.IsNullOrEmpty(processPath) && string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase))
            dotnet = processPath;
        else
        {
            string? hostVariable = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
            dotnet = string.IsNullOrEmpty(hostVariable) ? "dotnet" : hostVariable;
        }
        return [dotnet, assembly];
    }

    /// <summary>
    /// What the hook decides for one payload. The payload is the JSON agy passes on stdin:
    /// <c>{"toolCall":{"name":…,"args":{…}}}</c>.
    /// </summary>
    public static AntigravityHookDecision Decide(string payloadJson, IReadOnlyList<string> roots)
    {
        JsonObject? toolCall = null;
        try { toolCall = (JsonNode.Parse(payloadJson ?? string.Empty) as JsonObject)?["toolCall"] as JsonObject; } catch (JsonException) { }

        // A payload that cannot be read names no tool, so it is refused.
        string name = StringOf(toolCall?["name"]) ?? string.Empty;
        JsonObject? args = toolCall?["args"] as JsonObject;
        if (name.Length == 0)
            return Deny(name, null, "nori could not tell which tool agy is about to run, so it refuses it.");
        if (!ReadToolPathArguments.TryGetValue(name, out string? pathArgument))
            return Deny(name, TargetOf(args), $"nori runs Antigravity read-only: the '{name}' tool is not allowed.");

        string? path = StringOf(args?[pathArgument]);
        if (string.IsNullOrWhiteSpace(path))
            return Deny(name, null, $"nori: '{name}' must name the absolute path it reads in '{pathArgument}'.");
        if (!IsInside(path, roots))
            return Deny(name, path, "nori: '" + name + "' may only read inside the folders granted for this analysis.");
        return new AntigravityHookDecision(name, "allow", path, null);
    }

    /// <summary>Whether <paramref name="path"/> is one of <paramref name="roots"/> or inside one.</summary>
    internal static bool IsInside(string path, IReadOnlyList<string> roots)
        => IsInside(path, roots, Path.GetFullPath);

    /// <summary>Whether <paramref name="path"/> is one of <paramref name="roots"/> or inside one.</summary>
    /// <remarks>
    /// Lexical: the fully qualified path is compared as text rather than after resolving filesystem links. A path that
    /// is not fully qualified, or that still holds a <c>..</c> segment, is refused. On Windows a path whose drive or
    /// share matches no granted root is refused before it is normalised. <see cref="PathComparison"/> follows the
    /// host's file system.
    /// </remarks>
    /// <param name="getFullPath">Normalises a path as the host would. Tests hand a stand-in in.</param>
    internal static bool IsInside(string path, IReadOnlyList<string> roots, Func<string, string> getFullPath)
    {
        string full;
        try
        {
            if (!Path.IsPathFullyQualified(path)) return false;

            // A path on a drive or share that no granted root lives on cannot be inside any of them.
            if (OperatingSystem.IsWindows() && !roots.Any(root => ShareALexicalRoot(path, root))) return false;

            full = Path.TrimEndingDirectorySeparator(getFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // A dot-dot segment left in after normalisation is refused rather than reduced.
        if (full.Split(PathSegmentSeparators).Contains("..")) return false;

        foreach (string raw in roots)
        {
            string allowed, prefix;
            try
            {
                if (!Path.IsPathFullyQualified(raw)) continue;            // relative and empty roots are skipped
                allowed = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw));
            }
            // One malformed root among otherwise usable ones is skipped.
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                continue;
            }
            if (string.Equals(full, allowed, PathComparison)) return true;

            // A root such as <c>C:\</c> already ends in a separator; any other gets one so a sibling with the same
            // prefix is not admitted.
            prefix = allowed.EndsWith(Path.DirectorySeparatorChar) ? allowed : allowed + Path.DirectorySeparatorChar;
            if (full.StartsWith(prefix, PathComparison)) return true;
        }
        return false;
    }

    /// <summary>Whether two absolute paths' anchors are the same text: the drive, the device path's drive or UNC share.</summary>
    /// <remarks>Either path not being fully qualified, or one that cannot be parsed, answers <c>false</c>.</remarks>
    internal static bool ShareALexicalRoot(string a, string b)
    {
        string LexicalRoot(string path)
            => (Path.GetPathRoot(path) ?? string.Empty).Replace('/', '\\').TrimEnd('\\');

        try
        {
            if (!Path.IsPathFullyQualified(a) || !Path.IsPathFullyQualified(b)) return false;
            return string.Equals(LexicalRoot(a), LexicalRoot(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Runs as the hook: reads the payload from <paramref name="stdin"/>, decides, writes the one-object answer agy
    /// reads back, and logs the decision. An unreadable configuration denies everything.
    /// </summary>
    /// <remarks>
    /// Returns <c>1</c> when the configuration could not be read, the tool could not be named or the hook failed,
    /// and <c>0</c> otherwise; the answer's <c>decision</c> field carries whether the tool is allowed.
    /// </remarks>
    public static int RunHookProcess(string[] args, Stream stdin, Stream stdout)
    {
        AntigravityHookDecision decision;
        HookConfig? config = null;
        bool fail = false;
        try
        {
            config = ReadConfig(args.Length > 1 ? args[1] : null);
            string payload;
            using (StreamReader reader = new(stdin, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
                payload = reader.ReadToEnd();
            decision = config is null
                ? Deny(string.Empty, null, "nori's read-only hook could not read its configuration, so it refuses every tool.")
                : Decide(payload, config.Roots);
            fail = config is null || decision.Tool.Length == 0;
        }
        catch (Exception ex)
        {
            fail = true;
            decision = Deny(string.Empty, null, "nori's read-only hook failed (" + ex.GetType().Name + "), so it refuses the tool.");
        }

        AppendLog(config?.LogPath, decision);

        JsonObject answer = decision.Allowed
            ? new JsonObject
            {
                ["decision"] = "allow",
            }
            : new JsonObject
            {
                ["decision"] = "deny",
                ["reason"] = decision.Reason,
            };

        byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
        stdout.Write(bytes, 0, bytes.Length);
        stdout.Flush();
        return fail ? 1 : 0;
    }

    /// <summary>Every decision a hook has logged, oldest first. Missing or unreadable lines are skipped.</summary>
    public static IReadOnlyList<AntigravityHookDecision> ReadLog(string? logPath)
    {
        if (string.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath))
            return Array.Empty<AntigravityHookDecision>();
        string text;
        try
        {
            using FileStream stream = new(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using StreamReader reader = new(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            text = reader.ReadToEnd();
        }
        catch (IOException) { return Array.Empty<AntigravityHookDecision>(); }
        catch (UnauthorizedAccessException) { return Array.Empty<AntigravityHookDecision>(); }

        List<AntigravityHookDecision> decisions = new();
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                if (JsonNode.Parse(line) is not JsonObject row) continue;
                string? decision = StringOf(row["decision"]);
                if (decision is null) continue;
                decisions.Add(new AntigravityHookDecision(StringOf(row["tool"]) ?? string.Empty,
                    decision, StringOf(row["path"]), StringOf(row["reason"])));
            }
            catch (JsonException) { }
        }
        return decisions;
    }

    internal sealed record HookConfig(IReadOnlyList<string> Roots, string? LogPath);

    internal static HookConfig? ReadConfig(string? configPath)
    {
        if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
            return null;
        if (JsonNode.Parse(File.ReadAllText(configPath, Encoding.UTF8)) is not JsonObject config)
            return null;
        if (config["roots"] is not JsonArray roots)
            return null;
        IReadOnlyList<string> values = roots
            .Select(node => StringOf(node))
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Select(root => root!)
            .ToList();
        return new HookConfig(values, StringOf(config["log"]));
    }

    internal static void AppendLog(string? logPath, AntigravityHookDecision decision)
    {
        if (string.IsNullOrWhiteSpace(logPath))
            return;
        string row = "\n" + new JsonObject
        {
            ["tool"] = decision.Tool,
            ["decision"] = decision.Decision,
            ["path"] = decision.Path,
            ["reason"] = decision.Reason,
        }.ToJsonString() + "\n";
        byte[] rowBytes = Encoding.UTF8.GetBytes(row);
        // Concurrent hook processes share one file: the append is exclusive and retried briefly while another holds it.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                using FileStream stream = new(logPath, FileMode.Append, FileAccess.Write, FileShare.None);
                stream.Write(rowBytes, 0, rowBytes.Length);
                return;
            }
            catch (IOException) { Thread.Sleep(20); }
            catch (UnauthorizedAccessException) { return; }
        }
    }

    private static AntigravityHookDecision Deny(string tool, string? path, string reason)
        => new(tool, "deny", path, reason);

    private static string? TargetOf(JsonObject? args)
    {
        if (args is null) return null;
        foreach (string argument in TargetArguments)
        {
            string? value = StringOf(args[argument]);
            if (!string.IsNullOrWhiteSpace(value))
                return value.Length > MaxLoggedTarget ? value[..MaxLoggedTarget] : value;
        }
        return null;
    }

    private static string? StringOf(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out string? text) ? text : null;
}
