/*
 * Backs the dialog shown while a hardware vault wipe runs, holding localized title, message and
 * button text plus flags that bindings read to tell the phases apart. A caller constructs it,
 * calls Initialize with the reason, optionally calls BeginWipe when the administrator flow needs a
 * start click, and finally calls SetResult with the flow outcome. The phase comes from IsBusy,
 * IsAwaitingStart and IsError, and the derived IsCompleted, IsSuccess and IsFailure follow them.
 * Each text choice is a resource key passed to Localize, with some keys given a dongle variant.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Helpers;
using SolriRio.Modules.HwVaultWipe;

namespace SolriRio.ViewModels.Dialogs
{
    public sealed partial class HwVaultWipeDialogViewModel : ObservableObject
    {
        [ObservableProperty] public partial string DialogTitle { get; set; } = string.Empty;
        [ObservableProperty] public partial string DialogMessage { get; set; } = string.Empty;
        [ObservableProperty] public partial string CloseButtonText { get; set; } = string.Empty;
        [ObservableProperty] public partial string PrimaryButtonText { get; set; } = string.Empty;

        /// <summary>
        /// Starts true, so a new instance reads as in progress until Initialize or SetResult clears
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCompleted))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        public partial bool IsBusy { get; set; } = true;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCompleted))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        public partial bool IsAwaitingStart { get; set; } = false;

        /// <summary>
        /// Changing this notifies IsSuccess and IsFailure only, because IsCompleted does not read
        /// it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        public partial bool IsError { get; set; } = false;

        /// <summary>
        /// Before SetResult, either IsBusy or IsAwaitingStart is true, so this stays false.
        /// SetResult clears both, which makes exactly one of IsSuccess and IsFailure true.
        /// </summary>
        public bool IsCompleted => !IsBusy && !IsAwaitingStart;
        public bool IsSuccess => IsCompleted && !IsError;
        public bool IsFailure => IsCompleted && IsError;

        public HwVaultWipeReason Reason { get; private set; }
        public bool IsPairedThroughDongle { get; private set; }

        /// <summary>
        /// Sets the generic in-progress copy. Reasons that Initialize does not switch on keep this
        /// text.
        /// </summary>
        public HwVaultWipeDialogViewModel()
        {
            DialogTitle = "HwVaultWipeDialog_Title_InProgress".Localize();
            DialogMessage = "HwVaultWipeDialog_Message_PressButton".Localize();
        }

        /// <summary>
        /// Records the reason and dongle flag that SetResult and PairingCopy read later, so it must
        /// run before SetResult.
        /// </summary>
        public void Initialize(HwVaultWipeReason reason, bool pairedThroughDongle = false)
        {
            Reason = reason;
            IsPairedThroughDongle = pairedThroughDongle;

            switch (reason)
            {
                case HwVaultWipeReason.RequiredForBinding:
                    DialogTitle = "HwVaultWipeDialog_Title_InProgress_Binding".Localize();
                    DialogMessage = "HwVaultWipeDialog_Message_PressButton_Binding".Localize();
                    break;

                // Only this reason waits for the user: it shows Start and Cancel buttons and
                // leaves IsBusy false with IsAwaitingStart true until BeginWipe runs.
                case HwVaultWipeReason.RequestedByAdministrator:
                    DialogTitle = "HwVaultWipeDialog_Title_InProgress_Administrator".Localize();
                    DialogMessage = "HwVaultWipeDialog_Message_Request_Administrator".Localize();
                    PrimaryButtonText = "HwVaultWipeDialog_Button_Start".Localize();
                    CloseButtonText = "Button_Cancel".Localize();
                    IsBusy = false;
                    IsAwaitingStart = true;
                    break;
            }
        }

        public void BeginWipe()
        {
            // Does nothing unless the dialog is in the awaiting state set by the administrator
            // branch, so repeated or early calls leave the state unchanged.
            if (!IsAwaitingStart)
            {
                return;
            }

            DialogTitle = "HwVaultWipeDialog_Title_InProgress".Localize();
            DialogMessage = "HwVaultWipeDialog_Message_PressButton".Localize();
            // Clears both buttons while the wipe runs.
            PrimaryButtonText = string.Empty;
            CloseButtonText = string.Empty;
            IsAwaitingStart = false;
            IsBusy = true;
        }

        [ObservableProperty] public partial bool WindowsPairingLeftBehind { get; set; } = false;

        public void SetResult(HwVaultWipeFlowResult result, bool? windowsPairingRemoved = null)
        {
            // Is true only for a Wiped result whose windowsPairingRemoved is explicitly false. A
            // null value counts as nothing left behind.
            WindowsPairingLeftBehind = result == HwVaultWipeFlowResult.Wiped && windowsPairingRemoved == false;

            switch (result)
            {
                case HwVaultWipeFlowResult.Wiped:
                    // The binding reason gets its own success copy, and every other reason shares
                    // the generic one. Both can use the dongle variant.
                    if (Reason == HwVaultWipeReason.RequiredForBinding)
                    {
                        DialogTitle = "HwVaultWipeDialog_Title_Wiped_Binding".Localize();
                        DialogMessage = PairingCopy("HwVaultWipeDialog_Message_Wiped_Binding");
                        IsError = false;
                    }
                    else
                    {
                        DialogTitle = "HwVaultWipeDialog_Title_Wiped".Localize();
                        DialogMessage = PairingCopy("HwVaultWipeDialog_Message_Wiped");
                        IsError = false;
                    }
                    break;

                case HwVaultWipeFlowResult.NotConfirmed:
                    DialogTitle = "HwVaultWipeDialog_Title_NotConfirmed".Localize();
                    // The administrator reason gets its own not-confirmed text without a dongle
                    // variant.
                    DialogMessage = Reason == HwVaultWipeReason.RequestedByAdministrator
                        ? "HwVaultWipeDialog_Message_NotConfirmed_Administrator".Localize()
                        : "HwVaultWipeDialog_Message_NotConfirmed".Localize();
                    IsError = true;
                    break;

                case HwVaultWipeFlowResult.Indeterminate:
                    DialogTitle = "HwVaultWipeDialog_Title_Indeterminate".Localize();
                    DialogMessage = PairingCopy("HwVaultWipeDialog_Message_Indeterminate");
                    IsError = true;
                    break;

                // Any result other than the three named ones falls here and is shown as a failure.
                default:
                    DialogTitle = "HwVaultWipeDialog_Title_Failed".Localize();
                    DialogMessage = "HwVaultWipeDialog_Message_Failed".Localize();
                    IsError = true;
                    break;
            }

            // Runs after the switch so the note is appended to whichever message was chosen,
            // joined by a space. In practice this happens only on the Wiped path.
            if (WindowsPairingLeftBehind)
            {
                DialogMessage += " " + PairingCopy("HwVaultWipeDialog_Message_PairingLeftBehind");
            }

            CloseButtonText = "Button_Close".Localize();
            PrimaryButtonText = string.Empty;
            // Clearing both flags last marks the dialog completed, from either the busy state or
            // the awaiting state.
            IsAwaitingStart = false;
            IsBusy = false;
        }

        // Dongle devices explain Windows-pairing behavior in the dialog.
        private string PairingCopy(string resourceKey)
            => (IsPairedThroughDongle ? resourceKey + "_Dongle" : resourceKey).Localize();
    }
}
