namespace Calsatix.Nori.Cli;

/// <summary>
/// Configuration for the read-only policy + code analysis phase (<c>Run</c>).
/// </summary>
public class AnalysisConfig
{
    /// <summary>
    /// Optional per-phase model override. Null or a blank provider/model field falls back to
    /// the inherited global model — see <see cref="ModelConfig.ForPhase"/>.
    /// </summary>
    public ModelOverrideConfig? Model { get; set; }

    /// <summary>Per-run spend ceiling override, in USD. Null falls back to the global budget.</summary>
    public double? MaxBudgetUsd { get; set; }

    /// <summary>Reasoning effort passed to providers that support it. Null = provider default.</summary>
    public string? EffortLevel { get; set; }

    /// <summary>Analysis depth name (<c>Light</c>, <c>Medium</c>, <c>Extreme</c>).</summary>
    public string Depth { get; set; } = "Medium";

    /// <summary>Whether the controls' topic wikis are resolved and handed to the evaluators.</summary>
    public WikiMode WikiMode { get; set; } = WikiMode.None;

    /// <summary>Compress the wiki context before it is sent to the model.</summary>
    public bool CompressWikiContext { get; set; } = false;

    /// <summary>Keep every agent's prompt and response on disk, not only the failed ones.</summary>
    public bool Debug { get; set; } = false;

    /// <summary>Max controls evaluated concurrently.</summary>
    public int Parallelism { get; set; } = 5;

    /// <summary>Max sub-agents of one control run concurrently.</summary>
    public int MaxParallelAgents { get; set; } = 3;

    /// <summary>Retries of an agent whose call failed or whose answer could not be used.</summary>
    public int RetryCount { get; set; } = 2;

    /// <summary>Delay between those retries, in milliseconds.</summary>
    public int RetryDelayMs { get; set; } = 2000;

    /// <summary>Reuse a control's findings already written for this policy version.</summary>
    public bool SkipExisting { get; set; } = false;

    /// <summary>An objective nobody established blocks a pass; a violated one fails the control.</summary>
    public bool EnforceObjectiveEvidence { get; set; } = true;

    /// <summary>Hand the recorded classification scope to the evaluators.</summary>
    public bool InjectRecordedScope { get; set; } = true;

    /// <summary>Whether a usage-limit reset is waited out automatically instead of aborting.</summary>
    public bool WaitForLimitReset { get; set; } = false;

    /// <summary>Minutes between limit-window re-probes while waiting out a usage-limit reset.</summary>
    public int LimitPollMinutes { get; set; } = 20;

    /// <summary>Hard cap on total minutes spent waiting across a single limit reset.</summary>
    public int MaxLimitWaitMinutes { get; set; } = 360;
}
