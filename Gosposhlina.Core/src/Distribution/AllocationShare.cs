namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A debtor's manual share: a fixed sum when positive, otherwise a percent of the amount.
/// </summary>
public sealed class AllocationShare
{
    public Guid ParticipantId { get; set; }
    public double Percent { get; set; }
    public double FixedAmount { get; set; }
}
