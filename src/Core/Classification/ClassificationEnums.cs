/*
 * Enumerations for classification results. The operator role and risk outcome enums are flag sets
 * whose members are distinct powers of two, so several can be combined in one value; the other two
 * enums are plain lists.
 */
namespace Calsatix.Nori.Cli.Core.Classification;

[Flags]
public enum CliOperatorRole
{
    None = 0,
    Provider = 1,
    Deployer = 2,
    Importer = 4,
    Distributor = 8,
    CraManufacturer = 16,
    CraAuthorisedRepresentative = 32,
    CraOpenSourceSteward = 64,
}

[Flags]
public enum CliRiskOutcome
{
    /// <summary>
    /// None is 0, so it is the value when no bit is set; for example, HighRisk | Transparency is
    /// 20.
    /// </summary>
    None = 0,
    OutOfScope = 1,
    Prohibited = 2,
    HighRisk = 4,
    HighRiskDerogated = 8,
    Transparency = 16,
    GpaiModel = 32,
    GpaiSystemicRisk = 64,
    MinimalRisk = 128,
}

public enum CliScopeExclusionBasis
{
    None,
    NotAnAiSystem,
    DefenceOrNationalSecurity,
    ScientificResearchOnly,
    PreMarketResearchTestingDevelopment,
    PersonalNonProfessional,
    FreeAndOpenSource,
}

public enum ScopeGivenAvailability
{
    Eligible,
    NotRecorded,
    Ineligible,
    Unreadable,
}
