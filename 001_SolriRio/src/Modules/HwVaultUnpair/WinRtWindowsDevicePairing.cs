/*
 * Performs unpairing through WinRT in two ways, by Windows device id or by Bluetooth LE address,
 * and returns the WinRT unpairing status. The id path returns null when no pairing information
 * exists. The address path reports a device that cannot be found or is not paired as
 * AlreadyUnpaired.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace SolriRio.Modules.HwVaultUnpair
{
    /// <summary>
    /// WinRT-backed pairing operations.
    /// </summary>
    public sealed class WinRtWindowsDevicePairing : IWindowsDevicePairing
    {
        public async Task<DeviceUnpairingResultStatus?> UnpairAsync(
            string windowsDeviceId,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(windowsDeviceId);

            var deviceInformation = await DeviceInformation.CreateFromIdAsync(windowsDeviceId).AsTask(cancellationToken);
            // Null is kept separate from the WinRT statuses, so the listener can log that the
            // device could not be resolved.
            if (deviceInformation?.Pairing is null)
                return null;

            var result = await deviceInformation.Pairing.UnpairAsync().AsTask(cancellationToken);
            return result.Status;
        }

        public async Task<DeviceUnpairingResultStatus> UnpairByAddressAsync(
            ulong bluetoothAddress,
            CancellationToken cancellationToken = default)
        {
            // The lookup treats the address as a random-type address. If no device is found,
            // device is null and is handled below.
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(
                bluetoothAddress, BluetoothAddressType.Random).AsTask(cancellationToken);
            try
            {
                var pairing = device?.DeviceInformation?.Pairing;
                // Both a missing device and a device that is not paired report AlreadyUnpaired,
                // which the listener counts as removed.
                if (pairing is null || !pairing.IsPaired)
                    return DeviceUnpairingResultStatus.AlreadyUnpaired;

                var result = await pairing.UnpairAsync().AsTask(cancellationToken);
                return result.Status;
            }
            finally
            {
                // The device object is disposed on every path, including when UnpairAsync throws.
                device?.Dispose();
            }
        }
    }
}
