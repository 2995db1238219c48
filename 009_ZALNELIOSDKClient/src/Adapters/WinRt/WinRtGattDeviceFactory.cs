/*
 * Creates device adapters from a Bluetooth address or a device id string, awaiting the WinRT
 * factory calls with cancellation.
 */
using Windows.Devices.Bluetooth;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

public sealed class WinRtGattDeviceFactory : IGattDeviceFactory
{
    public async Task<IGattDeviceAdapter?> FromBluetoothAddressAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken = default
    )
    {
        var device = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress)
            .AsTask(cancellationToken);
        // When WinRT finds no device it yields null, and that null is passed on in place of an
        // adapter, with no exception.
        return device is null ? null : new WinRtGattDeviceAdapter(device);
    }

    public async Task<IGattDeviceAdapter?> FromIdAsync(
        string deviceId,
        CancellationToken cancellationToken = default
    )
    {
        var device = await BluetoothLEDevice.FromIdAsync(deviceId).AsTask(cancellationToken);
        return device is null ? null : new WinRtGattDeviceAdapter(device);
    }
}
