/*
 * Builds the app's WinUI dialogs, adding prompt, authenticator enrollment, dongle and HW Vault
 * dialogs to the password account dialog factory it extends. Most members only return a dialog for
 * the caller to show. ConfirmWipeHwVaultAsync is the exception: it returns a task of
 * ContentDialogResult, so it also yields the user's answer.
 */
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Modules.DialogFactory
{
    public interface IDialogFactory : IPasswordAccountDialogFactory
    {
        ContentDialog GetPasswordlessAuthenticatorEnrollmentDialog();

        ContentDialog GetPasswordBasedAuthenticatorEnrollmentDialog();

        ContentDialog GetPromptDialog(string title, string message, string confirmButtonText, string cancelButtonText);

        SolriRio.Views.Dialogs.HwVaultPinDialog GetHwVaultPinDialog(
            SolriRio.Common.PubSubMessages.ClientUi.HwVaultPinDialogMode mode,
            int minimumPinLength);

        /// <summary>
        /// The defaults are the same as GetHwVaultWipeDialog's: a user-initiated wipe, not paired
        /// through a dongle, so a caller that passes only the device name gets that case.
        /// </summary>
        Task<ContentDialogResult> ConfirmWipeHwVaultAsync(
            string deviceDisplayName,
            SolriRio.Modules.HwVaultWipe.HwVaultWipeReason reason =
                SolriRio.Modules.HwVaultWipe.HwVaultWipeReason.UserInitiated,
            bool pairedThroughDongle = false);

        SolriRio.Views.Dialogs.HwVaultWipeDialog GetHwVaultWipeDialog(
            SolriRio.Modules.HwVaultWipe.HwVaultWipeReason reason =
                SolriRio.Modules.HwVaultWipe.HwVaultWipeReason.UserInitiated,
            bool pairedThroughDongle = false);

        SolriRio.Views.Dialogs.HwVaultFirmwareUpdateDialog GetHwVaultFirmwareUpdateDialog();

        SolriRio.Views.Dialogs.HwVaultBindDialog GetHwVaultBindDialog();

        SolriRio.Views.Dialogs.AddDongleDeviceDialog GetAddDongleDeviceDialog();
    }
}
