/*
 * Runs a calculator page that shares one view model with a header control and adapts its layout to
 * the window size. Below 610 pixels of height the number row shrinks, and from 680 pixels of width
 * a docked history column appears. The fee labels switch to short text when the full text would
 * not fit. Keyboard input is turned into key strings for the view model's execute command, with
 * Ctrl+C and Ctrl+V mapped to copy and paste. Clipboard errors are reported through the view
 * model's error properties.
 */
using CommunityToolkit.Mvvm.Input;
using Gosposhlina.App.Controls;
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Threading.Tasks;
using Windows.System;

namespace Gosposhlina.App.Pages;

public sealed partial class CalculatorPage : Page, IDisposable
{
    public const double WideLayoutMinWidth = 680;
    /// <summary>
    /// Raw key codes for punctuation keys that VirtualKey does not name. Calculator_KeyDown
    /// compares them with the integer key code.
    /// </summary>
    private const int OemPlusKey = 187;
    private const int OemCommaKey = 188;
    private const int OemMinusKey = 189;
    private const int OemPeriodKey = 190;
    private const int OemSlashKey = 191;
    public CalculatorHeaderControl Header { get; }
    public CalculatorViewModel Vm { get; } = new();
    public CalculatorPage()
    {
        InitializeComponent();
        Header = new CalculatorHeaderControl { ViewModel = Vm };
        // The history height is recalculated each time the header's history opens, so it follows
        // the keypad's current height.
        Header.HistoryOpening += (_, _) => UpdateHistoryHeight();
        Loaded += (_, _) =>
        {
            UpdateFeeLabels();
            // Moves focus into the keypad after load, so keyboard input starts inside the
            // calculator.
            DigitZero.Focus(FocusState.Programmatic);
        };
    }
    public static Visibility Visible(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
    public static Visibility TextVisible(string? text) => Visible(!string.IsNullOrWhiteSpace(text));
    private void LayoutRoot_SizeChanged(object sender, SizeChangedEventArgs args) => UpdatePanels();
    private void KeypadPanel_SizeChanged(object sender, SizeChangedEventArgs args) => UpdateHistoryHeight();
    private void UpdateHistoryHeight()
    {
        // History height is the keypad height plus 8: a 400-pixel keypad gives 408. The null check
        // covers calls made before Header is assigned in the constructor.
        if (Header is not null) Header.SetHistoryHeight(KeypadPanel.ActualHeight + 8);
    }
    private void FeeLabelHost_SizeChanged(object sender, SizeChangedEventArgs args) => UpdateFeeLabels();
    private void UpdateFeeLabels()
    {
        if (SoyuFeeLabel is null || ArbitrazhFeeLabel is null || SoyuLabelHost is null || ArbitrazhLabelHost is null) return;
        // Both labels switch together: the full texts are used only if both fit, otherwise both
        // get the short form.
        bool fits = FitsLabel(SoyuFeeLabel, "Госпошлина в СОЮ", SoyuLabelHost.ActualWidth)
            && FitsLabel(ArbitrazhFeeLabel, "Госпошлина в АС", ArbitrazhLabelHost.ActualWidth);
        SoyuFeeLabel.Text = fits ? "Госпошлина в СОЮ" : "СОЮ";
        ArbitrazhFeeLabel.Text = fits ? "Госпошлина в АС" : "АС";
    }
    private static bool FitsLabel(TextBlock label, string text, double availableWidth)
    {
        // Measures a detached copy with the label's font settings and no width limit. This gives
        // the natural single-line width of the full text, even while the label shows the short
        // one.
        var measurement = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.NoWrap,
            FontFamily = label.FontFamily,
            FontSize = label.FontSize,
            FontWeight = label.FontWeight,
            FontStyle = label.FontStyle,
            FontStretch = label.FontStretch,
            CharacterSpacing = label.CharacterSpacing,
            IsTextScaleFactorEnabled = label.IsTextScaleFactorEnabled
        };
        measurement.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return measurement.DesiredSize.Width <= availableWidth;
    }
    private void UpdatePanels()
    {
        // For example, a height of 600 gives 60-pixel number buttons, and 610 gives 76.
        bool compactHeight = LayoutRoot.ActualHeight < 610;
        NumberRow.Height = new GridLength(compactHeight ? 60 : 76);

        bool wide = LayoutRoot.ActualWidth >= WideLayoutMinWidth;
        // At 680 or more the history column is 280 wide and shown; narrower windows collapse it to
        // zero. The header is told about the change as well.
        HistoryColumn.Width = new GridLength(wide ? 280 : 0);
        DockedHistory.Visibility = Visible(wide);
        Header.UpdatePanels(wide);
    }
    private static bool IsKeyPressed(VirtualKey key)
        => (InputKeyboardSource.GetKeyStateForCurrentThread(key) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;

    public async void Calculator_KeyDown(object sender, KeyRoutedEventArgs args)
    {
        if (args.Handled) return;
        bool insideCalculator = false;
        // Walks up from the source element. If an input control comes first, the key belongs to
        // it. Reaching LayoutRoot marks the key as coming from inside the calculator.
        for (var source = args.OriginalSource as DependencyObject; source is not null; source = VisualTreeHelper.GetParent(source))
        {
            if (source == LayoutRoot)
            {
                insideCalculator = true;
                break;
            }
            if (source is TextBox or ComboBox or ListView or CheckBox) return;
        }
        // Enter from outside the layout root is ignored so it does not trigger "="; other keys
        // still pass.
        if (!insideCalculator && args.Key == VirtualKey.Enter) return;

        if (IsKeyPressed(VirtualKey.Control))
        {
            if (args.Key == VirtualKey.C)
            {
                Vm.CopyDisplayCommand.Execute(null);
                args.Handled = true;
            }
            else if (args.Key == VirtualKey.V)
            {
                // Handled is set before the await, because after it the event has already finished
                // routing.
                args.Handled = true;
                await PasteAsync();
            }
            // Other Ctrl combinations are left unhandled.
            return;
        }
        if (IsKeyPressed(VirtualKey.Menu)) return;

        int code = (int)args.Key;
        bool shift = IsKeyPressed(VirtualKey.Shift);
        // Shift+8 and Shift+5 come before the digit-row range, so Shift+8 gives "×", not "8".
        // Digits map by offset: NumberPad7 gives "7". Unshifted OEM plus gives "=".
        string? value = code switch
        {
            >= (int)VirtualKey.NumberPad0 and <= (int)VirtualKey.NumberPad9 => (code - (int)VirtualKey.NumberPad0).ToString(),
            (int)VirtualKey.Add => "+",
            (int)VirtualKey.Subtract => "−",
            (int)VirtualKey.Multiply => "×",
            (int)VirtualKey.Divide => "÷",
            (int)VirtualKey.Enter => "=",
            (int)VirtualKey.Escape => "C",
            (int)VirtualKey.Delete => "CE",
            (int)VirtualKey.Back => "Backspace",
            (int)VirtualKey.Number8 when shift => "×",
            (int)VirtualKey.Number5 when shift => "%",
            >= (int)VirtualKey.Number0 and <= (int)VirtualKey.Number9 => (code - (int)VirtualKey.Number0).ToString(),
            OemPlusKey => shift ? "+" : "=",
            OemMinusKey => "−",
            OemSlashKey => "÷",
            (int)VirtualKey.Decimal or OemCommaKey or OemPeriodKey => ",",
            _ => null
        };
        if (value is null) return;
        args.Handled = true;
        Vm.ExecuteCommand.Execute(value);
        if (insideCalculator) return;
        // A key from outside the calculator sends focus back to the keypad.
        DigitZero.Focus(FocusState.Programmatic);
    }

    private async void Paste_Click(object sender, RoutedEventArgs args) => await PasteAsync();
    private async Task PasteAsync()
    {
        try
        {
            var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
            if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text))
                Vm.Paste(await content.GetTextAsync());
        }
        catch (Exception exception)
        {
            // A failed clipboard read sets the error text and flag instead of throwing out of the
            // async void handlers.
            Vm.ErrorText = "Не удалось прочитать буфер обмена: " + exception.Message;
            Vm.HasError = true;
        }
    }
    public void Dispose() => Vm.Dispose();
}
