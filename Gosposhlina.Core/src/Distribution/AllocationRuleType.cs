/*
 * Seventeen allocation rule kinds, numbered from zero in the order listed, so FinalCaseResult is
 * the default and Manual is last.
 */
namespace Gosposhlina.Core.Distribution;

public enum AllocationRuleType
{
    FinalCaseResult,
    FullToLosingParty,
    ProportionalToSatisfiedClaims,
    ProportionalToRejectedClaims,
    ProportionalToRecoveryAgainstEachDefendant,
    ProportionalToOwnershipShares,
    EqualShares,
    Solidary,
    ToComplaintApplicant,
    AbuseOfProceduralRights,
    ToBudget,
    ReimburseActualPayer,
    LeaveOnIncurredBy,
    ByAgreement,
    BySettlement,
    JudicialDiscretion,
    Manual
}
