/*
 * Eleven kinds of participant; Individual is zero and the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum ParticipantKind
{
    Individual,
    SoleProprietor,
    LegalEntity,
    GovernmentBody,
    MunicipalBody,
    Prosecutor,
    Budget,
    Court,
    ExpertInstitution,
    Representative,
    Other
}
