/*
 * Shows a dialog that cancels any close while its view model is busy, except a close started by
 * ForceHide.
 */
using SolriRio.ViewModels.Dialogs;
using Microsoft.UI.Xaml.Controls;
using System;

namespace SolriRio.Views.Dialogs;

public sealed partial class HwVaultWipeDialog : ContentDialog
{
    public HwVaultWipeDialogViewModel ViewModel { get; }

    private bool _forcedClose = false;

    public HwVaultWipeDialog(HwVaultWipeDialogViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();

        Closing += OnClosing;
    }

    public void ForceHide()
    {
        // Set before Hide so OnClosing lets this close through even while busy; nothing resets it,
        // so later closes pass too.
        _forcedClose = true;
        Hide();
    }

    private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        if (ViewModel.IsBusy && !_forcedClose)
        {
            // Block the user from closing the window during a wipe operation.
            args.Cancel = true;
        }
    }
}
