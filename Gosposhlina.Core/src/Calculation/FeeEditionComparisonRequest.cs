/*
 * Holds the case settings shared by every point of an edition comparison, plus the claim range to
 * sample.
 */
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Calculation;

public sealed record FeeEditionComparisonRequest(
    CourtType Court,
    InstanceType Instance,
    bool IsCourtOrder,
    bool IsConsumerProtection,
    LawType PayerType,
    double MinClaim,
    double MaxClaim,
    bool CalculateClaimAboveOrderLimit = false)
{
    /// <summary>
    /// Copies every shared setting unchanged into a single-fee request; only the edition mode and
    /// the claim amount vary between the requests Compare builds.
    /// </summary>
    public FeeRequest ToFeeRequest(FeeMode mode, double claimAmount) =>
        new(
            Mode: mode,
            Court: Court,
            Instance: Instance,
            IsCourtOrder: IsCourtOrder,
            IsConsumerProtection: IsConsumerProtection,
            PayerType: PayerType,
            ClaimAmount: claimAmount,
            CalculateClaimAboveOrderLimit: CalculateClaimAboveOrderLimit);
}
