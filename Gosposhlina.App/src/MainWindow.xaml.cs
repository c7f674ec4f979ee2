/*
 * Hosts the navigation shell: a NavigationView whose frame switches pages by route string, under a
 * custom title bar whose caption colors follow the theme. The first CalculatorPage is kept in
 * _calculatorPage. It supplies the expand request that resizes the window, receives keys while it
 * is the frame's content, and is saved and disposed on close. _ready keeps the selection and
 * navigation handlers idle until the constructor finishes. _navigating mutes selection events
 * raised while a navigation or back step runs. NavFrame_Navigated keeps the selected item, header,
 * back button and remembered calculation route in step with the shown page.
 */
using System.Runtime.InteropServices;
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Pages;
using Gosposhlina.App.Services;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using WinRT.Interop;

namespace Gosposhlina.App;

public sealed partial class MainWindow
{
    private readonly CalculatorPage _calculatorPage;
    private bool _ready;
    private bool _navigating;
    private string? _currentRoute;

    public MainWindow()
    {
        InitializeComponent();
        StartupLog.Write("MainWindow InitializeComponent ok");
        ApplySystemBackdrop();
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Standard;
        SetTitleBar(AppTitleBar);

        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.ico");
        if (File.Exists(icon))
        {
            AppWindow.SetIcon(icon);
        }

        ApplyAppTheme();
        RootGrid.ActualThemeChanged += (_, _) => UpdateTitleBarColors();
        Activated += OnFirstActivated;
        NavFrame.Navigate(typeof(CalculatorPage), "calculator");
        // Right after Navigate the frame's content is the new page, so the cast yields the
        // instance just created.
        _calculatorPage = (CalculatorPage)NavFrame.Content;
        // The window toggles between widths: below the wide-layout threshold it grows to 1040
        // DIPs, otherwise it shrinks back to 400; the height is 720 either way.
        _calculatorPage.Header.ExpandRequested += (_, _) =>
            ResizeWindow(RootGrid.ActualWidth < CalculatorPage.WideLayoutMinWidth ? 1040 : 400, 720);

        // The handlers ignored the navigation above, so _currentRoute is still null. Any
        // SelectionChanged raised by the assignment below is therefore handled as a new route,
        // even for the calculator.
        _ready = true;
        var savedRoute = AppServices.Settings.LastCalculationRoute;
        // IsCalculationRoute restricts the saved value to known tags; First requires a menu item
        // tagged with that route.
        NavView.SelectedItem = IsCalculationRoute(savedRoute)
            ? NavView.MenuItems.OfType<NavigationViewItem>().First(item => item.Tag as string == savedRoute)
            : CalculatorMenuItem;
        Closed += (_, _) =>
        {
            _calculatorPage.Vm.Save();
            _calculatorPage.Dispose();
        };
        StartupLog.Write("MainWindow ctor done");
    }

    private void OnFirstActivated(object sender, WindowActivatedEventArgs args)
    {
        // Unsubscribing at once makes the initial resize run only on the first activation, not
        // every time the window regains focus.
        Activated -= OnFirstActivated;
        StartupLog.Write("OnFirstActivated begin");
        try
        {
            ResizeToPreferred();
            StartupLog.Write("ResizeToPreferred ok");
        }
        catch (Exception ex)
        {
            StartupLog.WriteException("OnFirstActivated", ex);
        }
    }

    /// <summary>Acrylic/Mica without custom NativeWindow — works on Win10 and Win11.</summary>
    private void ApplySystemBackdrop()
    {
        try
        {
            // Acrylic is tried before Mica. If neither is supported or setup throws,
            // BackdropFallback stays visible and the solid theme brush shows.
            if (DesktopAcrylicController.IsSupported())
            {
                SystemBackdrop = new Microsoft.UI.Xaml.Media.DesktopAcrylicBackdrop();
                BackdropFallback.Visibility = Visibility.Collapsed;
                StartupLog.Write("Backdrop: DesktopAcrylic");
                return;
            }

            if (MicaController.IsSupported())
            {
                SystemBackdrop = new Microsoft.UI.Xaml.Media.MicaBackdrop();
                BackdropFallback.Visibility = Visibility.Collapsed;
                StartupLog.Write("Backdrop: Mica");
                return;
            }
        }
        catch (Exception ex)
        {
            StartupLog.WriteException("Backdrop", ex);
            SystemBackdrop = null;
        }

        StartupLog.Write("Backdrop: solid theme brush (Win10 fallback)");
    }

    private void ResizeToPreferred()
    {
        if (AppWindow.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }

        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        // Sizes are given in DIPs and scaled by dpi/96. At 144 dpi the scale is 1.5, so 400×720
        // becomes 600×1080. On a work area 1080 pixels high, the height is capped at 1080 − 60 =
        // 1020.
        var scale = dpi / 96d;
        // A zero DPI would give zero sizes, so the scale falls back to 1.
        if (scale <= 0d) scale = 1d;

        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var width = (int)Math.Min(400 * scale, display.Width - 40 * scale);
        var height = (int)Math.Min(720 * scale, display.Height - 40 * scale);

        // The minimum is 320×640 DIPs, converted to pixels the same way.
        presenter.PreferredMinimumWidth = (int)(320 * scale);
        presenter.PreferredMinimumHeight = (int)(640 * scale);

        AppWindow.Resize(new SizeInt32(width, height));
        // Centers the window in the work area; Max(0, …) keeps the origin from falling left of or
        // above it.
        AppWindow.Move(new PointInt32(
            display.X + Math.Max(0, (display.Width - width) / 2),
            display.Y + Math.Max(0, (display.Height - height) / 2)));
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Scales DIPs to pixels as ResizeToPreferred does and caps at the work area minus 40 DIPs, but
    /// leaves the window's position unchanged.
    /// </summary>
    private void ResizeWindow(double widthDip, double heightDip)
    {
        var dpi = GetDpiForWindow(WindowNative.GetWindowHandle(this));
        var scale = dpi / 96d;
        var display = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        AppWindow.Resize(new SizeInt32(
            (int)Math.Min(widthDip * scale, display.Width - 40 * scale),
            (int)Math.Min(heightDip * scale, display.Height - 40 * scale)));
    }

    public void ApplyAppTheme()
    {
        // Any stored name other than "Light" or "Dark", null included, follows the system theme.
        RootGrid.RequestedTheme = AppServices.Settings.ThemeName switch
        {
            "Light" => ElementTheme.Light,
            "Dark" => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        UpdateTitleBarColors();
    }

    /// <summary>Keeps caption glyphs visible in both light and dark themes.</summary>
    private void UpdateTitleBarColors()
    {
        var titleBar = AppWindow.TitleBar;
        var dark = RootGrid.ActualTheme == ElementTheme.Dark;

        // Caption button backgrounds stay transparent so the backdrop shows through. Only the
        // glyph colors and the faint hover and pressed tints (alpha 24 and 40) switch with the
        // theme.
        titleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        titleBar.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);

        if (dark)
        {
            titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 160, 160, 160);
            titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(24, 255, 255, 255);
            titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(40, 255, 255, 255);
            titleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
            titleBar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255);
        }
        else
        {
            titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
            titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 96, 96, 96);
            titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(24, 0, 0, 0);
            titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(40, 0, 0, 0);
            titleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
            titleBar.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0);
        }
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        => NavView.IsPaneOpen = false;

    private void RootGrid_PreviewKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // Keys reach the calculator only while it is the current page and neither the pane nor a
        // header flyout is open. This keeps typing in those places from being taken as calculator
        // input.
        if (_ready && ReferenceEquals(NavFrame.Content, _calculatorPage) && !NavView.IsPaneOpen && !_calculatorPage.Header.IsFlyoutOpen)
            _calculatorPage.Calculator_KeyDown(sender, args);
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Selection set by NavFrame_Navigated or during GoBack lands here; _navigating turns that
        // echo into a no-op.
        if (!_ready || _navigating)
            return;

        NavView.IsPaneOpen = false;
        var route = args.IsSettingsSelected
            ? "settings"
            : (args.SelectedItem as NavigationViewItem)?.Tag as string;

        // Reselecting the current route does nothing, so the page is not rebuilt.
        if (route is null || route == _currentRoute)
            return;

        var page = route switch
        {
            "calculator" => typeof(CalculatorPage),
            "settings" => typeof(SettingsPage),
            "express" => typeof(ExpressCalcPage),
            "full" => typeof(FullCalcPage),
            "mass" => typeof(MassCalcPage),
            "surcharge" => typeof(SurchargeRefundPage),
            "reverse" => typeof(ReverseCalcPage),
            "distribution" => typeof(DistributionPage),
            "comparison" => typeof(ComparisonPage),
            "courts" => typeof(CourtsPage),
            "law" => typeof(LawPage),
            _ => null,
        };
        if (page is null)
            return;

        _navigating = true;
        try
        {
            _calculatorPage.Header.HideFlyouts();
            NavFrame.Navigate(page, route);
            // Settings keeps the back stack so Back returns to the page it was opened from. Every
            // other route clears it, so at most one back step exists.
            if (route != "settings")
            {
                NavFrame.BackStack.Clear();
            }
            UpdateBackButton();
        }
        finally
        {
            _navigating = false;
        }
    }

    private void NavFrame_Navigated(object sender, Microsoft.UI.Xaml.Navigation.NavigationEventArgs args)
    {
        if (!_ready)
            return;

        // The parameter is the route passed to Navigate, and a back navigation replays it, so
        // _currentRoute stays correct after Back.
        _currentRoute = args.Parameter as string;
        if (IsCalculationRoute(_currentRoute))
        {
            // Only calculation routes are remembered for the next launch; settings, comparison,
            // courts and law are not.
            AppServices.Settings.LastCalculationRoute = _currentRoute!;
        }
        var isSettingsPage = args.SourcePageType == typeof(SettingsPage);
        var selected = isSettingsPage
            ? NavView.SettingsItem
            : NavView.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item => item.Tag as string == _currentRoute);
        NavView.SelectedItem = selected;
        NavView.IsPaneOpen = false;
        // The pane button is hidden on settings, leaving the title-bar back button as the way out.
        NavView.IsPaneToggleButtonVisible = !isSettingsPage;

        // The calculator supplies its own header. Other pages get a generated 44-pixel title row
        // showing the menu item's text, or "Настройки" for settings.
        if (args.Content is CalculatorPage page)
        {
            NavView.Header = page.Header;
        }
        else
        {
            var row = new Grid
            {
                Height = 44,
                Margin = isSettingsPage ? new Thickness(8, 0, 8, 0) : new Thickness(0),
            };
            var title = new TextBlock
            {
                Text = isSettingsPage ? "Настройки" : (selected as NavigationViewItem)?.Content?.ToString(),
                Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // Gives UI automation a fixed id for the section title.
            AutomationProperties.SetAutomationId(title, "SectionTitle");
            row.Children.Add(title);
            NavView.Header = row;
        }

        UpdateBackButton();
    }

    private static bool IsCalculationRoute(string? route)
        => route is "calculator" or "express" or "reverse" or "full" or "mass" or "surcharge" or "distribution";

    private void UpdateBackButton()
    {
        AppTitleBar.IsBackButtonVisible = NavFrame.CanGoBack;
        AppTitleBar.IsBackButtonEnabled = NavFrame.CanGoBack;
    }

    private void AppTitleBar_BackRequested(TitleBar sender, object args)
        => GoBack();

    /// <summary>
    /// _navigating is held across GoBack, so selection changes made during the back navigation are
    /// not treated as new routes.
    /// </summary>
    private bool GoBack()
    {
        if (!NavFrame.CanGoBack)
            return false;

        _navigating = true;
        try
        {
            NavFrame.GoBack();
        }
        finally
        {
            _navigating = false;
        }

        return true;
    }

    /// <summary>
    /// Handled is true only when a back step happened, so otherwise the key stays available to
    /// other handlers.
    /// </summary>
    private void BackKeyboardAccelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        => args.Handled = GoBack();
}
