using System.Text.Json;
using Calsatix.Nori.Cli.Utils;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Calsatix.Nori.Cli.Core.Cli;

/// <summary>
/// Adapts the Cursor Agent CLI (<c>agent</c>) to the CLI subprocess contract.
/// </summary>
/// <remarks>
/// <para>
/// Invocation is print mode (<c>-p</c>) with the prompt on stdin, in a read-only mode
/// (<c>--mode ask|plan</c>; the sandbox probe runs <c>--mode plan</c>), with the confirmation
/// bypass (<c>--force</c>) and the headless workspace trust (<c>--trust</c>) the config asks for.
/// </para>
/// <para>
/// Each launch gets a private config directory (<c>CURSOR_CONFIG_DIR</c>) seeded from the user's
/// <c>cli-config.json</c>: concurrent launches sharing one file hit EPERM on it (AP-291).
/// </para>
/// </remarks>
public sealed class CursorCliAdapter : ICliProviderAdapter
{
    /// <summary>
    /// The child reads this variable to find its config directory. It is overridden per launch in
    /// PrepareInvocation.
    /// </summary>
    internal const string ConfigDirVariable = "CURSOR_CONFIG_DIR";
    internal const string ConfigFileName = "cli-config.json";

    public string CommandName => "agent";

    public bool CanHandle(ModelConfig model) =>
        model.Provider.Equals("cursor", StringComparison.OrdinalIgnoreCase);

    public string? ResolveExecutable(ModelConfig model) => null;

    public string BuildArgs(ModelConfig model, bool isSandboxProbe, ILogger logger)
    {
        var cfg = model.Cursor ?? new CursorCliConfig();
        var rawMode = (cfg.Mode ?? string.Empty).Trim();
        // A configured mode that EffectiveMode does not keep is logged as a warning with both
        // values. The effective mode is what gets used.
        if (rawMode.Length > 0 && !rawMode.Equals(cfg.EffectiveMode, StringComparison.OrdinalIgnoreCase))
            logger.CursorModeUnsupported(rawMode, cfg.EffectiveMode);

        return BuildCursorArgs(cfg, model.ModelId, isSandboxProbe);
    }

    /// <summary>
    /// The <c>agent</c> argument line: print mode, model, read-only mode, output format (json for
    /// the sandbox probe), then the configured <c>--force</c> and <c>--trust</c>.
    /// </summary>
    internal static string BuildCursorArgs(CursorCliConfig cfg, string modelId, bool isSandboxProbe)
    {
        // The probe always runs in plan mode with json output, whatever the config says.
        // ParseResponse makes the same choice, so the two must change together.
        var mode = isSandboxProbe ? "plan" : cfg.EffectiveMode;
        var format = isSandboxProbe ? "json" : cfg.EffectiveOutputFormat;
        // The leading spaces mean an unset flag leaves no stray space behind.
        var forceArg = cfg.Force ? " --force" : "";
        var trustArg = cfg.Trust ? " --trust" : "";
        // For example, a probe with Force on and Trust off gives '-p <model argument>--mode plan
        // --output-format json --force'.
        return $"-p {CliArgs.BuildModelArg(modelId)}--mode {mode} --output-format {format}{forceArg}{trustArg}";
    }

    public CliInvocation PrepareInvocation(ModelConfig model, string workingDirectory, string prompt,
        bool isSandboxProbe, ILogger logger, IReadOnlyList<string>? extraReadablePaths = null)
    {
        var args = BuildArgs(model, isSandboxProbe, logger);
        // The shared directory is resolved from this process's environment. The override only
        // reaches the child, so the user's own CURSOR_CONFIG_DIR, if set, is the seed source.
        var configDir = CreatePrivateConfigDir(SharedConfigDir(), logger);
        // When the private directory cannot be created, the launch goes ahead on the shared
        // config. Otherwise the child gets the override and the directory is listed in
        // TempDirectories.
        return configDir is null
            ? CliInvocation.Stdin(args)
            : new CliInvocation(args)
            {
                Environment = new Dictionary<string, string> { [ConfigDirVariable] = configDir },
                TempDirectories = [configDir],
            };
    }

    /// <summary>The user's Cursor config directory, as the CLI itself resolves it.</summary>
    internal static string SharedConfigDir()
    {
        // The order is an explicit CURSOR_CONFIG_DIR, then XDG_CONFIG_HOME except on Windows and
        // macOS, then ~/.cursor. Blank values are skipped.
        var configured = Environment.GetEnvironmentVariable(ConfigDirVariable);
        if (!string.IsNullOrWhiteSpace(configured))
            return configured;
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS() && !string.IsNullOrWhiteSpace(xdg))
            return Path.Combine(xdg, "cursor");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cursor");
    }

    /// <summary>
    /// A fresh directory only this user can read, seeded with <paramref name="sharedDir"/>'s
    /// <c>cli-config.json</c>; <c>null</c> (use the shared one) when it cannot be created.
    /// </summary>
    internal static string? CreatePrivateConfigDir(string sharedDir, ILogger logger)
    {
        string dir;
        try
        {
            // A 32-hex-digit GUID makes each launch's directory distinct, so concurrent launches
            // never share one config file.
            dir = Path.Combine(Path.GetTempPath(), "nori-cursor-" + Guid.NewGuid().ToString("N"));
            // The Unix-mode overload is unsupported on Windows, so there the directory gets the
            // default access rules. Elsewhere it is owner-only (rwx for the user).
            if (OperatingSystem.IsWindows())
                Directory.CreateDirectory(dir);
            else
                Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures are caught, and they fall back to the shared directory
            // instead of failing the launch.
            logger.CursorPrivateConfigDirFailed(ex);
            return null;
        }

        var source = Path.Combine(sharedDir, ConfigFileName);
        try
        {
            // A missing source file leaves the directory empty. A failed copy is logged and the
            // directory is still used, without the seed. The directory is new, so the copy never
            // meets an existing target.
            if (File.Exists(source))
                File.Copy(source, Path.Combine(dir, ConfigFileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            logger.CursorPrivateConfigSeedFailed(ex, source);
        }
        return dir;
    }

    public ChatResponse ParseResponse(ModelConfig model, CliExecutionResult result, string prompt, bool isSandboxProbe, ILogger logger)
    {
        // Any value other than the exact, case-sensitive 'json' is parsed as plain text.
        var format = isSandboxProbe ? "json" : (model.Cursor ?? new CursorCliConfig()).EffectiveOutputFormat;
        return BuildCursorResponse(model.Provider, result.Stdout, result.Stderr, prompt, format == "json", logger);
    }

    /// <summary>
    /// Reads <c>agent -p</c> output. With <paramref name="expectJson"/> it is the one result object
    /// (<c>result</c>, <c>is_error</c>, <c>usage.inputTokens/outputTokens/cacheReadTokens/cacheWriteTokens</c>);
    /// otherwise, or when that object cannot be read, the text itself is the answer. Token figures
    /// Cursor does not report are estimated.
    /// </summary>
    internal static ChatResponse BuildCursorResponse(string provider, string stdout, string stderr, string prompt,
        bool expectJson, ILogger? logger)
    {
        // The whole trimmed stdout is the answer unless a result object is expected and can be
        // read.
        var text = (stdout ?? string.Empty).Trim();
        long? input = null, output = null;
        long cacheRead = 0, cacheWrite = 0;

        if (expectJson && TryParseObject(text, out var root))
        {
            // Only a literal true counts as an error. The message falls back through result, error
            // and subtype.
            if (root.TryGetProperty("is_error", out var isError) && isError.ValueKind == JsonValueKind.True)
            {
                var message = Str(root, "result") ?? Str(root, "error") ?? Str(root, "subtype") ?? "unknown error";
                if (CliFailureDetector.IsUsageLimitFailure(true, message, stderr))
                    throw new UsageLimitException($"{provider} usage limit reached (subscription or API rate limit).");
                throw new InvalidOperationException($"{provider} CLI execution error: {message}");
            }

            // Once the object is read, the answer is its 'result', so an object without one yields
            // an empty answer rather than raw JSON.
            text = (Str(root, "result") ?? string.Empty).Trim();
            if (root.TryGetProperty("usage", out var usage) && usage.ValueKind == JsonValueKind.Object)
            {
                // Each figure is optional on its own. Missing cache figures count as 0, and
                // missing token figures are logged as 0 but estimated below.
                input = Long(usage, "inputTokens");
                output = Long(usage, "outputTokens");
                cacheRead = Long(usage, "cacheReadTokens") ?? 0;
                cacheWrite = Long(usage, "cacheWriteTokens") ?? 0;
                logger?.CursorUsage(input ?? 0, output ?? 0, cacheRead, cacheWrite);
            }
        }

        // Only unreported figures are estimated, and a reported figure sets its estimate field to
        // 0. For example, reported input 1200 with no output gives InputTokenCount 1200,
        // estimated_prompt_tokens 0, and an output estimated from the text.
        long estPrompt = input is null ? TokenEstimator.Count(prompt) : 0;
        long estCompletion = output is null ? TokenEstimator.Count(text) : 0;
        // Cursor reports no turns or cost, so both are zeros flagged as unreported.
        return new ChatResponse(new ChatMessage(ChatRole.Assistant, text))
        {
            Usage = new UsageDetails { InputTokenCount = input ?? estPrompt, OutputTokenCount = output ?? estCompletion },
            AdditionalProperties = new AdditionalPropertiesDictionary
            {
                ["estimated_prompt_tokens"] = estPrompt,
                ["estimated_completion_tokens"] = estCompletion,
                ["cache_read_input_tokens"] = cacheRead,
                ["cache_creation_input_tokens"] = cacheWrite,
                ["cost_usd"] = 0.0,
                ["cost_reported"] = false,
                ["num_turns"] = 0,
                ["turns_reported"] = false,
            },
        };
    }

    private static bool TryParseObject(string text, out JsonElement root)
    {
        root = default;
        // Text before the first '{', such as a warning line, is skipped. Anything non-blank after
        // the object makes the parse throw, and the raw text is then the answer.
        var start = text.IndexOf('{');
        if (start < 0)
            return false;
        try
        {
            using var doc = JsonDocument.Parse(text[start..]);
            root = doc.RootElement.Clone();
            return root.ValueKind == JsonValueKind.Object;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike Copilot's helpers, these do not check ValueKind. They are only called on the root
    /// object or a usage element already confirmed to be an object.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static long? Long(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}
