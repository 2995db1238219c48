/*
 * Exposes service settings as properties that report changes through INotifyPropertyChanged, and
 * has an asynchronous initialization step.
 */
using System.ComponentModel;

namespace SolriRio.Modules.ServiceSettingsObserver;

internal interface IServiceSettingsObserver : INotifyPropertyChanged
{
    string ServerAddress { get; }

    bool AutomaticallyCheckForUpdates { get; }

    Task InitializeAsync();
}
