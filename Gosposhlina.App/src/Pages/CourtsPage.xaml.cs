/*
 * Creates the page's view model with the page and exposes it as Vm, offers static converters from
 * bool to Visibility, and passes clicked court list items to the view model's select command.
 */
namespace Gosposhlina.App.Pages {
    using Gosposhlina.App.ViewModels;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;

    public sealed partial class CourtsPage : Page {
        public CourtsViewModel Vm { get; } = new();

        public CourtsPage() {
            InitializeComponent();
        }

        public static Visibility BoolToVisibility(bool value) =>
            value ? Visibility.Visible : Visibility.Collapsed;

        public static Visibility InvertBoolToVisibility(bool value) =>
            value ? Visibility.Collapsed : Visibility.Visible;

        private void Results_ItemClick(object sender, ItemClickEventArgs e) {
            // Clicked items that are not court items are ignored without any action.
            if (e.ClickedItem is CourtListItemViewModel court) {
                Vm.SelectCourtCommand.Execute(court);
            }
        }
    }
}
