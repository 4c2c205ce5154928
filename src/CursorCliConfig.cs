using System.Text.Json.Serialization;

namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for Cursor Agent CLI invocation.
/// Ref: https://docs.cursor.com/en/cli
/// Nori uses Cursor in print/headless mode so the analyzer can inspect the registered
/// project path without entering the interactive TUI. The adapter never delegates test
/// edits to Cursor; the product consumes the returned analysis result instead.
/// </summary>
public class CursorCliConfig
{
    /// <summary>
    /// Cursor CLI mode. "ask" = read-only exploration, "plan" = plan mode.
    /// </summary>
    private static readonly string[] SupportedModes = ["ask", "plan"];

    /// <summary>
    /// Raw configured value. Callers read EffectiveMode, which resolves it against SupportedModes
    /// with "ask" as the fallback, the same as this default.
    /// </summary>
    public string Mode { get; set; } = "ask";

    /// <summary>
    /// Cursor commands can pause for confirmation. Nori analysis calls are non-interactive,
    /// so the adapter passes the CLI's confirmation-bypass flag.
    /// </summary>
    public bool Force { get; set; } = true;

    /// <summary>
    /// Cursor requires workspace trust outside its TUI. The adapter passes the documented
    /// headless trust flag and still treats the analyzed path as read-only by prompt contract.
    /// </summary>
    public bool Trust { get; set; } = true;

    /// <summary>
    /// Only "json" or "text" are valid.
    /// </summary>
    private static readonly string[] SupportedOutputFormats = ["text", "json"];

    /// <summary>
    /// Cursor print mode supports text/json output on the public `agent` command.
    /// Markdown is not an advertised Cursor output-format value, so Nori defaults to text
    /// and still parses markdown-like success prose rendered by the CLI.
    /// </summary>
    public string OutputFormat { get; set; } = "text";

    /// <summary>
    /// When enabled, Nori validates that source/config-like absolute directory paths under
    /// the registered test directory are not described as normal write/create targets.
    /// </summary>
    public bool ValidateWriteClamp { get; set; } = true;

    /// <summary>
    /// Derived and excluded from JSON, so only the raw Mode is persisted.
    /// </summary>
    [JsonIgnore]
    public string EffectiveMode =>
        ModelConfig.ResolveOrDefault(Mode, SupportedModes, "ask");

    /// <summary>
    /// The "text" fallback matches the OutputFormat default, so a value outside
    /// SupportedOutputFormats is handed "text" as its fallback.
    /// </summary>
    [JsonIgnore]
    public string EffectiveOutputFormat =>
        ModelConfig.ResolveOrDefault(OutputFormat, SupportedOutputFormats, "text");
}
