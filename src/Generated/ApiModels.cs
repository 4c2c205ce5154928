namespace Calsatix.Nori.Cli.Generated;

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class ResolvedEvidenceRequirementDto
{
    [System.Text.Json.Serialization.JsonPropertyName("key")]
    public string Key { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("label")]
    public string Label { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("channel")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ProjectContentType>))]
    public ProjectContentType Channel { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("obligation")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<EvidenceObligation>))]
    public EvidenceObligation Obligation { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("applicability")]
    public System.Collections.Generic.ICollection<string>? Applicability { get; set; }

    /// <summary>
    /// True for requirements the user must supply rather than something the agent produces.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("requiresUserProvision")]
    public bool RequiresUserProvision { get; set; }

    public ResolvedEvidenceRequirementDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class StatusBreakdownDto
{
    [System.Text.Json.Serialization.JsonPropertyName("status")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<RunStatus>))]
    public RunStatus Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("count")]
    public int Count { get; set; }

    public StatusBreakdownDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class StripeUrlDto
{
    /// <summary>
    /// Url of the Stripe checkout page the user must visit.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("url")]
    public string? Url { get; set; }

    public StripeUrlDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class TelemetryDashboardDto
{
    [System.Text.Json.Serialization.JsonPropertyName("totalAnalysisRuns")]
    public int TotalAnalysisRuns { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalWikiRuns")]
    public int TotalWikiRuns { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalControlsAnalyzed")]
    public int TotalControlsAnalyzed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalControlsPassed")]
    public int TotalControlsPassed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalControlsFailed")]
    public int TotalControlsFailed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("averageAnalysisTimeSeconds")]
    public double AverageAnalysisTimeSeconds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("averageWikiTimeSeconds")]
    public double AverageWikiTimeSeconds { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalTokensUsed")]
    public long TotalTokensUsed { get; set; }

    /// <summary>
    /// Recent analysis runs and their control results.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("recentAnalysisRuns")]
    public System.Collections.Generic.ICollection<AnalysisRunTelemetryDto>? RecentAnalysisRuns { get; set; }

    /// <summary>
    /// Recent wiki generation runs.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("recentWikiRuns")]
    public System.Collections.Generic.ICollection<WikiRunTelemetryDto>? RecentWikiRuns { get; set; }

    /// <summary>
    /// Daily aggregated statistics for charts.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("dailyStats")]
    public System.Collections.Generic.ICollection<DailyTelemetryStatDto>? DailyStats { get; set; }

    public TelemetryDashboardDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class TenantAnalyticsSummaryDto
{
    [System.Text.Json.Serialization.JsonPropertyName("tenantId")]
    public System.Guid TenantId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tenantName")]
    public string? TenantName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("analysisRunCount")]
    public int AnalysisRunCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("wikiRunCount")]
    public int WikiRunCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("activeProjectCount")]
    public int ActiveProjectCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("firstAnalysisAt")]
    public System.DateTimeOffset? FirstAnalysisAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("lastAnalysisAt")]
    public System.DateTimeOffset? LastAnalysisAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalControlsAnalyzed")]
    public int TotalControlsAnalyzed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalControlsPassed")]
    public int TotalControlsPassed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalControlsFailed")]
    public int TotalControlsFailed { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("compliancePct")]
    public double CompliancePct { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalTokens")]
    public long TotalTokens { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("failedRunCount")]
    public int FailedRunCount { get; set; }

    public TenantAnalyticsSummaryDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class TenantEntitlementDto
{
    [System.Text.Json.Serialization.JsonPropertyName("policyId")]
    public System.Guid PolicyId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("policyIdentifier")]
    public string? PolicyIdentifier { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("policyName")]
    public string? PolicyName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<EntitlementStatus>))]
    public EntitlementStatus Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("source")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<EntitlementSource>))]
    public EntitlementSource Source { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("accessEndsAt")]
    public System.DateTimeOffset? AccessEndsAt { get; set; }

    public TenantEntitlementDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class TenantRunCountDto
{
    [System.Text.Json.Serialization.JsonPropertyName("tenantId")]
    public System.Guid TenantId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("tenantName")]
    public string? TenantName { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("analysisRunCount")]
    public int AnalysisRunCount { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalTokens")]
    public long TotalTokens { get; set; }

    public TenantRunCountDto()
    {
    }
}

[System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public class WikiRunTelemetryDto
{
    [System.Text.Json.Serialization.JsonPropertyName("runIdentifier")]
    public string? RunIdentifier { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("projectId")]
    public System.Guid ProjectId { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<RunStatus>))]
    public RunStatus Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("startedAt")]
    public System.DateTimeOffset StartedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("completedAt")]
    public System.DateTimeOffset? CompletedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("topicsBuilt")]
    public int TopicsBuilt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("totalExecutionTimeS")]
    public double TotalExecutionTimeS { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("promptTokens")]
    public long PromptTokens { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("completionTokens")]
    public long CompletionTokens { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("isDebug")]
    public bool IsDebug { get; set; }

    public WikiRunTelemetryDto()
    {
    }
}
