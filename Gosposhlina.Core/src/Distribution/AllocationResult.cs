namespace Gosposhlina.Core.Distribution;

/// <summary>
/// One recovery: who pays whom (or the budget) how much, and on what basis.
/// </summary>
public sealed class AllocationResult
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ExpenseId { get; set; }
    public Guid? FromParticipantId { get; set; }
    public Guid? ToParticipantId { get; set; }
    public bool ToBudget { get; set; }
    public Guid? BudgetRecipientId { get; set; }
    public double Amount { get; set; }
    public string AllocationBasis { get; set; } = "";
    public Guid? StageId { get; set; }
    public Guid? RelatedClaimId { get; set; }
    public bool IsSolidary { get; set; }
    public Guid? DebtorGroupId { get; set; }
    public Guid? CreditorGroupId { get; set; }
    public string Formula { get; set; } = "";
    public bool ManualOverride { get; set; }
    public string? Notes { get; set; }
}
