/*
 * Declares a disposable service handle whose one operation looks up characteristics by UUID under
 * a chosen cache mode.
 */
using Windows.Devices.Bluetooth;

namespace ZALNELIO.SDK.Client.Adapters;

public interface IGattServiceAdapter : IDisposable
{
    Task<IGattCharacteristicsResult> GetCharacteristicsForUuidAsync(
        Guid characteristicUuid,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default
    );
}
