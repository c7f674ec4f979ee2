using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Initialised before the constructor body, so bindings can reach it during
    /// InitializeComponent.
    /// </summary>
    public SettingsViewModel Vm { get; } = new();

    public SettingsPage()
    {
        InitializeComponent();
    }
}
