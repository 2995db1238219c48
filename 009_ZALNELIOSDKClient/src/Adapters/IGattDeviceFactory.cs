using Windows.Devices.Bluetooth;

namespace ZALNELIO.SDK.Client.Adapters;

/// <summary>Creates a device adapter from a Bluetooth address or a WinRT device id.</summary>
public interface IGattDeviceFactory
{
    /// <summary>
    /// Returns null when no device matches the address.
    /// </summary>
    Task<IGattDeviceAdapter?> FromBluetoothAddressAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken = default
    );

    Task<IGattDeviceAdapter?> FromIdAsync(
        string deviceId,
        CancellationToken cancellationToken = default
    );
}
