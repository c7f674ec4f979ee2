/*
 * Page code-behind that owns a DistributionViewModel and offers static helpers mapping indices,
 * booleans and text to Visibility or bool.
 */
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Pages;

public sealed partial class DistributionPage : Page
{
    /// <summary>
    /// Created once with the page and never replaced, since the property has no setter.
    /// </summary>
    public DistributionViewModel Vm { get; } = new();

    public DistributionPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Only index 1 makes it visible; every other index collapses it.
    /// </summary>
    public static Visibility IsOwnershipMode(int multiDebtorModeIndex) =>
        multiDebtorModeIndex == 1 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Indices 1 and 2 both make it visible; any other index collapses it.
    /// </summary>
    public static Visibility IsAppealChanged(int effectIndex) =>
        effectIndex is 1 or 2 ? Visibility.Visible : Visibility.Collapsed;

    public static Visibility BoolToVisibility(bool value) =>
        value ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Whitespace-only text counts as empty, so "  " gives false.
    /// </summary>
    public static bool HasText(string? text) => !string.IsNullOrWhiteSpace(text);
}
