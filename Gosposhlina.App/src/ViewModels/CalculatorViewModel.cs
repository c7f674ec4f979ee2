/*
 * Turns the result of an on-screen arithmetic calculator into a claim amount and shows the court
 * fee for both court types. The constructor loads the saved workspace (arithmetic state, memory
 * and history), subscribes to settings changes and then calls Refresh once. Each command changes
 * the arithmetic engine or the memory and then calls Refresh, which rebuilds every bound property
 * and both cached fee results from the current value. A successful Execute also adds a history
 * entry and saves, and Dispose removes the settings subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Gosposhlina.App.ViewModels;

public sealed partial class CalculatorViewModel : ObservableObject, IDisposable
{
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private readonly ArithmeticCalculator _arithmetic = new();
    private readonly AppSettingsService _settings = AppServices.Settings;
    private readonly CourtFeeCalculator _fees = AppServices.Calculator;
    private readonly CalculatorWorkspaceStorage _storage = new();
    /// <summary>
    /// While true, Refresh returns at once. It is cleared just before the constructor's own
    /// Refresh, so that call runs.
    /// </summary>
    private bool _initializing = true;
    private decimal? _memory;
    /// <summary>
    /// Fee results from the last Refresh. Execute and the copy commands read them, so Refresh must
    /// run before they are used.
    /// </summary>
    private FeeResult? _soyuResult; private FeeResult? _arbitrazhResult;

    public ObservableCollection<CalculationHistoryItem> History { get; } = [];

    public CalculatorViewModel()
    {
        var state = _storage.Load(out var warning); PersistenceWarning = warning;
        if (state is not null)
        {
            _arithmetic.Restore(state.Arithmetic); _memory = state.Memory;
            // Null entries are skipped and at most 100 are loaded, the same cap that Execute
            // keeps.
            foreach (var entry in state.History.Where(x => x is not null).Take(100)) History.Add(new(entry));
        }
        _settings.PropertyChanged += SettingsChanged; _initializing = false; Refresh();
    }

    [ObservableProperty] private string _displayText = "0";
    [ObservableProperty] private string _expressionText = "";
    [ObservableProperty] private string _soyuFeeDisplay = "—";
    [ObservableProperty] private string _arbitrazhFeeDisplay = "—";
    [ObservableProperty] private string _soyuExplanation = "Введите цену иска.";
    [ObservableProperty] private string _arbitrazhExplanation = "Введите цену иска.";
    [ObservableProperty] private string _soyuWarning = "";
    [ObservableProperty] private string _arbitrazhWarning = "";
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private bool _canCopySoyuFee;
    [ObservableProperty] private bool _canCopyArbitrazhFee;
    [ObservableProperty] private bool _hasMemory;
    [ObservableProperty] private string _memoryDisplay = "Память пуста";
    [ObservableProperty] private string _persistenceWarning = "";

    /// <summary>
    /// Only a FeeMode change recomputes the fees. Changes to other settings are ignored.
    /// </summary>
    private void SettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    { if (args.PropertyName == nameof(AppSettingsService.FeeMode)) Refresh(); }

    [RelayCommand]
    private void Execute(string token)
    {
        if (string.IsNullOrEmpty(token)) return;
        // Refresh runs even when the token fails, so the error text appears. Only a successful
        // step is recorded in history.
        var succeeded = _arithmetic.Execute(token);
        Refresh();
        if (!succeeded) return;
        // The entry is built after Refresh, so it holds the new expression and explanations. A fee
        // amount is null when that result is missing or failed.
        var entry = new CalculationHistoryEntry(Guid.NewGuid(), DateTimeOffset.UtcNow, _arithmetic.Value, ExpressionText, MakeRequest(CourtType.CommonJurisdiction), FeeAmount(_soyuResult), SoyuExplanation, new CalculationFeeSnapshot(FeeAmount(_arbitrazhResult), ArbitrazhExplanation, _arbitrazhResult?.Status), _soyuResult?.Status);
        // The newest entry goes first and the oldest are trimmed from the end, so the list never
        // holds more than 100 items before it is saved.
        History.Insert(0, new(entry)); while (History.Count > 100) History.RemoveAt(History.Count - 1); Save();
    }

    [RelayCommand]
    private void Memory(string action)
    {
        try
        {
            // MS, M+ and M− do nothing while an error is shown, because the guard fails and no
            // case matches. An unknown action only refreshes. M+ on empty memory starts from 0.
            switch (action)
            {
                case "MC": _memory = null; break;
                case "MR": if (_memory is not null) _arithmetic.SetOperand(_memory.Value); break;
                case "MS" when !HasError: _memory = _arithmetic.Value; break;
                case "M+" when !HasError: _memory = (_memory ?? 0) + _arithmetic.Value; break;
                case "M−" when !HasError: _memory = (_memory ?? 0) - _arithmetic.Value; break;
            }
            Refresh();
        }
        catch (OverflowException) { ErrorText = "Число в памяти слишком велико."; HasError = true; }
    }

    public void Paste(string text)
    {
        // Regular, no-break and narrow no-break spaces and the ruble sign are removed, so "1 234,5
        // ₽" becomes "1234,5" and parses under ru-RU as 1234.5. The invariant fallback accepts a
        // dot as the decimal separator.
        var normalized = text.Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace("₽", "");
        if (decimal.TryParse(normalized, NumberStyles.Number, Ru, out var value) || decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        { _arithmetic.SetOperand(value); Refresh(); }
        else { ErrorText = "В буфере обмена нет корректного числа."; HasError = true; }
    }

    /// <summary>
    /// Puts a history value and its expression back into the calculator without saving.
    /// </summary>
    public void Restore(CalculationHistoryItem item) { _arithmetic.SetValue(item.Entry.Value, item.Entry.Expression); Refresh(); }
    public void ClearHistory() { History.Clear(); Save(); }
    [RelayCommand] private void CopyDisplay() => ClipboardHelper.CopyText(_arithmetic.Value.ToString(Ru));
    [RelayCommand] private void CopySoyuFee() => CopyFee(_soyuResult);
    [RelayCommand] private void CopyArbitrazhFee() => CopyFee(_arbitrazhResult);
    /// <summary>
    /// Nothing is copied when the result is missing or failed.
    /// </summary>
    private static void CopyFee(FeeResult? result) { if (result is { IsSuccess: true }) ClipboardHelper.CopyText(result.Amount.ToString(Ru)); }
    [RelayCommand] private void CopyCalculation()
    {
        ClipboardHelper.CopyText($"{ExpressionText}\nЦена иска, ₽: {DisplayText}\nИмущественный иск · первая инстанция\n{_settings.FeeMode.GetTitle()}\n" +
            $"Госпошлина в СОЮ: {SoyuFeeDisplay}\n{SoyuExplanation}\nГоспошлина в АС: {ArbitrazhFeeDisplay}\n{ArbitrazhExplanation}");
    }

    /// <summary>
    /// Always asks for a property claim at first instance, with the current value converted to
    /// double.
    /// </summary>
    private FeeRequest MakeRequest(CourtType court) => new(_settings.FeeMode, court, InstanceType.First, false, false, LawType.Individual, (double)_arithmetic.Value, false);
    private static decimal? FeeAmount(FeeResult? result) => result is { IsSuccess: true } ? (decimal?)result.Amount : null;
    /// <summary>
    /// "—" means no fee was computed (zero value or an error). "Недоступен" means the calculator
    /// returned a failure.
    /// </summary>
    private static string FeeDisplay(FeeResult? result) => result is null ? "—" : result.IsSuccess ? MoneyFormatter.FormatRub(result.Amount) : "Недоступен";
    /// <summary>
    /// A NotApplicable failure shows the order limit. Any other failure asks the user to check
    /// the claim amount.
    /// </summary>
    private static string FeeWarning(FeeResult? result, string orderLimit) => result is { IsSuccess: false } ? result.Status != FeeResultStatus.NotApplicable ? "Проверьте цену иска" : $"Приказ: до {orderLimit} ₽" : "";

    private void Refresh()
    {
        if (_initializing) return;
        // Dots in the expression become commas to match the Russian decimal display.
        DisplayText = _arithmetic.GetDisplay(Ru); ExpressionText = _arithmetic.Expression.Replace('.', ','); ErrorText = _arithmetic.Error; HasError = ErrorText.Length > 0;
        // Shows group separators and up to 28 fraction digits without trailing zeros, so 1234.50
        // shows as "1 234,5".
        HasMemory = _memory is not null; MemoryDisplay = _memory is null ? "Память пуста" : _memory.Value.ToString("#,0.############################", Ru);
        _soyuResult = _arbitrazhResult = null;
        // Fees are computed only without an error and for a non-zero value. Zero leaves both
        // results null and shows the prompt text.
        if (!HasError && _arithmetic.Value != 0M)
        {
            _soyuResult = _fees.Calculate(MakeRequest(CourtType.CommonJurisdiction)); _arbitrazhResult = _fees.Calculate(MakeRequest(CourtType.Arbitrazh));
        }
        SoyuFeeDisplay = FeeDisplay(_soyuResult); ArbitrazhFeeDisplay = FeeDisplay(_arbitrazhResult);
        SoyuExplanation = _soyuResult?.Explanation ?? "Введите положительную цену иска."; ArbitrazhExplanation = _arbitrazhResult?.Explanation ?? "Введите положительную цену иска.";
        // These are the limits shown in the warning when a result is NotApplicable.
        SoyuWarning = FeeWarning(_soyuResult, "500 000"); ArbitrazhWarning = FeeWarning(_arbitrazhResult, "750 000");
        CanCopySoyuFee = _soyuResult is { IsSuccess: true }; CanCopyArbitrazhFee = _arbitrazhResult is { IsSuccess: true };
    }
    public void Save()
    {
        try
        {
            // Writes format version 1 with the captured arithmetic state, the memory and the
            // history in display order.
            _storage.Save(new(1, _arithmetic.Capture(), 0, 0, false, _memory, History.Select(x => x.Entry).ToList()));
            PersistenceWarning = "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { PersistenceWarning = $"Не удалось сохранить расчеты: {ex.Message}"; }
    }
    /// <summary>
    /// Removes the handler so the settings service no longer calls into a disposed view model.
    /// </summary>
    public void Dispose() => _settings.PropertyChanged -= SettingsChanged;
}
