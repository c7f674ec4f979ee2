namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A litigation cost. ClaimScope null means the cost follows the single claim in RelatedClaimId.
/// </summary>
public sealed class Expense
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? StageId { get; set; }
    public Guid? RelatedClaimId { get; set; }
    public ClaimScope? ClaimScope { get; set; }
    public ExpenseType ExpenseType { get; set; }
    public string ExpenseSubtype { get; set; } = "";
    public Guid? IncurredByParticipantId { get; set; }
    public Guid? PaidByParticipantId { get; set; }
    public PaymentRecipientType PaymentRecipientType { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    public Guid? AllocationRuleId { get; set; }
    public double AmountClaimed { get; set; }
    public double AmountPaid { get; set; }
    public double AmountConfirmed { get; set; }
    public double AmountAcceptedByCourt { get; set; }
    public double AmountToDistribute { get; set; }

    /// <summary>
    /// The amount to distribute when set, else the amount the court accepted, the confirmed
    /// amount, and the paid amount, in that order.
    /// </summary>
    public double DistributableAmount =>
        AmountToDistribute > 0 ? AmountToDistribute
        : AmountAcceptedByCourt > 0 ? AmountAcceptedByCourt
        : AmountConfirmed > 0 ? AmountConfirmed
        : AmountPaid;
}
