using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Helpers;

namespace SolriRio.ViewModels.Dialogs
{
    /// <summary>
    /// View-model for the HW-vault PIN dialog: the rows and texts of each mode, the typed PINs and
    /// their validation on the primary button.
    /// </summary>
    public sealed partial class HwVaultPinDialogViewModel : ObservableObject
    {
        private string _currentPin = string.Empty;
        private string _newPin = string.Empty;
        private string _confirmPin = string.Empty;

        [ObservableProperty] public partial string DialogTitle { get; set; } = string.Empty;
        [ObservableProperty] public partial string DialogSubtitle { get; set; } = string.Empty;
        [ObservableProperty] public partial string PrimaryButtonText { get; set; } = string.Empty;
        [ObservableProperty] public partial string CloseButtonText { get; set; } = string.Empty;

        [ObservableProperty] public partial bool ShowCurrentPinRow { get; set; }
        [ObservableProperty] public partial bool ShowNewPinRow { get; set; } = true;
        [ObservableProperty] public partial bool ShowConfirmPinRow { get; set; }

        [ObservableProperty] public partial string CurrentPinLabel { get; set; } = string.Empty;
        [ObservableProperty] public partial string CurrentPinPlaceholder { get; set; } = string.Empty;
        [ObservableProperty] public partial string NewPinLabel { get; set; } = string.Empty;
        [ObservableProperty] public partial string NewPinPlaceholder { get; set; } = string.Empty;
        [ObservableProperty] public partial string ConfirmPinLabel { get; set; } = string.Empty;
        [ObservableProperty] public partial string ConfirmPinPlaceholder { get; set; } = string.Empty;

        /// <summary>
        /// The validation message or the message of a rejected attempt; empty when there is none.
        /// </summary>
        [ObservableProperty] public partial string ValidationError { get; set; } = string.Empty;

        /// <summary>True while an entry is being checked; the inputs and the primary button are disabled.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotBusy))]
        public partial bool IsBusy { get; set; }

        public bool IsNotBusy => !IsBusy;

        public HwVaultPinDialogMode Mode { get; private set; }

        public int MinimumPinLength { get; private set; } = 4;

        /// <summary>Asks the view to empty its PIN boxes.</summary>
        public event EventHandler? ClearInputRequested;

        /// <summary>Asks the view to focus the first PIN box shown.</summary>
        public event EventHandler? FocusFirstFieldRequested;

        public HwVaultPinDialogViewModel()
        {
            Initialize(HwVaultPinDialogMode.EnterOnly, MinimumPinLength);
        }

        /// <summary>
        /// Sets the rows and texts of the mode. The single field of the enter mode is the PIN row
        /// (NewPin); the current-PIN row is shown only in the modes that change an existing PIN
        /// with it.
        /// </summary>
        public void Initialize(HwVaultPinDialogMode mode, int minimumPinLength)
        {
            Mode = mode;
            MinimumPinLength = minimumPinLength;
            _currentPin = string.Empty;
            _newPin = string.Empty;
            _confirmPin = string.Empty;
            ValidationError = string.Empty;

            ShowCurrentPinRow = mode is HwVaultPinDialogMode.OldAndNewWithConfirm or HwVaultPinDialogMode.ChangeRequiredWithCurrent;
            ShowNewPinRow = true;
            ShowConfirmPinRow = mode != HwVaultPinDialogMode.EnterOnly;

            // Title and subtitle keys end with the mode's name; the subtitle may show the minimum length.
            DialogTitle = ("HwVaultPinDialog_Title_" + mode).Localize();
            DialogSubtitle = Format(("HwVaultPinDialog_Subtitle_" + mode).Localize(), minimumPinLength);

            CurrentPinLabel = "HwVaultPinDialog_Label_CurrentPin".Localize();
            CurrentPinPlaceholder = "HwVaultPinDialog_Placeholder_CurrentPin".Localize();
            NewPinLabel = (mode == HwVaultPinDialogMode.EnterOnly ? "HwVaultPinDialog_Label_Pin" : "HwVaultPinDialog_Label_NewPin").Localize();
            NewPinPlaceholder = Format("HwVaultPinDialog_Placeholder_NewPin".Localize(), minimumPinLength);
            ConfirmPinLabel = "HwVaultPinDialog_Label_ConfirmPin".Localize();
            ConfirmPinPlaceholder = "HwVaultPinDialog_Placeholder_ConfirmPin".Localize();

            PrimaryButtonText = "HwVaultPinDialog_Button_Ok".Localize();
            CloseButtonText = "Button_Cancel".Localize();
        }

        /// <summary>
        /// Moves the open dialog to another mode (a PIN accepted by a key that demands a new one):
        /// the typed PINs and any message are dropped and the first field takes the focus.
        /// </summary>
        public void SwitchMode(HwVaultPinDialogMode mode, int minimumPinLength)
        {
            Initialize(mode, minimumPinLength);
            ClearInputRequested?.Invoke(this, EventArgs.Empty);
            FocusFirstFieldRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shows why the entry was rejected and lets the user type again from empty fields.
        /// </summary>
        public void ShowError(string message)
        {
            _currentPin = string.Empty;
            _newPin = string.Empty;
            _confirmPin = string.Empty;
            ValidationError = message ?? string.Empty;
            ClearInputRequested?.Invoke(this, EventArgs.Empty);
            FocusFirstFieldRequested?.Invoke(this, EventArgs.Empty);
        }

        public void SetCurrentPin(string pin) => _currentPin = pin ?? string.Empty;

        public void SetNewPin(string pin) => _newPin = pin ?? string.Empty;

        public void SetConfirmPin(string pin) => _confirmPin = pin ?? string.Empty;

        /// <summary>
        /// Validates the typed PINs of the mode: the current PIN, where shown, must not be empty; the
        /// PIN must have at least MinimumPinLength characters; the confirmation, where shown, must
        /// equal it. On failure ValidationError tells why and the outputs are empty.
        /// </summary>
        public bool TryGetResultOnPrimaryClick(out string pin, out string? currentPin, out string? confirmPin)
        {
            pin = string.Empty;
            currentPin = null;
            confirmPin = null;

            if (ShowCurrentPinRow && _currentPin.Length == 0)
            {
                ValidationError = "HwVaultPinDialog_Validation_CurrentPinRequired".Localize();
                return false;
            }

            if (_newPin.Length < MinimumPinLength)
            {
                ValidationError = Format("HwVaultPinDialog_Validation_MinLength".Localize(), MinimumPinLength);
                return false;
            }

            if (ShowConfirmPinRow && !string.Equals(_newPin, _confirmPin, StringComparison.Ordinal))
            {
                ValidationError = "HwVaultPinDialog_Validation_Mismatch".Localize();
                return false;
            }

            ValidationError = string.Empty;
            pin = _newPin;
            currentPin = ShowCurrentPinRow ? _currentPin : null;
            confirmPin = ShowConfirmPinRow ? _confirmPin : null;
            return true;
        }

        private static string Format(string template, int argument)
            => string.Format(CultureInfo.CurrentCulture, template, argument);
    }
}
