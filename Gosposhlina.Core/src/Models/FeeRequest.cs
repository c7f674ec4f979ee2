namespace Gosposhlina.Core.Models;

/// <summary>
/// One state duty calculation: the rate edition, the court, the instance, the payer and the claim
/// price. ClaimAmount is read only at the first instance.
/// </summary>
public sealed record FeeRequest(
    FeeMode Mode,
    CourtType Court,
    InstanceType Instance,
    bool IsCourtOrder,
    bool IsConsumerProtection,
    LawType PayerType,
    double ClaimAmount,
    bool CalculateClaimAboveOrderLimit);
