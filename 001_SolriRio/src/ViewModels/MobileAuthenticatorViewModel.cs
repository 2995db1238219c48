/*
 * Hands the page the collection that the monitor's ConfirmedAuthenticators returned at
 * construction, together with the service-connection message view model. It also keeps a computed
 * flag for the empty state up to date as that collection changes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SolriRio.Modules.MobileAuthenticatorsMonitor;
using SolriRio.ViewModels.Controls;
using SolriRio.ViewModels.Controls.MobileAuthenticator;

namespace SolriRio.ViewModels;

/// <summary>The mobile-authenticator page: this user's provisioned phones while the service is connected.</summary>
internal sealed partial class MobileAuthenticatorViewModel : ObservableObject
{
    public MobileAuthenticatorViewModel(ServiceRequiredMessageControlViewModel service, IMobileAuthenticatorsMonitor monitor)
    {
        Service = service ?? throw new ArgumentNullException(nameof(service));
        ConfirmedAuthenticators = (monitor ?? throw new ArgumentNullException(nameof(monitor))).ConfirmedAuthenticators;
        // A computed property raises no change notice on its own, so every add, remove or reset of
        // the collection re-raises IsConfirmedAuthenticatorsEmpty. Without this, the empty-state
        // view would stay as it was first bound.
        ConfirmedAuthenticators.CollectionChanged += (_, _) => OnPropertyChanged(nameof(IsConfirmedAuthenticatorsEmpty));
    }

    public ServiceRequiredMessageControlViewModel Service { get; }

    public ObservableCollection<ConfirmedAuthenticatorViewModel> ConfirmedAuthenticators { get; }

    public bool IsConfirmedAuthenticatorsEmpty => ConfirmedAuthenticators.Count == 0;
}
