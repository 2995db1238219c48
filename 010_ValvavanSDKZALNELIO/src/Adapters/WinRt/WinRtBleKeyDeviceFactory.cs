/*
 * Looks up a BluetoothLEDevice by address or by id string, awaiting the WinRT call with the
 * caller's cancellation token. Any device found is wrapped in a new adapter, which then owns and
 * disposes it. A null device from WinRT becomes a null result, so callers must check for it.
 */
using Windows.Devices.Bluetooth;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    /// <summary>
    /// Creates <see cref="WinRtBleKeyDeviceAdapter"/> instances from WinRT <see cref="BluetoothLEDevice"/> calls.
    /// </summary>
    public sealed class WinRtBleKeyDeviceFactory : IBleKeyDeviceFactory
    {
        public async System.Threading.Tasks.Task<IBleKeyDeviceAdapter?> FromBluetoothAddressAsync(
            ulong bluetoothAddress,
            CancellationToken cancellationToken = default)
        {
            var device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask(cancellationToken);
            return device is null ? null : new WinRtBleKeyDeviceAdapter(device);
        }

        public async System.Threading.Tasks.Task<IBleKeyDeviceAdapter?> FromIdAsync(
            string deviceId,
            CancellationToken cancellationToken = default)
        {
            var device = await BluetoothLEDevice.FromIdAsync(deviceId).AsTask(cancellationToken);
            return device is null ? null : new WinRtBleKeyDeviceAdapter(device);
        }
    }
}
