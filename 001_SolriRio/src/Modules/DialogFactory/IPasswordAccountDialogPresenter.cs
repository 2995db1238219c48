/*
 * Shows a password account dialog through its accessor and returns the user's ContentDialogResult.
 */
namespace SolriRio.Modules.DialogFactory
{
    public interface IPasswordAccountDialogPresenter
    {
        Task<Microsoft.UI.Xaml.Controls.ContentDialogResult> ShowAsync(SolriRio.Views.Dialogs.IPasswordAccountDialogAccessor accessor);
    }
}
