/*
 * Keeps a filtered copy of the registry's snapshot that can be read concurrently, with each
 * subclass deciding through IsEligible which devices qualify. Construction and every
 * SnapshotChanged queue a background refresh. A one-slot semaphore runs refreshes one at a time;
 * each refresh reads the latest snapshot, reconciles the local dictionary and raises a single
 * Reset notification if anything changed. Errors during a refresh are logged, not thrown.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using SolriRio.Common.PubSubMessages.HwVault;
using Microsoft.Extensions.Logging;

namespace SolriRio.Core.Modules.HwVault;

public abstract class HwVaultRegistryProjection
{
    private readonly IHwVaultRegistry _registry;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private readonly ConcurrentDictionary<string, HwVaultDeviceDto> _devices =
        new(StringComparer.OrdinalIgnoreCase);

    protected HwVaultRegistryProjection(IHwVaultRegistry registry, ILogger logger)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _registry.SnapshotChanged += OnRegistrySnapshotChanged;
        // The first fill also runs on the thread pool, so Devices can be empty just after
        // construction.
        _ = Task.Run(RefreshAsync);
    }

    public IEnumerable<HwVaultDeviceDto> Devices => _devices.Values;

    public event NotifyCollectionChangedEventHandler? DevicesCollectionChanged;

    protected abstract bool IsEligible(HwVaultDeviceDto device);

    private void OnRegistrySnapshotChanged(object? sender, EventArgs e)
    {
        _ = Task.Run(RefreshAsync);
    }

    private async Task RefreshAsync()
    {
        await _semaphore.WaitAsync();
        try
        {
            Apply(_registry.GetSnapshot());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update {Projection} from the registry snapshot.", GetType().Name);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    private void Apply(IEnumerable<HwVaultDeviceDto> devices)
    {
        // ToDictionary throws if two eligible devices share an id ignoring case; the catch in
        // RefreshAsync logs it, and the previous set stays because nothing was modified yet.
        var eligible = devices
            .Where(IsEligible)
            .ToDictionary(
                d => d.DeviceId,
                d => d,
                StringComparer.OrdinalIgnoreCase);

        bool changed = false;

        foreach (var staleId in _devices.Keys.ToArray())
        {
            if (!eligible.ContainsKey(staleId))
            {
                _devices.TryRemove(staleId, out _);
                changed = true;
            }
        }

        foreach (var (deviceId, device) in eligible)
        {
            // An entry counts as changed only when the snapshot holds a different object for that
            // id, so re-applying the same instances raises nothing.
            if (!_devices.TryGetValue(deviceId, out var existing) || !ReferenceEquals(existing, device))
            {
                _devices[deviceId] = device;
                changed = true;
            }
        }

        if (changed)
        {
            DevicesCollectionChanged?.Invoke(
                this,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
