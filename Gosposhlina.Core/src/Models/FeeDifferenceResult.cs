/*
 * Carries the initial and final fees, their difference and text status; IsSuccess depends only on
 * CalculationStatus, which defaults to Success.
 */
namespace Gosposhlina.Core.Models;

/// <summary>
/// Результат калькулятора разницы размера требований.
/// </summary>
public sealed record FeeDifferenceResult(
    double InitialFee,
    double FinalFee,
    double Difference,
    string Status,
    string Explanation,
    FeeResultStatus CalculationStatus = FeeResultStatus.Success)
{
    public bool IsSuccess => CalculationStatus == FeeResultStatus.Success;
}
