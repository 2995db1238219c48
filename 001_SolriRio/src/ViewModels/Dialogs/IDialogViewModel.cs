/*
 * Dialog view models implement OnClose to react when their dialog closes.
 */
namespace SolriRio.ViewModels.Dialogs;

internal interface IDialogViewModel
{
    void OnClose();
}
