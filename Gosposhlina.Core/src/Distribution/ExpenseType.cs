/*
 * Twenty-one expense kinds; StateDuty is zero, so an unset expense type reads as StateDuty.
 */
namespace Gosposhlina.Core.Distribution;

public enum ExpenseType
{
    StateDuty,
    Representative,
    Expert,
    Specialist,
    Translator,
    Witness,
    Postal,
    Notary,
    Travel,
    EvidenceInspection,
    EvidenceStorage,
    Publication,
    DocumentObtaining,
    DocumentPrinting,
    LostTime,
    CorporateNotice,
    DefendantSearch,
    PreTrial,
    InterimMeasures,
    EnforcementRelated,
    Other
}
