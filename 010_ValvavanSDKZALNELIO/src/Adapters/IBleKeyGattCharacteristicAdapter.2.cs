/*
 * Lets callers write values to one GATT characteristic, turn on notifications through its
 * descriptor, and receive changed values as events, without using the platform characteristic type
 * directly.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;

namespace Valvavan.SDK.ZALNELIO.Adapters;

public interface IBleKeyGattCharacteristicAdapter
{
    GattCharacteristicProperties CharacteristicProperties { get; }
    event Windows.Foundation.TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

    Task<GattWriteResult> WriteValueWithResultAsync(IBuffer buffer, GattWriteOption writeOption);
    /// <summary>
    /// Writing the client configuration descriptor is how notifications or indications are enabled,
    /// which lets ValueChanged fire.
    /// </summary>
    Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue);
}
