/*
 * Holds the state duty figures of one expense, linked to it by ExpenseId, which the distribution
 * reads next to the Expense row.
 */
namespace Gosposhlina.Core.Distribution;

/// <summary>
/// The state duty details of an expense of type StateDuty.
/// </summary>
public sealed class StateDutyExpense
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ExpenseId { get; set; }
    public DutyBasis DutyBasis { get; set; }
    public double CalculatedAmount { get; set; }
    public double ActuallyPaidAmount { get; set; }
    public double CreditedAmount { get; set; }
    public double RefundedAmount { get; set; }
    public double AdditionalPaymentAmount { get; set; }
    public double RemainingAmount { get; set; }
    /// <summary>
    /// For an exempted duty with DutyPrivilegeApplied set, this is the sum recovered from the
    /// losing side to the budget; left at zero, no row is made and validation reports an error.
    /// </summary>
    public double BudgetRecoveryAmount { get; set; }
    public bool DutyPrivilegeApplied { get; set; }
    public Guid? PrivilegeHolderParticipantId { get; set; }
}
