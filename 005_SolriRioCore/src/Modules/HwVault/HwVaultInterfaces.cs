/*
 * Declares the HwVault module's contracts: a service channel that reports pipe connection and
 * catalog readiness, two read-only device views that raise collection-changed events, a registry
 * of device snapshots, and an accessor that hands out per-vault session clients. In the shown code
 * the registry is the shared store, and the projections and the client factory follow its
 * SnapshotChanged event.
 */
using System.Collections.Specialized;
using SolriRio.Common.PubSubMessages.HwVault;
using System.Diagnostics.CodeAnalysis;

namespace SolriRio.Core.Modules.HwVault;

/// <summary>
/// Abstracts the desktop core service connection channel.
/// </summary>
public interface IValvavanServiceChannel
{
    bool IsPipeConnected { get; }
    bool IsHwVaultCatalogReady { get; }
    Task ConnectAsync(CancellationToken cancellationToken = default);
    Task WaitForHwVaultCatalogReadyAsync(CancellationToken cancellationToken = default);
    void NotifyFirstCatalogSnapshotReceived(IReadOnlyList<HwVaultDeviceDto> devices);
    void ResetCatalogReadiness();
}

public interface IHwVaultDisplayCatalog
{
    IEnumerable<HwVaultDeviceDto> Devices { get; }
    event NotifyCollectionChangedEventHandler? DevicesCollectionChanged;
}

public interface IHwVaultPairedRoster
{
    IEnumerable<HwVaultDeviceDto> Devices { get; }
    event NotifyCollectionChangedEventHandler? DevicesCollectionChanged;
}

public interface IHwVaultRegistry
{
    event EventHandler? SnapshotChanged;

    void ApplyFullSnapshot(IReadOnlyList<HwVaultDeviceDto> devices);
    void Upsert(HwVaultDeviceDto device);
    void Clear();
    IReadOnlyList<HwVaultDeviceDto> GetSnapshot();
    /// <summary>
    /// device is non-null exactly when the result is true; the shown registry matches ids without
    /// regard to case.
    /// </summary>
    bool TryGet(string windowsDeviceId, [MaybeNullWhen(false)] out HwVaultDeviceDto device);
}

public interface IHwVaultSessionAccessor
{
    bool TryGetClient(string hwVaultId, [NotNullWhen(true)] out IHwVaultSessionClient? client);
    /// <summary>
    /// On true both outs are set together, so callers get the client and the vault id it is bound
    /// to.
    /// </summary>
    bool TryGetClientForPrimaryEligibleVault(
        [NotNullWhen(true)] out IHwVaultSessionClient? client,
        [NotNullWhen(true)] out string? hwVaultId);
}
