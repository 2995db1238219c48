using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SolriRio.ViewModels.PasswordManager;

namespace SolriRio.Views.Dialogs;

/// <summary>
/// Adds or edits a password account; the owner initializes the view model, shows the dialog and,
/// when it closes with the primary button, saves what BuildSaveAccountRequest gives.
/// </summary>
public sealed partial class PasswordAccountDialog : ContentDialog, IPasswordAccountDialogAccessor
{
    public PasswordAccountDialogViewModel ViewModel { get; }

    public PasswordAccountDialog(PasswordAccountDialogViewModel viewModel)
    {
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();

        ViewModel.BindingRowFocusRequested += OnBindingRowFocusRequested;
        // While the dialog is open, coming back to the main window lists the windows opened meanwhile.
        Opened += (_, _) => App.MainWindow!.Activated += OnMainWindowActivated;
        Closed += (_, _) => App.MainWindow!.Activated -= OnMainWindowActivated;
    }

    private void OnMainWindowActivated(object sender, WindowActivatedEventArgs args)
    {
        if (args.WindowActivationState != WindowActivationState.Deactivated)
            ViewModel.OnMainWindowActivated();
    }

    private void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The dialog stays open while a field is in error.
        args.Cancel = !ViewModel.ValidateForSubmit();
    }

    private static int KindIndex(PasswordAccountKind kind) => (int)kind;

    private void SetKindIndex(int index)
    {
        if (index >= 0)
            ViewModel.SelectedAccountKind = (PasswordAccountKind)index;
    }

    private static Visibility Shown(string? text) => string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>A binding row's button has the row as its DataContext.</summary>
    private static PasswordAccountBindingRowViewModel Row(object sender)
        => (PasswordAccountBindingRowViewModel)((FrameworkElement)sender).DataContext;

    private void OnEditBindingClick(object sender, RoutedEventArgs e) => ViewModel.BeginEditBindingCommand.Execute(Row(sender));

    private void OnRemoveBindingClick(object sender, RoutedEventArgs e) => ViewModel.RemoveBindingCommand.Execute(Row(sender));

    private void OnSaveBindingClick(object sender, RoutedEventArgs e) => ViewModel.SaveEditBindingCommand.Execute(Row(sender));

    private void OnCancelBindingClick(object sender, RoutedEventArgs e) => ViewModel.CancelEditBindingCommand.Execute(Row(sender));

    /// <summary>Focuses the text box of the row put into editing, once its template is laid out.</summary>
    private void OnBindingRowFocusRequested(object? sender, PasswordAccountBindingRowViewModel row)
    {
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
        {
            if (BindingsList.ContainerFromItem(row) is DependencyObject container && FindTextBox(container) is { } box)
                box.Focus(FocusState.Programmatic);
        });
    }

    private static TextBox? FindTextBox(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if ((child as TextBox ?? FindTextBox(child)) is { } box)
                return box;
        }
        return null;
    }
}
