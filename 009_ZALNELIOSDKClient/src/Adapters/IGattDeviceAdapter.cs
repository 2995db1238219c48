/*
 * Declares the device-level surface over a WinRT Bluetooth LE device: address, pairing, name and
 * connection status with a change event. Service lookup by UUID returns a communication status
 * paired with the service adapters found.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace ZALNELIO.SDK.Client.Adapters;

public interface IGattDeviceAdapter : IDisposable
{
    ulong BluetoothAddress { get; }

    bool IsPaired { get; }

    string? Name { get; }

    BluetoothConnectionStatus ConnectionStatus { get; }

    BluetoothDeviceId BluetoothDeviceId { get; }

    event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    Task<IGattServicesResult> GetGattServicesForUuidAsync(
        Guid serviceUuid,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default
    );
}

public interface IGattServicesResult
{
    GattCommunicationStatus Status { get; }

    IReadOnlyList<IGattServiceAdapter> Services { get; }
}
