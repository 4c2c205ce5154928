namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class DepthBreakdownDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("depth")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<AnalysisDepth>))]
        public AnalysisDepth Depth { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("count")]
        public int Count { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class DevProvisionRequest 
    {
        [System.Text.Json.Serialization.JsonPropertyName("projectName")]
        public string ProjectName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid PolicyId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectDescription")]
        public string ProjectDescription { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class DevProvisionResponse 
    {
        [System.Text.Json.Serialization.JsonPropertyName("tenantId")]
        public System.Guid TenantId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid ProjectId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectName")]
        public string ProjectName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("apiKey")]
        public string ApiKey { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("expiresAt")]
        public System.DateTimeOffset ExpiresAt { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class EntitlementsResponseDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("current")]
        public System.Collections.Generic.ICollection<TenantEntitlementDto> Current { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("products")]
        public System.Collections.Generic.ICollection<BillingProductDto> Products { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("isOrganization")]
        public bool IsOrganization { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("hasFullLicense")]
        public bool HasFullLicense { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("payOnInvoiceEnabled")]
        public bool PayOnInvoiceEnabled { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ErrorDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("error")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<BusinessErrorCodes>))]
        public BusinessErrorCodes Error { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("error_description")]
        public string Error_description { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("error_data")]
        public System.Collections.Generic.ICollection<string> Error_data { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class FeedbackArtifactDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("feedbackId")]
        public System.Guid FeedbackId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("artifactFileName")]
        public string ArtifactFileName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("artifactContentType")]
        public string ArtifactContentType { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("artifactSizeBytes")]
        public long ArtifactSizeBytes { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("artifactUploadedAt")]
        public System.DateTimeOffset ArtifactUploadedAt { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class FeedbackDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("feedbackType")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<FeedbackType>))]
        public FeedbackType FeedbackType { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<FeedbackStatus>))]
        public FeedbackStatus Status { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("comment")]
        public string Comment { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("targetIdentifier")]
        public string TargetIdentifier { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid? ProjectId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid? PolicyId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("expectsArtifact")]
        public bool ExpectsArtifact { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("artifactUploaded")]
        public bool ArtifactUploaded { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
        public System.DateTimeOffset CreatedAt { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class InvoiceCreatedDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("invoiceId")]
        public string InvoiceId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("hostedInvoiceUrl")]
        public string HostedInvoiceUrl { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        public string Status { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class PolicyBreakdownDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid PolicyId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("policyName")]
        public string PolicyName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("runCount")]
        public int RunCount { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("controlsAnalyzed")]
        public int ControlsAnalyzed { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("controlsPassed")]
        public int ControlsPassed { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("compliancePct")]
        public double CompliancePct { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("totalTokens")]
        public long TotalTokens { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class PolicyClassificationDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("summary")]
        public string Summary { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("decisionPathKnowledge")]
        public string DecisionPathKnowledge { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("possibleOutcomes")]
        public System.Collections.Generic.ICollection<string> PossibleOutcomes { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("applicabilityTagsInPlay")]
        public System.Collections.Generic.ICollection<string> ApplicabilityTagsInPlay { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("triggerFactsInPlay")]
        public System.Collections.Generic.ICollection<string> TriggerFactsInPlay { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class PolicyDetailsDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("stability")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<PolicyStability>))]
        public PolicyStability Stability { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("applicabilityNote")]
        public string ApplicabilityNote { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("controls")]
        public System.Collections.Generic.ICollection<PolicyControlLightDto> Controls { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("hasFreemiumControls")]
        public bool HasFreemiumControls { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("accessLevel")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<PolicyAccessLevel>))]
        public PolicyAccessLevel AccessLevel { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("isEntitled")]
        public bool IsEntitled { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class PolicyDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string Description { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("stability")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<PolicyStability>))]
        public PolicyStability Stability { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("applicabilityNote")]
        public string ApplicabilityNote { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("hasFreemiumControls")]
        public bool HasFreemiumControls { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("accessLevel")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<PolicyAccessLevel>))]
        public PolicyAccessLevel AccessLevel { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("isEntitled")]
        public bool IsEntitled { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class PolicyEvidenceRequirementDto 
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
    
        [System.Text.Json.Serialization.JsonPropertyName("requiresUserProvision")]
        public bool RequiresUserProvision { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("applicability")]
        public System.Collections.Generic.ICollection<string> Applicability { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("requiredByControls")]
        public System.Collections.Generic.ICollection<string> RequiredByControls { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ProjectDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("tenantId")]
        public System.Guid TenantId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectDescription")]
        public string ProjectDescription { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectType")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<ProjectType>))]
        public ProjectType ProjectType { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("policyId")]
        public System.Guid PolicyId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("createdAt")]
        public System.DateTimeOffset CreatedAt { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("runCount")]
        public int RunCount { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("lastScore")]
        public int? LastScore { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("runs")]
        public System.Collections.Generic.ICollection<ProjectRunDto> Runs { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ProjectRunDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public System.Guid Id { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("projectId")]
        public System.Guid ProjectId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("status")]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<RunStatus>))]
        public RunStatus Status { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("overallScore")]
        public int? OverallScore { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("startedAt")]
        public System.DateTimeOffset StartedAt { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("completedAt")]
        public System.DateTimeOffset? CompletedAt { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class RegisterUserRequest 
    {
        [System.Text.Json.Serialization.JsonPropertyName("email")]
        [System.ComponentModel.DataAnnotations.Required]
        public string Email { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("password")]
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.StringLength(int.MaxValue, MinimumLength = 8)]
        public string Password { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("accountType")]
        [System.ComponentModel.DataAnnotations.Required(AllowEmptyStrings = true)]
        [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<RegistrationAccountType>))]
        public RegistrationAccountType AccountType { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("organizationName")]
        [System.ComponentModel.DataAnnotations.StringLength(200)]
        public string OrganizationName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("firstName")]
        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string FirstName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("lastName")]
        [System.ComponentModel.DataAnnotations.StringLength(100)]
        public string LastName { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("actsOnBehalfOfOrganization")]
        public bool ActsOnBehalfOfOrganization { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("language")]
        [System.ComponentModel.DataAnnotations.RegularExpression("de|en")]
        public string Language { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class RegisterUserResponse 
    {
        [System.Text.Json.Serialization.JsonPropertyName("userId")]
        public string UserId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("tenantId")]
        public string TenantId { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("emailVerificationInitiated")]
        public bool EmailVerificationInitiated { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("verificationFlow")]
        public string VerificationFlow { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ResendVerificationResponse 
    {
        [System.Text.Json.Serialization.JsonPropertyName("verificationFlow")]
        public string VerificationFlow { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("alreadyVerified")]
        public bool AlreadyVerified { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public class ResolveClassificationTagsRequestDto 
    {
        [System.Text.Json.Serialization.JsonPropertyName("outcomes")]
        public System.Collections.Generic.ICollection<string> Outcomes { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("roles")]
        public System.Collections.Generic.ICollection<string> Roles { get; set; }
    
        [System.Text.Json.Serialization.JsonPropertyName("triggers")]
        public System.Collections.Generic.ICollection<string> Triggers { get; set; }
    }

}
