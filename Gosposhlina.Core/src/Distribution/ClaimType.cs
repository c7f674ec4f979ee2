/*
 * Ten claim kinds, with OriginalClaim as the zero default and Other as the catch-all.
 */
namespace Gosposhlina.Core.Distribution;

public enum ClaimType
{
    OriginalClaim,
    Counterclaim,
    IndependentThirdPartyClaim,
    Application,
    AppealComplaint,
    CassationComplaint,
    PrivateComplaint,
    SupervisionComplaint,
    CostsApplication,
    Other
}
