/*
 * Six ways to choose debtors; OppositeSide is the zero default.
 */
namespace Gosposhlina.Core.Distribution;

public enum DebtorSelectionMode
{
    OppositeSide,
    SelectedParticipants,
    SelectedSideGroup,
    ComplaintApplicant,
    LosingParticipants,
    Manual
}
