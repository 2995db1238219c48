using System.Globalization;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using SolriRio.Common.PubSubMessages;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.PubSubMessages.RangingDongle;
using SolriRio.Common.PubSubMessages.ServiceProperties;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.ServiceProxy.Messages;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// The desktop's connection to the service over the "SolriRioServicePipe" pipe. The pipe client keeps
/// reconnecting; on each connection this publishes <see cref="ConnectionServiceChangedMessage"/> on the
/// desktop's own bus and logs in with the UI language, and the service answers with its state. The vault
/// catalog the service publishes is fed into <see cref="IHwVaultRegistry"/>.
/// </summary>
public sealed class ValvavanServiceChannel : IValvavanServiceChannel
{
    private readonly PubSubPipeClient _pipeClient;
    private readonly IHwVaultRegistry _registry;
    private readonly ILogger<ValvavanServiceChannel> _logger;
    private readonly object _sync = new();
    private TaskCompletionSource _catalogReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _started;

    public ValvavanServiceChannel(PubSubPipeClient pipeClient, IHwVaultRegistry registry, ILogger<ValvavanServiceChannel> logger)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool IsPipeConnected => _pipeClient.IsConnected;

    /// <summary>True once the service has sent its vault list on the current connection.</summary>
    public bool IsHwVaultCatalogReady
    {
        get { lock (_sync) return _catalogReady.Task.IsCompleted; }
    }

    /// <summary>
    /// Starts the connect loop on the first call and waits for a connection; the loop goes on after a
    /// cancelled wait and after every loss.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        bool start;
        lock (_sync)
        {
            start = !_started;
            _started = true;
        }

        if (start)
        {
            var bus = _pipeClient.MetaPubSub;
            bus.Subscribe(MetaPubSubUtils.GetSafeHandler<HwVaultDevicesCollectionChangedMessage>(OnDevicesCollectionChanged, _logger));
            bus.Subscribe(MetaPubSubUtils.GetSafeHandler<HwVaultDeviceConnectionStateChangedMessage>(OnDeviceConnectionStateChanged, _logger));
            _pipeClient.ConnectionStateChanged += OnConnectionStateChanged;

            // Not connected yet, so these only note the types; the pipe client subscribes them on the
            // server on every connection, before it reports the connection.
            await SubscribeOnServerAsync();
        }

        await _pipeClient.ConnectToServer().WaitAsync(cancellationToken);
    }

    public Task WaitForHwVaultCatalogReadyAsync(CancellationToken cancellationToken = default)
    {
        lock (_sync)
            return _catalogReady.Task.WaitAsync(cancellationToken);
    }

    public void NotifyFirstCatalogSnapshotReceived(IReadOnlyList<HwVaultDeviceDto> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        lock (_sync)
        {
            if (_catalogReady.Task.IsCompleted)
                return;
            _catalogReady.TrySetResult();
        }

        _logger.LogInformation("HW vault catalog ready with {Count} device(s).", devices.Count);
    }

    public void ResetCatalogReadiness()
    {
        lock (_sync)
        {
            if (_catalogReady.Task.IsCompleted)
                _catalogReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>The service messages the desktop's flows and lists subscribe to on their local bus.</summary>
    private async Task SubscribeOnServerAsync()
    {
        await _pipeClient.TrySubscribeOnServer<HwVaultDevicesCollectionChangedMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultDeviceConnectionStateChangedMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultBatteryChangedMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultBindingButtonPromptMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultBindingRetryOfferMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultBindingResultMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultBindingResetRequiredMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultServerWipeRequestedMessage>();
        await _pipeClient.TrySubscribeOnServer<HwVaultServerWipeFinishedMessage>();
        await _pipeClient.TrySubscribeOnServer<RangingDongleCandidatesChangedMessage>();
        await _pipeClient.TrySubscribeOnServer<RangingDonglePairProgressMessage>();
        await _pipeClient.TrySubscribeOnServer<SessionStateChangedMessage>();
    }

    /// <summary>The event needs void, so the work is awaited inside an async void handler.</summary>
    private async void OnConnectionStateChanged(object? sender, bool isConnected)
    {
        _logger.LogInformation("Service pipe {State}.", isConnected ? "connected" : "disconnected");

        // A new connection brings a new catalog; until it arrives, the one held is not the service's.
        if (!isConnected)
            ResetCatalogReadiness();

        await _pipeClient.MetaPubSub.SafePublish(new ConnectionServiceChangedMessage(isConnected), _logger);

        if (isConnected)
            await _pipeClient.SafePublishOnServer(new LoginClientRequestMessage(CultureInfo.CurrentUICulture.Name), _logger);
    }

    private Task OnDevicesCollectionChanged(HwVaultDevicesCollectionChangedMessage message)
    {
        _registry.ApplyFullSnapshot(message.Devices);
        NotifyFirstCatalogSnapshotReceived(message.Devices);
        return Task.CompletedTask;
    }

    private Task OnDeviceConnectionStateChanged(HwVaultDeviceConnectionStateChangedMessage message)
    {
        _registry.Upsert(message.Device);
        return Task.CompletedTask;
    }
}
