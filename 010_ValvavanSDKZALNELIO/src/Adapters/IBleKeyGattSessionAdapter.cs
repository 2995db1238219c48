/*
 * Wraps a GATT session: whether to keep the link up, its current status, the negotiated maximum
 * PDU size, and status-change events.
 */
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Valvavan.SDK.ZALNELIO.Adapters;

public interface IBleKeyGattSessionAdapter : IDisposable
{
    bool MaintainConnection { get; set; }
    GattSessionStatus SessionStatus { get; }
    ushort MaxPduSize { get; }

    event Windows.Foundation.TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs> SessionStatusChanged;
}
