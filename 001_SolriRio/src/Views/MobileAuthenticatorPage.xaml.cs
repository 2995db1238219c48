/*
 * WinUI page code-behind that resolves its view model from the app's service container, then
 * builds the controls declared in its XAML.
 */
namespace SolriRio.Views {
    
    
    /// <summary>
    /// MobileAuthenticatorPage
    /// </summary>
    internal sealed partial class MobileAuthenticatorPage : global::Microsoft.UI.Xaml.Controls.Page {
        public SolriRio.ViewModels.MobileAuthenticatorViewModel ViewModel { get; }

        public MobileAuthenticatorPage()
        {
            // Assigned before InitializeComponent, so ViewModel is already set while the XAML
            // markup is built.
            ViewModel = App.GetService<SolriRio.ViewModels.MobileAuthenticatorViewModel>();
            this.InitializeComponent();
        }
    }
}
