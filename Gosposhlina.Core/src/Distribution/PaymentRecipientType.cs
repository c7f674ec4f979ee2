/*
 * Ten payment recipient kinds; Budget is the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum PaymentRecipientType
{
    Budget,
    Court,
    ExpertInstitution,
    Representative,
    Notary,
    Post,
    Witness,
    Specialist,
    Translator,
    Other
}
