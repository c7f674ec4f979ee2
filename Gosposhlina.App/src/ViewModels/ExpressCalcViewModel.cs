/*
 * Computes four approximate court fees for one claim amount: claim and court-order proceedings in
 * common-jurisdiction and arbitrazh courts. Each fee comes from a FeeRequest passed to the shared
 * calculator. The amount is restored from settings and saved on every change. Each change of the
 * amount, or of the fee mode in settings, refreshes all outputs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

/// <summary>
/// Минимальный калькулятор ориентировочной госпошлины: исковое производство и судебный приказ
/// для СОЮ и арбитража. Пересчёт идёт через основной CourtFeeCalculator — единый источник расчёта.
/// </summary>
public sealed partial class ExpressCalcViewModel : ObservableObject
{
    /// <summary>Сумма иска или требований в рублях.</summary>
    [ObservableProperty] private double _claimAmount;

    /// <summary>
    /// Display text for each fee: a formatted rouble amount, or the unavailable label when the
    /// calculation fails.
    /// </summary>
    [ObservableProperty] private string _soyuClaim = "";
    [ObservableProperty] private string _soyuOrder = "";
    [ObservableProperty] private string _arbitrazhClaim = "";
    [ObservableProperty] private string _arbitrazhOrder = "";

    /// <summary>
    /// For the order variants, this holds the calculator's warning on success and its explanation
    /// on failure.
    /// </summary>
    [ObservableProperty] private string _soyuOrderWarning = "";
    [ObservableProperty] private string _arbitrazhOrderWarning = "";

    /// <summary>
    /// Assigning the backing field directly skips OnClaimAmountChanged, so restoring the amount
    /// does not save it again; Recalculate then fills every output once.
    /// </summary>
    public ExpressCalcViewModel()
    {
        // Восстанавливаем последнюю введённую сумму.
        _claimAmount = AppServices.Settings.ExpressClaimAmount;

        // Only FeeMode changes trigger a recalculation; other setting changes, including the saved
        // claim amount, are ignored.
        AppServices.Settings.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AppSettingsService.FeeMode)) Recalculate(); };
        Recalculate();
    }

    private void Recalculate()
    {
        var feeMode = AppServices.Settings.FeeMode;
        var calc = AppServices.Calculator;

        // СОЮ — исковое производство.
        var soyuClaimResult = calc.Calculate(new FeeRequest(
            feeMode, CourtType.CommonJurisdiction, InstanceType.First, false, false, LawType.Individual, ClaimAmount, false));
        SoyuClaim = Format(soyuClaimResult);

        // СОЮ — судебный приказ.
        var soyuOrderResult = calc.Calculate(new FeeRequest(
            feeMode, CourtType.CommonJurisdiction, InstanceType.First, true, false, LawType.Individual, ClaimAmount, false));
        SoyuOrder = Format(soyuOrderResult);
        SoyuOrderWarning = soyuOrderResult.IsSuccess ? soyuOrderResult.Warning : soyuOrderResult.Explanation;

        // Арбитраж — исковое производство.
        var arbClaimResult = calc.Calculate(new FeeRequest(
            feeMode, CourtType.Arbitrazh, InstanceType.First, false, false, LawType.Individual, ClaimAmount, false));
        ArbitrazhClaim = Format(arbClaimResult);

        // Арбитраж — судебный приказ.
        var arbOrderResult = calc.Calculate(new FeeRequest(
            feeMode, CourtType.Arbitrazh, InstanceType.First, true, false, LawType.Individual, ClaimAmount, false));
        ArbitrazhOrder = Format(arbOrderResult);
        ArbitrazhOrderWarning = arbOrderResult.IsSuccess ? arbOrderResult.Warning : arbOrderResult.Explanation;
    }

    private static string Format(FeeResult r)
        => r.IsSuccess ? MoneyFormatter.FormatRub(r.Amount) : "Недоступен";

    /// <summary>Сохраняем последнюю введённую сумму иска при изменении и пересчитываем.</summary>
    partial void OnClaimAmountChanged(double value)
    {
        // Each edit is persisted at once, so the next construction restores the last amount
        // entered.
        AppServices.Settings.ExpressClaimAmount = value;
        AppServices.Settings.SaveAmounts();
        Recalculate();
    }

    [RelayCommand]
    private void Copy(string? text)
    {
        // Removes the rouble sign and ordinary spaces so only the number is copied, e.g. "1 500 ₽"
        // becomes "1500"; null or blank text copies nothing.
        if (!string.IsNullOrWhiteSpace(text))
            ClipboardHelper.CopyText(text.Replace(" ₽", "").Replace(" ", ""));
    }
}
