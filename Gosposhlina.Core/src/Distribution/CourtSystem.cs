/*
 * Five values: Gpk, Apk, Koap, Kas and Other; Gpk is the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum CourtSystem
{
    Gpk,
    Apk,
    Koap,
    Kas,
    Other
}
