namespace Gosposhlina.Core.Distribution;

/// <summary>
/// A claim or complaint filed at a stage, with its amounts and result.
/// </summary>
public sealed class Claim
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid StageId { get; set; }
    public ClaimType ClaimType { get; set; }
    public Guid? ClaimantParticipantId { get; set; }
    public List<Guid> RespondentParticipantIds { get; set; } = [];
    /// <summary>
    /// Matched by exact text, together with the claimant, to find the first-instance source of a
    /// higher-stage copy.
    /// </summary>
    public string Subject { get; set; } = "";
    public bool IsMonetary { get; set; } = true;
    public double AmountClaimed { get; set; }
    public double AmountSatisfied { get; set; }
    public double AmountRejected { get; set; }
    public double AmountTerminated { get; set; }
    public double AmountLeftWithoutConsideration { get; set; }
    public ClaimResultStatus ResultStatus { get; set; }
    public SuccessCalculationMode SuccessCalculationMode { get; set; }
    /// <summary>
    /// From 0 to 100, divided by 100 when used.
    /// </summary>
    public double ManualSuccessPercent { get; set; }
    public string Notes { get; set; } = "";
}
