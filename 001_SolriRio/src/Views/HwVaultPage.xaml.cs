/*
 * Page code-behind that takes its view model from the app's service container and hands it, with a
 * header template from the page resources, to the navigation header behavior.
 */
using SolriRio.Behaviors;
using SolriRio.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Views
{
    internal sealed partial class HwVaultPage : Page
    {
        public HwVaultViewModel ViewModel { get; }

        public HwVaultPage()
        {
            ViewModel = App.GetService<HwVaultViewModel>();
            InitializeComponent();
            NavigationViewHeaderBehavior.SetHeaderContext(this, ViewModel);
            // This runs after InitializeComponent because the page's XAML resources, including
            // this template, are loaded by that call.
            NavigationViewHeaderBehavior.SetHeaderTemplate(this, (DataTemplate)Resources["HwVaultHeaderTemplate"]);
        }
    }
}
