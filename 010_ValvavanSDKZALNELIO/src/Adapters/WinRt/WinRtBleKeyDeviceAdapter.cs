/*
 * Wraps one BluetoothLEDevice so its address, pairing state, name and connection status can be
 * read through the adapter interface. Its ConnectionStatusChanged events are re-raised with the
 * original sender and arguments. Service lookups await the WinRT operation with the caller's
 * cancellation token and wrap the result in a services result. Dispose unhooks the forwarder,
 * disposes the device and clears the field. After that the address, pairing, name and status
 * properties fall back to defaults, and lookups throw ObjectDisposedException.
 */
using Windows.Devices.Bluetooth;
using Windows.Foundation;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    /// <summary>
    /// Wraps a live <see cref="BluetoothLEDevice"/> behind <see cref="IBleKeyDeviceAdapter"/>.
    /// </summary>
    public sealed class WinRtBleKeyDeviceAdapter : IBleKeyDeviceAdapter
    {
        /// <summary>
        /// Set to null by Dispose, which is how the other members tell that the adapter has been
        /// released.
        /// </summary>
        private BluetoothLEDevice? _device;

        public WinRtBleKeyDeviceAdapter(BluetoothLEDevice device)
        {
            _device = device ?? throw new ArgumentNullException(nameof(device));
            _device.ConnectionStatusChanged += ForwardConnectionStatusChanged;
        }

        public ulong BluetoothAddress => _device?.BluetoothAddress ?? 0;

        public bool IsPaired => _device?.DeviceInformation?.Pairing?.IsPaired ?? false;

        public string? Name => _device?.Name;

        public BluetoothConnectionStatus ConnectionStatus => _device?.ConnectionStatus ?? default;

        public BluetoothDeviceId BluetoothDeviceId => _device!.BluetoothDeviceId;

        public event TypedEventHandler<BluetoothLEDevice, object?>? ConnectionStatusChanged;

        private void ForwardConnectionStatusChanged(BluetoothLEDevice sender, object? args)
            => ConnectionStatusChanged?.Invoke(sender, args);

        public async System.Threading.Tasks.Task<IBleKeyGattServicesResult> GetGattServicesForUuidAsync(
            System.Guid serviceUuid,
            BluetoothCacheMode cacheMode,
            CancellationToken cancellationToken = default)
        {
            if (_device is null)
                throw new ObjectDisposedException(nameof(WinRtBleKeyDeviceAdapter));

            var result = await _device.GetGattServicesForUuidAsync(serviceUuid, cacheMode).AsTask(cancellationToken);
            return new WinRtBleKeyGattServicesResult(result);
        }

        public void Dispose()
        {
            // A second Dispose call returns here, so disposing twice does nothing.
            if (_device is null)
                return;

            // Unsubscribing first means status changes no longer reach this adapter's subscribers
            // once it is released.
            _device.ConnectionStatusChanged -= ForwardConnectionStatusChanged;
            _device.Dispose();
            _device = null;
        }
    }
}
