/*
 * Page for the full calculation that owns one view model and loads its XAML on construction.
 */
using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Pages;

public sealed partial class FullCalcPage : Page
{
    /// <summary>
    /// Field initializers run before the constructor body, so Vm already exists when
    /// InitializeComponent runs.
    /// </summary>
    public FullCalcViewModel Vm {get;} = new FullCalcViewModel();

    public FullCalcPage() => InitializeComponent();
}
