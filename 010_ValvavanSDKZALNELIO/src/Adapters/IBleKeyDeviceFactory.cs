/*
 * Declares how a device view is obtained from either a Bluetooth address or a device id string.
 * Both calls return a nullable adapter.
 */
namespace Valvavan.SDK.ZALNELIO.Adapters
{
    public interface IBleKeyDeviceFactory
    {
        Task<IBleKeyDeviceAdapter?> FromBluetoothAddressAsync(
            ulong bluetoothAddress,
            CancellationToken cancellationToken = default);

        Task<IBleKeyDeviceAdapter?> FromIdAsync(
            string deviceId,
            CancellationToken cancellationToken = default);
    }
}
