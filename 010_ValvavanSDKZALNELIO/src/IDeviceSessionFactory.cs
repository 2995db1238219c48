/*
 * Builds a device session from a device id, Bluetooth address and optional name; the result may be
 * null.
 */
using Valvavan.SDK.ZALNELIO.Session;

namespace Valvavan.SDK.ZALNELIO
{
    public interface IDeviceSessionFactory
    {
        Task<IDeviceSession?> CreateAsync(
            string deviceInformationId,
            ulong bluetoothAddress,
            CancellationToken cancellationToken = default,
            string? deviceName = null);
    }
}
