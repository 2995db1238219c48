using System.Collections.Concurrent;

namespace SolriRio.Common.HwVault;

// ==========================================================================
// In-process mutual-exclusion gate that admits at most one operation per
// HwVault id at a time, while letting work on different
// devices proceed in parallel
// ==========================================================================
public sealed class PerHwVaultAsyncGate
{
    /// <summary>
    /// Not reentrant: calling RunAsync for the same hwVaultId from inside action waits on its own
    /// semaphore until the token is cancelled.
    /// </summary>
    public async Task RunAsync(
        string hwVaultId,
        Func<Task> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hwVaultId);
        ArgumentNullException.ThrowIfNull(action);

        // The default string comparer is ordinal and case-sensitive, so "AB" and "ab" get separate
        // gates and can run at the same time.
        var gate = _gates.GetOrAdd(
            hwVaultId,
            _ => new SemaphoreSlim(1, 1));

        // If cancelled while waiting, this throws before the try, so Release is never called for a
        // slot that was not taken.
        await gate.WaitAsync(cancellationToken);
        try
        {
            await action();
        }
        finally
        {
            gate.Release();
        }
    }

    // Generic overload that returns the action's result under the same per-device lock.
    public async Task<T> RunAsync<T>(
        string hwVaultId,
        Func<Task<T>> action,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hwVaultId);
        ArgumentNullException.ThrowIfNull(action);

        var gate = _gates.GetOrAdd(
            hwVaultId,
            _ => new SemaphoreSlim(1, 1));

        await gate.WaitAsync(cancellationToken);
        try
        {
            return await action();
        }
        finally
        {
            gate.Release();
        }
    }

    // ConcurrentDictionary keyed by hwVaultId with semaphores that exist for the lifetime of the process.
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new();
}
