using System.Diagnostics.CodeAnalysis;

namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Result of the BIND_SERVER capability-receipt handshake.
/// </summary>
public readonly struct BindServerReply
{
    /// <summary>Initializes a new instance of the <see
    /// cref="BindServerReply"/> struct.</summary>
    /// <param name="outcome">The bind outcome.</param>
    /// <param name="status">The wire status byte.</param>
    /// <param name="receipt">The bind receipt the device wrote - the
    /// token the caller presents on later capability-gated
    /// commands.</param>
    public BindServerReply(BindServerOutcome outcome, byte status, byte[] receipt)
    {
        // Receipt is stored as given, with no null or length check, and the same array is shared
        // with the caller.
        Outcome = outcome;
        Status = status;
        // A default-constructed struct has a null Receipt and the default Outcome, so IsBound
        // depends only on whether that default equals Bound.
        Receipt = receipt;
    }

    /// <summary>Gets the bind outcome.</summary>
    public BindServerOutcome Outcome { get; }

    /// <summary>Gets the wire status byte.</summary>
    public byte Status { get; }

    /// <summary>Gets the bind receipt.</summary>
    public byte[] Receipt { get; }

    /// <summary>Gets whether the device accepted the bind.</summary>
    public bool IsBound => Outcome == BindServerOutcome.Bound;
}
