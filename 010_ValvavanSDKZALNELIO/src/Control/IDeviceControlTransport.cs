/*
 * Sends one command byte with a payload and returns the device's control response; the transport
 * is disposed asynchronously.
 */
namespace Valvavan.SDK.ZALNELIO.Control;

public interface IDeviceControlTransport : IAsyncDisposable
{
    Task<ControlResponse> SendAsync(byte cmd,
                                    byte[] payload,
                                    CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload takes caller-chosen timeouts for this one exchange.
    /// </summary>
    Task<ControlResponse> SendAsync(byte cmd,
                                    byte[] payload,
                                    ControlTimeouts timeouts,
                                    CancellationToken cancellationToken = default);
}
