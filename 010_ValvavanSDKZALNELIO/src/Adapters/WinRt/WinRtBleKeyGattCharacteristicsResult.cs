/*
 * Keeps the status of a characteristic lookup and, on success, wraps only the first returned
 * characteristic in an adapter; the list stays empty for any other status. For example, three
 * matches with Success give a one-item list, while a failed status gives an empty list with that
 * status preserved.
 */
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    internal sealed class WinRtBleKeyGattCharacteristicsResult : IBleKeyGattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; }

        public IReadOnlyList<IBleKeyGattCharacteristicAdapter> Characteristics { get; }

        public WinRtBleKeyGattCharacteristicsResult(GattCharacteristicsResult result)
        {
            Status = result.Status;
            var characteristics = new List<IBleKeyGattCharacteristicAdapter>();

            if (result.Status == GattCommunicationStatus.Success)
            {
                for (var i = 0; i < result.Characteristics.Count; i++)
                {
                    var characteristic = result.Characteristics[i];
                    if (i == 0)
                        characteristics.Add(new WinRtBleKeyGattCharacteristicAdapter(characteristic));
                    // Only the first characteristic is used; native characteristic handles are not IDisposable in WinRT projection.
                }
            }

            // The list holds at most one adapter.
            Characteristics = characteristics;
        }
    }
}
