/*
 * Describes one connection to a device by Bluetooth address: connect, write control bytes, read
 * signal strength and disconnect. Events report a lost connection, incoming control notifications
 * and received signal strength, and the session is released through DisposeAsync.
 */
using Valvavan.SDK.ZALNELIO.Rssi;

namespace Valvavan.SDK.ZALNELIO
{
    public interface IBleKeyConnectionSession : IAsyncDisposable
    {
        bool IsConnected { get; }

        int MaxControlChunkSize { get; }

        event EventHandler ConnectionLost;

        event EventHandler<ControlNotificationEventArgs> ControlNotificationReceived;

        event EventHandler<RssiReceivedEventArgs> RssiReceived;

        Task ConnectAsync(ulong bluetoothAddress, CancellationToken cancellationToken = default);
        Task DisconnectAsync(CancellationToken cancellationToken = default);
        Task WriteControlAsync(byte[] bytes, CancellationToken cancellationToken = default);

        Task<int?> ReadRssiAsync(CancellationToken cancellationToken = default);
    }
}
