/*
 * Computes a court fee for each line of a pasted list of claim amounts, plus totals and a fee on
 * the combined claim. Every input change, option toggle or settings fee-mode change rebuilds the
 * full table. Each rebuild makes one FeeRequest and runs BatchFeeCalculator. The resulting rows
 * are turned into formatted MassRow strings for display and for copying. The input list and the
 * above-limit option are kept in the shared settings and loaded back on construction.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;

namespace Gosposhlina.App.ViewModels;

/// <summary>Построчный расчёт масс‑исков (пошлина по каждой строке).</summary>
public sealed partial class MassCalcViewModel : ObservableObject
{
    public ObservableCollection<MassRow> Rows { get; } = [];
    public string[] Courts { get; } = ["Суд общей юрисдикции", "Арбитражный суд"];

    [ObservableProperty] private string _inputText = "";
    [ObservableProperty] private int _courtIndex;
    [ObservableProperty] private bool _isCourtOrder;
    [ObservableProperty] private bool _isConsumerProtection;
    [ObservableProperty] private bool _calculateClaimAboveOrderLimit;

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _totalClaims = "—";
    [ObservableProperty] private string _totalRowFees = "—";
    [ObservableProperty] private string _aggregateFee = "—";
    [ObservableProperty] private string _aggregateWarning = "";
    [ObservableProperty] private string _pasteStatus = "";

    public MassCalcViewModel()
    {
        // Assigning the backing fields directly skips the generated change handlers, so loading
        // does not save the input back or recalculate before the subscription below exists.
        _inputText = AppServices.Settings.MassInput;
        _calculateClaimAboveOrderLimit = AppServices.Settings.CalculateClaimAboveOrderLimit;

        AppServices.Settings.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(AppSettingsService.FeeMode)) Recalculate();
            // The generated setter does nothing when the value is unchanged, so mirroring the
            // setting here does not bounce back into it in a loop.
            if (e.PropertyName == nameof(AppSettingsService.CalculateClaimAboveOrderLimit)) CalculateClaimAboveOrderLimit = AppServices.Settings.CalculateClaimAboveOrderLimit;
        };
        Recalculate();
    }

    partial void OnInputTextChanged(string value)
    {
        AppServices.Settings.MassInput = value;
        // A failed save only sets a status message; the recalculation below still runs.
        try
        {
            AppServices.Settings.SaveMassInput();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            PasteStatus = "Расчёт выполнен, но список не удалось сохранить. Проверьте доступ к данным приложения.";
        }
        Recalculate();
    }
    /// <summary>
    /// ConsumerAvailable is derived from CourtIndex, so its change must be raised by hand.
    /// </summary>
    partial void OnCourtIndexChanged(int value) { OnPropertyChanged(nameof(ConsumerAvailable)); Recalculate(); }
    partial void OnIsCourtOrderChanged(bool value) => Recalculate();
    partial void OnIsConsumerProtectionChanged(bool value) => Recalculate();
    partial void OnCalculateClaimAboveOrderLimitChanged(bool value)
    {
        AppServices.Settings.CalculateClaimAboveOrderLimit = value;
        Recalculate();
    }

    public bool ConsumerAvailable => CourtIndex == 0;

    private void Recalculate()
    {
        // Every row uses the same options: first instance, individual law type and a zero numeric
        // argument.
        var req = new FeeRequest(
            AppServices.Settings.FeeMode,
            CourtIndex == 0 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh,
            InstanceType.First,
            IsCourtOrder,
            IsConsumerProtection && ConsumerAvailable,
            LawType.Individual, 0, CalculateClaimAboveOrderLimit);

        BatchFeeResult result = BatchFeeCalculator.Calculate(InputText, req, AppServices.Calculator);

        Rows.Clear();
        foreach (var row in result.Rows)
        {
            // A row with no parsed amount shows its raw text and puts the failure explanation in
            // the note column.
            Rows.Add(new MassRow(
                row.ClaimAmount is { } v ? MoneyFormatter.FormatRub(v) : row.Input,
                row.Fee.IsSuccess ? MoneyFormatter.FormatRub(row.Fee.Amount) : "—",
                row.Fee.IsSuccess ? row.Fee.Warning : row.Fee.Explanation));
        }

        // For example, 5 rows with 3 calculated give "Рассчитано строк: 3. Не учтено: 2."
        int invalidCount = result.Rows.Count - result.CalculatedCount;
        Summary = result.Rows.Count == 0
            ? "Введите цены исков — по одной на строку"
            : $"Рассчитано строк: {result.CalculatedCount}" +
              (invalidCount > 0 ? $". Не учтено: {invalidCount}." : "");
        // Totals show a dash when there is no aggregate result or when a sum is not a finite
        // number.
        TotalClaims = result.AggregateFee is null || !double.IsFinite(result.TotalClaimAmount) ? "—" : MoneyFormatter.FormatRub(result.TotalClaimAmount);
        TotalRowFees = result.AggregateFee is null || !double.IsFinite(result.TotalRowFees) ? "—" : MoneyFormatter.FormatRub(result.TotalRowFees);
        AggregateFee = result.AggregateFee is { IsSuccess: true } f ? MoneyFormatter.FormatRub(f.Amount) : "—";
        AggregateWarning = result.AggregateFee is { } a ? (a.IsSuccess ? a.Warning : a.Explanation) : "";
        // This note is appended after any warning or explanation from the aggregate fee.
        if (invalidCount > 0) AggregateWarning += " В итогах учтены только корректные цены исков.";
    }

    /// <summary>
    /// Builds tab-separated text: a header line, one line per row, then three total lines. The
    /// combined-claim line also carries its warning.
    /// </summary>
    [RelayCommand]
    private void CopyAll() => ClipboardHelper.CopyText(
        "Цена иска\tГоспошлина\tПримечание" + Environment.NewLine +
        string.Join(Environment.NewLine, Rows.Select(r => $"{r.Claim}\t{r.Fee}\t{r.Warning}")) +
        Environment.NewLine + $"Сумма цен исков\t{TotalClaims}" +
        Environment.NewLine + $"Сумма пошлин по строкам\t{TotalRowFees}" +
        Environment.NewLine + $"Пошлина с общей цены иска\t{AggregateFee}\t{AggregateWarning}");
}

/// <summary>Строка таблицы масс‑расчёта.</summary>
public sealed record MassRow(string Claim, string Fee, string Warning)
{
    /// <summary>
    /// Wraps a non-empty warning in parentheses and gives an empty string otherwise.
    /// </summary>
    public string WarningText => Warning.Length > 0 ? $"({Warning})" : "";
}
