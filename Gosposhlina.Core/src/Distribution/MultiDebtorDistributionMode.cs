/*
 * Ten ways to split among several debtors; Equal is the zero default, and Manual is last.
 */
namespace Gosposhlina.Core.Distribution;

public enum MultiDebtorDistributionMode
{
    Equal,
    ByRecoveredAmount,
    ByClaimedAmount,
    BySatisfiedAmount,
    ByRejectedAmount,
    ByOwnershipShare,
    ByContractualShare,
    Solidary,
    IndividualByClaim,
    Manual
}
