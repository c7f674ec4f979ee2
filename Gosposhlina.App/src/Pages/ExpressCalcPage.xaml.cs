using Gosposhlina.App.ViewModels;
using Microsoft.UI.Xaml.Controls;

namespace Gosposhlina.App.Pages
{
    public sealed partial class ExpressCalcPage : Page
    {
        public ExpressCalcPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialised before the constructor body runs, so markup bindings see it during
        /// InitializeComponent.
        /// </summary>
        public ExpressCalcViewModel Vm { get; } = new();
    }
}
