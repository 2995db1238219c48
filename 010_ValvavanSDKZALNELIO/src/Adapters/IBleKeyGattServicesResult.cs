/*
 * Holds the result of a service lookup: the communication status and the disposable service
 * adapters it found.
 */
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters;

public interface IBleKeyGattServicesResult
{
    GattCommunicationStatus Status { get; }
    IReadOnlyList<IBleKeyGattServiceAdapter> Services { get; }
}
