#pragma warning disable 108 // Disable "CS0108 '{derivedDto}.ToJson()' hides inherited member '{dtoBase}.ToJson()'. Use the new keyword if hiding was intended."
#pragma warning disable 114 // Disable "CS0114 '{derivedDto}.RaisePropertyChanged(String)' hides inherited member 'dtoBase.RaisePropertyChanged(String)'. To make the current member override that implementation, add the override keyword. Otherwise add the new keyword."
#pragma warning disable 472 // Disable "CS0472 The result of the expression is always 'false' since a value of type 'Int32' is never equal to 'null' of type 'Int32?'
#pragma warning disable 612 // Disable "CS0612 '...' is obsolete"
#pragma warning disable 1573 // Disable "CS1573 Parameter '...' has no matching param tag in the XML comment for ...
#pragma warning disable 1591 // Disable "CS1591 Missing XML comment for publicly visible type or member ..."
#pragma warning disable 8073 // Disable "CS8073 The result of the expression is always 'false' since a value of type 'T' is never equal to 'null' of type 'T?'"
#pragma warning disable 8603 // Disable "CS8603 Possible null reference return"
#pragma warning disable 8604 // Disable "CS8604 Possible null reference argument for parameter"
#pragma warning disable 8625 // Disable "CS8625 Cannot convert null literal to non-nullable reference type"
#pragma warning disable 8765 // Disable "CS8765 Nullability of type of parameter 'other' doesn't match overridden member (possibly because of nullability attributes)."

namespace Calsatix.Nori.Cli.Generated
{
    using System = global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum ProjectContentType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"SourceCode")]
        SourceCode = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"ArchitectureDocumentation")]
        ArchitectureDocumentation = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"InfrastructureCode")]
        InfrastructureCode = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"CICDPipelineCode")]
        CICDPipelineCode = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"TestReports")]
        TestReports = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"AppBinaries")]
        AppBinaries = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"Other")]
        Other = 6,
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum RegistrationAccountType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Unknown")]
        Unknown = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Private")]
        Private = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Organisation")]
        Organisation = 2,
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum ProjectType
    {
        [System.Runtime.Serialization.EnumMember(Value = @"DiscoveryAndAnalysis")]
        DiscoveryAndAnalysis = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"AnalysisOnly")]
        AnalysisOnly = 1,
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum RunStatus
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Pending")]
        Pending = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Executing")]
        Executing = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Completed")]
        Completed = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Failed")]
        Failed = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"TimedOut")]
        TimedOut = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"Cancelled")]
        Cancelled = 5,
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum SummarizeMode
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Static")]
        Static = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Agent")]
        Agent = 1,
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.6.2.0 (NJsonSchema v11.5.2.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum UserRole
    {
        [System.Runtime.Serialization.EnumMember(Value = @"Unknown")]
        Unknown = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Admin")]
        Admin = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Contributor")]
        Contributor = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"BillingManager")]
        BillingManager = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"Reader")]
        Reader = 4,

        [System.Runtime.Serialization.EnumMember(Value = @"External")]
        External = 5,

        [System.Runtime.Serialization.EnumMember(Value = @"Supporter")]
        Supporter = 6,

        [System.Runtime.Serialization.EnumMember(Value = @"Developer")]
        Developer = 7,
    }
}

#pragma warning restore  108
#pragma warning restore  114
#pragma warning restore  472
#pragma warning restore  612
#pragma warning restore 1573
#pragma warning restore 1591
#pragma warning restore 8073
#pragma warning restore 8603
#pragma warning restore 8604
#pragma warning restore 8625
#pragma warning restore 8765
