/*
 * Tests for the court fee calculator and its helpers: single, reverse and difference calculations,
 * batch pricing, comparison across fee editions, amount parsing and formatting, and search of the
 * law text. Every fee test runs through one calculator instance. The Request helper builds a
 * baseline request that each test adjusts with with-expressions.
 */
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Law;
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Tests;

/// <summary>
/// The rate rules and refusals the fee screens rest on.
/// </summary>
public class FeeRulesTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so no test sees state left by another
    /// through this field.
    /// </summary>
    private readonly CourtFeeCalculator _calculator = new();

    /// <summary>
    /// Defaults to a common jurisdiction court, the newest edition and the first instance, with
    /// LawType.Individual and the remaining flags false.
    /// </summary>
    private static FeeRequest Request(double amount, CourtType court = CourtType.CommonJurisdiction,
        FeeMode mode = FeeMode.Ru09092024, InstanceType instance = InstanceType.First) =>
        new(mode, court, instance, false, false, LawType.Individual, amount, false);

    [Fact]
    public void Court_order_above_the_limit_warns_and_is_halved_or_recalculated_as_a_claim()
    {
        var order = Request(600_000) with { IsCourtOrder = true };

        var conditional = _calculator.Calculate(order);
        Assert.Equal(8_500, conditional.Amount);
        Assert.Contains("условный расчёт", conditional.Warning);
        // The warning must also appear inside the explanation text.
        Assert.Contains(conditional.Warning, conditional.Explanation);

        var asClaim = _calculator.Calculate(order with { CalculateClaimAboveOrderLimit = true });
        Assert.Equal(17_000, asClaim.Amount);
        Assert.Contains("как для искового", asClaim.Warning);

        Assert.Equal("", _calculator.Calculate(Request(400_000) with { IsCourtOrder = true }).Warning);
    }

    [Fact]
    public void Consumer_relief_frees_claims_up_to_a_million_and_is_halved_for_an_order()
    {
        // 900,000 is under the one million relief threshold, so the fee is zero.
        var consumer = Request(900_000) with { IsConsumerProtection = true };
        Assert.Equal(0, _calculator.Calculate(consumer).Amount);
        // Above the threshold, a court order is charged 2,500.
        Assert.Equal(2_500, _calculator.Calculate(consumer with { ClaimAmount = 1_500_000, IsCourtOrder = true }).Amount);
        // Under the oldest edition, consumer relief frees even a 5,000,000 claim.
        Assert.Equal(0, _calculator.Calculate(consumer with { Mode = FeeMode.Ru31121995_31122004, ClaimAmount = 5_000_000 }).Amount);
    }

    [Fact]
    public void Each_edition_keeps_its_floor_and_cap()
    {
        // Common jurisdiction caps at 900,000 under the current edition, and Arbitrazh caps at
        // 10,000,000.
        Assert.Equal(900_000, _calculator.Calculate(Request(1_000_000_000)).Amount);
        Assert.Equal(10_000_000, _calculator.Calculate(Request(2_000_000_000, CourtType.Arbitrazh)).Amount);
        // The 2005 edition keeps a floor of 400 and a cap of 60,000 for common courts, and a 2,000
        // floor for Arbitrazh.
        Assert.Equal(400, _calculator.Calculate(Request(5_000, mode: FeeMode.Ru01012005_08092024)).Amount);
        Assert.Equal(60_000, _calculator.Calculate(Request(20_000_000, mode: FeeMode.Ru01012005_08092024)).Amount);
        Assert.Equal(2_000, _calculator.Calculate(Request(30_000, CourtType.Arbitrazh, FeeMode.Ru01012005_08092024)).Amount);
        Assert.Equal(100_000, _calculator.Calculate(Request(50_000_000, CourtType.Arbitrazh, FeeMode.Ru31121995_31122004)).Amount);
    }

    [Fact]
    public void Bad_input_and_unsupported_requests_are_refused_not_priced()
    {
        // A negative or NaN claim and a default instance are all refused as invalid input.
        Assert.Equal(FeeResultStatus.InvalidInput, _calculator.Calculate(Request(-1)).Status);
        Assert.Equal(FeeResultStatus.InvalidInput, _calculator.Calculate(Request(double.NaN)).Status);
        Assert.Equal(FeeResultStatus.InvalidInput, _calculator.Calculate(Request(1_000, instance: default)).Status);
        // A historical edition has no appeal table and no order rule.
        Assert.Equal(FeeResultStatus.NotApplicable,
            _calculator.Calculate(Request(0, mode: FeeMode.Ru31121995_31122004, instance: InstanceType.Appeal)).Status);
        // A court order under the 1995 edition is NotApplicable rather than invalid.
        Assert.Equal(FeeResultStatus.NotApplicable,
            _calculator.Calculate(Request(1_000, mode: FeeMode.Ru31121995_31122004) with { IsCourtOrder = true }).Status);
        // An appeal ignores the claim price, so a negative one does no harm there.
        Assert.Equal(3_000, _calculator.Calculate(Request(-1, instance: InstanceType.Appeal)).Amount);
    }

    [Fact]
    public void Reverse_refuses_fractional_out_of_range_capped_and_historical_fees()
    {
        FeeResult Reverse(double fee, FeeMode mode = FeeMode.Ru09092024) =>
            _calculator.Reverse(new ReverseFeeRequest(mode, CourtType.CommonJurisdiction, fee));

        // A fractional fee and one below the edition's range are invalid input.
        Assert.Equal(FeeResultStatus.InvalidInput, Reverse(7_000.5).Status);
        Assert.Equal(FeeResultStatus.InvalidInput, Reverse(3_999).Status);
        Assert.Equal(FeeResultStatus.NotApplicable, Reverse(7_000, FeeMode.Ru31121995_31122004).Status);
        // A fee equal to the cap maps to an open range of claims, so no single amount is returned.
        var capped = Reverse(900_000);
        Assert.Equal(FeeResultStatus.NotApplicable, capped.Status);
        Assert.Contains("и выше", capped.Explanation);
        // Under the 2005 edition, a 7,700 fee reverses to a 450,000 claim.
        Assert.Equal(450_000, Reverse(7_700, FeeMode.Ru01012005_08092024).Amount);
    }

    [Fact]
    public void Difference_reports_the_failing_calculation()
    {
        // The first request is invalid, so its status is reported and the difference stays zero.
        var result = _calculator.CalculateDifference(Request(-5), Request(100_000));
        Assert.Equal(FeeResultStatus.InvalidInput, result.CalculationStatus);
        Assert.Equal(0, result.Difference);
    }

    [Fact]
    public void Batch_without_a_parsed_line_has_no_aggregate_fee()
    {
        // Only two rows result, so blank lines produce no row. The text line and the negative line
        // are not priced, which leaves no aggregate.
        var result = BatchFeeCalculator.Calculate("абв\n-100\n\n", Request(0), _calculator);
        Assert.Equal(2, result.Rows.Count);
        Assert.Null(result.AggregateFee);
        Assert.Equal(0, result.CalculatedCount);
    }

    [Fact]
    public void Comparison_swaps_a_reversed_range_drops_a_negative_one_and_marks_unavailable_editions()
    {
        // Minimum and maximum are passed in reverse order.
        var request = new FeeEditionComparisonRequest(CourtType.CommonJurisdiction, InstanceType.Appeal,
            false, false, LawType.Individual, 300_000, 100_000);

        var rows = FeeEditionComparer.Compare(_calculator, request).Rows;
        // The comparer swaps the bounds and steps by 100,000.
        Assert.Equal([100_000d, 200_000d, 300_000d], rows.Select(r => r.ClaimAmount));
        Assert.All(rows, r => Assert.False(r.Is1995Available));
        // The appeal fee ignores the claim, so the gap between editions is a flat 3,000 − 150 =
        // 2,850.
        Assert.All(rows, r => Assert.Equal(3_000 - 150, r.Delta2024Vs2005));

        // A negative bound yields no rows.
        Assert.Empty(FeeEditionComparer.Compare(_calculator, request with { MinClaim = -1 }).Rows);
    }

    [Fact]
    public void Amount_parser_reads_grouped_numbers_and_rejects_negatives()
    {
        // Space grouping and a comma decimal are accepted, while a Unicode minus sign is rejected.
        Assert.True(AmountTextParser.TryParseAmount("1 234 567,89", out var amount));
        Assert.Equal(1_234_567.89, amount);
        Assert.False(AmountTextParser.TryParseAmount("−12", out _));
        // Carriage returns are stripped so the check holds for either newline style.
        Assert.Equal("100000\n2500.5", AmountTextParser.ExtractLines("иск 100 000 руб. и 2 500,5").Replace("\r", ""));
        Assert.Equal("1 234 567,5 ₽", MoneyFormatter.FormatRub(1_234_567.5));
    }

    [Fact]
    public void Law_search_skips_blank_queries_ignores_case_and_gives_one_hit_a_line()
    {
        // A whitespace-only query finds nothing.
        var law = new LawTextProvider();
        Assert.Empty(law.FindMatches("   "));

        // An upper-case query and a lower-case query must give the same count.
        var matches = law.FindMatches("ДЛЯ ФИЗИЧЕСКИХ ЛИЦ");
        var hits = law.Search("для физических лиц");
        Assert.Equal(matches.Count, hits.Count);
        Assert.True(hits.Count > 1);

        var lineHits = law.Search("рублей");
        Assert.Equal(lineHits.Count, lineHits.Select(h => h.LineNumber).Distinct().Count());
        // FindMatches counts every occurrence, while Search keeps one hit per line, so it can
        // return fewer.
        Assert.True(law.FindMatches("рублей").Count > lineHits.Count);
    }
}
