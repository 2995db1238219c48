/*
 * Hosts a firmware-update dialog whose primary button never closes it; each click becomes a retry
 * or confirm event for the owner, and closing is refused while the view model is busy unless
 * ForceHide is used.
 */
using SolriRio.Helpers;
using SolriRio.ViewModels.Dialogs;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace SolriRio.Views.Dialogs
{
    public sealed partial class HwVaultFirmwareUpdateDialog : ContentDialog
    {
        public HwVaultFirmwareUpdateDialogViewModel ViewModel { get; }

        /// <summary>
        /// Set only by ForceHide, so OnClosing lets a close through even while busy.
        /// </summary>
        private bool _forcedClose;

        public event EventHandler? ConfirmRequested;
        public event EventHandler? RetryRequested;

        public HwVaultFirmwareUpdateDialog(HwVaultFirmwareUpdateDialogViewModel viewModel)
        {
            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            InitializeComponent();
            BleWarningText.Text = "HwVaultFirmwareUpdateDialog_BleWarning".Localize();

            Closing += OnClosing;
            PrimaryButtonClick += OnPrimaryButtonClick;
        }

        private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // Keeps the dialog open on every primary click; the owner closes it later through
            // ForceHide.
            args.Cancel = true;

            if (ViewModel.IsWaitingForUsb)
            {
                RetryRequested?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Marked busy before raising the event, so closing is already refused while handlers
            // run.
            ViewModel.SetBusy();
            ConfirmRequested?.Invoke(this, EventArgs.Empty);
        }

        public void ForceHide()
        {
            _forcedClose = true;
            Hide();
        }

        private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (ViewModel.IsBusy && !_forcedClose)
            {
                args.Cancel = true;
            }
        }
    }
}
