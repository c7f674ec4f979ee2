/*
 * Compares the court fee for an initial and a changed claim amount and shows both fees, a status
 * and their difference. Amounts and the above-limit flag are loaded from the shared settings, and
 * each edit is stored back and triggers Recalculate, as do court and court-order changes. A
 * settings subscription reruns the calculation when the fee mode changes elsewhere and mirrors the
 * above-limit flag here.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

public sealed partial class SurchargeRefundViewModel : ObservableObject
{
    public string[] Courts { get; } = ["Суд общей юрисдикции", "Арбитражный суд"];

    [ObservableProperty] private double _initialAmount;
    [ObservableProperty] private double _finalAmount;
    [ObservableProperty] private int _courtIndex;
    [ObservableProperty] private bool _isCourtOrder;
    [ObservableProperty] private bool _calculateClaimAboveOrderLimit;
    [ObservableProperty] private string _resultExplanation = "";
    [ObservableProperty] private string _initialFeeLabel = "";
    [ObservableProperty] private string _finalFeeLabel = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _difference = "";

    public SurchargeRefundViewModel()
    {
        _initialAmount = AppServices.Settings.SurchargeInitialAmount;
        _finalAmount = AppServices.Settings.SurchargeFinalAmount;
        _calculateClaimAboveOrderLimit = AppServices.Settings.CalculateClaimAboveOrderLimit;
        // Setting the mirrored flag runs its change handler, so the value is written back to
        // settings and the fees are recalculated.
        AppServices.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettingsService.FeeMode))
                Recalculate();
            if (e.PropertyName == nameof(AppSettingsService.CalculateClaimAboveOrderLimit))
                CalculateClaimAboveOrderLimit = AppServices.Settings.CalculateClaimAboveOrderLimit;
        };
        // Needed once here because the fields above were assigned directly, bypassing the change
        // handlers.
        Recalculate();
    }

    partial void OnInitialAmountChanged(double value)
    {
        AppServices.Settings.SurchargeInitialAmount = value;
        // Amounts are saved on every edit rather than once.
        AppServices.Settings.SaveAmounts();
        Recalculate();
    }

    partial void OnFinalAmountChanged(double value)
    {
        AppServices.Settings.SurchargeFinalAmount = value;
        AppServices.Settings.SaveAmounts();
        Recalculate();
    }

    partial void OnCourtIndexChanged(int value) => Recalculate();
    partial void OnIsCourtOrderChanged(bool value) => Recalculate();

    partial void OnCalculateClaimAboveOrderLimitChanged(bool value)
    {
        AppServices.Settings.CalculateClaimAboveOrderLimit = value;
        Recalculate();
    }

    private void Recalculate()
    {
        // Index 0 means a court of general jurisdiction; any other index means the arbitration
        // court.
        var court = CourtIndex == 0 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh;
        var mode = AppServices.Settings.FeeMode;
        // Both requests share every field except the amount, so the difference reflects only the
        // change in claim price.
        FeeRequest Make(double amount) => new(
            mode,
            court,
            InstanceType.First,
            IsCourtOrder,
            false,
            LawType.Individual,
            amount,
            CalculateClaimAboveOrderLimit);

        var diff = AppServices.Calculator.CalculateDifference(Make(InitialAmount), Make(FinalAmount));
        ResultExplanation = diff.Explanation;
        // On failure the fee labels show a dash and the explanation doubles as the status.
        if (!diff.IsSuccess)
        {
            InitialFeeLabel = "Госпошлина по начальной цене: —";
            FinalFeeLabel = "Госпошлина по новой цене: —";
            Status = diff.Explanation;
            Difference = "Недоступен";
            return;
        }

        InitialFeeLabel = "Госпошлина по начальной цене: " + MoneyFormatter.FormatRub(diff.InitialFee);
        FinalFeeLabel = "Госпошлина по новой цене: " + MoneyFormatter.FormatRub(diff.FinalFee);
        Status = diff.Status;
        Difference = MoneyFormatter.FormatRub(diff.Difference);
    }

    /// <summary>
    /// Strips the ruble sign and all spaces before copying, so a text like "12 345 ₽" goes to the
    /// clipboard as "12345"; "Недоступен" is copied as is.
    /// </summary>
    [RelayCommand]
    private void CopyDifference() =>
        ClipboardHelper.CopyText(Difference.Replace(" ₽", "").Replace(" ", ""));
}
