using System.CodeDom.Compiler;
using System.Runtime.Serialization;

namespace Calsatix.Nori.Cli.Generated;

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum AgentPhase
{
    [EnumMember(Value = @"Scan")]
    Scan = 0,
    [EnumMember(Value = @"Evaluate")]
    Evaluate = 1,
    [EnumMember(Value = @"Summarize")]
    Summarize = 2,
    [EnumMember(Value = @"Analyze")]
    Analyze = 3,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum AnalysisDepth
{
    [EnumMember(Value = @"Light")]
    Light = 0,
    [EnumMember(Value = @"Medium")]
    Medium = 1,
    [EnumMember(Value = @"Extreme")]
    Extreme = 2,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum ApiKeyType
{
    [EnumMember(Value = @"LongRunning")]
    LongRunning = 0,
    [EnumMember(Value = @"ExecutionScoped")]
    ExecutionScoped = 1,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum BusinessErrorCodes
{
    [EnumMember(Value = @"Unknown")]
    Unknown = 0,
    [EnumMember(Value = @"NotFound")]
    NotFound = 1,
    [EnumMember(Value = @"Forbidden")]
    Forbidden = 2,
    [EnumMember(Value = @"RegistrationNotPossible")]
    RegistrationNotPossible = 3,
    [EnumMember(Value = @"RegistrationPasswordValidationFailed")]
    RegistrationPasswordValidationFailed = 4,
    [EnumMember(Value = @"SpecValidationError")]
    SpecValidationError = 5,
    [EnumMember(Value = @"Conflict")]
    Conflict = 6,
    [EnumMember(Value = @"VatIdVerificationFailed")]
    VatIdVerificationFailed = 7,
    [EnumMember(Value = @"VatIdVerificationUnavailable")]
    VatIdVerificationUnavailable = 8,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum ControlSeverity
{
    [EnumMember(Value = @"Low")]
    Low = 0,
    [EnumMember(Value = @"Medium")]
    Medium = 1,
    [EnumMember(Value = @"High")]
    High = 2,
    [EnumMember(Value = @"Critical")]
    Critical = 3,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum EntitlementSource
{
    [EnumMember(Value = @"StripeSubscription")]
    StripeSubscription = 0,
    [EnumMember(Value = @"StripeOneTime")]
    StripeOneTime = 1,
    [EnumMember(Value = @"StaffGrant")]
    StaffGrant = 2,
    [EnumMember(Value = @"CoarseLicense")]
    CoarseLicense = 3,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum EntitlementStatus
{
    [EnumMember(Value = @"Active")]
    Active = 0,
    [EnumMember(Value = @"Trialing")]
    Trialing = 1,
    [EnumMember(Value = @"PastDue")]
    PastDue = 2,
    [EnumMember(Value = @"Canceled")]
    Canceled = 3,
    [EnumMember(Value = @"Revoked")]
    Revoked = 4,
    [EnumMember(Value = @"Expired")]
    Expired = 5,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum EvidenceObligation
{
    [EnumMember(Value = @"Required")]
    Required = 0,
    [EnumMember(Value = @"Recommended")]
    Recommended = 1,
    [EnumMember(Value = @"Optional")]
    Optional = 2,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum FeedbackStatus
{
    [EnumMember(Value = @"Wrong")]
    Wrong = 0,
    [EnumMember(Value = @"Correct")]
    Correct = 1,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum FeedbackType
{
    [EnumMember(Value = @"Control")]
    Control = 0,
    [EnumMember(Value = @"Wiki")]
    Wiki = 1,
    [EnumMember(Value = @"WikiFile")]
    WikiFile = 2,
    [EnumMember(Value = @"Policy")]
    Policy = 3,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum PolicyAccessLevel
{
    [EnumMember(Value = @"None")]
    None = 0,
    [EnumMember(Value = @"Freemium")]
    Freemium = 1,
    [EnumMember(Value = @"Full")]
    Full = 2,
}

[GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
public enum PolicyStability
{
    [EnumMember(Value = @"Stable")]
    Stable = 0,
    [EnumMember(Value = @"Beta")]
    Beta = 1,
    [EnumMember(Value = @"Preview")]
    Preview = 2,
}
