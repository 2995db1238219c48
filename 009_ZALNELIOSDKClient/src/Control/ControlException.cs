using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Exceptions;

namespace ZALNELIO.SDK.Client.Control;

/// <summary>
/// The device answered a control message with a <c>CONTROL_STATUS</c> instead of a reply value.
/// </summary>
public sealed class ControlException(byte status, PinFailureInfo? pinFailure = null)
    : HwVaultException($"The device refused the control message with status 0x{status:X2}.")
{
    public byte Status { get; } = status;

    /// <summary>Attempts left, for a wrong PIN.</summary>
    public PinFailureInfo? PinFailure { get; } = pinFailure;
}
