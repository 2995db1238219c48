using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Modules.DialogFactory
{
    /// <summary>
    /// The dialog factory's password-account dialogs, apart from IDialogFactory so their users build
    /// without the XAML dialog classes the rest of it returns.
    /// </summary>
    public interface IPasswordAccountDialogFactory
    {
        SolriRio.Views.Dialogs.IPasswordAccountDialogAccessor GetPasswordAccountDialog();

        /// <summary>
        /// Resolves with the user's choice; the caller treats Primary as consent to delete.
        /// </summary>
        Task<ContentDialogResult> ConfirmDeletePasswordAccountAsync(string accountDisplayName);
    }
}
