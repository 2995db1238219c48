using System;
using System.Buffers.Binary;

namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Active device PIN / PUK / session-policy profile returned by
/// GET_DEVICE_PROFILE (<c>HKR.md</c> §3.3).
///
/// <para>Wire format (6 bytes):</para>
/// <code>
///   offset  type    field
///   ------  ------- -------
///    0      u8      pin_min_len
///    1      u8      puk_min_len
///    2      u8      puk_attempts_max
///    3      u16 LE  session_timeout_sec
///    5      u8      session_timeout_type
/// </code>
/// </summary>
public sealed class GetDeviceProfileReply
{
    /// <summary>Wire size of a device-profile payload in bytes.</summary>
    public const int ProfileSize = 6;

    /// <summary>
    /// Parses the 6-byte wire payload into the structured view.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Thrown when <paramref name="data"/> is shorter than
    /// <see cref="ProfileSize"/>.
    /// </exception>
    public GetDeviceProfileReply(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // Longer payloads are accepted and bytes past offset 5 are ignored; only payloads that are
        // too short throw.
        if (data.Length < ProfileSize)
        {
            throw new ArgumentException(
                $"Malformed device profile: expected {ProfileSize} bytes, got {data.Length}.",
                nameof(data));
        }

        // Each byte field is taken as-is with no range check, so zero or implausible limits are
        // passed through unchanged.
        PinMinLen = data[0];
        PukMinLen = data[1];
        PukAttemptsMax = data[2];
        // Bytes 3 and 4 are little-endian. Example: 0x2C, 0x01 gives 300 seconds. The maximum is
        // 65535.
        SessionTimeoutSec = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(3, 2));
        // The type byte is kept raw; unknown values are not rejected.
        SessionTimeoutType = data[5];
    }

    /// <summary>Gets the configured minimum PIN length in digits
    /// (<c>HKR.md</c> §3.3).</summary>
    public byte PinMinLen { get; }

    /// <summary>Gets the configured minimum PUK length in digits
    /// (<c>HKR.md</c> §3.3).</summary>
    public byte PukMinLen { get; }

    /// <summary>Gets the configured PUK attempt ceiling.</summary>
    public byte PukAttemptsMax { get; }

    /// <summary>Gets the configured session timeout in seconds
    /// (<c>HKR.md</c> §3.3).</summary>
    public ushort SessionTimeoutSec { get; }

    /// <summary>Gets the configured session-timeout type
    /// (<c>HKR.md</c> §3.3), which selects the device signal that feeds
    /// the countdown.</summary>
    public byte SessionTimeoutType { get; }
}
