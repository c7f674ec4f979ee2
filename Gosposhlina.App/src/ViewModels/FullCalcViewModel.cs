/*
 * Calculates a court fee from picker indices, check boxes and a claim amount. Each bound
 * property's generated change hook ends in Recalculate, which builds a FeeRequest, runs the shared
 * calculator and publishes the formatted amount and its explanation. Court, instance and payer
 * changes first pass through UpdateFlagsAndRecalc, which narrows the options that are available.
 * The claim amount and the above-limit flag are written back to shared settings, and settings
 * changes to the fee mode or that flag flow back in.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

public sealed partial class FullCalcViewModel : ObservableObject
{
    [ObservableProperty] private double _claimAmount;
    [ObservableProperty] private int _courtIndex;
    [ObservableProperty] private int _instanceIndex;
    [ObservableProperty] private int _payerIndex;
    [ObservableProperty] private bool _isCourtOrder;
    [ObservableProperty] private bool _calculateClaimAboveOrderLimit;
    [ObservableProperty] private bool _isConsumerProtection;
    [ObservableProperty] private string _resultAmount = "";
    [ObservableProperty] private string _resultExplanation = "";
    [ObservableProperty] private bool _consumerAvailable = true;
    [ObservableProperty] private bool _orderAvailable = true;

    public string[] Courts { get; } = { "Суд общей юрисдикции", "Арбитражный суд" };
    public string[] Instances { get; } = { "1 инстанция (иск)", "Апелляция", "Кассация", "ВС РФ (кассация)", "ВС РФ (надзор)" };
    public string[] Payers { get; } = { "Физическое лицо", "Юридическое лицо" };

    public FullCalcViewModel()
    {
        // Fields are assigned directly so that the change hooks do not run and do not save the
        // loaded values back; the single Recalculate at the end of the constructor produces the
        // first result.
        _claimAmount = AppServices.Settings.FullClaimAmount;
        _calculateClaimAboveOrderLimit = AppServices.Settings.CalculateClaimAboveOrderLimit;
        AppServices.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is "FeeMode") Recalculate();
            // Assigning the property rather than the field runs its change hook, so the result is
            // recalculated.
            if (e.PropertyName is "CalculateClaimAboveOrderLimit") CalculateClaimAboveOrderLimit = AppServices.Settings.CalculateClaimAboveOrderLimit;
        };
        Recalculate();
    }

    private void UpdateFlagsAndRecalc()
    {
        var isFirst = InstanceIndex == 0;
        var isGeneral = CourtIndex == 0;
        // A court order is offered only at first instance. Consumer protection also needs general
        // jurisdiction and an individual payer, so choosing the arbitration court (index 1)
        // disables it.
        OrderAvailable = isFirst;
        ConsumerAvailable = isFirst && isGeneral && PayerIndex == 0;
        // Clearing a flag that is no longer available keeps a hidden option from still affecting
        // the fee.
        if (!OrderAvailable) IsCourtOrder = false;
        if (!ConsumerAvailable) IsConsumerProtection = false;
        Recalculate();
    }

    private void Recalculate()
    {
        var mode = AppServices.Settings.FeeMode;
        var req = new FeeRequest(mode,
            CourtIndex == 0 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh,
            (InstanceType)(InstanceIndex + 1), IsCourtOrder, IsConsumerProtection,
            PayerIndex == 0 ? LawType.Individual : LawType.LegalEntity, ClaimAmount, CalculateClaimAboveOrderLimit);
        var r = AppServices.Calculator.Calculate(req);
        // A failed calculation shows a dash, but its explanation is still published.
        ResultAmount = r.IsSuccess ? MoneyFormatter.FormatRub(r.Amount) : "—";
        ResultExplanation = r.Explanation;
    }

    partial void OnClaimAmountChanged(double value) { AppServices.Settings.FullClaimAmount = value; AppServices.Settings.SaveAmounts(); Recalculate(); }
    partial void OnCourtIndexChanged(int value) => UpdateFlagsAndRecalc();
    partial void OnInstanceIndexChanged(int value) => UpdateFlagsAndRecalc();
    partial void OnPayerIndexChanged(int value) => UpdateFlagsAndRecalc();
    partial void OnIsCourtOrderChanged(bool value) => Recalculate();
    partial void OnCalculateClaimAboveOrderLimitChanged(bool value) { AppServices.Settings.CalculateClaimAboveOrderLimit = value; Recalculate(); }
    partial void OnIsConsumerProtectionChanged(bool value) => Recalculate();

    [RelayCommand]
    private void CopyResult() => ClipboardHelper.CopyText(ResultAmount.Replace(" ₽", "").Replace(" ", ""));
}
