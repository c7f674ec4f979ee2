/*
 * Immutable fee-comparison data: each row carries ready-made display strings alongside the raw
 * claim amount and three fees, and chart points are plain X/Y pairs.
 */
namespace Gosposhlina.App.ViewModels;

public sealed class ComparisonRowViewModel(
    string claimText,
    string fee1995Text,
    string fee2005Text,
    string fee2024Text,
    string deltaText,
    double claimAmount,
    double fee1995,
    double fee2005,
    double fee2024)
{
    public string ClaimText { get; } = claimText;
    public string Fee1995Text { get; } = fee1995Text;
    public string Fee2005Text { get; } = fee2005Text;
    public string Fee2024Text { get; } = fee2024Text;
    public string DeltaText { get; } = deltaText;
    /// <summary>
    /// The numbers are stored as given, separately from the strings, and nothing here checks that
    /// both agree.
    /// </summary>
    public double ClaimAmount { get; } = claimAmount;
    public double Fee1995 { get; } = fee1995;
    public double Fee2005 { get; } = fee2005;
    public double Fee2024 { get; } = fee2024;
}

public readonly record struct ComparisonChartPoint(double X, double Y);
