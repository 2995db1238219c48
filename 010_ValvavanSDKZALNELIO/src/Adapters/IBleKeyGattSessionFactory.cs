using Windows.Devices.Bluetooth;

namespace Valvavan.SDK.ZALNELIO.Adapters;

/// <summary>
/// Builds session adapters from a device id, so tests can supply a substitute session.
/// </summary>
public interface IBleKeyGattSessionFactory
{
    /// <summary>
    /// Creates a GATT session for the device.
    /// </summary>
    Task<IBleKeyGattSessionAdapter> FromDeviceIdAsync(
        BluetoothDeviceId deviceId,
        CancellationToken cancellationToken = default);
}
