/*
 * A WinUI user control that gets its view model from the app's service container, then loads its
 * XAML markup.
 */
using SolriRio.Common;
using SolriRio.Controls;
using SolriRio.ViewModels.Controls;
using Meta.Lib;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace SolriRio.Controls
{
    /// <summary>
    /// This control display Bluetooth connected authenticator.
    /// </summary>
   
    public sealed partial class BluetoothConnectedAuthenticatorControl : UserControl
    {
        public BluetoothConnectedAuthenticatorViewModel ViewModel { get; }
        public BluetoothConnectedAuthenticatorControl()
        {
            // ViewModel is get-only, so it can only be set here in the constructor, before
            // InitializeComponent loads the markup that may bind to it.
            ViewModel = App.GetService<BluetoothConnectedAuthenticatorViewModel>();
            this.InitializeComponent();
        }
    }
}
