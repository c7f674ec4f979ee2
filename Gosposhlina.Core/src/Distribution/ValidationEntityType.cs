/*
 * Eight entity kinds a validation message can refer to.
 */
namespace Gosposhlina.Core.Distribution;

public enum ValidationEntityType
{
    Participant,
    Stage,
    Claim,
    Expense,
    StateDuty,
    AllocationRule,
    AllocationResult,
    Case
}
