/*
 * Compares court fees under three fee editions across a range of claim amounts. Every change to a
 * bound, an index or a flag ends in Recalculate. Recalculate builds a FeeEditionComparisonRequest,
 * gets rows from FeeEditionComparer, and then refills the table, the min/max summary strings and
 * three normalized chart series. Court, instance and payer changes first go through
 * UpdateFlagsAndRecalc, which clears options that no longer apply. The above-order-limit flag is
 * synced both ways with the shared app settings.
 */
namespace Gosposhlina.App.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Gosposhlina.Core.Calculation;
using Gosposhlina.Core.Formatting;
using Gosposhlina.Core.Models;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed partial class ComparisonViewModel : ObservableObject
{
    /// <summary>
    /// Index 0 maps to CourtType.CommonJurisdiction in Recalculate, and any other index maps to
    /// Arbitrazh.
    /// </summary>
    public string[] Courts { get; } = ["Суд общей юрисдикции", "Арбитражный суд"];
    /// <summary>
    /// Recalculate casts InstanceIndex + 1 to InstanceType, so this order must match the enum
    /// values starting at 1.
    /// </summary>
    public string[] Instances { get; } = ["1 инстанция (иск)", "Апелляция", "Кассация", "ВС РФ (кассация)", "ВС РФ (надзор)"];
    /// <summary>
    /// Index 0 maps to LawType.Individual and any other index to LawType.LegalEntity.
    /// </summary>
    public string[] Payers { get; } = ["Физическое лицо", "Юридическое лицо"];
    public string Title1995 { get; } = FeeMode.Ru31121995_31122004.GetShortTitle();
    public string Title2005 { get; } = FeeMode.Ru01012005_08092024.GetShortTitle();
    public string Title2024 { get; } = FeeMode.Ru09092024.GetShortTitle();
    public ObservableCollection<ComparisonRowViewModel> Rows { get; } = [];
    public ObservableCollection<ComparisonChartPoint> Chart1995 { get; } = [];
    public ObservableCollection<ComparisonChartPoint> Chart2005 { get; } = [];
    public ObservableCollection<ComparisonChartPoint> Chart2024 { get; } = [];

    [ObservableProperty] private double _minClaim;
    [ObservableProperty] private double _maxClaim = 150000;
    [ObservableProperty] private int _courtIndex;
    [ObservableProperty] private int _instanceIndex;
    [ObservableProperty] private int _payerIndex;
    [ObservableProperty] private bool _isCourtOrder;
    [ObservableProperty] private bool _calculateClaimAboveOrderLimit;
    [ObservableProperty] private bool _isConsumerProtection;
    [ObservableProperty] private bool _consumerAvailable = true;
    [ObservableProperty] private bool _orderAvailable = true;
    [ObservableProperty] private string _summaryMinTitle = "";
    [ObservableProperty] private string _summaryMaxTitle = "";
    [ObservableProperty] private string _fee1995AtMin = "";
    [ObservableProperty] private string _fee2005AtMin = "";
    [ObservableProperty] private string _fee2024AtMin = "";
    [ObservableProperty] private string _fee1995AtMax = "";
    [ObservableProperty] private string _fee2005AtMax = "";
    [ObservableProperty] private string _fee2024AtMax = "";
    [ObservableProperty] private string _deltaAtMax = "";
    [ObservableProperty] private string _explanation2024AtMax = "";
    /// <summary>
    /// Used as the divisor for chart heights, so RebuildChart never leaves it at zero or below.
    /// </summary>
    [ObservableProperty] private double _chartMaxFee = 1;

    public ComparisonViewModel()
    {
        // Writing the backing field skips OnCalculateClaimAboveOrderLimitChanged, so construction
        // neither writes back to settings nor recalculates before the call below.
        _calculateClaimAboveOrderLimit = Services.AppServices.Settings.CalculateClaimAboveOrderLimit;
        // The generated setter raises its change handler only when the value differs, so an
        // external settings change writes the same value back through
        // OnCalculateClaimAboveOrderLimitChanged only once.
        Services.AppServices.Settings.PropertyChanged += (_, e) =>
        {
            // The match is on a string literal, so renaming the settings property would silently
            // stop this sync.
            if (e.PropertyName == "CalculateClaimAboveOrderLimit")
                CalculateClaimAboveOrderLimit = Services.AppServices.Settings.CalculateClaimAboveOrderLimit;
        };
        Recalculate();
    }

    partial void OnMinClaimChanged(double value) => Recalculate();
    partial void OnMaxClaimChanged(double value) => Recalculate();
    partial void OnCourtIndexChanged(int value) => UpdateFlagsAndRecalc();
    partial void OnInstanceIndexChanged(int value) => UpdateFlagsAndRecalc();
    partial void OnPayerIndexChanged(int value) => UpdateFlagsAndRecalc();
    partial void OnIsCourtOrderChanged(bool value) => Recalculate();
    partial void OnCalculateClaimAboveOrderLimitChanged(bool value)
    {
        // Persists the toggle to shared settings before recalculating, which keeps other views
        // using the same setting in step.
        Services.AppServices.Settings.CalculateClaimAboveOrderLimit = value;
        Recalculate();
    }
    partial void OnIsConsumerProtectionChanged(bool value) => Recalculate();

    private void UpdateFlagsAndRecalc()
    {
        // Court order is offered only at first instance, and consumer protection only at first
        // instance in a general court for an individual payer. For example, InstanceIndex 2 turns
        // off OrderAvailable and clears IsCourtOrder.
        var isFirst = InstanceIndex == 0;
        var isGeneral = CourtIndex == 0;
        OrderAvailable = isFirst;
        ConsumerAvailable = isFirst && isGeneral && PayerIndex == 0;
        // Clearing a flag fires its own change handler and recalculates, so one index change may
        // recalculate more than once; the final call always sees the settled flags.
        if (!OrderAvailable) IsCourtOrder = false;
        if (!ConsumerAvailable) IsConsumerProtection = false;
        Recalculate();
    }

    private void Recalculate()
    {
        var request = new FeeEditionComparisonRequest(
            CourtIndex == 0 ? CourtType.CommonJurisdiction : CourtType.Arbitrazh,
            (InstanceType)(InstanceIndex + 1),
            IsCourtOrder,
            IsConsumerProtection,
            PayerIndex == 0 ? LawType.Individual : LawType.LegalEntity,
            MinClaim,
            MaxClaim,
            CalculateClaimAboveOrderLimit);
        // Rows is cleared and refilled on every call rather than updated in place.
        var result = FeeEditionComparer.Compare(Services.AppServices.Calculator, request);
        Rows.Clear();
        // An edition marked unavailable shows a text label instead of a fee, and the delta is
        // shown only when both the 2024 and 2005 fees exist.
        foreach (var row in result.Rows)
            Rows.Add(new ComparisonRowViewModel(
                MoneyFormatter.Format(row.ClaimAmount),
                row.Is1995Available ? MoneyFormatter.Format(row.Fee1995) : "Недоступен",
                row.Is2005Available ? MoneyFormatter.Format(row.Fee2005) : "Недоступен",
                row.Is2024Available ? MoneyFormatter.Format(row.Fee2024) : "Недоступен",
                row.Is2024Available && row.Is2005Available ? FormatDelta(row.Delta2024Vs2005) : "—",
                row.ClaimAmount, row.Fee1995, row.Fee2005, row.Fee2024));

        // An empty result resets the summary to placeholders, shows the hint about range bounds
        // and clears the chart.
        if (result.Rows.Count == 0)
        {
            ClearSummary();
            Explanation2024AtMax = "Введите конечные неотрицательные границы диапазона цены иска.";
            RebuildChart([]);
            return;
        }

        // Summary titles use the claim amounts from the first and last rows, not MinClaim and
        // MaxClaim directly.
        var first = result.Rows[0];
        var last = result.Rows[^1];
        SummaryMinTitle = $"При цене иска {MoneyFormatter.FormatRub(first.ClaimAmount)}";
        SummaryMaxTitle = $"При цене иска {MoneyFormatter.FormatRub(last.ClaimAmount)}";
        Fee1995AtMin = first.Is1995Available ? MoneyFormatter.FormatRub(first.Fee1995) : "Недоступен";
        Fee2005AtMin = first.Is2005Available ? MoneyFormatter.FormatRub(first.Fee2005) : "Недоступен";
        Fee2024AtMin = first.Is2024Available ? MoneyFormatter.FormatRub(first.Fee2024) : "Недоступен";
        Fee1995AtMax = last.Is1995Available ? MoneyFormatter.FormatRub(last.Fee1995) : "Недоступен";
        Fee2005AtMax = last.Is2005Available ? MoneyFormatter.FormatRub(last.Fee2005) : "Недоступен";
        Fee2024AtMax = last.Is2024Available ? MoneyFormatter.FormatRub(last.Fee2024) : "Недоступен";
        DeltaAtMax = last.Is2024Available && last.Is2005Available ? $"{FormatDelta(last.Delta2024Vs2005)} к ставкам на 08.09.2024" : "Сравнение недоступно";
        Explanation2024AtMax = last.Explanation2024;
        RebuildChart(result.Rows);
    }

    private void ClearSummary()
    {
        SummaryMinTitle = "";
        SummaryMaxTitle = "";
        Fee1995AtMin = Fee2005AtMin = Fee2024AtMin = "—";
        Fee1995AtMax = Fee2005AtMax = Fee2024AtMax = "—";
        DeltaAtMax = "";
        Explanation2024AtMax = "";
    }

    private void RebuildChart(IReadOnlyList<FeeEditionPointRow> rows)
    {
        Chart1995.Clear();
        Chart2005.Clear();
        Chart2024.Clear();
        if (rows.Count == 0)
        {
            ChartMaxFee = 1;
            return;
        }
        // The vertical scale is the largest fee in any edition. A maximum of 0 becomes 1, so every
        // height stays finite.
        var maxFee = rows.Max(r => Math.Max(r.Fee1995, Math.Max(r.Fee2005, r.Fee2024)));
        ChartMaxFee = maxFee <= 0 ? 1 : maxFee;
        var start = rows[0].ClaimAmount;
        var end = rows[^1].ClaimAmount;
        // A span of at least 1 avoids division by zero when a single row exists or both bounds are
        // equal. With start 0 and end 150000, a row at 75000 gets x = 0.5.
        var span = Math.Max(1, end - start);
        foreach (var row in rows)
        {
            var x = (row.ClaimAmount - start) / span;
            // Unavailable editions add no point, so the three series can have different lengths.
            if (row.Is1995Available) Chart1995.Add(new ComparisonChartPoint(x, row.Fee1995 / ChartMaxFee));
            if (row.Is2005Available) Chart2005.Add(new ComparisonChartPoint(x, row.Fee2005 / ChartMaxFee));
            if (row.Is2024Available) Chart2024.Add(new ComparisonChartPoint(x, row.Fee2024 / ChartMaxFee));
        }
    }

    /// <summary>
    /// Only positive deltas get an explicit plus; zero and negative values are passed to FormatRub
    /// as is.
    /// </summary>
    private static string FormatDelta(double delta) => delta > 0 ? "+" + MoneyFormatter.FormatRub(delta) : MoneyFormatter.FormatRub(delta);
}
