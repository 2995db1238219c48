/*
 * Asynchronously creates a GATT session adapter for a Bluetooth device id; the result may be null.
 */
namespace ZALNELIO.SDK.Client.Adapters;

public interface IGattSessionFactory
{
    public Task<IGattSessionAdapter?> FromDeviceIdAsync(
        Windows.Devices.Bluetooth.BluetoothDeviceId deviceId,
        CancellationToken cancellationToken = default);
}
