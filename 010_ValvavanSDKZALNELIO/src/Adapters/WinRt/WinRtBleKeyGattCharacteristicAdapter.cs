/*
 * Forwards reads, writes, descriptor writes and ValueChanged subscriptions to one
 * GattCharacteristic, awaiting each WinRT operation as a task tied to the caller's cancellation
 * token. Byte arrays are exposed as WinRT buffers before writing. After Dispose clears the held
 * reference, each operation and each event add or remove throws ObjectDisposedException, while
 * CharacteristicProperties reports None.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    internal sealed class WinRtBleKeyGattCharacteristicAdapter : IBleKeyGattCharacteristicAdapter
    {
        /// <summary>
        /// Null after Dispose; this null check is the only disposed marker, since the
        /// characteristic itself is never disposed here.
        /// </summary>
        private GattCharacteristic? _characteristic;

        public WinRtBleKeyGattCharacteristicAdapter(GattCharacteristic characteristic)
        {
            _characteristic = characteristic ?? throw new ArgumentNullException(nameof(characteristic));
        }

        public GattCharacteristicProperties CharacteristicProperties
            => _characteristic?.CharacteristicProperties ?? GattCharacteristicProperties.None;

        /// <summary>
        /// The accessors attach handlers straight to the characteristic, so handlers receive the
        /// WinRT characteristic as sender, not this adapter.
        /// </summary>
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged
        {
            add
            {
                ObjectDisposedException.ThrowIf(_characteristic is null, nameof(WinRtBleKeyGattCharacteristicAdapter));
                _characteristic!.ValueChanged += value;
            }
            remove
            {
                ObjectDisposedException.ThrowIf(_characteristic is null, nameof(WinRtBleKeyGattCharacteristicAdapter));
                _characteristic!.ValueChanged -= value;
            }
        }

        public async System.Threading.Tasks.Task<GattReadResult> ReadValueAsync(
            BluetoothCacheMode cacheMode,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_characteristic is null, nameof(WinRtBleKeyGattCharacteristicAdapter));
            return await _characteristic!.ReadValueAsync(cacheMode).AsTask(cancellationToken);
        }

        public async System.Threading.Tasks.Task<GattCommunicationStatus> WriteValueAsync(
            byte[] value,
            GattWriteOption writeOption,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_characteristic is null, nameof(WinRtBleKeyGattCharacteristicAdapter));
            // AsBuffer presents the whole array as an IBuffer for the WinRT write call.
            return await _characteristic!.WriteValueAsync(value.AsBuffer(), writeOption).AsTask(cancellationToken);
        }

        public async System.Threading.Tasks.Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
            GattClientCharacteristicConfigurationDescriptorValue value,
            CancellationToken cancellationToken = default)
        {
            ObjectDisposedException.ThrowIf(_characteristic is null, nameof(WinRtBleKeyGattCharacteristicAdapter));
            return await _characteristic!.WriteClientCharacteristicConfigurationDescriptorAsync(value).AsTask(cancellationToken);
        }

        public void Dispose()
        {
            // Only the reference is dropped, so calling Dispose again just leaves the field null.
            _characteristic = null;
        }
    }
}
