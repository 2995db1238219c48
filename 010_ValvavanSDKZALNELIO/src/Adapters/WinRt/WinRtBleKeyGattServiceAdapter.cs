/*
 * Holds one GattDeviceService and looks up its characteristics by UUID with the given cache mode
 * and the caller's cancellation token. The outcome is wrapped so that at most the first match is
 * exposed. Dispose releases the service and clears the field, after which lookups throw
 * ObjectDisposedException.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    internal sealed class WinRtBleKeyGattServiceAdapter : IBleKeyGattServiceAdapter
    {
        private GattDeviceService? _service;

        public WinRtBleKeyGattServiceAdapter(GattDeviceService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
        }

        public async System.Threading.Tasks.Task<IBleKeyGattCharacteristicsResult> GetCharacteristicsForUuidAsync(
            Guid characteristicUuid,
            BluetoothCacheMode cacheMode,
            CancellationToken cancellationToken = default)
        {
            if (_service is null)
                throw new ObjectDisposedException(nameof(WinRtBleKeyGattServiceAdapter));

            var result = await _service.GetCharacteristicsForUuidAsync(characteristicUuid, cacheMode).AsTask(cancellationToken);
            return new WinRtBleKeyGattCharacteristicsResult(result);
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose be repeated without error.
            _service?.Dispose();
            _service = null;
        }
    }
}
