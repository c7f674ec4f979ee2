/*
 * Finds the claim amount that matches an entered fee for the chosen court type. It recalculates
 * through the shared calculator's Reverse method whenever the fee, the court or the settings fee
 * mode changes. The entered fee is saved to settings on each change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

/// <summary>Обратный расчёт: искомая цена иска по пошлине.</summary>
public sealed partial class ReverseCalcViewModel : ObservableObject
{
    public string[] Courts { get; } = ["Суд общей юрисдикции", "Арбитражный суд"];

    [ObservableProperty] private double _feeAmount;
    [ObservableProperty] private int _courtIndex;
    [ObservableProperty] private string _result = "";
    [ObservableProperty] private string _explanation = "";

    public ReverseCalcViewModel()
    {
        // Loading through the field skips OnFeeAmountChanged, so construction neither saves nor
        // recalculates twice.
        _feeAmount = AppServices.Settings.ReverseFeeAmount;

        AppServices.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettingsService.FeeMode)) Recalculate();
        };

        Recalculate();
    }

    partial void OnFeeAmountChanged(double value)
    {
        AppServices.Settings.ReverseFeeAmount = value;
        AppServices.Settings.SaveAmounts();
        Recalculate();
    }
    partial void OnCourtIndexChanged(int value) => Recalculate();

    private void Recalculate()
    {
        var req = new ReverseFeeRequest(
            AppServices.Settings.FeeMode,
            CourtIndex == 0 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh,
            FeeAmount);

        var res = AppServices.Calculator.Reverse(req);
        // A failed result or a zero amount shows a dash. The explanation is shown in either case.
        if (res.IsSuccess && res.Amount > 0)
        {
            Result = MoneyFormatter.FormatRub(res.Amount);
            Explanation = res.Explanation;
        }
        else
        {
            Result = "—";
            Explanation = res.Explanation;
        }
    }

    [RelayCommand]
    private void CopyResult()
    {
        // Copies a bare number by removing the " ₽" suffix and plain spaces, e.g. "1 500 ₽"
        // becomes "1500". With no result, the explanation is copied instead.
        if (Result != "—")
            ClipboardHelper.CopyText(Result.Replace(" ₽", "").Replace(" ", ""));
        else
            ClipboardHelper.CopyText(Explanation);
    }
}
