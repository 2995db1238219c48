/*
 * A disposable GATT service handle that looks up characteristics by UUID, with a cache mode and
 * optional cancellation.
 */
using Windows.Devices.Bluetooth;

namespace Valvavan.SDK.ZALNELIO.Adapters;

public interface IBleKeyGattServiceAdapter : IDisposable
{
    Task<IBleKeyGattCharacteristicsResult> GetCharacteristicsForUuidAsync(
        Guid characteristicUuid,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default);
}
