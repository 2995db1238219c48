using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Meta.Lib.Modules.PubSub;
using Microsoft.UI.Xaml;
using SolriRio.Modules.Subroutines.Messages;

namespace SolriRio.ViewModels;

/// <summary>
/// The shell's commands: closing the main window only hides it, so the app keeps running until
/// Exit.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    private readonly IMetaPubSub _metaPubSub;

    public ShellViewModel(IMetaPubSub metaPubSub)
    {
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
    }

    [RelayCommand]
    private Task ShowMainWindow() => _metaPubSub.Publish(new ShowActivateMainWindowMessage());

    [RelayCommand]
    private void Exit() => Application.Current.Exit();
}
