using ZALNELIO.SDK.Client.Protocol;

namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>
/// A command was refused: by the device (<see cref="Status"/>, an <c>Hk5StatusCode</c>) or by the
/// host before it was sent (<see cref="AuthReason"/>).
/// </summary>
public sealed class HwVaultCommandException(byte status, Hk5AuthErrorReason? authReason = null)
    : HwVaultException(authReason is { } reason
        ? $"The command was refused on the host: {reason}."
        : $"The device refused the command with status 0x{status:X2}.")
{
    public byte Status { get; } = status;

    public Hk5AuthErrorReason? AuthReason { get; } = authReason;
}
