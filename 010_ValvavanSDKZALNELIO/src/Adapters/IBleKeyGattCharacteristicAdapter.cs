/*
 * Mirrors one GATT characteristic for reading, writing and value-change events, so callers work
 * through this interface instead of the WinRT type. Every call accepts an optional cancellation
 * token.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Valvavan.SDK.ZALNELIO.Adapters
{
    public interface IBleKeyGattCharacteristicAdapter : IDisposable
    {
        GattCharacteristicProperties CharacteristicProperties { get; }

        event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

        Task<GattReadResult> ReadValueAsync(
            BluetoothCacheMode cacheMode,
            CancellationToken cancellationToken = default);

        Task<GattCommunicationStatus> WriteValueAsync(
            byte[] value,
            GattWriteOption writeOption,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Writing this descriptor is how a client turns notifications or indications on or off for
        /// the characteristic.
        /// </summary>
        Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue value,
            CancellationToken cancellationToken = default);
    }
}
