/*
 * Wraps one GattSession, exposing its connection-keeping flag, status and maximum PDU size, and
 * re-raises its status change events with the original sender. Dispose unhooks the forwarder,
 * disposes the session and clears the field. After that the getters return defaults, and setting
 * MaintainConnection is silently ignored.
 */
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;

namespace Valvavan.SDK.ZALNELIO.Adapters.WinRt
{
    /// <summary>
    /// Wraps a live <see cref="GattSession"/> behind <see cref="IBleKeyGattSessionAdapter"/>.
    /// </summary>
    internal sealed class WinRtBleKeyGattSessionAdapter : IBleKeyGattSessionAdapter
    {
        private GattSession? _session;

        public WinRtBleKeyGattSessionAdapter(GattSession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            _session.SessionStatusChanged += ForwardSessionStatusChanged;
        }

        public bool MaintainConnection
        {
            get => _session?.MaintainConnection ?? false;
            set
            {
                if (_session is not null)
                    _session.MaintainConnection = value;
            }
        }

        /// <summary>
        /// A released adapter reports Closed rather than throwing.
        /// </summary>
        public GattSessionStatus SessionStatus => _session?.SessionStatus ?? GattSessionStatus.Closed;

        /// <summary>
        /// After disposal this reports 23 instead of throwing.
        /// </summary>
        public ushort MaxPduSize => _session?.MaxPduSize ?? 23;

        public event TypedEventHandler<GattSession, GattSessionStatusChangedEventArgs>? SessionStatusChanged;

        private void ForwardSessionStatusChanged(GattSession sender, GattSessionStatusChangedEventArgs args)
            => SessionStatusChanged?.Invoke(sender, args);

        public void Dispose()
        {
            // Repeated Dispose calls return here without touching anything.
            if (_session is null)
                return;

            _session.SessionStatusChanged -= ForwardSessionStatusChanged;
            _session.Dispose();
            _session = null;
        }
    }
}
