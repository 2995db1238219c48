/*
 * Passes pairing removal to the dongle or the Windows remover according to the transport selected
 * at call time, handing on the device id, vault id and cancellation token unchanged.
 */
using ZALNELIO.SDK.Client.Adapters;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;

/// <summary>Routes pairing-card cleanup to the selected HwVault transport.</summary>
internal sealed class HwVaultTransportPairingRemover : IWindowsPairingRemover
{
    private readonly IHwVaultTransportSelection _selection;
    private readonly IWindowsPairingRemover _windows;
    private readonly IWindowsPairingRemover _dongle;

    public HwVaultTransportPairingRemover(
        IHwVaultTransportSelection selection,
        IWindowsPairingRemover windows,
        IWindowsPairingRemover dongle)
    {
        _selection = selection;
        _windows = windows;
        _dongle = dongle;
    }

    public Task<bool> RemoveAsync(string windowsDeviceId, string vaultId, CancellationToken cancellationToken = default)
    {
        // The chosen remover's own task is returned as is; its bool result is not interpreted
        // here.
        return (_selection.Current == HwVaultTransport.Dongle ? _dongle : _windows)
            .RemoveAsync(windowsDeviceId, vaultId, cancellationToken);
    }
}
