/*
 * Exposes a Windows GATT session's connection-keeping flag, status, maximum PDU size and
 * status-change event through a disposable interface.
 */
namespace ZALNELIO.SDK.Client.Adapters;

public interface IGattSessionAdapter : IDisposable
{
    bool MaintainConnection { get; set; }

    Windows.Devices.Bluetooth.GenericAttributeProfile.GattSessionStatus SessionStatus { get; }
    ushort MaxPduSize { get; }

    event Windows.Foundation.TypedEventHandler<Windows.Devices.Bluetooth.GenericAttributeProfile.GattSession,
        Windows.Devices.Bluetooth.GenericAttributeProfile.GattSessionStatusChangedEventArgs> SessionStatusChanged;
}
