namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A change of a claim's price during the proceedings; the last one recorded for a claim counts.
/// </summary>
public sealed class ClaimPriceChange
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ClaimId { get; set; }
    public Guid StageId { get; set; }
    public double PreviousAmount { get; set; }
    public double NewAmount { get; set; }
    public double AmountSatisfied { get; set; }
    public string Reason { get; set; } = "";
}
