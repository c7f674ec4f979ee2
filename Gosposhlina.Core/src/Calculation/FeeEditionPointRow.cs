/*
 * One comparison row: the fee, explanation and status from each of the three editions at a single
 * claim amount.
 */
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Calculation;

public sealed record FeeEditionPointRow(
    double ClaimAmount,
    double Fee1995,
    double Fee2005,
    double Fee2024,
    string Explanation1995,
    string Explanation2005,
    string Explanation2024,
    FeeResultStatus Status2024 = FeeResultStatus.Success,
    FeeResultStatus Status1995 = FeeResultStatus.Success,
    FeeResultStatus Status2005 = FeeResultStatus.Success)
{
    /// <summary>
    /// A fee counts as available only when its status is Success; the statuses default to Success
    /// when omitted.
    /// </summary>
    public bool Is1995Available => Status1995 == FeeResultStatus.Success;

    public bool Is2005Available => Status2005 == FeeResultStatus.Success;

    public bool Is2024Available => Status2024 == FeeResultStatus.Success;

    /// <summary>
    /// Uses the amounts alone and ignores status. For example, Fee2024 300 and Fee2005 200 give
    /// 100.
    /// </summary>
    public double Delta2024Vs2005 => Fee2024 - Fee2005;
}
