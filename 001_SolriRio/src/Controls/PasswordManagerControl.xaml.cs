using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using SolriRio.ViewModels.PasswordManager;

namespace SolriRio.Controls;

/// <summary>
/// The vault's accounts on the vault page, each with its copy, edit and delete buttons, and the add
/// button; the page gives the PasswordManagerViewModel as DataContext.
/// </summary>
public sealed partial class PasswordManagerControl : UserControl
{
    public PasswordManagerControl()
    {
        InitializeComponent();
    }

    private PasswordManagerViewModel ViewModel => (PasswordManagerViewModel)DataContext;

    /// <summary>An account's button has the account as its DataContext.</summary>
    private static PasswordAccountItemViewModel Account(object sender)
        => (PasswordAccountItemViewModel)((FrameworkElement)sender).DataContext;

    private void OnCopyLoginClick(object sender, RoutedEventArgs e) => ViewModel.CopyLoginCommand.Execute(Account(sender));

    private void OnCopyPasswordClick(object sender, RoutedEventArgs e) => ViewModel.CopyPasswordCommand.Execute(Account(sender));

    private void OnCopyOtpClick(object sender, RoutedEventArgs e) => ViewModel.CopyOtpCommand.Execute(Account(sender));

    private void OnEditClick(object sender, RoutedEventArgs e) => ViewModel.EditAccountCommand.Execute(Account(sender));

    private void OnDeleteClick(object sender, RoutedEventArgs e) => ViewModel.DeleteAccountCommand.Execute(Account(sender));
}
