/*
 * Turns multi-line text into one court-fee row per non-blank line, each priced by the shared
 * template with its own claim amount, and also prices the summed claim as one fee.
 */
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Calculation;

/// <summary>Результат расчёта пакетной ведомости.</summary>
public sealed record BatchFeeResult(IReadOnlyList<BatchFeeRow> Rows, double TotalClaimAmount, double TotalRowFees, int CalculatedCount, FeeResult? AggregateFee);

/// <summary>Расчёт нескольких строк ведомости по одному шаблону.</summary>
public static class BatchFeeCalculator
{
    public static BatchFeeResult Calculate(string text, FeeRequest template, CourtFeeCalculator calculator)
    {
        var rows = new List<BatchFeeRow>();
        var totalClaim = 0d;
        var totalFees = 0d;
        var calculatedCount = 0;

        // Blank lines are dropped and surrounding spaces trimmed, so "1000\n\n 250 " yields two
        // rows.
        foreach (var rawLine in text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!AmountTextParser.TryParseAmount(rawLine, out var amount))
            {
                rows.Add(new BatchFeeRow(rawLine, null, new FeeResult(0d, "Укажите конечную неотрицательную цену иска.", FeeResultStatus.InvalidInput, "")));
                continue;
            }

            // Added before calculating, so the claim total includes amounts whose fee failed,
            // while the fee total and count below include only successful rows.
            totalClaim += amount;
            var result = calculator.Calculate(template with { ClaimAmount = amount });
            rows.Add(new BatchFeeRow(rawLine, amount, result));
            if (result.IsSuccess) { totalFees += result.Amount; calculatedCount++; }
        }

        // Null when no line parsed; with lines "1000" and "abc" it prices 1000.
        var aggregate = rows.Any(r => r.ClaimAmount is not null) ? calculator.Calculate(template with { ClaimAmount = totalClaim }) : null;
        return new BatchFeeResult(rows, totalClaim, totalFees, calculatedCount, aggregate);
    }
}
