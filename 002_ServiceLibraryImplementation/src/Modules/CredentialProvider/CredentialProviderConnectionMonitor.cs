/*
 * Tracks which credential provider clients are connected by subscribing to connect and disconnect
 * messages over pub/sub. Client ids are kept in a case-insensitive concurrent set. The connected
 * flag is true while the set holds any id. The state-changed event fires only on edges: true when
 * the first id arrives, and false when a removal leaves the set empty. Subscriptions are made in
 * the constructor, so messages are handled as soon as the monitor is built.
 */
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider.Messages;
using System.Collections.Concurrent;
using SolriRio.Common.Utils;

namespace ServiceLibrary.Implementation.Modules.CredentialProvider;

/// <summary>
/// Monitors Credential Provider connectivity via Meta.PubSub IPC and exposes state
/// through ICredentialProviderConnectionMonitor interface
/// </summary>
internal sealed class CredentialProviderConnectionMonitor : ICredentialProviderConnectionMonitor
{
    private readonly IMetaPubSub _metaPubSub;
    private readonly ILogger<CredentialProviderConnectionMonitor> _logger;
    /// <summary>
    /// The byte value is unused; the dictionary serves as a concurrent set. Ids that differ only in
    /// case count as one client.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _connectedClientIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The lock makes the emptiness check and the add or remove a single step, so two racing
    /// connects cannot both see an empty set, and two racing disconnects cannot both miss the last
    /// removal.
    /// </summary>
    private readonly object _sync = new();

    public bool IsCredentialProviderConnected => !_connectedClientIds.IsEmpty;

    public event EventHandler<bool>? CredentialProviderStateChanged;

    public CredentialProviderConnectionMonitor(
        IMetaPubSub metaPubSub,
        ILogger<CredentialProviderConnectionMonitor> logger)
    {
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _metaPubSub.Subscribe<CredentialProvider_ConnectedMessage>(
            MetaPubSubUtils.GetSafeAsyncHandler<CredentialProvider_ConnectedMessage>(OnConnected, _logger));

        _metaPubSub.Subscribe<CredentialProvider_DisconnectedMessage>(
            MetaPubSubUtils.GetSafeAsyncHandler<CredentialProvider_DisconnectedMessage>(OnDisconnected, _logger));
    }

    private Task OnConnected(CredentialProvider_ConnectedMessage msg)
    {
        bool wasEmpty;
        lock(_sync)
        {
            wasEmpty = _connectedClientIds.IsEmpty;
            // A repeated connect for a known id leaves the set unchanged and, since the set is not
            // empty, raises nothing.
            _connectedClientIds.TryAdd(msg.ClientId, 0);
        }

        // The event is raised after the lock is released, so subscribers never run while it is
        // held.
        if (wasEmpty)
            CredentialProviderStateChanged?.Invoke(this, true);

        _logger.LogInformation("Credential Provider connected, ClientId: {ClientId}", msg.ClientId);
        return Task.CompletedTask;
    }

    private Task OnDisconnected(CredentialProvider_DisconnectedMessage msg)
    {
        bool nowEmpty;
        lock(_sync)
        {
            // An unknown id removes nothing and raises no event; false fires only when an actual
            // removal leaves the set empty.
            nowEmpty = _connectedClientIds.TryRemove(msg.ClientId, out _) && _connectedClientIds.IsEmpty;
        }

        if (nowEmpty)
            CredentialProviderStateChanged?.Invoke(this, false);

        _logger.LogInformation("Credential Provider disconnected, ClientId: {ClientId}", msg.ClientId);
        return Task.CompletedTask;
    }
}
