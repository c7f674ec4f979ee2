using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Pages;

public sealed partial class SurchargeRefundPage : Page
{
    /// <summary>
    /// Initialised before the constructor body, so bindings can reach it during
    /// InitializeComponent.
    /// </summary>
    public SurchargeRefundViewModel Vm { get; } = new();

    public SurchargeRefundPage()
    {
        InitializeComponent();
    }
}
