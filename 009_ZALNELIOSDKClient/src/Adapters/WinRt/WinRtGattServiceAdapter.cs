/*
 * Wraps a WinRT GATT service that the adapter owns and disposes, and forwards characteristic
 * lookups by UUID. The result type turns a native services lookup into a status and at most one
 * service adapter.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

internal sealed class WinRtGattServiceAdapter(
    GattDeviceService service
) : IGattServiceAdapter
{
    /// <summary>
    /// Null at construction throws, so null afterwards marks the adapter as disposed.
    /// </summary>
    private GattDeviceService? _service = service
        ?? throw new ArgumentNullException(nameof(service));

    public async Task<IGattCharacteristicsResult> GetCharacteristicsForUuidAsync(
        Guid characteristicUuid,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default
    )
    {
        if (_service is null)
            throw new ObjectDisposedException(nameof(WinRtGattServiceAdapter));
        var native = await _service.GetCharacteristicsForUuidAsync(characteristicUuid, cacheMode)
            .AsTask(cancellationToken);
        return new WinRtGattCharacteristicsResult(native);
    }

    public void Dispose()
    {
        // The null-conditional call makes repeated Dispose calls harmless.
        _service?.Dispose();
        _service = null;
    }
}

internal sealed class WinRtGattServicesResult : IGattServicesResult
{
    public GattCommunicationStatus Status { get; }

    public IReadOnlyList<IGattServiceAdapter> Services { get; }

    public WinRtGattServicesResult(
        GattDeviceServicesResult result
    )
    {
        Status = result.Status;
        var list = new List<IGattServiceAdapter>();
        if (result.Status is GattCommunicationStatus.Success)
        {
            for (var i = 0; i < result.Services.Count; i++)
            {
                var s = result.Services[i];
                // Only the first service is kept; each extra one is disposed here because no
                // adapter will own it. For example, with two services returned, index 1 is
                // disposed and Services has one entry.
                if (i is 0)
                    list.Add(new WinRtGattServiceAdapter(s));
                else
                    s.Dispose();
            }
        }

        Services = list;
    }
}
