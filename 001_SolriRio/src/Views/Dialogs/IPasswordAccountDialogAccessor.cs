/*
 * Gives callers, such as the dialog presenter, the view model of a password account dialog.
 */
using SolriRio.ViewModels.PasswordManager;

namespace SolriRio.Views.Dialogs;

public interface IPasswordAccountDialogAccessor
{
    PasswordAccountDialogViewModel ViewModel { get; }
}
