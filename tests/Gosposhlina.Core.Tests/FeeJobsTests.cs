/*
 * Runs CourtFeeCalculator and its helpers, BatchFeeCalculator, FeeEditionComparer and
 * LawTextProvider, on the inputs the fee screens send. The tests check amounts, statuses and
 * explanation text for claim and court-order duty, appeal duty, consumer relief, batch lines,
 * surcharge and refund, reverse lookup, comparison across editions, and search of the embedded law
 * text.
 */
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Law;
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Tests;

/// <summary>
/// One test per fee screen, with the requests its view model builds.
/// </summary>
public class FeeJobsTests
{
    private readonly CourtFeeCalculator _calculator = new();

    /// <summary>
    /// Current edition, first instance, individual payer, no consumer relief, and no calculation
    /// above the court order limit.
    /// </summary>
    private static FeeRequest Claim(CourtType court, double amount, bool order = false) =>
        new(FeeMode.Ru09092024, court, InstanceType.First, order, false, LawType.Individual, amount, false);

    [Fact]
    public void Express_gives_claim_and_order_duty_in_both_courts()
    {
        Assert.Equal(7_000, _calculator.Calculate(Claim(CourtType.CommonJurisdiction, 200_000)).Amount);
        // A general court order costs half the claim duty: 7 000 / 2 = 3 500.
        Assert.Equal(3_500, _calculator.Calculate(Claim(CourtType.CommonJurisdiction, 200_000, order: true)).Amount);
        Assert.Equal(15_000, _calculator.Calculate(Claim(CourtType.Arbitrazh, 200_000)).Amount);
        // Half of 15 000 is raised to the 8 000 floor of an arbitrazh court order.
        Assert.Equal(8_000, _calculator.Calculate(Claim(CourtType.Arbitrazh, 200_000, order: true)).Amount);
    }

    [Fact]
    public void Full_gives_fixed_appeal_duty_and_consumer_relief_for_individuals_only()
    {
        var appeal = _calculator.Calculate(new FeeRequest(FeeMode.Ru09092024, CourtType.CommonJurisdiction,
            InstanceType.Appeal, false, false, LawType.LegalEntity, 0, false));
        // An appeal duty is fixed, so the zero price is not read.
        Assert.Equal(15_000, appeal.Amount);

        var consumer = new FeeRequest(FeeMode.Ru09092024, CourtType.CommonJurisdiction, InstanceType.First,
            false, true, LawType.Individual, 1_500_000, false);
        // A 1 500 000 claim costs 30 000, less 25 000 of consumer relief. The same request for a
        // legal entity is refused as invalid input.
        Assert.Equal(30_000 - 25_000, _calculator.Calculate(consumer).Amount);

        var refused = _calculator.Calculate(consumer with { PayerType = LawType.LegalEntity });
        Assert.Equal(FeeResultStatus.InvalidInput, refused.Status);
        Assert.False(refused.IsSuccess);
    }

    [Fact]
    public void Mass_calculates_each_line_and_the_duty_on_the_sum()
    {
        // Lines may end in CRLF or LF, and a price may carry a space between thousands. The
        // unreadable line gets InvalidInput with 0 and is left out of the totals and the count.
        var result = BatchFeeCalculator.Calculate("100000\r\nабв\n200 000", Claim(CourtType.CommonJurisdiction, 0), _calculator);

        Assert.Equal([4_000d, 0d, 7_000d], result.Rows.Select(r => r.Fee.Amount));
        Assert.Equal(FeeResultStatus.InvalidInput, result.Rows[1].Fee.Status);
        Assert.Equal(300_000, result.TotalClaimAmount);
        Assert.Equal(11_000, result.TotalRowFees);
        Assert.Equal(2, result.CalculatedCount);
        // The duty on the 300 000 sum is 10 000, less than the 11 000 of the separate lines.
        Assert.Equal(10_000, result.AggregateFee!.Amount);
    }

    [Fact]
    public void Surcharge_gives_surcharge_refund_and_refuses_a_change_of_edition()
    {
        var small = Claim(CourtType.CommonJurisdiction, 100_000);
        var large = Claim(CourtType.CommonJurisdiction, 500_000);

        // 4 000 rises to 15 000, leaving 11 000 to pay. Swapping the requests turns it into a
        // refund, and mixing editions is NotApplicable.
        var surcharge = _calculator.CalculateDifference(small, large);
        Assert.Equal(("К доплате", 4_000d, 15_000d, 11_000d), (surcharge.Status, surcharge.InitialFee, surcharge.FinalFee, surcharge.Difference));

        var refund = _calculator.CalculateDifference(large, small);
        Assert.Equal(("К возврату", 11_000d), (refund.Status, refund.Difference));

        var editions = _calculator.CalculateDifference(small, large with { Mode = FeeMode.Ru01012005_08092024 });
        Assert.Equal(FeeResultStatus.NotApplicable, editions.CalculationStatus);
    }

    [Fact]
    public void Reverse_finds_the_price_inside_a_bracket_and_a_range_for_the_minimum_fee()
    {
        // 7 000 falls inside a bracket, so exactly one price, 200 000, gives it.
        var price = _calculator.Reverse(new ReverseFeeRequest(FeeMode.Ru09092024, CourtType.CommonJurisdiction, 7_000));
        Assert.True(price.IsSuccess);
        Assert.Equal(200_000, price.Amount);

        // 4 000 is the minimum fee, which many prices share, so no single price is returned; the
        // explanation gives a range instead.
        var minimum = _calculator.Reverse(new ReverseFeeRequest(FeeMode.Ru09092024, CourtType.CommonJurisdiction, 4_000));
        Assert.Equal(FeeResultStatus.NotApplicable, minimum.Status);
        Assert.Contains("от 0 до 100 016,67 ₽", minimum.Explanation);
    }

    [Fact]
    public void Comparison_samples_the_range_under_three_editions()
    {
        var result = FeeEditionComparer.Compare(_calculator, new FeeEditionComparisonRequest(
            CourtType.CommonJurisdiction, InstanceType.First, false, false, LawType.Individual, 5_000, 60_000));

        // The sample holds both ends of the range and the points between them.
        Assert.Equal([5_000d, 10_000d, 20_000d, 50_000d, 60_000d], result.Rows.Select(r => r.ClaimAmount));
        var row = result.Rows[3];
        Assert.Equal((1_610d, 1_700d, 4_000d), (row.Fee1995, row.Fee2005, row.Fee2024));
    }

    [Fact]
    public void Law_search_finds_article_333_19_in_the_embedded_text()
    {
        var law = new LawTextProvider();

        // The law text is embedded, so the search runs without files or network.
        var hit = Assert.Single(law.Search("Статья 333.19"));
        Assert.StartsWith("Статья 333.19.", hit.Snippet);
        Assert.Contains("до 100 000 рублей - 4 000 рублей", law.FullText);
    }
}
