namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A refund, offset or extra recovery of state duty decided apart from the distribution.
/// </summary>
public sealed class StateDutyAdjustment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? RelatedStateDutyExpenseId { get; set; }
    public AdjustmentType AdjustmentType { get; set; }
    public double Amount { get; set; }
    public Guid? FromParticipantId { get; set; }
    public Guid? ToParticipantId { get; set; }
    public Guid? BudgetRecipientId { get; set; }
    public string? Basis { get; set; }
    public string? Notes { get; set; }
}
