/*
 * Twelve claim outcomes; Pending is zero, so an unset status reads as Pending.
 */
namespace Gosposhlina.Core.Distribution;

public enum ClaimResultStatus
{
    Pending,
    SatisfiedFully,
    SatisfiedPartially,
    Rejected,
    Terminated,
    LeftWithoutConsideration,
    Returned,
    SettlementApproved,
    ClaimantRefused,
    RespondentAccepted,
    ChangedByAppeal,
    Cancelled
}
