namespace SolriRio.Views.Dialogs
{
    public sealed partial class HwVaultPinDialog : global::Microsoft.UI.Xaml.Controls.ContentDialog
    {
        public global::SolriRio.ViewModels.Dialogs.HwVaultPinDialogViewModel ViewModel
        {
            get;
        }

        public HwVaultPinDialog(global::SolriRio.ViewModels.Dialogs.HwVaultPinDialogViewModel viewModel)
        {
            ViewModel = viewModel ?? throw new global::System.ArgumentNullException(nameof(viewModel));

            InitializeComponent();

            ViewModel.ClearInputRequested += OnClearInputRequested;
            ViewModel.FocusFirstFieldRequested += OnFocusFirstFieldRequested;
        }

        private void OnFocusFirstFieldRequested(object sender, global::System.EventArgs e)
        {
            _ = DispatcherQueue.TryEnqueue(global::Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
            {
                var target = ViewModel.ShowCurrentPinRow ? CurrentPinBox : NewPinBox;
                target?.Focus(global::Microsoft.UI.Xaml.FocusState.Programmatic);
            });
        }

        private void OnClearInputRequested(object sender, global::System.EventArgs e)
        {
            if (CurrentPinBox != null) CurrentPinBox.Password = string.Empty;
            if (NewPinBox != null) NewPinBox.Password = string.Empty;
            if (ConfirmPinBox != null) ConfirmPinBox.Password = string.Empty;
        }

        private void CurrentPinBox_OnPasswordChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.PasswordBox pb)
                ViewModel.SetCurrentPin(pb.Password);
        }

        private void NewPinBox_OnPasswordChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.PasswordBox pb)
                ViewModel.SetNewPin(pb.Password);
        }

        private void ConfirmPinBox_OnPasswordChanged(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is global::Microsoft.UI.Xaml.Controls.PasswordBox pb)
                ViewModel.SetConfirmPin(pb.Password);
        }

        private void OnPrimaryButtonClick(global::Microsoft.UI.Xaml.Controls.ContentDialog sender, global::Microsoft.UI.Xaml.Controls.ContentDialogButtonClickEventArgs args)
        {
            args.Cancel = !ViewModel.TryGetResultOnPrimaryClick(out _, out _, out _);
        }
    }
}
