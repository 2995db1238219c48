/*
 * Holds the current HwVault device snapshots in a dictionary keyed by DeviceId without regard to
 * case, with every read and write guarded by one lock. Each mutation changes or replaces the
 * dictionary inside the lock and raises SnapshotChanged after releasing it, so subscribers that
 * call GetSnapshot never run while the lock is held.
 */
using System.Diagnostics.CodeAnalysis;
using SolriRio.Common.PubSubMessages.HwVault;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// Thread-safe in-memory registry of HwVault snapshots.
/// </summary>
public sealed class HwVaultRegistry : IHwVaultRegistry
{
    private readonly object _sync = new();
    private Dictionary<string, HwVaultDeviceDto> _byId = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler? SnapshotChanged;

    public void ApplyFullSnapshot(IReadOnlyList<HwVaultDeviceDto> devices)
    {
        ArgumentNullException.ThrowIfNull(devices);

        lock (_sync)
        {
            // Ids that differ only in case collapse to their first occurrence, so "ABC" followed
            // by "abc" keeps the "ABC" dto. A new dictionary replaces the old one instead of being
            // edited in place.
            _byId = devices
                .GroupBy(d => d.DeviceId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        }

        RaiseSnapshotChanged();
    }

    public void Upsert(HwVaultDeviceDto device)
    {
        ArgumentNullException.ThrowIfNull(device);

        lock (_sync)
        {
            _byId[device.DeviceId] = device;
        }

        RaiseSnapshotChanged();
    }

    public void Clear()
    {
        lock (_sync)
        {
            _byId.Clear();
        }

        RaiseSnapshotChanged();
    }

    public IReadOnlyList<HwVaultDeviceDto> GetSnapshot()
    {
        lock (_sync)
        {
            // Copies the values into an array, so later writes do not alter a list the caller
            // already holds.
            return _byId.Values.ToArray();
        }
    }

    public bool TryGet(
        string windowsDeviceId,
        [MaybeNullWhen(false)] out HwVaultDeviceDto device)
    {
        ArgumentNullException.ThrowIfNull(windowsDeviceId);

        lock (_sync)
        {
            if (_byId.TryGetValue(windowsDeviceId, out var value))
            {
                device = value;
                return true;
            }

            device = null;
            return false;
        }
    }

    private void RaiseSnapshotChanged()
        => SnapshotChanged?.Invoke(this, EventArgs.Empty);
}
