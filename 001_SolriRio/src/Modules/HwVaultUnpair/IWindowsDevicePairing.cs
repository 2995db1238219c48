/*
 * Unpairs Windows devices either by Windows device id or by Bluetooth address. Only the id-based
 * call can return null instead of an unpairing status.
 */
using global::Windows.Devices.Enumeration;

namespace SolriRio.Modules.HwVaultUnpair;

public interface IWindowsDevicePairing
{
    Task<DeviceUnpairingResultStatus?> UnpairAsync(
        string windowsDeviceId,
        CancellationToken cancellationToken = default);

    Task<DeviceUnpairingResultStatus> UnpairByAddressAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken = default);
}
