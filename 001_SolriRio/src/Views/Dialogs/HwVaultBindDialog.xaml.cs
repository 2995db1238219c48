using SolriRio.ViewModels.Dialogs;
using Microsoft.UI.Xaml.Controls;
using System;

namespace SolriRio.Views.Dialogs;

public sealed partial class HwVaultBindDialog : ContentDialog
{
    public HwVaultBindDialogViewModel ViewModel { get; }

    private bool _forcedClose = false;

    /// <summary>Raised when the user accepts a retry offer with Try again.</summary>
    public event EventHandler? RetryRequested;

    public HwVaultBindDialog(HwVaultBindDialogViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();

        Closing += OnClosing;
        PrimaryButtonClick += OnPrimaryButtonClick;
    }

    public void ForceHide()
    {
        // Set before Hide so OnClosing lets this close through even while the vault waits for its button.
        _forcedClose = true;
        Hide();
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // Try again keeps the dialog open for the next attempt.
        args.Cancel = true;

        if (ViewModel.BeginRetry())
            RetryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args)
    {
        // The service ends every attempt with a result; until then the dialog stays up.
        if (ViewModel.IsBusy && !_forcedClose)
        {
            args.Cancel = true;
        }
    }
}
