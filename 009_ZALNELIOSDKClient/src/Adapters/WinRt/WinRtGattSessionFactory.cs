/*
 * Opens a WinRT GATT session for a device id and wraps it in an adapter, returning null when WinRT
 * yields no session.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

public sealed class WinRtGattSessionFactory : IGattSessionFactory
{
    public async Task<IGattSessionAdapter?> FromDeviceIdAsync(
        BluetoothDeviceId deviceId,
        CancellationToken cancellationToken = default
    )
    {
        var session = await GattSession.FromDeviceIdAsync(deviceId)
            .AsTask(cancellationToken);
        return session is null ? null : new WinRtGattSessionAdapter(session);
    }
}
