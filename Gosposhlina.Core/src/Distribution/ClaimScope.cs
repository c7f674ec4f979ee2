/*
 * Has a single member, AllFirstInstanceOriginalClaims, which is also the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum ClaimScope
{
    AllFirstInstanceOriginalClaims
}
