/*
 * WinUI page that creates its view model before InitializeComponent runs and exposes it as Vm for
 * XAML bindings.
 */
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Pages;

public sealed partial class ReverseCalcPage : Page
{
    public ReverseCalcViewModel Vm { get; } = new();

    public ReverseCalcPage()
    {
        InitializeComponent();
    }
}
