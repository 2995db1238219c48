/*
 * Owns a WinRT BluetoothLEDevice and exposes its address, pairing, name and connection status,
 * re-raising its connection-status event through the adapter's own event. Service lookups return a
 * status and adapters built from the native result. Dispose unhooks the forwarder, disposes the
 * device and clears the field. After that the state properties fall back to 0, false, null and
 * Disconnected.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

public sealed class WinRtGattDeviceAdapter : IGattDeviceAdapter
{
    private BluetoothLEDevice? _device;

    public event TypedEventHandler<BluetoothLEDevice, object>? ConnectionStatusChanged;

    public ulong BluetoothAddress => _device?.BluetoothAddress ?? 0;

    public bool IsPaired =>
        _device?.DeviceInformation?.Pairing?.IsPaired ?? false;

    public string? Name => _device?.Name;

    public BluetoothConnectionStatus ConnectionStatus =>
        _device?.ConnectionStatus ?? BluetoothConnectionStatus.Disconnected;

    public BluetoothDeviceId BluetoothDeviceId => _device!.BluetoothDeviceId;

    public WinRtGattDeviceAdapter(
        BluetoothLEDevice device
    )
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        // This subscription pairs with the unsubscribe in Dispose; the forwarder passes the native
        // sender and args on unchanged.
        _device.ConnectionStatusChanged += ForwardConnectionStatusChanged;
    }

    private void ForwardConnectionStatusChanged(
        BluetoothLEDevice sender,
        object args
    ) => ConnectionStatusChanged?.Invoke(sender, args);

    public async Task<IGattServicesResult> GetGattServicesForUuidAsync(
        Guid serviceUuid,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default
    )
    {
        // After Dispose the lookup throws instead of touching a released device.
        if (_device is null)
            throw new ObjectDisposedException(nameof(WinRtGattDeviceAdapter));
        var native = await _device.GetGattServicesForUuidAsync(serviceUuid, cacheMode)
            .AsTask(cancellationToken);
        return new WinRtGattServicesResult(native);
    }

    public void Dispose()
    {
        if (_device is null)
            return;
        _device.ConnectionStatusChanged -= ForwardConnectionStatusChanged;
        _device.Dispose();
        _device = null;
    }
}
