/*
 * Exposes confirmed mobile authenticators as an ObservableCollection, so bound views update when
 * items are added or removed.
 */
using SolriRio.ViewModels.Controls.MobileAuthenticator;
using System.Collections.ObjectModel;

namespace SolriRio.Modules.MobileAuthenticatorsMonitor;

internal interface IMobileAuthenticatorsMonitor
{
    ObservableCollection<ConfirmedAuthenticatorViewModel> ConfirmedAuthenticators { get; }
}
