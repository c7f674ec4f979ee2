/*
 * Thirteen procedural roles, with Claimant as the zero default and Other as the catch-all.
 */
namespace Gosposhlina.Core.Distribution;

public enum ParticipantRole
{
    Claimant,
    CoClaimant,
    Defendant,
    CoDefendant,
    ThirdPartyWithIndependentClaims,
    ThirdPartyWithoutIndependentClaims,
    Applicant,
    InterestedPerson,
    Appellant,
    Cassator,
    RespondentToComplaint,
    Prosecutor,
    Other
}
