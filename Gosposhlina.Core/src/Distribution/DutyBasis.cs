/*
 * Ten duty bases; OriginalClaim is zero and Other is the catch-all.
 */
namespace Gosposhlina.Core.Distribution;

public enum DutyBasis
{
    OriginalClaim,
    Counterclaim,
    WritOrder,
    Appeal,
    Cassation,
    SecondCassation,
    SupremeCourt,
    Supervision,
    SeparateApplication,
    Other
}
