using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Valvavan.SDK.ZALNELIO.Adapters
{
    /// <summary>
    /// View of a paired ZALNELIO device that mirrors a subset of <see cref="BluetoothLEDevice"/>.
    /// </summary>
    public interface IBleKeyDeviceAdapter : IDisposable
    {
        ulong BluetoothAddress { get; }

        bool IsPaired { get; }

        string? Name { get; }

        BluetoothConnectionStatus ConnectionStatus { get; }

        /// <summary>
        /// Throws after disposal, unlike the defaulting properties.
        /// </summary>
        BluetoothDeviceId BluetoothDeviceId { get; }

        event TypedEventHandler<BluetoothLEDevice, object?>? ConnectionStatusChanged;

        /// <summary>
        /// Same contract as <see cref="BluetoothLEDevice.GetGattServicesForUuidAsync(Guid, BluetoothCacheMode)"/>.
        /// </summary>
        Task<IBleKeyGattServicesResult> GetGattServicesForUuidAsync(
            Guid serviceUuid,
            BluetoothCacheMode cacheMode,
            CancellationToken cancellationToken = default);
    }
}
