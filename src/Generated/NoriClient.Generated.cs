/*
 * Defines plain data classes that carry JSON request and response bodies, each property bound to a
 * camelCase JSON name through System.Text.Json attributes. The classes hold no logic and share no
 * state: the serializer builds each one with its parameterless constructor and fills properties by
 * name, so a field absent from the JSON keeps its type default or initializer value. Enum-typed
 * properties marked with JsonStringEnumConverter travel as member names rather than numbers.
 * Request classes add DataAnnotations rules that take effect only when a validator runs over the
 * object, not during serialization. Several classes nest others, so a change to one class also
 * changes every payload that embeds it.
 */
namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AdminFeedbackDto
    {

        /// <summary>
        /// One feedback entry with its tenant, optional project and policy, submitter and
        /// attachment details. Every property is a bare get/set with no checks, so whatever the
        /// JSON holds is kept as is.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }

        /// <summary>
        /// JsonStringEnumConverter writes FeedbackType as its member name, and by default reads
        /// either a name or an integer. Renaming an enum member therefore changes the wire value,
        /// and the other side must use the same name.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("feedbackType")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<FeedbackType>))]
        public FeedbackType FeedbackType { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("status")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<FeedbackStatus>))]
        public FeedbackStatus Status { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("comment")]
        public string Comment { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("targetIdentifier")]
        public string TargetIdentifier { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("createdAt")]
        public System.DateTimeOffset CreatedAt { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("tenantId")]
        public System.Guid TenantId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("tenantName")]
        public string TenantName { get; set; }

        /// <summary>
        /// Nullable, so feedback with no project reads as null. ProjectName is a separate string,
        /// and nothing here keeps the two consistent.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid? ProjectId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("projectName")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Same pattern as ProjectId: a null PolicyId and the PolicyName string are independent.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid? PolicyId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("policyName")]
        public string PolicyName { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("submittedByEmail")]
        public string SubmittedByEmail { get; set; }

        /// <summary>
        /// ExpectsArtifact and ArtifactUploaded are separate flags with no rule linking them in
        /// this class. The artifact fields below are strings or nullable values, so readers must
        /// null-check each one rather than trusting the flags.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("expectsArtifact")]
        public bool ExpectsArtifact { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("artifactUploaded")]
        public bool ArtifactUploaded { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("artifactFileName")]
        public string ArtifactFileName { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("artifactContentType")]
        public string ArtifactContentType { get; set; }

        /// <summary>
        /// A nullable long keeps a missing size (null) apart from a real size of zero bytes.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("artifactSizeBytes")]
        public long? ArtifactSizeBytes { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("artifactUploadedAt")]
        public System.DateTimeOffset? ArtifactUploadedAt { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AgentDefinitionDto
    {

        /// <summary>
        /// Unlike most Id properties in this file, this one is a string and not a Guid, so any text
        /// the JSON holds is accepted.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("id")]
        public string Id { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }

        /// <summary>
        /// A plain int with no range check. A missing value reads as 0.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("stage")]
        public int Stage { get; set; }

        /// <summary>
        /// The enum is carried by name through JsonStringEnumConverter, the same as the other
        /// single enum properties.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("phase")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<AgentPhase>))]
        public AgentPhase Phase { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("promptTemplate")]
        public string PromptTemplate { get; set; }

        /// <summary>
        /// No initializer, so the collection is null when the JSON omits it. Check for null before
        /// enumerating.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("requiredTools")]
        public System.Collections.Generic.ICollection<string> RequiredTools { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("executionInstructions")]
        public string ExecutionInstructions { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("formatRules")]
        public string FormatRules { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("idGenerationPrefix")]
        public string IdGenerationPrefix { get; set; }

        /// <summary>
        /// An int that reads as 0 when absent. No minimum is enforced here.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("timeoutSeconds")]
        public int TimeoutSeconds { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("wikiDependencies")]
        public System.Collections.Generic.ICollection<string> WikiDependencies { get; set; }

        /// <summary>
        /// Each element is deserialized into AgentObjectiveDto. Like the other collections, the
        /// list is null if the key is missing.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("objectives")]
        public System.Collections.Generic.ICollection<AgentObjectiveDto> Objectives { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AnalysisRunListItemDto
    {

        /// <summary>
        /// List-row view of one analysis run. ProjectId is non-nullable here, while PolicyId below
        /// is nullable, so a run may lack a policy but always carries some project value.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("runIdentifier")]
        public string RunIdentifier { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("tenantId")]
        public System.Guid TenantId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("tenantName")]
        public string TenantName { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid ProjectId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("projectName")]
        public string ProjectName { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid? PolicyId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("policyName")]
        public string PolicyName { get; set; }

        /// <summary>
        /// Status and AnalysisDepth both travel as enum member names.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("status")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<RunStatus>))]
        public RunStatus Status { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("analysisDepth")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<AnalysisDepth>))]
        public AnalysisDepth AnalysisDepth { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("startedAt")]
        public System.DateTimeOffset StartedAt { get; set; }

        /// <summary>
        /// Null when the JSON has null or no value. StartedAt is non-nullable, so only the
        /// completion time can be missing.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("completedAt")]
        public System.DateTimeOffset? CompletedAt { get; set; }

        /// <summary>
        /// The three control counts are independent ints. Nothing here requires ControlsPassed plus
        /// ControlsFailed to equal ControlsAnalyzed.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("controlsAnalyzed")]
        public int ControlsAnalyzed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsPassed")]
        public int ControlsPassed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsFailed")]
        public int ControlsFailed { get; set; }

        /// <summary>
        /// Stored exactly as sent and never recomputed. For example, 30 passed of 40 analyzed does
        /// not set this to 75.0 unless the JSON carries 75.0.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("compliancePct")]
        public double CompliancePct { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalExecutionTimeS")]
        public double TotalExecutionTimeS { get; set; }

        /// <summary>
        /// The token counts use long, so they hold values up to 9,223,372,036,854,775,807, well
        /// past int's 2,147,483,647.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("promptTokens")]
        public long PromptTokens { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("completionTokens")]
        public long CompletionTokens { get; set; }

        /// <summary>
        /// Reads as false when the key is absent.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("isDebug")]
        public bool IsDebug { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AnalysisRunTelemetryDto
    {

        /// <summary>
        /// Telemetry for one analysis run. Many property names and types repeat those of
        /// AnalysisRunListItemDto, but the classes share no base type, so a change to a shared
        /// field must be made in both.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("runIdentifier")]
        public string RunIdentifier { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid ProjectId { get; set; }

        /// <summary>
        /// Same enum-by-name handling as the other Status properties.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("status")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<RunStatus>))]
        public RunStatus Status { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("startedAt")]
        public System.DateTimeOffset StartedAt { get; set; }

        /// <summary>
        /// Nullable, so a run without a completion time round-trips as null.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("completedAt")]
        public System.DateTimeOffset? CompletedAt { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("analysisDepth")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<AnalysisDepth>))]
        public AnalysisDepth AnalysisDepth { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsAnalyzed")]
        public int ControlsAnalyzed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsPassed")]
        public int ControlsPassed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsFailed")]
        public int ControlsFailed { get; set; }

        /// <summary>
        /// A double with no unit conversion. The value is kept as sent.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("totalExecutionTimeS")]
        public double TotalExecutionTimeS { get; set; }

        /// <summary>
        /// These are long for the same range reason as in the list item.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("promptTokens")]
        public long PromptTokens { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("completionTokens")]
        public long CompletionTokens { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("isDebug")]
        public bool IsDebug { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AnalyticsOverviewDto
    {

        /// <summary>
        /// Aggregate statistics across tenants and runs. Each total is its own property filled from
        /// JSON, and none is derived from the nested lists below.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("activeTenantCount")]
        public int ActiveTenantCount { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalAnalysisRuns")]
        public int TotalAnalysisRuns { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalWikiRuns")]
        public int TotalWikiRuns { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalControlsAnalyzed")]
        public int TotalControlsAnalyzed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalControlsPassed")]
        public int TotalControlsPassed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalControlsFailed")]
        public int TotalControlsFailed { get; set; }

        /// <summary>
        /// Carried as sent. It is not computed from TotalControlsPassed and TotalControlsFailed in
        /// this class.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("compliancePct")]
        public double CompliancePct { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("averageAnalysisTimeSeconds")]
        public double AverageAnalysisTimeSeconds { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("averageWikiTimeSeconds")]
        public double AverageWikiTimeSeconds { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalPromptTokens")]
        public long TotalPromptTokens { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("totalCompletionTokens")]
        public long TotalCompletionTokens { get; set; }

        /// <summary>
        /// Separate from the two token totals above. A payload with 1,000 prompt tokens and 250
        /// completion tokens does not force this to 1,250.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("totalTokensUsed")]
        public long TotalTokensUsed { get; set; }

        /// <summary>
        /// The breakdown collections have no initializers, so each one is null if its key is
        /// missing.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("statusBreakdown")]
        public System.Collections.Generic.ICollection<StatusBreakdownDto> StatusBreakdown { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("depthBreakdown")]
        public System.Collections.Generic.ICollection<DepthBreakdownDto> DepthBreakdown { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("policyBreakdown")]
        public System.Collections.Generic.ICollection<PolicyBreakdownDto> PolicyBreakdown { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("topTenants")]
        public System.Collections.Generic.ICollection<TenantRunCountDto> TopTenants { get; set; }

        /// <summary>
        /// Reuses AnalysisRunListItemDto, so editing that class also changes the shape of this
        /// list.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("recentAnalysisRuns")]
        public System.Collections.Generic.ICollection<AnalysisRunListItemDto> RecentAnalysisRuns { get; set; }

        /// <summary>
        /// Elements use WikiRunTelemetryDto, a separate class from the analysis run types.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("recentWikiRuns")]
        public System.Collections.Generic.ICollection<WikiRunTelemetryDto> RecentWikiRuns { get; set; }

        /// <summary>
        /// One DailyTelemetryStatDto per entry, each with its date held as a string.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("dailyStats")]
        public System.Collections.Generic.ICollection<DailyTelemetryStatDto> DailyStats { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ApiKeyDto
    {

        /// <summary>
        /// Metadata for an API key. The class carries KeyPrefix but no property holding a full key
        /// value.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("keyPrefix")]
        public string KeyPrefix { get; set; }

        /// <summary>
        /// ApiKeyType travels by name, both here and in CreateApiKeyRequest.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("type")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<ApiKeyType>))]
        public ApiKeyType Type { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("createdAt")]
        public System.DateTimeOffset CreatedAt { get; set; }

        /// <summary>
        /// ExpiresAt is non-nullable, while RevokedAt and LastUsedAt are nullable. A key therefore
        /// always has an expiry value but may lack the other two.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
        public System.DateTimeOffset ExpiresAt { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("revokedAt")]
        public System.DateTimeOffset? RevokedAt { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("lastUsedAt")]
        public System.DateTimeOffset? LastUsedAt { get; set; }

        /// <summary>
        /// A non-nullable Guid, so every key row carries a project value, with ProjectName as a
        /// separate string.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid ProjectId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("projectName")]
        public string ProjectName { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class BillingPriceDto
    {

        /// <summary>
        /// A price entry. PriceId is an opaque string that this class neither parses nor checks.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("priceId")]
        public string PriceId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Nullable, so an absent amount (null) stays distinct from an amount of 0.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("unitAmount")]
        public long? UnitAmount { get; set; }

        /// <summary>
        /// IsRecurring and RecurringInterval are independent. The interval is free text, not an
        /// enum, so any string is accepted.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("isRecurring")]
        public bool IsRecurring { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("recurringInterval")]
        public string RecurringInterval { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("accessPeriod")]
        public string AccessPeriod { get; set; }

        /// <summary>
        /// Nullable like UnitAmount. No rule here relates it to UnitAmount.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("compareAtAmount")]
        public long? CompareAtAmount { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CatalogReconcileDto
    {

        /// <summary>
        /// Result of a catalog consistency check, given as three lists of string identifiers. Each
        /// list is null if its key is missing.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("policiesMissingStripeFeature")]
        public System.Collections.Generic.ICollection<string> PoliciesMissingStripeFeature { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("stripeFeaturesWithoutPolicy")]
        public System.Collections.Generic.ICollection<string> StripeFeaturesWithoutPolicy { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("oneTimeProductsMisconfigured")]
        public System.Collections.Generic.ICollection<string> OneTimeProductsMisconfigured { get; set; }

        /// <summary>
        /// A separate flag sent with the lists and not derived from them here. It can be true even
        /// when a list is non-empty if the JSON says so.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("isHealthy")]
        public bool IsHealthy { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ConfirmEmailRequest
    {

        /// <summary>
        /// When a DataAnnotations validator runs, Required rejects null, empty and whitespace-only
        /// strings, since AllowEmptyStrings defaults to false. The serializer itself does not
        /// enforce it.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("email")]
        [global::System.ComponentModel.DataAnnotations.Required]
        public string Email { get; set; }

        /// <summary>
        /// Same Required rule as Email.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("verificationFlow")]
        [global::System.ComponentModel.DataAnnotations.Required]
        public string VerificationFlow { get; set; }

        /// <summary>
        /// Same Required rule. The code is sent as a string, so leading zeros are kept.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("verificationCode")]
        [global::System.ComponentModel.DataAnnotations.Required]
        public string VerificationCode { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ConfirmEmailResponse
    {

        /// <summary>
        /// Reads as false when the key is absent, which is indistinguishable from an explicit
        /// false.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("success")]
        public bool Success { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class ControlTaskDto
    {

        /// <summary>
        /// A work item for one control, listing its sub-agents, content types, wiki dependencies
        /// and evidence requirements.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("controlId")]
        public string ControlId { get; set; }

        /// <summary>
        /// Reuses AgentDefinitionDto for each element, so that class's nested Objectives come along
        /// too.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("subAgents")]
        public System.Collections.Generic.ICollection<AgentDefinitionDto> SubAgents { get; set; }

        /// <summary>
        /// This collection of enums has no JsonStringEnumConverter attribute, unlike the single
        /// enum properties. How its elements are written depends on converters set on the
        /// ProjectContentType type or in the serializer options.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("targetContentTypes")]
        public System.Collections.Generic.ICollection<ProjectContentType> TargetContentTypes { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("wikiDependencies")]
        public System.Collections.Generic.ICollection<string> WikiDependencies { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("staticContext")]
        public string StaticContext { get; set; }

        /// <summary>
        /// A single enum property, carried by name through its converter attribute.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("summarizeMode")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<SummarizeMode>))]
        public SummarizeMode SummarizeMode { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("applicability")]
        public System.Collections.Generic.ICollection<string> Applicability { get; set; }

        /// <summary>
        /// Null if the key is absent. Each element is a ResolvedEvidenceRequirementDto.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("evidenceRequirements")]
        public System.Collections.Generic.ICollection<ResolvedEvidenceRequirementDto> EvidenceRequirements { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateApiKeyRequest
    {

        /// <summary>
        /// No DataAnnotations on any property, so a validator accepts this request with a null Name
        /// or a 0 ExpiresInDays.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("type")]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<ApiKeyType>))]
        public ApiKeyType Type { get; set; }

        /// <summary>
        /// An int that reads as 0 when unset. No range is enforced here.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("expiresInDays")]
        public int ExpiresInDays { get; set; }

        /// <summary>
        /// A non-nullable Guid, so a value is always serialized for it.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid ProjectId { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateCheckoutRequestDto
    {

        /// <summary>
        /// Required applies only under validation. With AllowEmptyStrings at its default of false,
        /// an empty or whitespace PriceId fails.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("priceId")]
        [global::System.ComponentModel.DataAnnotations.Required]
        public string PriceId { get; set; }

        /// <summary>
        /// Defaults to false when absent or unset.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("isSubscription")]
        public bool IsSubscription { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateFeedbackRequest
    {

        /// <summary>
        /// Required on a non-nullable enum always passes, because the boxed value is never null.
        /// AllowEmptyStrings has no effect on it.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("feedbackType")]
        [global::System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<FeedbackType>))]
        public FeedbackType FeedbackType { get; set; }

        /// <summary>
        /// Same as FeedbackType: the Required check here cannot fail.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("status")]
        [global::System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [global::System.Text.Json.Serialization.JsonConverter(typeof(global::System.Text.Json.Serialization.JsonStringEnumConverter<FeedbackStatus>))]
        public FeedbackStatus Status { get; set; }

        /// <summary>
        /// Under validation, a 0-character comment fails both Required and MinimumLength, 1 to 4000
        /// characters pass, and 4001 fails.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("comment")]
        [global::System.ComponentModel.DataAnnotations.Required]
        [global::System.ComponentModel.DataAnnotations.StringLength(4000, MinimumLength = 1)]
        public string Comment { get; set; }

        /// <summary>
        /// Same scheme with an upper bound: 1 to 256 characters pass, and an empty or longer string
        /// fails.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("targetIdentifier")]
        [global::System.ComponentModel.DataAnnotations.Required]
        [global::System.ComponentModel.DataAnnotations.StringLength(256, MinimumLength = 1)]
        public string TargetIdentifier { get; set; }

        /// <summary>
        /// Optional. A null value means no project is attached, and no DataAnnotations rule
        /// applies.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid? ProjectId { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid? PolicyId { get; set; }

        /// <summary>
        /// Defaults to false when the property is not set.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("expectsArtifact")]
        public bool ExpectsArtifact { get; set; }
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateInvoiceRequestDto
    {

        /// <summary>
        /// Required under validation, the same as in CreateCheckoutRequestDto.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("priceId")]
        [global::System.ComponentModel.DataAnnotations.Required]
        public string PriceId { get; set; }

        /// <summary>
        /// The initializer gives a non-null object after construction, so Required passes even if
        /// the JSON omits billingDetails. An explicit JSON null replaces it with null and then
        /// fails validation.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("billingDetails")]
        [global::System.ComponentModel.DataAnnotations.Required]
        public BillingDetailsDto BillingDetails { get; set; } = new BillingDetailsDto();
    }

}

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [global::System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class DailyTelemetryStatDto
    {

        /// <summary>
        /// Kept as a string, so no date format is parsed or checked here.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("date")]
        public string Date { get; set; }

        /// <summary>
        /// Per-day counts are plain ints that read as 0 when absent.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("analysisRuns")]
        public int AnalysisRuns { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("wikiRuns")]
        public int WikiRuns { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsPassed")]
        public int ControlsPassed { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("controlsFailed")]
        public int ControlsFailed { get; set; }

        /// <summary>
        /// Uses long, like the other token totals in this file.
        /// </summary>
        [global::System.Text.Json.Serialization.JsonPropertyName("tokensUsed")]
        public long TokensUsed { get; set; }
    }

}
