/*
 * Declares the characteristic-level surface over WinRT GATT: reading, writing, subscribing to
 * value changes and setting the notification descriptor, each async call taking an optional token.
 * A result type pairs the lookup's communication status with the characteristic adapters found.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace ZALNELIO.SDK.Client.Adapters;

public interface IGattCharacteristicAdapter : IDisposable
{
    GattCharacteristicProperties CharacteristicProperties { get; }

    event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

    Task<GattReadResult> ReadValueAsync(
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default
    );

    Task<GattCommunicationStatus> WriteValueAsync(
        byte[] value,
        GattWriteOption writeOption,
        CancellationToken cancellationToken = default
    );

    Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue value,
        CancellationToken cancellationToken = default
    );
}

/// <summary>
/// The WinRT implementation leaves Characteristics empty whenever Status is not Success.
/// </summary>
public interface IGattCharacteristicsResult
{
    GattCommunicationStatus Status { get; }

    IReadOnlyList<IGattCharacteristicAdapter> Characteristics { get; }
}
