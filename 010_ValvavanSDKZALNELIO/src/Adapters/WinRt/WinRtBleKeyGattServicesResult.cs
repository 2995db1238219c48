/*
 * Keeps the status of a service lookup and, on success, wraps only the first returned service in
 * an adapter that then owns it, disposing every other service immediately. For example, two
 * matches with Success give one adapter and dispose the second service; a failed status gives an
 * empty list.
 */
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    internal sealed class WinRtBleKeyGattServicesResult : IBleKeyGattServicesResult
    {
        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<IBleKeyGattServiceAdapter> Services { get; }

        public WinRtBleKeyGattServicesResult(GattDeviceServicesResult result)
        {
            Status = result.Status;
            var services = new List<IBleKeyGattServiceAdapter>();

            if (result.Status == GattCommunicationStatus.Success)
            {
                for (var i = 0; i < result.Services.Count; i++)
                {
                    var service = result.Services[i];
                    if (i == 0)
                        services.Add(new WinRtBleKeyGattServiceAdapter(service));
                    else
                        service.Dispose();
                }
            }

            Services = services;
        }
    }
}
