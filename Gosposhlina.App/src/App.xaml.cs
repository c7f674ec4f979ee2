/*
 * Starts the WinUI app and reports startup failures. The constructor attaches handlers for both
 * XAML and AppDomain unhandled exceptions, and then OnLaunched loads the settings and creates and
 * activates the single main window. Each stage writes a StartupLog line, so the last line in the
 * log shows how far startup got. A launch failure or an unhandled XAML exception is logged and
 * also shown in an owner-less Win32 message box.
 */
using Gosposhlina.App.Helpers;
using Gosposhlina.App.Services;
using Microsoft.UI.Xaml;

namespace Gosposhlina.App;

/// <summary>Application instance (WinUI 3) with startup and crash logging.</summary>
public partial class App : Application
{
    private Window? _window;

    public App()
    {
        UnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
        StartupLog.Write("App ctor");
        InitializeComponent();
        StartupLog.Write("App InitializeComponent ok");
    }

    public static MainWindow? MainWindow { get; private set; }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupLog.Write("OnLaunched begin");
        try
        {
            // Reading the property makes the settings load inside this try, so a settings failure
            // is logged and reported here.
            _ = AppServices.Settings;
            StartupLog.Write("Settings loaded");
            _window = new MainWindow();
            MainWindow = (MainWindow)_window;
            StartupLog.Write("MainWindow created");
            _window.Activate();
            StartupLog.Write("MainWindow.Activate ok");
        }
        catch (Exception ex)
        {
            StartupLog.WriteException("OnLaunched", ex);
            ShowNativeMessage("Не удалось запустить ЮристГоспошлина", ex.ToString());
        }
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        StartupLog.WriteException("Xaml.UnhandledException", e.Exception ?? new Exception(e.Message));
        // Marking the exception handled lets the app keep running after the message box instead of
        // terminating.
        e.Handled = true;
        ShowNativeMessage("Непредвиденная ошибка", e.Exception?.ToString() ?? e.Message);
    }

    private static void OnAppDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject need not be an Exception, so anything else is logged as text.
        if (e.ExceptionObject is Exception ex)
        {
            StartupLog.WriteException("AppDomain.UnhandledException", ex);
        }
        else
        {
            StartupLog.Write($"AppDomain.UnhandledException: {e.ExceptionObject}");
        }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    private static void ShowNativeMessage(string title, string text)
    {
        try
        {
            // The text is cut to 2000 characters; 0x10 is the error-icon style.
            MessageBoxW(0, text.Length > 2000 ? text[..2000] : text, title, 0x10);
        }
        catch
        {
        }
    }
}
