namespace Gosposhlina.App.Pages
{
    /// <summary>
    /// ExpressCalcPage
    /// </summary>
    public sealed partial class ExpressCalcPage : global::Microsoft.UI.Xaml.Controls.Page
    {
        public ExpressCalcPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets an instance of the ExpressCalcViewModel
        /// </summary>
        public global::Gosposhlina.App.ViewModels.ExpressCalcViewModel Vm { get; } = new global::Gosposhlina.App.ViewModels.ExpressCalcViewModel();
    }
}
