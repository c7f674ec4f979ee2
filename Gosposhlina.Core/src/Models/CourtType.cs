/*
 * Two court types; CommonJurisdiction is zero and the default.
 */
namespace Gosposhlina.Core.Models;

public enum CourtType
{
    CommonJurisdiction,
    Arbitrazh
}
