/*
 * Wraps one WinRT GATT characteristic and forwards reads, writes, descriptor writes and
 * value-change subscriptions, turning each async operation into a cancellable Task. Dispose only
 * drops the reference; after that, every member except CharacteristicProperties and Dispose throws
 * ObjectDisposedException. The result type turns a native characteristics lookup into its status
 * and at most one adapter.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

internal sealed class WinRtGattCharacteristicAdapter(
    GattCharacteristic characteristic
) : IGattCharacteristicAdapter
{
    /// <summary>
    /// A null argument fails at construction, so a null field later can only mean the adapter was
    /// disposed.
    /// </summary>
    private GattCharacteristic? _characteristic = characteristic
        ?? throw new ArgumentNullException(nameof(characteristic));

    /// <summary>
    /// After disposal this returns None rather than throwing.
    /// </summary>
    public GattCharacteristicProperties CharacteristicProperties =>
        _characteristic?.CharacteristicProperties ?? GattCharacteristicProperties.None;

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged
    {
        add
        {
            ObjectDisposedException.ThrowIf(_characteristic is null, this);
            // Handlers attach straight to the native event, so subscribers receive the native
            // GattCharacteristic as sender.
            _characteristic.ValueChanged += value!;
        }
        remove
        {
            ObjectDisposedException.ThrowIf(_characteristic is null, this);
            _characteristic.ValueChanged -= value!;
        }
    }

    public async Task<GattReadResult> ReadValueAsync(
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default
    )
    {
        ObjectDisposedException.ThrowIf(_characteristic is null, this);
        return await _characteristic.ReadValueAsync(cacheMode).AsTask(cancellationToken);
    }

    public async Task<GattCommunicationStatus> WriteValueAsync(
        byte[] value,
        GattWriteOption writeOption,
        CancellationToken cancellationToken = default
    )
    {
        ObjectDisposedException.ThrowIf(_characteristic is null, this);
        return await _characteristic.WriteValueAsync(value.AsBuffer(), writeOption)
            .AsTask(cancellationToken);
    }

    public async Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue value,
        CancellationToken cancellationToken = default
    )
    {
        ObjectDisposedException.ThrowIf(_characteristic is null, this);
        return await _characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(value)
            .AsTask(cancellationToken);
    }

    /// <summary>
    /// A second Dispose does nothing more than clear the field again.
    /// </summary>
    public void Dispose() => _characteristic = null;
}

internal sealed class WinRtGattCharacteristicsResult : IGattCharacteristicsResult
{
    public GattCommunicationStatus Status { get; }

    public IReadOnlyList<IGattCharacteristicAdapter> Characteristics { get; }

    public WinRtGattCharacteristicsResult(
        GattCharacteristicsResult result
    )
    {
        Status = result.Status;
        var list = new List<IGattCharacteristicAdapter>();
        // On any non-success status, Characteristics stays empty while Status still carries the
        // failure.
        if (result.Status is GattCommunicationStatus.Success)
        {
            for (var i = 0; i < result.Characteristics.Count; i++)
            {
                var c = result.Characteristics[i];
                // Only index 0 gets an adapter; with three characteristics returned, the list
                // holds one entry and the other two are left unreferenced.
                if (i == 0)
                    list.Add(new WinRtGattCharacteristicAdapter(c));
            }
        }

        Characteristics = list;
    }
}
