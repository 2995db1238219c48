/*
 * Holds the title, message, button texts and state flags of a firmware update dialog, and moves
 * them from step to step as a caller invokes the state methods: confirmation, waiting for USB,
 * transfer with progress, installing, waiting for reconnect, and a final outcome or reconnect
 * timeout. Four observable flags, IsConfirming, IsWaitingForUsb, IsBusy and IsError, are combined
 * into derived properties such as IsCompleted, IsSuccess and IsFailure, and the
 * NotifyPropertyChangedFor attributes make sure bindings to those derived properties refresh
 * whenever a source flag changes. The stored transport is shared state that picks the USB or BLE
 * wording in later steps. Each state method resets the flags it depends on, so one instance can be
 * reused for another update by calling PrepareConfirmation again.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Common.HwVault;
using SolriRio.Helpers;

namespace SolriRio.ViewModels.Dialogs
{
    /// <summary>
    /// View-model for the guided HW-vault firmware-update confirmation / progress dialog.
    /// Drives the confirmation, USB-waiting, in-progress and result states and the transport notice.
    /// </summary>
    public sealed partial class HwVaultFirmwareUpdateDialogViewModel : ObservableObject
    {
        /// <summary>
        /// Transport of the running update. It is set by PrepareConfirmation, ShowUsbWait and
        /// SetTransport, and is read through IsUsb to choose between the USB and BLE texts.
        /// </summary>
        private HwVaultFirmwareUpdateTransport _transport = HwVaultFirmwareUpdateTransport.Ble;

        public HwVaultFirmwareUpdateDialogViewModel()
        {
            // Fills the localized title, message and button texts before the dialog is first
            // shown. A null version selects the generic confirmation title.
            PrepareConfirmation(HwVaultFirmwareUpdateTransport.Ble, null);
        }

        /// <summary>
        /// The text properties start empty. Several steps set the button texts back to an empty
        /// string while no action is offered.
        /// </summary>
        [ObservableProperty] private string dialogTitle = string.Empty;
        [ObservableProperty] private string dialogMessage = string.Empty;
        [ObservableProperty] private string closeButtonText = string.Empty;
        [ObservableProperty] private string confirmButtonText = string.Empty;

        /// <summary>True while the confirmation step is shown (offer + Yes/Cancel).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCompleted))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        [NotifyPropertyChangedFor(nameof(IsUpdateIconVisible))]
        [NotifyPropertyChangedFor(nameof(IsPrimaryActionEnabled))]
        private bool isConfirming = true;

        /// <summary>True while waiting for the user to connect / confirm a USB bootsel.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCompleted))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        [NotifyPropertyChangedFor(nameof(IsUpdateIconVisible))]
        [NotifyPropertyChangedFor(nameof(IsPrimaryActionEnabled))]
        private bool isWaitingForUsb;

        /// <summary>True while the firmware is being installed (indeterminate progress shown).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPercentVisible))]
        [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))]
        private bool isInstalling;

        /// <summary>Update progress 0..100.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PercentText))]
        private double percent;

        /// <summary>True while the app waits for the key to reconnect after flashing.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsPercentVisible))]
        [NotifyPropertyChangedFor(nameof(IsProgressIndeterminate))]
        private bool isWaitingForReconnect;

        /// <summary>Whether the progress step should show the numeric percentage label.</summary>
        public bool IsPercentVisible => !IsInstalling && !IsWaitingForReconnect;

        /// <summary>Whether the current progress step needs indeterminate progress.</summary>
        public bool IsProgressIndeterminate => IsInstalling || IsWaitingForReconnect;

        /// <summary>The whole-number percentage text (e.g. "25%").</summary>
        public string PercentText => Format(LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_PercentFormat"), Math.Round(Percent).ToString("0", System.Globalization.CultureInfo.CurrentUICulture));

        /// <summary>True while the update is in progress or the key is reconnecting.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCompleted))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        [NotifyPropertyChangedFor(nameof(IsUpdateIconVisible))]
        private bool isBusy;

        /// <summary>
        /// Only chooses between IsSuccess and IsFailure. It does not notify IsCompleted because
        /// IsCompleted does not read it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        private bool isError;

        /// <summary>
        /// Only SetTransport sets this to true, and only for BLE. PrepareConfirmation, ShowUsbWait,
        /// SetInstalling, SetWaitingForReconnect and SetResult each clear it.
        /// </summary>
        [ObservableProperty] private bool isBleTransportWarningVisible;

        /// <summary>
        /// True while the terminal outcome icon (success checkmark / failure cross) should be shown.
        /// </summary>
        public bool IsCompleted => !IsBusy && !IsConfirming && !IsWaitingForUsb;

        /// <summary>
        /// Whether the dialog's single action button (Yes / OK) can be clicked: during the
        /// confirmation step and the USB-waiting step.
        /// </summary>
        public bool IsPrimaryActionEnabled => IsConfirming || IsWaitingForUsb;

        /// <summary>
        /// Example: after a failed SetResult, IsBusy, IsConfirming and IsWaitingForUsb are all
        /// false, so IsCompleted is true and the update icon is hidden. IsError is true, so
        /// IsFailure is true and IsSuccess is false.
        /// </summary>
        public bool IsUpdateIconVisible => !IsCompleted;
        public bool IsSuccess => IsCompleted && !IsError;
        public bool IsFailure => IsCompleted && IsError;
        /// <summary>
        /// Any transport other than Usb, BLE included, counts as not USB here.
        /// </summary>
        private bool IsUsb => _transport == HwVaultFirmwareUpdateTransport.Usb;

        /// <summary>
        /// Resets the view-model and prepares the confirmation step.
        /// </summary>
        /// <param name="transport">Transport the update will run over.</param>
        /// <param name="availableVersion">Peer-reported version of the offered image, if known.</param>
        public void PrepareConfirmation(HwVaultFirmwareUpdateTransport transport, string availableVersion)
        {
            // Resets every flag to the confirmation state so a previous run leaves nothing behind.
            // In this method the message is chosen from the parameter directly rather than through
            // IsUsb.
            _transport = transport;
            IsWaitingForUsb = false;
            IsConfirming = true;
            IsBusy = false;
            IsError = false;
            Percent = 0;
            IsInstalling = false;
            IsWaitingForReconnect = false;
            IsBleTransportWarningVisible = false;

            // A null, empty or whitespace version gives the generic title. Otherwise the version
            // is inserted into the versioned template through Format.
            DialogTitle = string.IsNullOrWhiteSpace(availableVersion)
                ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_Confirm")
                : Format(LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_Confirm_Version"), availableVersion);

            DialogMessage = transport == HwVaultFirmwareUpdateTransport.Usb
                ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Confirm_Usb")
                : LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Confirm_Ble");

            ConfirmButtonText = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Button_Confirm");
            CloseButtonText = LocalizationExtensions.Localize("Button_Cancel");
        }

        /// <summary>
        /// Switches the dialog to the passive USB-waiting step: shown when a USB (bootsel) update is
        /// accepted but no suitable device is present in bootsel yet. No confirmation or progress yet.
        /// </summary>
        public void ShowUsbWait(HwVaultFirmwareUpdateBlocker blocker)
        {
            // Forces the transport to USB whatever it was before, so a following SetBusy or
            // SetInstalling picks the USB wording.
            _transport = HwVaultFirmwareUpdateTransport.Usb;
            IsConfirming = false;
            IsBusy = false;
            IsError = false;
            IsInstalling = false;
            IsWaitingForReconnect = false;
            IsBleTransportWarningVisible = false;
            IsWaitingForUsb = true;

            DialogTitle = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_UsbRequired");
            // UsbWaitMessage returns a resource key, not text, so the key is localized here.
            DialogMessage = LocalizationExtensions.Localize(UsbWaitMessage(blocker));

            // Action 1: retry detection, offered only when an unrecognized device is present.
            ConfirmButtonText = blocker == HwVaultFirmwareUpdateBlocker.UnrecognizedUsbKey
                ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Button_TryAgain")
                : string.Empty;

            // Action 2: Cancel closes the dialog and cancels the update.
            CloseButtonText = LocalizationExtensions.Localize("Button_Cancel");
        }

        /// <summary>
        /// Switches the dialog to the in-progress (determinate) visual state.
        /// </summary>
        public void SetBusy()
        {
            // Clearing IsConfirming and IsWaitingForUsb makes IsPrimaryActionEnabled false.
            // Setting IsBusy keeps IsCompleted false. Percent restarts at 0 so the bar fills from
            // empty as ReportProgress is called.
            IsWaitingForUsb = false;
            IsConfirming = false;
            IsBusy = true;
            IsInstalling = false;
            Percent = 0;
            IsWaitingForReconnect = false;

            // No button text is offered during the transfer.
            ConfirmButtonText = string.Empty;
            CloseButtonText = string.Empty;

            DialogTitle = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_InProgress");
            DialogMessage = InProgressMessage();
        }

        /// <summary>
        /// Shared by SetBusy and SetTransport, so the in-progress wording always follows the
        /// current transport.
        /// </summary>
        private string InProgressMessage()
        {
            return !IsUsb
                ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_InProgress_Ble")
                : LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_InProgress_Usb");
        }

        /// <summary>
        /// Can be called while an update is already running. The message is refreshed only in the
        /// transfer phase (busy, not installing, not reconnecting), so a late call does not
        /// overwrite the installing or reconnect text.
        /// </summary>
        public void SetTransport(HwVaultFirmwareUpdateTransport transport)
        {
            _transport = transport;
            IsBleTransportWarningVisible = transport == HwVaultFirmwareUpdateTransport.Ble;

            if (IsBusy && !IsInstalling && !IsWaitingForReconnect)
                DialogMessage = InProgressMessage();
        }

        public void ReportProgress(double percent)
        {
            // Out-of-range reports are pinned to the range: 120 becomes 100 and -5 becomes 0.
            // PercentText then rounds, so 24.6 is shown as "25" inside the localized percent
            // template.
            Percent = Math.Clamp(percent, 0, 100);
        }

        /// <summary>
        /// Leaves IsBusy untouched, so the busy state comes from an earlier SetBusy. IsInstalling
        /// hides the numeric label and makes the progress indeterminate. Percent is pinned at 100.
        /// </summary>
        public void SetInstalling()
        {
            IsInstalling = true;
            Percent = 100;
            DialogTitle = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_Installing");
            DialogMessage = IsUsb
                ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Installing_Usb")
                : LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Installing_Ble");
            IsBleTransportWarningVisible = false;
        }

        /// <summary>
        /// IsBusy stays true, which keeps IsCompleted false and the update icon visible. The title
        /// already reports success, with the running version when one is given, while the message
        /// says the key is reconnecting.
        /// </summary>
        public void SetWaitingForReconnect(string runningVersion)
        {
            IsConfirming = false;
            IsBusy = true;
            IsInstalling = false;
            IsWaitingForReconnect = true;
            IsError = false;
            Percent = 100;
            IsBleTransportWarningVisible = false;
            ConfirmButtonText = string.Empty;
            CloseButtonText = string.Empty;

            // A blank version gives the plain success title. Otherwise the version is formatted
            // into the versioned success template.
            DialogTitle = string.IsNullOrWhiteSpace(runningVersion)
                ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_Success")
                : Format(LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_Success_Version"), runningVersion);

            DialogMessage = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Reconnecting");
        }

        /// <summary>
        /// Clears IsBusy and IsError. With IsConfirming and IsWaitingForUsb also false, IsCompleted
        /// and IsSuccess both become true, while the title and message use the reconnect-failed
        /// texts and only a Close button is offered.
        /// </summary>
        public void SetReconnectTimedOut()
        {
            IsConfirming = false;
            IsBusy = false;
            IsInstalling = false;
            IsWaitingForReconnect = false;
            IsError = false;
            Percent = 100;

            DialogTitle = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_ReconnectFailed");
            DialogMessage = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_ReconnectFailed");
            ConfirmButtonText = string.Empty;
            CloseButtonText = LocalizationExtensions.Localize("Button_Close");
        }

        /// <summary>
        /// The switch sets only the title, message, IsError and, for success, Percent. The shared
        /// reset after it moves every outcome into the terminal state with a single Close button.
        /// </summary>
        public void SetResult(HwVaultFirmwareUpdateOutcome outcome, string runningVersion)
        {
            // Any outcome not listed falls to the generic failure texts. AlreadyUpToDate and
            // UsbKeyRequired also go through SetFailure, so they set IsError and end up shown
            // through IsFailure.
            switch (outcome)
            {
                case HwVaultFirmwareUpdateOutcome.Success:
                    DialogTitle = LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Title_Success");
                    DialogMessage = string.IsNullOrWhiteSpace(runningVersion)
                        ? LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Success_NoVersion")
                        : Format(LocalizationExtensions.Localize("HwVaultFirmwareUpdateDialog_Message_Success"), runningVersion);
                    // Percent is forced to 100 only on success. Failures keep the last reported
                    // value.
                    Percent = 100;
                    IsError = false;
                    break;
                case HwVaultFirmwareUpdateOutcome.DownloadFailed:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_DownloadFailed", "HwVaultFirmwareUpdateDialog_Message_DownloadFailed");
                    break;
                case HwVaultFirmwareUpdateOutcome.AlreadyUpToDate:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_AlreadyUpToDate", "HwVaultFirmwareUpdateDialog_Message_AlreadyUpToDate");
                    break;
                case HwVaultFirmwareUpdateOutcome.SwapRefused:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_SwapRefused", "HwVaultFirmwareUpdateDialog_Message_SwapRefused");
                    break;
                case HwVaultFirmwareUpdateOutcome.Stalled:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_Stalled", "HwVaultFirmwareUpdateDialog_Message_Stalled");
                    break;
                case HwVaultFirmwareUpdateOutcome.Offline:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_Offline", "HwVaultFirmwareUpdateDialog_Message_Offline");
                    break;
                case HwVaultFirmwareUpdateOutcome.Busy:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_Busy", "HwVaultFirmwareUpdateDialog_Message_Busy");
                    break;
                case HwVaultFirmwareUpdateOutcome.UsbKeyRequired:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_UsbRequired", "HwVaultFirmwareUpdateDialog_Message_UsbRequired_NoKey");
                    break;
                default:
                    SetFailure("HwVaultFirmwareUpdateDialog_Title_Failed", "HwVaultFirmwareUpdateDialog_Message_Failed");
                    break;
            }

            IsBleTransportWarningVisible = false;
            IsInstalling = false;
            IsWaitingForReconnect = false;
            IsWaitingForUsb = false;
            ConfirmButtonText = string.Empty;
            CloseButtonText = LocalizationExtensions.Localize("Button_Close");
            // IsConfirming and IsBusy are cleared last, so IsCompleted and the outcome flags
            // change only after the texts and IsError are already final.
            IsConfirming = false;
            IsBusy = false;
        }

        /// <summary>
        /// Sets IsError to true, which turns IsFailure on once SetResult has cleared the busy and
        /// confirming flags.
        /// </summary>
        private void SetFailure(string titleKey, string messageKey)
        {
            DialogTitle = LocalizationExtensions.Localize(titleKey);
            DialogMessage = LocalizationExtensions.Localize(messageKey);
            IsError = true;
        }

        private static string UsbWaitMessage(HwVaultFirmwareUpdateBlocker blocker)
        {
            // Any blocker value not listed here gets the no-key message.
            return blocker switch
            {
                HwVaultFirmwareUpdateBlocker.SeveralUsbKeys => "HwVaultFirmwareUpdateDialog_Message_UsbRequired_SeveralKeys",
                HwVaultFirmwareUpdateBlocker.OtherUsbKey => "HwVaultFirmwareUpdateDialog_Message_UsbRequired_OtherKey",
                HwVaultFirmwareUpdateBlocker.UnrecognizedUsbKey => "HwVaultFirmwareUpdateDialog_Message_UsbRequired_Unrecognized",
                _ => "HwVaultFirmwareUpdateDialog_Message_UsbRequired_NoKey",
            };
        }

        /// <summary>
        /// Uses the current UI culture for formatting. Only one argument is supplied, so a template
        /// referring to an index above 0 makes string.Format throw a FormatException.
        /// </summary>
        private static string Format(string template, string argument)
        {
            return string.Format(System.Globalization.CultureInfo.CurrentUICulture, template, argument);
        }
    }
}
