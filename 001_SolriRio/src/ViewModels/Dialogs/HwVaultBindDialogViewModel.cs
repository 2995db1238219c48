using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Helpers;

namespace SolriRio.ViewModels.Dialogs
{
    /// <summary>
    /// View-model for the bind dialog: asks for the button press on the vault while the service
    /// binds it, then shows the outcome, with a Try again button while the service offers a retry.
    /// </summary>
    public sealed partial class HwVaultBindDialogViewModel : ObservableObject
    {
        [ObservableProperty] public partial string DialogTitle { get; set; } = string.Empty;
        [ObservableProperty] public partial string DialogMessage { get; set; } = string.Empty;
        [ObservableProperty] public partial string CloseButtonText { get; set; } = string.Empty;
        [ObservableProperty] public partial string PrimaryButtonText { get; set; } = string.Empty;

        /// <summary>
        /// Starts true: the dialog opens while the vault waits for its button.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsCompleted))]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        public partial bool IsBusy { get; set; } = true;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSuccess))]
        [NotifyPropertyChangedFor(nameof(IsFailure))]
        public partial bool IsError { get; set; } = false;

        /// <summary>True while the service waits for the user's answer to a retry offer.</summary>
        [ObservableProperty] public partial bool IsRetryOffered { get; set; } = false;

        public bool IsCompleted => !IsBusy;
        public bool IsSuccess => IsCompleted && !IsError;
        public bool IsFailure => IsCompleted && IsError;

        public HwVaultBindDialogViewModel()
        {
            ShowPrompt();
        }

        /// <summary>
        /// Shows the outcome of an attempt. With a retry offered the dialog asks whether to try
        /// again (Try again / Cancel); otherwise the outcome is final and only Close is left.
        /// </summary>
        public void SetResult(HwVaultBindingOutcome outcome, bool isRetryOffered)
        {
            switch (outcome)
            {
                case HwVaultBindingOutcome.Bound:
                    DialogTitle = "HwVaultBindDialog_Title_Bound".Localize();
                    DialogMessage = "HwVaultBindDialog_Message_Bound".Localize();
                    IsError = false;
                    break;

                case HwVaultBindingOutcome.NotConfirmed:
                    DialogTitle = "HwVaultBindDialog_Title_NotConfirmed".Localize();
                    DialogMessage = (isRetryOffered
                        ? "HwVaultBindDialog_Message_NotConfirmed_Retry"
                        : "HwVaultBindDialog_Message_NotConfirmed").Localize();
                    IsError = true;
                    break;

                default:
                    DialogTitle = "HwVaultBindDialog_Title_Failed".Localize();
                    DialogMessage = "HwVaultBindDialog_Message_Failed".Localize();
                    IsError = true;
                    break;
            }

            PrimaryButtonText = isRetryOffered ? "HwVaultBindDialog_Button_TryAgain".Localize() : string.Empty;
            CloseButtonText = (isRetryOffered ? "Button_Cancel" : "Button_Close").Localize();
            IsRetryOffered = isRetryOffered;
            IsBusy = false;
        }

        /// <summary>
        /// The user accepted the retry offer: back to the button prompt for the next attempt.
        /// Does nothing unless a retry is offered.
        /// </summary>
        public bool BeginRetry()
        {
            if (!IsRetryOffered)
                return false;

            ShowPrompt();
            return true;
        }

        private void ShowPrompt()
        {
            DialogTitle = "HwVaultBindDialog_Title_PressButton".Localize();
            DialogMessage = "HwVaultBindDialog_Message_PressButton".Localize();
            PrimaryButtonText = string.Empty;
            CloseButtonText = string.Empty;
            IsRetryOffered = false;
            IsError = false;
            IsBusy = true;
        }
    }
}
