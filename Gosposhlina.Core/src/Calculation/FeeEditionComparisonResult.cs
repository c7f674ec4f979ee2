/*
 * Wraps the ordered rows produced by FeeEditionComparer.Compare.
 */
namespace Gosposhlina.Core.Calculation;

public sealed record FeeEditionComparisonResult(
    IReadOnlyList<FeeEditionPointRow> Rows);
