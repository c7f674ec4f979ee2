using System;
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Controls;

/// <summary>Панель истории расчётов калькулятора.</summary>
public sealed partial class CalculatorHistoryControl : UserControl
{
    /// <summary>Зависимое свойство хранит общий ViewModel калькулятора, используемый историей расчётов.</summary>
    public static readonly DependencyProperty ViewModelProperty = DependencyProperty.Register(nameof(ViewModel), typeof(CalculatorViewModel), typeof(CalculatorHistoryControl), new PropertyMetadata(null, (sender, _) => ((CalculatorHistoryControl)sender).Bindings.Update()));
    /// <summary>Возвращает или задаёт ViewModel калькулятора.</summary>
    public CalculatorViewModel ViewModel { get => (CalculatorViewModel)GetValue(ViewModelProperty); set => SetValue(ViewModelProperty, value); }
    /// <summary>Событие после восстановления расчёта из истории.</summary>
    public event EventHandler? Restored;
    /// <summary>Инициализирует панель истории расчётов.</summary>
    public CalculatorHistoryControl() { InitializeComponent(); }
    /// <summary>Проверяет, есть ли элементы истории.</summary>
    public static bool HasItems(int count) => count > 0;
    /// <summary>Проверяет, есть ли текст предупреждения.</summary>
    public static bool HasText(string? text) => !string.IsNullOrEmpty(text);
    /// <summary>Возвращает видимость заглушки для пустой истории.</summary>
    public static Visibility EmptyVisibility(int count) => count == 0 ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Clicks that are not a CalculationHistoryItem are ignored. Restored is raised only after
    /// Restore returns, so listeners see the restored state.
    /// </summary>
    private void History_ItemClick(object sender, ItemClickEventArgs args) { if (args.ClickedItem is not CalculationHistoryItem item) return; ViewModel.Restore(item); Restored?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// WinUI 3 requires XamlRoot before ShowAsync, and ActualTheme keeps the dialog in the
    /// control's theme. Close is the default button, so Enter cancels. The count in the text is
    /// read once, when the dialog opens. Only the Primary result clears the history.
    /// </summary>
    private async void Clear_Click(object sender, RoutedEventArgs args) { var dialog = new ContentDialog { XamlRoot = XamlRoot, RequestedTheme = ActualTheme, Title = "Очистить историю?", Content = $"Будут удалены сохраненные расчеты: {ViewModel.History.Count}.", PrimaryButtonText = "Очистить", CloseButtonText = "Отмена", DefaultButton = ContentDialogButton.Close }; if (await dialog.ShowAsync() == ContentDialogResult.Primary) ViewModel.ClearHistory(); }
}
