namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for the documentation-indexing pipeline (<c>nori doc-index</c>): ingests each
/// document in a registered source directory as-is (Text / Markdown / PDF / Word / Excel) as an
/// evidence bundle for analysis.
///
/// ⚠️ Field defaults here must stay identical to the <c>17.doc-index</c> row in
/// <see cref="SettingsApplication.FieldGroups"/> — the only difference being that code defaults
/// use C# literals and the row uses strings.
/// </summary>
public class DocIndexConfig
{
    /// <summary>
    /// Optional per-phase model override (doc-index has no env-var model defaults, unlike
    /// Wiki/Analysis). Null or a blank provider/model field falls back to the inherited
    /// global model.
    /// </summary>
    public ModelOverrideConfig? Model { get; set; }

    /// <summary>Per-run spend ceiling override, in USD. Null falls back to the global budget.</summary>
    public double? MaxBudgetUsd { get; set; }

    /// <summary>
    /// Max documents analyzed concurrently per panel. This is a caller-side parallelism hint,
    /// not a protocol concurrency guarantee.
    /// </summary>
    public int Parallelism { get; set; } = 5;

    /// <summary>
    /// Max extracted-text characters per document before it is clipped with a truncation notice
    /// — bounds prompt size for enormous PDFs/workbooks while keeping the content that is still
    /// analyzed unmodified up to the limit.
    /// </summary>
    public int MaxExtractChars { get; set; } = 120000;

    /// <summary>
    /// Per-source-file size cap in bytes. An over-size file is skipped before reading its contents.
    /// </summary>
    public long MaxSourceBytes { get; set; } = 52_428_800;

    /// <summary>Whether a usage-limit reset is waited out automatically (with countdown/sound) instead of aborting. Default OFF.</summary>
    public bool WaitForLimitReset { get; set; } = false;

    /// <summary>Minutes between limit-window re-probes while waiting out a usage-limit reset.</summary>
    public int LimitPollMinutes { get; set; } = 20;

    /// <summary>Hard cap on total minutes spent waiting across a single limit reset.</summary>
    public int MaxLimitWaitMinutes { get; set; } = 360;
}
