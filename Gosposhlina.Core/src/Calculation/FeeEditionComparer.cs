/*
 * Produces a table comparing court fees across three fee editions over a range of claim amounts.
 * BuildClaimPoints picks the amounts to sample: every fixed breakpoint inside the range plus both
 * ends, sorted and without duplicates. Compare then asks the supplied calculator for a fee at each
 * amount three times, once per FeeMode. It builds each fee request from the same
 * FeeEditionComparisonRequest, so only the mode and amount differ. The three results are packed
 * into one FeeEditionPointRow per amount.
 */
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Calculation;

public static class FeeEditionComparer
{
    /// <summary>
    /// Fixed claim amounts that are always sampled when they fall inside the requested range. Their
    /// order here does not matter, because BuildClaimPoints sorts them.
    /// </summary>
    public static readonly IReadOnlyList<double> Breakpoints =
    [
        0,
        1,
        1_000,
        10_000,
        20_000,
        50_000,
        100_000,
        200_000,
        300_000,
        500_000,
        750_000,
        1_000_000,
        2_000_000,
        3_000_000,
        8_000_000,
        10_000_000,
        24_000_000,
        50_000_000,
        100_000_000,
        10_360_000,
        17_680_000,
        35_400_000,
        490_666_666.67,
        1_905_000_000
    ];

    public static IReadOnlyList<double> BuildClaimPoints(double minClaim, double maxClaim)
    {
        // Rejects NaN, infinities and negative bounds by returning an empty list, which makes
        // Compare return no rows.
        if (!double.IsFinite(minClaim) || !double.IsFinite(maxClaim) || minClaim < 0 || maxClaim < 0)
        {
            return [];
        }

        // A reversed range is swapped rather than rejected, so (60000, 5000) behaves like (5000,
        // 60000).
        if (maxClaim < minClaim)
        {
            (minClaim, maxClaim) = (maxClaim, minClaim);
        }

        // SortedSet keeps the points ascending and drops duplicates, so a bound equal to a
        // breakpoint appears once.
        var points = new SortedSet<double>();

        foreach (var breakpoint in Breakpoints)
        {
            // Both ends are inclusive. For 5000..60000 the breakpoints 10000, 20000 and 50000
            // pass, and the result is 5000, 10000, 20000, 50000, 60000.
            if (breakpoint >= minClaim && breakpoint <= maxClaim)
            {
                points.Add(breakpoint);
            }
        }

        points.Add(minClaim);
        points.Add(maxClaim);

        return points.ToList();
    }

    public static FeeEditionComparisonResult Compare(
        CourtFeeCalculator calculator,
        FeeEditionComparisonRequest request)
    {
        ArgumentNullException.ThrowIfNull(calculator);
        ArgumentNullException.ThrowIfNull(request);

        // Each sampled amount costs three calculator calls, one per edition.
        var claimPoints = BuildClaimPoints(request.MinClaim, request.MaxClaim);

        var rows = new List<FeeEditionPointRow>(claimPoints.Count);

        foreach (var claimAmount in claimPoints)
        {
            var result1995 = calculator.Calculate(
                request.ToFeeRequest(FeeMode.Ru31121995_31122004, claimAmount));

            var result2005 = calculator.Calculate(
                request.ToFeeRequest(FeeMode.Ru01012005_08092024, claimAmount));

            var result2024 = calculator.Calculate(
                request.ToFeeRequest(FeeMode.Ru09092024, claimAmount));

            rows.Add(new FeeEditionPointRow(
                ClaimAmount: claimAmount,
                Fee1995: result1995.Amount,
                Fee2005: result2005.Amount,
                Fee2024: result2024.Amount,
                Explanation1995: result1995.Explanation,
                Explanation2005: result2005.Explanation,
                Explanation2024: result2024.Explanation,
                Status2024: result2024.Status,
                Status1995: result1995.Status,
                Status2005: result2005.Status));
        }

        return new FeeEditionComparisonResult(rows);
    }
}
