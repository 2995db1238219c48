/*
 * Opens a GattSession for a Bluetooth device id, awaiting the WinRT call with the caller's
 * cancellation token. The session is wrapped in a new adapter that then owns and disposes it. A
 * null session from WinRT yields a null result.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    /// <summary>
    /// Creates <see cref="WinRtBleKeyGattSessionAdapter"/> instances from WinRT <see cref="GattSession"/> calls.
    /// </summary>
    public sealed class WinRtBleKeyGattSessionFactory : IBleKeyGattSessionFactory
    {
        public async System.Threading.Tasks.Task<IBleKeyGattSessionAdapter?> FromDeviceIdAsync(
            BluetoothDeviceId deviceId,
            CancellationToken cancellationToken = default)
        {
            var session = await GattSession.FromDeviceIdAsync(deviceId).AsTask(cancellationToken);
            return session is null ? null : new WinRtBleKeyGattSessionAdapter(session);
        }
    }
}
