/*
 * Four success calculation modes; ByAmount is the default.
 */
namespace Gosposhlina.Core.Distribution;

public enum SuccessCalculationMode
{
    ByAmount,
    ByClaimCount,
    Manual,
    Mixed
}
