/*
 * Keeps at most one held failure per device id, with ids compared ignoring case, and guards the
 * map with one lock. Setting None removes the entry, so Get then returns null rather than None,
 * and Clear takes that same path. Changed fires only when a Set actually alters what is stored for
 * that id.
 */
using SolriRio.Common.PubSubMessages.HwVault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <inheritdoc cref="IHwVaultHeldFailureStore"/>
internal sealed class HwVaultHeldFailureStore : IHwVaultHeldFailureStore
{
    private readonly Dictionary<string, HwVaultHeldFailureDto> _failures = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <inheritdoc />
    public event EventHandler<string>? Changed;

    /// <inheritdoc />
    public HwVaultHeldFailureDto? Get(string windowsDeviceId)
    {
        ArgumentException.ThrowIfNullOrEmpty(windowsDeviceId);

        lock (_lock)
        {
            return _failures.TryGetValue(windowsDeviceId, out var failure) ? failure : null;
        }
    }

    /// <inheritdoc />
    public void Set(string windowsDeviceId, HwVaultHeldFailureDto failure)
    {
        ArgumentException.ThrowIfNullOrEmpty(windowsDeviceId);

        var changed = false;
        lock (_lock)
        {
            if (_failures.GetValueOrDefault(windowsDeviceId) != failure)
            {
                // None is never stored, so the map holds only live failures.
                if (failure == HwVaultHeldFailureDto.None)
                    _failures.Remove(windowsDeviceId);
                else
                    _failures[windowsDeviceId] = failure;
                changed = true;
            }
        }

        // Raised after the lock is released, so a handler runs without holding it.
        if (changed)
        {
            Changed?.Invoke(this, windowsDeviceId);
        }
    }

    /// <inheritdoc />
    public void Clear(string windowsDeviceId) => Set(windowsDeviceId, HwVaultHeldFailureDto.None);
}
