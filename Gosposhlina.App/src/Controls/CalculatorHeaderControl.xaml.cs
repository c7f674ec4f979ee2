using System;
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Controls;

/// <summary>Заголовок калькулятора: кнопка развёртывания окна и история расчётов во всплывающей панели.</summary>
public sealed partial class CalculatorHeaderControl : UserControl
{
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(CalculatorViewModel), typeof(CalculatorHeaderControl), new PropertyMetadata(null, (sender, _) => ((CalculatorHeaderControl)sender).Bindings.Update()));
    public CalculatorViewModel ViewModel { get => (CalculatorViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
    /// <summary>Событие перед открытием истории, чтобы страница успела задать её высоту.</summary>
    public event EventHandler? HistoryOpening;
    /// <summary>Событие нажатия кнопки развёртывания окна.</summary>
    public event EventHandler? ExpandRequested;
    public CalculatorHeaderControl()
    {
        InitializeComponent();
        // A restored calculation is shown on the keypad, so the flyout gets out of its way.
        FlyoutHistory.Restored += (_, _) => HistoryFlyout.Hide();
    }
    public bool IsFlyoutOpen => HistoryFlyout.IsOpen;
    public void HideFlyouts() => HistoryFlyout.Hide();
    public void SetHistoryHeight(double height) => FlyoutHistory.Height = height;
    /// <summary>
    /// The wide layout docks the history beside the keypad, so the button shows only when narrow.
    /// </summary>
    public void UpdatePanels(bool wide)
    {
        HistoryButton.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        if (wide) HideFlyouts();
    }
    private void Expand_Click(object sender, RoutedEventArgs args) => ExpandRequested?.Invoke(this, EventArgs.Empty);
    private void HistoryFlyout_Opening(object? sender, object args) => HistoryOpening?.Invoke(this, EventArgs.Empty);
}
