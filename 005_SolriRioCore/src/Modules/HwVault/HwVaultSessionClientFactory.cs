/*
 * Keeps one session client per vault id in a concurrent cache that ignores case and follows the
 * registry. Each SnapshotChanged runs a synchronous resync that drops clients whose ids are gone
 * and creates clients for new ids. Existing clients are reused, so a caller keeps the same
 * instance across snapshots for as long as its vault stays listed.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// Factory cache manufacturing and caching <see cref="HwVaultSessionClient"/> objects keyed by HwVaultID.
/// Entries are added and pruned whenever the registry snapshot changes.
/// </summary>
public sealed class HwVaultSessionClientFactory : IHwVaultSessionClientFactory
{
    private readonly ConcurrentDictionary<string, HwVaultSessionClient> _clients = new(StringComparer.OrdinalIgnoreCase);
    private readonly HwVaultIpcRpcPendingOperations _pendingOps;
    private readonly IHwVaultRegistry _registry;

    public HwVaultSessionClientFactory(HwVaultIpcRpcPendingOperations pendingOps, IHwVaultRegistry registry)
    {
        _pendingOps = pendingOps ?? throw new ArgumentNullException(nameof(pendingOps));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));

        // Subscribing does not fill the cache; clients exist only after the first snapshot change
        // or an explicit EnsureClientsForSnapshot call.
        _registry.SnapshotChanged += OnRegistrySnapshotChanged;
    }

    private void OnRegistrySnapshotChanged(object? sender, EventArgs e)
    {
        EnsureClientsForSnapshot(_registry.GetSnapshot());
    }

    public void EnsureClientsForSnapshot(IReadOnlyList<Common.PubSubMessages.HwVault.HwVaultDeviceDto> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        var keptIds = devices
            .Select(d => d.DeviceId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Prune clients whose vault is no longer in the snapshot
        foreach (var staleId in _clients.Keys.ToArray())
        {
            if (!keptIds.Contains(staleId))
            {
                // This only drops the cache entry; a client already handed out remains a usable
                // object bound to its id.
                _clients.TryRemove(staleId, out _);
            }
        }

        foreach (var device in devices)
        {
            var id = device.DeviceId;
            // GetOrAdd keeps an existing client unchanged, so one cached as "abc" stays bound to
            // "abc" even when the snapshot now reports "ABC".
            _clients.GetOrAdd(id, vid => new HwVaultSessionClient(vid, _pendingOps));
        }
    }

    public bool TryGetClient(
        string hwVaultId,
        [NotNullWhen(true)] out IHwVaultSessionClient? client)
    {
        ArgumentNullException.ThrowIfNull(hwVaultId);
        var exists = _clients.TryGetValue(hwVaultId, out var sessionClient);
        client = sessionClient;
        return exists;
    }
}
