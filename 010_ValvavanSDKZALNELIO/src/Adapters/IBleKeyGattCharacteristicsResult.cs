/*
 * Pairs a characteristic lookup's communication status with the adapters it found, so Status can
 * be checked before the list is used.
 */
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters;

public interface IBleKeyGattCharacteristicsResult
{
    GattCommunicationStatus Status { get; }
    IReadOnlyList<IBleKeyGattCharacteristicAdapter> Characteristics { get; }
}
