namespace ZALNELIO.SDK.Client.Control;

/// <summary>
/// The host's half of the secure control plane: frames a control message as the §15 <c>CONTROL_TOKEN</c> encrypted envelope, sends
/// it, and decrypts the device's <c>CONTROL_RESPONSE_TOKEN</c> reply (spec §13.1, §13.3, §13.5) (decision 15).
/// </summary>
public interface IControlTransport : IAsyncDisposable
{
    /// <summary>
    /// Sends one control message with <paramref name="payload"/> as its value and returns the decrypted, opcode-checked
    /// reply value. Throws <c>ControlException</c> when the reply is a <c>CONTROL_STATUS</c> or
    /// does not come back in time.
    /// </summary>
    Task<ControlReply> SendAsync(byte cmd, byte[] payload, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same contract as the overload above, including its exceptions on CONTROL_STATUS replies or
    /// no reply in time, but with caller-chosen timeouts for slow operations.
    /// </summary>
    Task<ControlReply> SendAsync(byte cmd, byte[] payload, ControlTimeouts timeouts, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends one signed <c>SERVER_COMMAND</c> PDU as a control message with its own (long) timeout and returns the
    /// decrypted, status-checked reply PDU (spec §7.2, §25).
    /// </summary>
    Task<byte[]> SendServerCommandAsync(byte[] pdu, ControlTimeouts timeouts, CancellationToken cancellationToken = default);
}
