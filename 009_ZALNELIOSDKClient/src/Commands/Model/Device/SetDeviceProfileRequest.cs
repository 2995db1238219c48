namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// Device profile settings to store (SET_DEVICE_PROFILE, or inside SET_PIN). A null field keeps the
/// device's current value.
/// <para>Wire format (5 bytes): <c>[present:u8][pin_min_len:u8][session_timeout_sec:u16 LE][session_timeout_type:u8]</c>;
/// <c>present</c> bit 0 = pin_min_len, bit 1 = session_timeout_sec, bit 2 = session_timeout_type.</para>
/// </summary>
public sealed class SetDeviceProfileRequest
{
    public byte? PinMinLen { get; init; }

    public ushort? SessionTimeoutSec { get; init; }

    public byte? SessionTimeoutType { get; init; }

    public byte[] ToBytes()
    {
        var data = new byte[5];
        data[0] = (byte)((PinMinLen is null ? 0 : 1) | (SessionTimeoutSec is null ? 0 : 2) | (SessionTimeoutType is null ? 0 : 4));
        data[1] = PinMinLen ?? 0;
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), SessionTimeoutSec ?? 0);
        data[4] = SessionTimeoutType ?? 0;
        return data;
    }
}
