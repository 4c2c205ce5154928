namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for the Customer Policy Wiki generation pipeline (<c>nori wiki</c>):
/// parses the customer's declared standards from source documents into a neutral, structured,
/// per-checklist-category form — without applying any checklist or grading — so analyzing a
/// project becomes plain text comparison instead of zero-shot document-parse + code-match.
///
/// ⚠️ Field defaults here must stay identical to the <c>16.wiki</c> row in
/// <see cref="SettingsApplication.FieldGroups"/> — the only difference being that code defaults
/// use C# literals and the row uses strings.
/// </summary>
public class WikiConfig
{
    /// <summary>
    /// Optional per-phase model override. Null or a blank provider/model field falls back to
    /// the inherited global model — see <see cref="ModelConfig.ForPhase"/>.
    /// </summary>
    public ModelOverrideConfig? Model { get; set; }

    /// <summary>
    /// Key and conclusion only: a shorter wiki that omits source citations, mapped terms, and
    /// per-code interpretations, asking the model for less output.
    /// </summary>
    public bool Concise { get; set; } = false;

    /// <summary>
    /// Max categories generated concurrently per document. One consolidated full-policy batch
    /// request per document; this is a caller-side parallelism hint, not a protocol concurrency
    /// guarantee.
    /// </summary>
    public int Parallelism { get; set; } = 5;

    /// <summary>
    /// Per-run spend ceiling override, in USD. Null falls back to the global budget — see
    /// <see cref="MaxBudgetResolver"/>.
    /// </summary>
    public double? MaxBudgetUsd { get; set; }

    /// <summary>
    /// Reuse a per-category slice that already exists at the deterministic output path (a
    /// matching <c>policy_id</c> and <c>category_id</c>) instead of requesting it again. Each
    /// slice is written only after the entire region is validated, so a resumed run keeps every
    /// slice that parsed cleanly and requests the stale, failed, or missing remainder.
    /// </summary>
    public bool SkipExisting { get; set; } = false;

    /// <summary>Whether a usage-limit reset is waited out automatically (with countdown/sound) instead of aborting.</summary>
    public bool WaitForLimitReset { get; set; } = false;

    /// <summary>Minutes between limit-window re-probes while waiting out a usage-limit reset.</summary>
    public int LimitPollMinutes { get; set; } = 20;

    /// <summary>Hard cap on total minutes spent waiting across a single limit reset.</summary>
    public int MaxLimitWaitMinutes { get; set; } = 360;
}
