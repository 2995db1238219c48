/*
 * Keeps an observable list of this user's confirmed phone authenticators in step with the service.
 * The constructor subscribes to pair-change and connection messages and starts a first refresh.
 * Each refresh asks the service for the current Windows user's pairs and rebuilds the whole list
 * on the UI dispatcher. A disconnect empties the list, and a failed request leaves it unchanged
 * until the next connection or change message triggers another refresh.
 */
using System.Collections.ObjectModel;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using SolriRio.Common.PubSubMessages.VscAuth;
using SolriRio.Common.Utils;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.ServiceProxy.Messages;
using SolriRio.ViewModels.Controls.MobileAuthenticator;

namespace SolriRio.Modules.MobileAuthenticatorsMonitor;

/// <summary>
/// Keeps the list of this user's provisioned phones: asked of the service on each connection and
/// each time the service reports the pairs changed.
/// </summary>
internal sealed class MobileAuthenticatorsMonitor : IMobileAuthenticatorsMonitor
{
    /// <summary>
    /// The longest each pairs request waits for its reply; a request that fails, including one that
    /// times out, lands in RefreshAsync's catch and changes nothing.
    /// </summary>
    private const int ResponseTimeoutMs = 10_000;

    private readonly IPubSubPipeClient _pipeClient;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly ILogger<MobileAuthenticatorsMonitor> _logger;

    public MobileAuthenticatorsMonitor(IPubSubPipeClient pipeClient, IUiDispatcher uiDispatcher, ILogger<MobileAuthenticatorsMonitor> logger)
    {
        _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _ = _pipeClient.TrySubscribeOnServer<ProvisionedPairsChangedMessage>();
        _pipeClient.MetaPubSub.Subscribe(MetaPubSubUtils.GetSafeAsyncHandler<ProvisionedPairsChangedMessage>(_ => RefreshAsync(), _logger));
        _pipeClient.MetaPubSub.Subscribe(MetaPubSubUtils.GetSafeAsyncHandler<ConnectionServiceChangedMessage>(OnConnectionChangedAsync, _logger));
        _ = RefreshAsync();
    }

    public ObservableCollection<ConfirmedAuthenticatorViewModel> ConfirmedAuthenticators { get; } = new();

    private Task OnConnectionChangedAsync(ConnectionServiceChangedMessage message)
    {
        if (message.IsConnected)
            return RefreshAsync();

        // On disconnect the list is emptied rather than kept, so phones from the old connection
        // are not shown; the next connected message refills it.
        _uiDispatcher.Run(ConfirmedAuthenticators.Clear);
        return Task.CompletedTask;
    }

    private async Task RefreshAsync()
    {
        GetProvisionedPairsMessageReply reply;
        try
        {
            reply = await _pipeClient.ProcessOnServer<GetProvisionedPairsMessage, GetProvisionedPairsMessageReply>(
                new GetProvisionedPairsMessage(Environment.UserName, Environment.UserDomainName), ResponseTimeoutMs);
        }
        catch (Exception ex)
        {
            // Not connected yet: the connection message asks again.
            _logger.LogDebug(ex, "Provisioned pairs not read");
            return;
        }

        // The last view model is flagged, e.g. three pairs give items[2].IsLastItem = true; an
        // empty reply flags none and leaves the collection empty.
        var items = reply.ProvisionedPairs.Select(p => new ConfirmedAuthenticatorViewModel(p, _pipeClient)).ToList();
        if (items.Count > 0)
            items[^1].IsLastItem = true;

        // Items are built on the calling thread, but the collection itself is only cleared and
        // refilled inside the dispatched action.
        _uiDispatcher.Run(() =>
        {
            ConfirmedAuthenticators.Clear();
            foreach (var item in items)
                ConfirmedAuthenticators.Add(item);
        });
    }
}
