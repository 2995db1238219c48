/*
 * Holds the server address and update-check flag as the service last announced them, raising
 * property-changed notifications through SetProperty. InitializeAsync subscribes on the server
 * first, then attaches the local handler. Until the first message arrives, the values stay at an
 * empty string and false.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.Utils;

namespace SolriRio.Modules.ServiceSettingsObserver;

/// <summary>
/// The service's settings as it last announced them (ServiceSettingsChangedMessage: on each login of
/// this client and on each change).
/// </summary>
internal sealed class ServiceSettingsObserver : ObservableObject, IServiceSettingsObserver
{
    private readonly IPubSubPipeClient _pipeClient;
    private readonly ILogger<ServiceSettingsObserver> _logger;
    private string _serverAddress = string.Empty;
    private bool _automaticallyCheckForUpdates;

    public ServiceSettingsObserver(IPubSubPipeClient pipeClient, ILogger<ServiceSettingsObserver> logger)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string ServerAddress
    {
        get => _serverAddress;
        private set => SetProperty(ref _serverAddress, value);
    }

    public bool AutomaticallyCheckForUpdates
    {
        get => _automaticallyCheckForUpdates;
        private set => SetProperty(ref _automaticallyCheckForUpdates, value);
    }

    public async Task InitializeAsync()
    {
        await _pipeClient.TrySubscribeOnServer<ServiceSettingsChangedMessage>();
        _pipeClient.MetaPubSub.Subscribe<ServiceSettingsChangedMessage>(
            MetaPubSubUtils.GetSafeHandler<ServiceSettingsChangedMessage>(OnServiceSettingsChanged, _logger));
    }

    /// <summary>
    /// Property changes are raised on whichever thread runs this handler; no dispatch to the UI
    /// thread is made here.
    /// </summary>
    private Task OnServiceSettingsChanged(ServiceSettingsChangedMessage message)
    {
        // A null address becomes an empty string, so ServerAddress never returns null; SetProperty
        // raises a change only when the value differs.
        ServerAddress = message.ServerAddress ?? string.Empty;
        AutomaticallyCheckForUpdates = message.AutomaticallyCheckForUpdates;
        return Task.CompletedTask;
    }
}
