/*
 * Computes state court fees for common-jurisdiction and arbitrazh courts under three rate
 * schedules, inverts a fee back to a claim price, and compares two fee calculations. Calculate
 * validates the request and applies the court-order price limit. It then dispatches by FeeMode and
 * court to a per-schedule method that returns an unrounded amount with a Russian explanation, and
 * rounds that amount to whole rubles at the end. Reverse inverts the piecewise-linear scales of
 * the 2005 and 2024 schedules and reports a price range, because rounding makes many prices share
 * one fee. CalculateDifference runs Calculate twice and keeps no state of its own.
 */
using System;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.Core.Calculation;

/// <summary>
/// The class holds no instance fields: every member reads only its arguments and the constants
/// below, so nothing carries over between calls.
/// </summary>
public sealed class CourtFeeCalculator
{
    /// <summary>
    /// Highest claim price for a common-jurisdiction court order; Calc2024's scale, ReverseSoyu2024
    /// and both 1995 scales also use it as the 500 000 band edge, so changing it moves those bands
    /// too.
    /// </summary>
    private const double SoyuOrderLimit = 500_000;
    /// <summary>
    /// Highest price for an arbitrazh court order, checked in Calculate; CalcArbitrazh2005 also
    /// uses it to choose its order explanation.
    /// </summary>
    private const double ArbitrazhOrderLimit = 750_000;
    /// <summary>
    /// Floor applied after halving the arbitrazh fee for a court order under the 2024 schedule: a
    /// 50 000 claim gives 10 000, halved to 5 000, raised to 8 000.
    /// </summary>
    private const double ArbitrazhOrderMin2024 = 8_000;
    /// <summary>
    /// One million rubles: the ceiling of the full consumer exemption and a band edge in every
    /// scale that names it, including the reverse ones.
    /// </summary>
    private const double ConsumerThreshold = 1_000_000;
    /// <summary>
    /// Fee at exactly 1 000 000 on the 2024 common-jurisdiction scale (15 000 + 500 000 × 2%);
    /// subtracted from consumer claims above the threshold and used as the 25 000 fee band edge in
    /// ReverseSoyu2024.
    /// </summary>
    private const double ConsumerDeduction2024 = 25_000;
    /// <summary>
    /// Fee at 1 000 000 on the 2005 common-jurisdiction scale (5 200 + 800 000 × 1%), used the same
    /// two ways in CalcSoyu2005 and ReverseSoyu2005.
    /// </summary>
    private const double ConsumerDeduction2005 = 13_200;

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, returning amount 0 with InvalidInput
    /// or NotApplicable. A success carries the rounded fee, the explanation with any order-limit
    /// warning appended, and the warning in its own field.
    /// </summary>
    public FeeResult Calculate(FeeRequest request)
    {
        // Enum.IsDefined rejects integers cast into the enums, so the switches below only ever see
        // defined modes, courts, instances and payer types.
        if (!Enum.IsDefined(typeof(FeeMode), request.Mode) ||
            !Enum.IsDefined(typeof(CourtType), request.Court) ||
            !Enum.IsDefined(typeof(InstanceType), request.Instance) ||
            !Enum.IsDefined(typeof(LawType), request.PayerType))
            return new FeeResult(0, "Неизвестная редакция ставок или параметры расчёта.",
                FeeResultStatus.InvalidInput);

        // Appeals and higher instances use fixed fees and never read ClaimAmount, so the price is
        // checked only for first-instance requests.
        if (request.Instance == InstanceType.First &&
            (!double.IsFinite(request.ClaimAmount) || request.ClaimAmount < 0))
            return new FeeResult(0, "Укажите конечную неотрицательную цену иска.",
                FeeResultStatus.InvalidInput);

        // This payer check is made only for first-instance common-jurisdiction requests; the
        // arbitrazh methods of the 2024 and 2005 schedules do not read the consumer flag.
        if (request.Instance == InstanceType.First &&
            request.Court == CourtType.CommonJurisdiction &&
            request.IsConsumerProtection &&
            request.PayerType != LawType.Individual)
            return new FeeResult(0, "Льгота потребителя в этом режиме предназначена для истца — физического лица.",
                FeeResultStatus.InvalidInput);

        // The 1995 schedule has only first-instance claim scales, so appeals and court orders are
        // refused here instead of reaching Calc1995.
        if (request.Mode == FeeMode.Ru31121995_31122004 &&
            (request.Instance != InstanceType.First || request.IsCourtOrder))
            return new FeeResult(0,
                "Для исторической шкалы на 31.12.2004 этот вид обращения не поддерживается. Нельзя применять к нему современные фиксированные ставки жалоб или правило приказа.",
                FeeResultStatus.NotApplicable);

        // Stays empty unless the order limit is exceeded; its length is what decides later whether
        // it is appended.
        string warn = "";

        // Example: a common-jurisdiction order for 600 000 exceeds 500 000. With
        // CalculateClaimAboveOrderLimit the fee is computed as a claim, 15 000 + 100 000 × 2% = 17
        // 000; otherwise at the order rate, 8 500, and the warning says which was done.
        if (request.Instance == InstanceType.First && request.IsCourtOrder)
        {
            double limit = request.Court == CourtType.CommonJurisdiction
                ? SoyuOrderLimit
                : ArbitrazhOrderLimit;
            // A price exactly at the limit is still treated as an order.
            if (request.ClaimAmount > limit)
            {
                string court = request.Court == CourtType.CommonJurisdiction ? "СОЮ" : "АС";
                warn =
                    $"Цена иска не соответствует требованиям для приказа в {court} (лимит {MoneyFormatter.FormatRub(limit)}). " +
                    (request.CalculateClaimAboveOrderLimit
                        ? "Госпошлина рассчитана как для искового производства."
                        : "Показан условный расчёт по ставке приказа.");

                // The with expression creates a new request held in the local variable, so only
                // the dispatch below sees IsCourtOrder cleared.
                if (request.CalculateClaimAboveOrderLimit)
                    request = request with { IsCourtOrder = false };
            }
        }

        (double raw, string explain) = request.Mode switch
        {
            FeeMode.Ru09092024 => Calc2024(request),
            FeeMode.Ru01012005_08092024 => Calc2005(request),
            FeeMode.Ru31121995_31122004 => Calc1995(request),
            _ => (0, "Редакция ставок не поддерживается.")
        };

        // The warning is embedded in the explanation and also returned separately so that
        // CalculateDifference can quote it.
        if (warn.Length > 0)
            explain += $" ({warn})";

        // Rounds the schedule method's unrounded total: a common-jurisdiction order for 600 050
        // gives 17 001 / 2 = 8 500.5, which becomes 8 501.
        return new FeeResult(Round(raw), explain, FeeResultStatus.Success, warn);
    }

    /// <summary>
    /// Handles only a single property claim with no exemption or court order, under the 2005 and
    /// 2024 schedules. Since fees are rounded to whole rubles, a fee F covers prices whose raw fee
    /// lies in [F − 0.5, F + 0.5). The amount is the inverse of F, and the range comes from the
    /// inverses of those two bounds.
    /// </summary>
    public FeeResult Reverse(ReverseFeeRequest request)
    {
        // The fee must be a positive whole number of rubles; the Truncate comparison rejects any
        // fractional part, such as 7 000.5.
        if (!Enum.IsDefined(typeof(FeeMode), request.Mode) ||
            !Enum.IsDefined(typeof(CourtType), request.Court) ||
            !double.IsFinite(request.FeeAmount) || request.FeeAmount <= 0 ||
            request.FeeAmount != Math.Truncate(request.FeeAmount))
            return new FeeResult(0, "Укажите положительную госпошлину в полных рублях и допустимую редакцию ставок.",
                FeeResultStatus.InvalidInput);

        if (request.Mode == FeeMode.Ru31121995_31122004)
            return new FeeResult(0, "Обратный расчёт исторической шкалы на 31.12.2004 не поддерживается.",
                FeeResultStatus.NotApplicable);

        // Chooses between the two invertible schedules; the 1995 mode has already returned above.
        bool current = request.Mode == FeeMode.Ru09092024;

        // Local function for the range bounds; it keeps only the price from the reverse methods
        // and drops their explanation text.
        double Invert(double fee) =>
            current ? Reverse2024(request.Court, fee).price : Reverse2005(request.Court, fee).price;

        bool soyu = request.Court == CourtType.CommonJurisdiction;
        // The minimum fee is the flat fee for prices up to 100 000 (2024) or the 4% floor (2005);
        // the maximum is the cap. These must match the floors and caps in the Calc and reverse
        // methods, because those methods return price 0 for fees outside them.
        int min = current
            ? (soyu ? 4_000 : 10_000)
            : (soyu ? 400 : 2_000);
        int max = current
            ? (soyu ? 900_000 : 10_000_000)
            : (soyu ? 60_000 : 200_000);

        if (request.FeeAmount < min || request.FeeAmount > max)
            return new FeeResult(0,
                $"Для имущественного иска без льгот пошлина должна быть от {MoneyFormatter.FormatRub(min)} до {MoneyFormatter.FormatRub(max)}. " +
                "Приказ, льготы и несколько требований в обратном расчёте не учитываются.",
                FeeResultStatus.InvalidInput);

        // At the minimum fee, fee − 0.5 would fall below the scale and the reverse method would
        // return 0 from its error branch, so the lower bound is set to 0 directly.
        double low = request.FeeAmount == min ? 0 : Invert(request.FeeAmount - .5);
        // At the cap, fee + 0.5 would lie beyond the scale, so only the lower bound is reported
        // and no single price is returned.
        if (request.FeeAmount == max)
            return new FeeResult(0,
                "Цена иска примерно от " + MoneyFormatter.FormatRub(low) + " и выше. На предельной пошлине однозначный обратный расчёт невозможен; учтено округление пошлины до рубля.",
                FeeResultStatus.NotApplicable);
        // Example for the 2024 common-jurisdiction scale and a fee of 7 000: low = Invert(6 999.5)
        // = 2 999.5 / 0.03 + 100 000 ≈ 199 983.33, high = Invert(7 000.5) ≈ 200 016.67, and the
        // amount below is 200 000.
        double high = Invert(request.FeeAmount + .5);
        // Every 2024 price up to 100 000 gives the minimum fee, so only an upper bound means
        // anything; for a fee of 4 000 it is Invert(4 000.5) ≈ 100 016.67.
        if (request.FeeAmount == min)
            return new FeeResult(0,
                "Любая цена иска примерно от 0 до " + MoneyFormatter.FormatRub(high) + " (верхняя граница не включается). Минимальная пошлина и её округление не позволяют определить единственную цену иска.",
                FeeResultStatus.NotApplicable);

        // Exact inverse of the entered fee, which falls inside the [low, high) range computed
        // above.
        double raw = request.Mode switch
        {
            FeeMode.Ru09092024 => Reverse2024(request.Court, request.FeeAmount).price,
            FeeMode.Ru01012005_08092024 => Reverse2005(request.Court, request.FeeAmount).price,
            FeeMode.Ru31121995_31122004 => 0,
            _ => 0
        };

        // Rounded to kopecks with midpoints away from zero: a 2024 common-jurisdiction fee of 4
        // 001 gives 1 / 0.03 + 100 000 = 100 033.333…, shown as 100 033.33.
        return new FeeResult(
            Math.Round(raw, 2, MidpointRounding.AwayFromZero),
            "Расчётная цена имущественного иска без льгот. Из-за округления пошлины до рубля сумма не единственная: " +
            $"примерно от {MoneyFormatter.FormatRub(low)} до {MoneyFormatter.FormatRub(high)} (верхняя граница не включается).",
            FeeResultStatus.Success);
    }

    /// <summary>
    /// Compares the fee for an original claim with the fee for a changed one under a single
    /// schedule. The two amounts come back as rounded by Calculate, and the difference is the
    /// absolute gap between them, with a direction label.
    /// </summary>
    public FeeDifferenceResult CalculateDifference(FeeRequest initialRequest, FeeRequest finalRequest)
    {
        // Mixed modes are refused before any calculation, because subtracting two full fees taken
        // from different schedules does not give the surcharge.
        if (initialRequest.Mode != finalRequest.Mode)
            return new FeeDifferenceResult(
                0, 0, 0, "Расчёт недоступен",
                "При изменении редакции ставок нельзя определять доплату простым вычитанием двух полных пошлин. Нужен отдельный расчёт увеличения требований по датам обращения.",
                FeeResultStatus.NotApplicable);

        // Both sides are calculated even when the first fails, so the result carries both amounts.
        FeeResult initial = Calculate(initialRequest);
        FeeResult final = Calculate(finalRequest);

        if (!initial.IsSuccess || !final.IsSuccess)
        {
            // When both sides fail, the explanation and status come from the initial request.
            FeeResult failed = initial.IsSuccess ? final : initial;
            return new FeeDifferenceResult(initial.Amount, final.Amount, 0, "Расчет недоступен",
                failed.Explanation, failed.Status);
        }

        // The sign is initial minus final, so a larger new fee gives a negative value: 7 000
        // followed by 10 000 gives −3 000, labelled "К доплате" with 3 000 shown.
        double difference = initial.Amount - final.Amount;
        string direction = difference < 0 ? "К доплате" : difference > 0 ? "К возврату" : "Без изменений";
        // Order-limit warnings from each side are appended, labelled by which price produced them.
        string explanation = direction + ": " + MoneyFormatter.FormatRub(Math.Abs(difference)) +
            (initial.Warning.Length > 0 ? " Начальная цена: " + initial.Warning : "") +
            (final.Warning.Length > 0 ? " Новая цена: " + final.Warning : "");
        return new FeeDifferenceResult(initial.Amount, final.Amount, Math.Abs(difference),
            direction, explanation, FeeResultStatus.Success);
    }

    /// <summary>
    /// Midpoints round up in magnitude instead of to the nearest even number, which is the
    /// Math.Round default, so 4 000.5 becomes 4 001 rather than 4 000.
    /// </summary>
    private static double Round(double value) =>
        Math.Round(value, MidpointRounding.AwayFromZero);

    // ---------- 2024 ----------
    private (double tax, string explain) Calc2024(FeeRequest r)
    {
        // Both 2024 methods hand non-first instances to FixedAppeal2024 before they read the claim
        // price.
        return r.Court == CourtType.CommonJurisdiction ? CalcSoyu2024(r) : CalcArbitrazh2024(r);
    }

    /// <summary>
    /// Marginal scale: each band adds a percentage of the part of the price above its lower edge to
    /// the fee already reached at that edge, so the fee is continuous. For example, 200 000 gives 4
    /// 000 + 100 000 × 3% = 7 000. The consumer deduction is applied next, then the court-order
    /// halving, then a clamp at 0.
    /// </summary>
    private (double, string) CalcSoyu2024(FeeRequest r)
    {
        if (r.Instance != InstanceType.First)
            return FixedAppeal2024(r.Court, r.Instance, r.PayerType);

        double s = r.ClaimAmount;
        double tax;
        string expl;

        // Flat fee for any price up to 100 000, including 0; this flat segment is why Reverse
        // cannot name a single price for a fee of 4 000.
        if (s <= 100_000)
        {
            tax = 4_000;
            expl = "Берётся 4 000 руб.";
        }
        else if (s <= 300_000)
        {
            tax = 4_000 + (s - 100_000) * 0.03;
            expl = $"4 000 руб. + 3% от ({MoneyFormatter.Format(s)} − 100 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= SoyuOrderLimit)
        {
            tax = 10_000 + (s - 300_000) * 0.025;
            expl = $"10 000 руб. + 2,5% от ({MoneyFormatter.Format(s)} − 300 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= ConsumerThreshold)
        {
            // SoyuOrderLimit serves here only as the 500 000 band edge.
            tax = 15_000 + (s - SoyuOrderLimit) * 0.02;
            expl = $"15 000 руб. + 2% от ({MoneyFormatter.Format(s)} − 500 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 3_000_000)
        {
            tax = ConsumerDeduction2024 + (s - ConsumerThreshold) * 0.01;
            expl = $"25 000 руб. + 1% от ({MoneyFormatter.Format(s)} − 1 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 8_000_000)
        {
            tax = 45_000 + (s - 3_000_000) * 0.007;
            expl = $"45 000 руб. + 0,7% от ({MoneyFormatter.Format(s)} − 3 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 24_000_000)
        {
            tax = 80_000 + (s - 8_000_000) * 0.0035;
            expl = $"80 000 руб. + 0,35% от ({MoneyFormatter.Format(s)} − 8 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 50_000_000)
        {
            tax = 136_000 + (s - 24_000_000) * 0.003;
            expl = $"136 000 руб. + 0,3% от ({MoneyFormatter.Format(s)} − 24 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 100_000_000)
        {
            tax = 214_000 + (s - 50_000_000) * 0.002;
            expl = $"214 000 руб. + 0,2% от ({MoneyFormatter.Format(s)} − 50 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else
        {
            // The cap is reached at about 490 666 667, where 314 000 + 390 666 667 × 0.15% ≈ 900
            // 000. The explanation shows the uncapped figure only when the cap was applied.
            double raw = 314_000 + (s - 100_000_000) * 0.0015;
            tax = Math.Min(raw, 900_000);
            expl = raw > 900_000
                ? $"314 000 руб. + 0,15% от ({MoneyFormatter.Format(s)} − 100 000 000) = {MoneyFormatter.Format(raw)} руб., но не более 900 000 руб."
                : $"314 000 руб. + 0,15% от ({MoneyFormatter.Format(s)} − 100 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }

        // Up to 1 000 000 the consumer pays nothing; above that, the fee at 1 000 000 is
        // subtracted from the capped tax. For example, 2 000 000 gives 25 000 + 1 000 000 × 1% =
        // 35 000, minus 25 000 = 10 000. The fixed text replaces the formula explanation.
        if (r.IsConsumerProtection)
        {
            if (s <= ConsumerThreshold)
                tax = 0;
            else
                tax -= ConsumerDeduction2024;
            expl =
                "В случае, если цена иска превышает 1 000 000 рублей, госпошлина уплачивается в сумме, исчисленной в соответствии с подпунктом 1 пункта 1 статьи 333.19 НК РФ и уменьшенной на сумму государственной пошлины, подлежащей уплате при цене иска 1 000 000 рублей. При цене иска 1 000 000 рублей госпошлина составляет 25 000 рублей.";
        }

        // Halving comes after the consumer deduction, so an order fee is half of the reduced
        // amount; when both apply, the consumer explanation is kept.
        if (r.IsCourtOrder)
        {
            tax /= 2;
            if (!r.IsConsumerProtection)
                expl = "Судебный приказ (СОЮ): 50% от госпошлины по иску. Допустимость приказного производства зависит также от основания требования.";
        }

        // Returned unrounded; Calculate rounds the total.
        return (Math.Max(0, tax), expl);
    }

    /// <summary>
    /// Same marginal scheme with fewer, wider bands: 1 000 000 gives 10 000 + 900 000 × 5% = 55
    /// 000. The consumer flag is not read here, and the order floor applies after halving.
    /// </summary>
    private (double, string) CalcArbitrazh2024(FeeRequest r)
    {
        if (r.Instance != InstanceType.First)
            return FixedAppeal2024(r.Court, r.Instance, r.PayerType);

        double s = r.ClaimAmount;
        double tax;
        string expl;

        if (s <= 100_000)
        {
            tax = 10_000;
            expl = "Берётся 10 000 руб.";
        }
        else if (s <= ConsumerThreshold)
        {
            tax = 10_000 + (s - 100_000) * 0.05;
            expl = $"10 000 руб. + 5% от ({MoneyFormatter.Format(s)} − 100 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 10_000_000)
        {
            tax = 55_000 + (s - ConsumerThreshold) * 0.03;
            expl = $"55 000 руб. + 3% от ({MoneyFormatter.Format(s)} − 1 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 50_000_000)
        {
            tax = 325_000 + (s - 10_000_000) * 0.01;
            expl = $"325 000 руб. + 1% от ({MoneyFormatter.Format(s)} − 10 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else
        {
            // The 10 000 000 cap is reached at 1 905 000 000 (725 000 + 1 855 000 000 × 0.5%).
            // This explanation always mentions the cap, whether or not it applied.
            double raw = 725_000 + (s - 50_000_000) * 0.005;
            tax = Math.Min(raw, 10_000_000);
            expl = $"725 000 руб. + 0,5% от ({MoneyFormatter.Format(s)} − 50 000 000) = {MoneyFormatter.Format(raw)} руб., но не более 10 000 000 руб.";
        }

        if (r.IsCourtOrder)
        {
            // Example: 300 000 gives 20 000, halved to 10 000, which is above the floor, so 10 000
            // stays.
            tax = Math.Max(tax / 2, ArbitrazhOrderMin2024);
            expl = "Судебный приказ (АС): 50% от госпошлины по иску, но не менее 8 000 рублей. Допустимость приказного производства зависит также от основания требования.";
        }

        return (tax, expl);
    }

    /// <summary>
    /// Fixed fee for appeal, cassation and supreme-court or supervisory complaints. It depends only
    /// on the court and on whether the payer is an individual, and ignores the claim price. Supreme
    /// and Supervision share one rate, and any other instance gives 0 with an explanation.
    /// </summary>
    private static (double tax, string explain) FixedAppeal2024(CourtType court, InstanceType instance, LawType payer)
    {
        bool fl = payer == LawType.Individual;

        (int tax, string label) = court switch
        {
            CourtType.CommonJurisdiction => instance switch
            {
                InstanceType.Appeal => (fl ? 3_000 : 15_000, FixedLabel("апелляцию", fl)),
                InstanceType.Cassation => (fl ? 5_000 : 20_000, FixedLabel("кассацию", fl)),
                InstanceType.Supreme or InstanceType.Supervision => (fl ? 7_000 : 25_000,
                    FixedLabel("кассацию / надзор в ВС РФ", fl)),
                _ => (0, "Неизвестная инстанция.")
            },
            CourtType.Arbitrazh => instance switch
            {
                InstanceType.Appeal => (fl ? 10_000 : 30_000, FixedLabel("апелляцию", fl)),
                InstanceType.Cassation => (fl ? 20_000 : 50_000, FixedLabel("кассацию", fl)),
                InstanceType.Supreme or InstanceType.Supervision => (fl ? 30_000 : 80_000,
                    FixedLabel("кассацию / надзор в ВС РФ", fl)),
                _ => (0, "Неизвестная инстанция.")
            },
            _ => (0, "Неизвестная инстанция.")
        };

        return (tax, label);
    }

    /// <summary>
    /// Builds the fixed-fee explanation, naming the payer kind from the flag.
    /// </summary>
    private static string FixedLabel(string kind, bool isFl) =>
        $"Фиксированная сумма за {kind} {(isFl ? "физического" : "юридического")} лица";

    /// <summary>
    /// Dispatcher used by Reverse for the 2024 schedule.
    /// </summary>
    private (double price, string explain) Reverse2024(CourtType court, double fee) =>
        court == CourtType.CommonJurisdiction ? ReverseSoyu2024(fee) : ReverseArbitrazh2024(fee);

    /// <summary>
    /// Inverts CalcSoyu2024 band by band: each arm solves fee = base + (price − edge) × rate for
    /// price. The arm bounds are the fees at the band edges, such as 10 000 at 300 000 and 15 000
    /// at 500 000. Fees at the floor or cap, or outside the scale, return price 0 with text saying
    /// why.
    /// </summary>
    private static (double, string) ReverseSoyu2024(double fee)
    {
        if (fee == 0)
            return (0, "0");
        if (fee == 4_000)
            return (0, "Любая сумма до 100 000 рублей. При цене иска до 100 000 рублей госпошлина равна 4 000 рублям, поэтому точно указать какая цена иска, если госпошлина равна 4 000 рублей – нельзя. Это любая сумма до 100 000 рублей.");
        if (fee < 4_000)
            return (0, "Госпошлина не может быть меньше 4 000 руб.");
        if (fee >= 900_000)
            return fee > 900_000
                ? (0, "Госпошлина не может превышать 900 000 рублей. Возможно, данная госпошлина – это сумма госпошлин по нескольким требованиям (т.к. больше максимальной суммы в 900 000 рублей). Такую ситуацию наш алгоритм не обрабатывает.")
                : (0,
                    "Любая сумма свыше 490 666 667 руб. При цене иска 490 666 667 рублей госпошлина достигает размера 900 000 рублей и далее уже при любой цене иска госпошлина остается 900 000 рублей. Поэтому точно сказать, какая цена иска при госпошлине, равной 900 000 рублей, нельзя. Это любая сумма свыше 490 666 667 рублей.");

        // Example: 12 500 falls in the ≤ 15 000 arm: (12 500 − 10 000) / 0.025 + 300 000 = 400
        // 000, and CalcSoyu2024 on 400 000 gives back 12 500.
        double p = fee switch
        {
            <= 10_000 => (fee - 4_000) / 0.03 + 100_000,
            <= 15_000 => (fee - 10_000) / 0.025 + 300_000,
            <= ConsumerDeduction2024 => (fee - 15_000) / 0.02 + SoyuOrderLimit,
            <= 45_000 => (fee - ConsumerDeduction2024) / 0.01 + ConsumerThreshold,
            <= 80_000 => (fee - 45_000) / 0.007 + 3_000_000,
            <= 136_000 => (fee - 80_000) / 0.0035 + 8_000_000,
            <= 214_000 => (fee - 136_000) / 0.003 + 24_000_000,
            <= 314_000 => (fee - 214_000) / 0.002 + 50_000_000,
            _ => (fee - 314_000) / 0.0015 + 100_000_000
        };
        return (p, MoneyFormatter.Format(p));
    }

    /// <summary>
    /// Same inversion for CalcArbitrazh2024; the fee band edges 55 000, 325 000 and 725 000 are the
    /// fees at 1 000 000, 10 000 000 and 50 000 000.
    /// </summary>
    private static (double, string) ReverseArbitrazh2024(double fee)
    {
        if (fee == 0)
            return (0, "0");
        if (fee == 10_000)
            return (0, "Любая сумма до 100 000 рублей. При цене иска до 100 000 рублей госпошлина равна 10 000 рублям, поэтому точно указать какая цена иска, если госпошлина равна 10 000 рублей – нельзя. Это любая сумма до 100 000 рублей.");
        if (fee < 10_000)
            return (0, "Госпошлина не может быть меньше 10 000 руб.");
        if (fee >= 10_000_000)
            return fee > 10_000_000
                ? (0, "Госпошлина не может превышать 10 000 000 рублей. Возможно, данная госпошлина – это сумма госпошлин по нескольким требованиям (т.к. больше максимальной суммы в 10 000 000 рублей). Такую ситуацию наш алгоритм не обрабатывает.")
                : (0,
                    "Любая сумма свыше 1 905 000 000 руб. При цене иска 1 905 000 000 рублей госпошлина достигает размера 10 000 000 рублей и далее уже при любой цене иска госпошлина остается 10 000 000 рублей. Поэтому точно сказать, какая цена иска при госпошлине, равной 10 000 000 рублей, нельзя. Это любая сумма свыше 1 905 000 000 рублей.");

        // Example: 100 000 gives (100 000 − 55 000) / 0.03 + 1 000 000 = 2 500 000.
        double p = fee switch
        {
            <= 55_000 => (fee - 10_000) / 0.05 + 100_000,
            <= 325_000 => (fee - 55_000) / 0.03 + ConsumerThreshold,
            <= 725_000 => (fee - 325_000) / 0.01 + 10_000_000,
            _ => (fee - 725_000) / 0.005 + 50_000_000
        };
        return (p, MoneyFormatter.Format(p));
    }

    // ---------- 2005–2024 ----------
    private (double, string) Calc2005(FeeRequest r) =>
        r.Court == CourtType.CommonJurisdiction ? CalcSoyu2005(r) : CalcArbitrazh2005(r);

    /// <summary>
    /// Adds a 4% band with a 400 floor below 20 000 and a 60 000 cap above 1 000 000. The consumer
    /// and order steps follow CalcSoyu2024, using the 13 200 deduction.
    /// </summary>
    private (double, string) CalcSoyu2005(FeeRequest r)
    {
        if (r.Instance != InstanceType.First)
            return FixedAppeal2005(r.Court, r.Instance, r.PayerType);

        double s = r.ClaimAmount;
        double tax;
        string expl;

        if (s <= 20_000)
        {
            // The floor holds until 4% reaches 400, at 10 000; 15 000 gives 600. The explanation
            // says the floor was taken whenever it is the result.
            tax = Math.Max(400, s * 0.04);
            expl = tax == 400
                ? $"4% от {MoneyFormatter.Format(s)} руб. Берётся 400 руб."
                : $"4% от {MoneyFormatter.Format(s)} руб. = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 100_000)
        {
            tax = 800 + (s - 20_000) * 0.03;
            expl = $"800 руб. + 3% от ({MoneyFormatter.Format(s)} − 20 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 200_000)
        {
            tax = 3_200 + (s - 100_000) * 0.02;
            expl = $"3 200 руб. + 2% от ({MoneyFormatter.Format(s)} − 100 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= ConsumerThreshold)
        {
            tax = 5_200 + (s - 200_000) * 0.01;
            expl = $"5 200 руб. + 1% от ({MoneyFormatter.Format(s)} − 200 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else
        {
            // The cap applies from 1 000 000 + 46 800 / 0.005 = 10 360 000.
            tax = Math.Min(60_000, ConsumerDeduction2005 + (s - ConsumerThreshold) * 0.005);
            expl = $"13 200 руб. + 0,5% от ({MoneyFormatter.Format(s)} − 1 000 000), но не более 60 000 = {MoneyFormatter.Format(tax)} руб.";
        }

        // Example: 3 000 000 gives 13 200 + 2 000 000 × 0.5% = 23 200, minus 13 200 = 10 000.
        if (r.IsConsumerProtection)
        {
            if (s <= ConsumerThreshold)
                tax = 0;
            else
                tax -= ConsumerDeduction2005;
            expl =
                "В случае, если цена иска превышает 1 000 000 рублей, госпошлина уплачивается в сумме, исчисленной в соответствии с подпунктом 1 пункта 1 статьи 333.19 НК РФ и уменьшенной на сумму государственной пошлины, подлежащей уплате при цене иска 1 000 000 рублей. При цене иска 1 000 000 рублей госпошлина составляет 13 200 рублей.";
        }

        if (r.IsCourtOrder)
        {
            tax /= 2;
            if (!r.IsConsumerProtection)
                expl = "Судебный приказ (СОЮ): 50% от госпошлины по иску. Допустимость приказного производства зависит также от основания требования.";
        }

        return (Math.Max(0, tax), expl);
    }

    /// <summary>
    /// 4% with a 2 000 floor up to 100 000, marginal bands after that, and a cap of 200 000. Court
    /// orders are halved with no floor, and the consumer flag is not read.
    /// </summary>
    private (double, string) CalcArbitrazh2005(FeeRequest r)
    {
        if (r.Instance != InstanceType.First)
            return FixedAppeal2005(r.Court, r.Instance, r.PayerType);

        double s = r.ClaimAmount;
        double tax;
        string expl;

        if (s <= 100_000)
        {
            // The floor applies up to 50 000, where 4% equals 2 000.
            tax = Math.Max(2_000, s * 0.04);
            expl = tax == 2_000
                ? $"4% от {MoneyFormatter.Format(s)} руб. Берётся 2 000 руб."
                : $"4% от {MoneyFormatter.Format(s)} руб. = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 200_000)
        {
            tax = 4_000 + (s - 100_000) * 0.03;
            expl = $"4 000 руб. + 3% от ({MoneyFormatter.Format(s)} − 100 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= ConsumerThreshold)
        {
            tax = 7_000 + (s - 200_000) * 0.02;
            expl = $"7 000 руб. + 2% от ({MoneyFormatter.Format(s)} − 200 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 2_000_000)
        {
            tax = 23_000 + (s - ConsumerThreshold) * 0.01;
            expl = $"23 000 руб. + 1% от ({MoneyFormatter.Format(s)} − 1 000 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else
        {
            // The cap applies from 2 000 000 + 167 000 / 0.005 = 35 400 000.
            tax = Math.Min(33_000 + (s - 2_000_000) * 0.005, 200_000);
            expl = $"33 000 руб. + 0,5% от ({MoneyFormatter.Format(s)} − 2 000 000), но не более 200 000 = {MoneyFormatter.Format(tax)} руб.";
        }

        if (r.IsCourtOrder)
        {
            tax /= 2;
            // Only the wording depends on the 750 000 limit; the halved amount is the same either
            // way. A price above the limit reaches here only for an order without
            // CalculateClaimAboveOrderLimit.
            expl = s <= ArbitrazhOrderLimit
                ? "Судебный приказ (АС): 50% от госпошлины по иску."
                : "Судебный приказ (АС): 50% от госпошлины. Цена иска свыше 750 000 руб. — приказ обычно не предусмотрен.";
        }

        return (tax, expl);
    }

    /// <summary>
    /// Arbitrazh complaints cost 6 000 for supervision and 3 000 otherwise, whatever the payer. In
    /// common jurisdiction, appeal, cassation and supreme instances share one rate and supervision
    /// has another, each lower for individuals. Supreme instances are labelled as cassation.
    /// </summary>
    private static (double, string) FixedAppeal2005(CourtType court, InstanceType instance, LawType payer)
    {
        bool fl = payer == LawType.Individual;

        (int tax, string label) = court == CourtType.Arbitrazh
            ? (instance == InstanceType.Supervision
                ? (6_000, "Надзорная жалоба (АС): 6 000 рублей по ставкам на 08.09.2024.")
                : (3_000, "Апелляционная или кассационная жалоба (АС): 3 000 рублей по ставкам на 08.09.2024, независимо от вида плательщика."))
            : instance switch
            {
                InstanceType.Appeal or InstanceType.Cassation or InstanceType.Supreme => (fl ? 150 : 3_000,
                    FixedLabel(instance == InstanceType.Appeal ? "апелляцию" : "кассацию", fl)),
                InstanceType.Supervision => (fl ? 300 : 6_000,
                    FixedLabel("кассацию / надзор в ВС РФ", fl)),
                _ => (0, "Неизвестная инстанция.")
            };

        return (tax, label);
    }

    /// <summary>
    /// Dispatcher used by Reverse for the 2005 schedule.
    /// </summary>
    private (double price, string explain) Reverse2005(CourtType court, double fee) =>
        court == CourtType.CommonJurisdiction ? ReverseSoyu2005(fee) : ReverseArbitrazh2005(fee);

    /// <summary>
    /// Inverts CalcSoyu2005; 800, 3 200, 5 200 and 13 200 are the fees at 20 000, 100 000, 200 000
    /// and 1 000 000. Fees up to 800 invert the 4% band directly, so 600 gives 15 000.
    /// </summary>
    private static (double, string) ReverseSoyu2005(double fee)
    {
        if (fee == 0)
            return (0, "0");
        if (fee == 400)
            return (0, "Любая сумма до 10 000 руб. При госпошлине 400 руб. точную цену иска указать нельзя.");
        if (fee < 400)
            return (0, "Госпошлина не может быть меньше 400 руб.");
        if (fee >= 60_000)
        {
            return fee > 60_000
                ? (0, "Госпошлина не может превышать 60 000 руб.")
                : (0, "Любая сумма свыше 10 360 000 руб. При госпошлине 60 000 руб. точную цену иска указать нельзя.");
        }

        double p;
        if (fee <= 800)
            p = fee / 0.04;
        else if (fee <= 3200)
            p = (fee - 800) / 0.03 + 20_000;
        else if (fee <= 5200)
            p = (fee - 3200) / 0.02 + 100_000;
        else if (fee <= ConsumerDeduction2005)
            p = (fee - 5200) / 0.01 + 200_000;
        else
            p = (fee - ConsumerDeduction2005) / 0.005 + ConsumerThreshold;
        return (p, MoneyFormatter.Format(p));
    }

    /// <summary>
    /// Inverts CalcArbitrazh2005, with fee edges 4 000, 7 000, 23 000 and 33 000 at 100 000, 200
    /// 000, 1 000 000 and 2 000 000. For example, 28 000 gives 5 000 / 0.01 + 1 000 000 = 1 500
    /// 000.
    /// </summary>
    private static (double, string) ReverseArbitrazh2005(double fee)
    {
        if (fee == 0)
            return (0, "0");
        if (fee == 2_000)
            return (0, "Любая сумма до 50 000 руб. При госпошлине 2 000 руб. точную цену иска указать нельзя.");
        if (fee < 2_000)
            return (0, "Госпошлина не может быть меньше 2 000 руб.");
        if (fee >= 200_000)
            return fee > 200_000
                ? (0, "Госпошлина не может превышать 200 000 руб.")
                : (0, "Любая сумма свыше ~35 400 000 руб. При госпошлине 200 000 руб. точную цену иска указать нельзя.");

        double p;
        if (fee <= 4000)
            p = fee / 0.04;
        else if (fee <= 7000)
            p = (fee - 4000) / 0.03 + 100_000;
        else if (fee <= 23000)
            p = (fee - 7000) / 0.02 + 200_000;
        else if (fee <= 33000)
            p = (fee - 23000) / 0.01 + ConsumerThreshold;
        else
            p = (fee - 33000) / 0.005 + 2_000_000;
        return (p, MoneyFormatter.Format(p));
    }

    // ---------- 31.12.1995–31.12.2004 ----------
    private (double, string) Calc1995(FeeRequest r) =>
        r.Court == CourtType.CommonJurisdiction ? CalcSoyu1995(r) : CalcArbitrazh1995(r);

    /// <summary>
    /// Marginal bands run up to 500 000 with no floor or cap. Above 500 000, 1.5% is taken of the
    /// whole price instead of the excess, so 1 000 000 gives 15 000.
    /// </summary>
    private (double, string) CalcSoyu1995(FeeRequest r)
    {
        double s = r.ClaimAmount;
        double tax;
        string expl;

        if (s <= 1_000)
        {
            tax = s * 0.05;
            expl = $"5% от {MoneyFormatter.Format(s)} руб. = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 10_000)
        {
            tax = 50 + (s - 1_000) * 0.04;
            expl = $"50 руб. + 4% от ({MoneyFormatter.Format(s)} − 1 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 50_000)
        {
            tax = 410 + (s - 10_000) * 0.03;
            expl = $"410 руб. + 3% от ({MoneyFormatter.Format(s)} − 10 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 100_000)
        {
            tax = 1_610 + (s - 50_000) * 0.02;
            expl = $"1 610 руб. + 2% от ({MoneyFormatter.Format(s)} − 50 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= SoyuOrderLimit)
        {
            tax = 2_610 + (s - 100_000) * 0.01;
            expl = $"2 610 руб. + 1% от ({MoneyFormatter.Format(s)} − 100 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else
        {
            tax = s * 0.015;
            expl = $"1,5% от {MoneyFormatter.Format(s)} руб. = {MoneyFormatter.Format(tax)} руб.";
        }

        // The consumer exemption here is total at any price, unlike the deduction above 1 000 000
        // in the later schedules.
        if (r.IsConsumerProtection)
        {
            tax = 0;
            expl = "ЗПП: полное освобождение истца-потребителя по пункту 2 статьи 5 Закона РФ «О государственной пошлине» (ставки на 31.12.2004).";
        }

        if (r.IsCourtOrder)
        {
            tax /= 2;
            expl = "Судебный приказ: 50% от госпошлины по иску.";
        }

        return (Math.Max(0, tax), expl);
    }

    /// <summary>
    /// 5% with a 100 floor up to 10 000 (the floor holds below 2 000), then marginal bands; the 500
    /// 000 and 1 000 000 edges reuse SoyuOrderLimit and ConsumerThreshold. The 100 000 cap is
    /// reached at 1 000 000 + 83 400 / 0.005 = 17 680 000.
    /// </summary>
    private (double, string) CalcArbitrazh1995(FeeRequest r)
    {
        double s = r.ClaimAmount;
        double tax;
        string expl;

        if (s <= 10_000)
        {
            tax = Math.Max(s * 0.05, 100);
            expl = $"5% от {MoneyFormatter.Format(s)} руб., но не менее базовой суммы МРОТ 100 руб. = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 50_000)
        {
            tax = 500 + (s - 10_000) * 0.04;
            expl = $"500 руб. + 4% от ({MoneyFormatter.Format(s)} − 10 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= 100_000)
        {
            tax = 2_100 + (s - 50_000) * 0.03;
            expl = $"2 100 руб. + 3% от ({MoneyFormatter.Format(s)} − 50 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= SoyuOrderLimit)
        {
            tax = 3_600 + (s - 100_000) * 0.02;
            expl = $"3 600 руб. + 2% от ({MoneyFormatter.Format(s)} − 100 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else if (s <= ConsumerThreshold)
        {
            tax = 11_600 + (s - SoyuOrderLimit) * 0.01;
            expl = $"11 600 руб. + 1% от ({MoneyFormatter.Format(s)} − 500 000) = {MoneyFormatter.Format(tax)} руб.";
        }
        else
        {
            tax = Math.Min(100_000, 16_600 + (s - ConsumerThreshold) * 0.005);
            expl = $"16 600 руб. + 0,5% от ({MoneyFormatter.Format(s)} − 1 000 000), но не более 1 000 базовых сумм МРОТ (100 000 руб.) = {MoneyFormatter.Format(tax)} руб.";
        }

        if (r.IsCourtOrder)
        {
            tax /= 2;
            expl = "Судебный приказ: 50% от госпошлины по иску.";
        }

        return (tax, expl);
    }
}
