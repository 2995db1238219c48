using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Control;
using ZALNELIO.SDK.Client.DeviceStatus;

namespace ZALNELIO.SDK.Client.Connection;

/// <summary>
/// One link to a vault (Bluetooth GATT, or relayed through the ranging dongle). Connecting runs the
/// secure-link handshake and hands back the control plane; the link also pushes what the device
/// reports on its own.
/// </summary>
public interface IHwVaultConnection : IAsyncDisposable
{
    bool IsConnected { get; }

    event EventHandler? ConnectionLost;

    /// <summary>A signal-strength sample, in dBm.</summary>
    event EventHandler<int>? RssiReceived;

    event EventHandler<PowerState>? PowerStateReceived;

    event EventHandler<ButtonGesture>? ButtonGestureReceived;

    Task<IControlTransport> ConnectAsync(ulong bluetoothAddress, CancellationToken cancellationToken = default);

    Task DisconnectAsync(CancellationToken cancellationToken = default);
}
