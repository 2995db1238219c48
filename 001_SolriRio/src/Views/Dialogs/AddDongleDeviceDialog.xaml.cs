/*
 * Dialog that takes a required view model through its constructor and keeps it in a read-only
 * property.
 */
#nullable enable

using System;
using SolriRio.ViewModels.Dialogs;
using Microsoft.UI.Xaml.Controls;

namespace SolriRio.Views.Dialogs;

public sealed partial class AddDongleDeviceDialog : ContentDialog
{
    public AddDongleDeviceDialogViewModel ViewModel { get; }

    public AddDongleDeviceDialog(AddDongleDeviceDialogViewModel viewModel)
    {
        // Set before InitializeComponent, so the property is already filled while the markup
        // loads.
        ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        InitializeComponent();
    }
}
