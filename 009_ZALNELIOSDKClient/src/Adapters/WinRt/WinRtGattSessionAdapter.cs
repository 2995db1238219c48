/*
 * Owns a WinRT GattSession and exposes its connection-keeping flag, status and maximum PDU size,
 * re-raising its status-change event through the adapter's own event. After Dispose the adapter
 * reports Closed and false, and setting MaintainConnection has no effect.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace ZALNELIO.SDK.Client.Adapters.WinRt;

internal sealed class WinRtGattSessionAdapter : IGattSessionAdapter
{
    private GattSession? _session;

    public bool MaintainConnection
    {
        get => _session?.MaintainConnection ?? false;
        set
        {
            if (_session is not null)
                _session.MaintainConnection = value;
        }
    }

    public GattSessionStatus SessionStatus =>
        _session?.SessionStatus ?? GattSessionStatus.Closed
    ;

    public event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs>?
        SessionStatusChanged;

    /// <summary>
    /// 23 matches the Bluetooth LE default ATT MTU.
    /// </summary>
    public ushort MaxPduSize => _session?.MaxPduSize ?? 23;

    public WinRtGattSessionAdapter(
        GattSession session
    )
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _session.SessionStatusChanged += ForwardSessionStatusChanged;
    }

    private void ForwardSessionStatusChanged(
        GattSession sender,
        GattSessionStatusChangedEventArgs args
    ) => SessionStatusChanged?.Invoke(sender, args);

    public void Dispose()
    {
        if (_session is null)
            return;
        // Unhooking before disposing stops the forwarder from firing for a released session.
        _session.SessionStatusChanged -= ForwardSessionStatusChanged;
        _session.Dispose();
        _session = null;
    }
}
