/*
 * Result codes for confirming a classification: Success is 0 and each other member has its own
 * nonzero value, from 3 to 17.
 */
namespace Calsatix.Nori.Cli.Core.Classification;

public enum ConfirmClassificationCode
{
    Success = 0,
    NoUsableSession = 3, PolicyMismatch = 4, NoLocalDefinition = 5,
    UnparseableClassification = 6, UnknownTriggerFact = 7,
    ConfigWriteFailed = 8, ConfigChangedUnderUs = 9, StaleProposal = 10,
    WrittenButUnverified = 11, ExistingRecordUnreadable = 12,
    ProvenanceUnavailable = 13,
    OperatorRoleRequired = 14,
    ConfidenceTooLow = 15,
    ScopeExclusionBasisRequired = 16,
    UnknownExclusionBasis = 17,
}
