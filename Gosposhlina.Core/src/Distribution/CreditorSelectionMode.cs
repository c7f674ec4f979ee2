/*
 * Five ways to choose a creditor; ActualPayer is the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum CreditorSelectionMode
{
    ActualPayer,
    IncurredBy,
    SelectedParticipant,
    Budget,
    Manual
}
