/*
 * Eight side types; ClaimantSide is the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum SideType
{
    ClaimantSide,
    DefendantSide,
    ApplicantSide,
    InterestedPartySide,
    IndependentThirdPartySide,
    Neutral,
    Budget,
    Other
}
