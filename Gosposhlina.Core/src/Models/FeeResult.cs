namespace Gosposhlina.Core.Models;

/// <summary>
/// Duty in rubles with its explanation. Warning holds a note that does not block the result, such
/// as a price above the court order limit.
/// </summary>
public sealed record FeeResult(
    double Amount,
    string Explanation,
    FeeResultStatus Status,
    string Warning = "")
{
    public bool IsSuccess => Status == FeeResultStatus.Success;
}
