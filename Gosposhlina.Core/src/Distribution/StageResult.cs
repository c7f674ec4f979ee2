/*
 * Eleven stage outcomes; Pending is zero, so an unset result reads as Pending.
 */
namespace Gosposhlina.Core.Distribution;

public enum StageResult
{
    Pending,
    Satisfied,
    PartiallySatisfied,
    Rejected,
    Changed,
    Cancelled,
    CancelledAndRemanded,
    Terminated,
    LeftWithoutConsideration,
    SettlementApproved,
    Other
}
