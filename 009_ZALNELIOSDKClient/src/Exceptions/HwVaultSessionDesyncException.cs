namespace ZALNELIO.SDK.Client.Exceptions;

/// <summary>
/// Thrown when the device answered a command with a session-encrypted reply
/// because it still holds a session from an earlier connection.
/// </summary>
public sealed class HwVaultSessionDesyncException : HwVaultException
{
    /// <summary>
    /// Initialises a new instance of the <see cref="HwVaultSessionDesyncException"/> class.
    /// </summary>
    /// <param name="command">The ZALNELIO command that was answered with a session reply</param>
    public HwVaultSessionDesyncException(byte command)
        : base($"ZALNELIO command 0x{command:X2} was answered with a session-encrypted reply: the key still holds a session " +
               "from an earlier connection.")
    {
        // Kept as the raw byte so callers can match the failing command without parsing the
        // message, which shows it as two hex digits, e.g. 0x02.
        Command = command;
    }

    /// <summary>
    /// The command byte that drew the session-encrypted reply; any value 0x00 to 0xFF.
    /// </summary>
    public byte Command { get; }
}
