using System.Buffers.Binary;
using System.Text;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Protocol;

namespace ZALNELIO.SDK.Client.Commands.Model.Device;

/// <summary>
/// The GET_DEVICE_INFO record: <see cref="Data"/> is the whole record as the device sent it
/// (<c>[sig_len][signature][signed bytes]</c>, see <see cref="DeviceInfoSignature"/>); the rest is read
/// from the signed bytes:
/// <code>
///   offset  type    field
///    0      u8      pin_status (Hk5PinAuthStatus)
///    1      u8      pin attempts left this boot
///    2      u8      pin attempts left in total
///    3      u8      pake_kdf_profile
///    4      u32 LE  device_epoch
///    8      u32 LE  device time, Unix seconds (0 = clock not set)
///   12      6 bytes device profile (GetDeviceProfileReply)
///   18      serial, firmware, model, variant, server label: each u8 length + UTF-8
/// </code>
/// </summary>
public sealed class GetDeviceInfoReply
{
    private const int FixedSize = 12 + GetDeviceProfileReply.ProfileSize;

    /// <exception cref="HwVaultUnsupportedDeviceInfoException">The record does not have this layout.</exception>
    public GetDeviceInfoReply(byte[] data)
    {
        Data = data;
        if (!DeviceInfoSignature.TrySplit(data, out _, out ReadOnlySpan<byte> signed) || signed.Length < FixedSize)
            throw new HwVaultUnsupportedDeviceInfoException(data.Length);

        PinStatus = (Hk5PinAuthStatus)signed[0];
        RemainingPinAttemptsBoot = signed[1];
        RemainingPinAttemptsTotal = signed[2];
        PakeKdfProfile = signed[3];
        DeviceEpoch = BinaryPrimitives.ReadUInt32LittleEndian(signed[4..]);
        uint time = BinaryPrimitives.ReadUInt32LittleEndian(signed[8..]);
        DeviceTimeUtc = time == 0 ? null : DateTimeOffset.FromUnixTimeSeconds(time);
        Profile = new GetDeviceProfileReply(signed.Slice(12, GetDeviceProfileReply.ProfileSize).ToArray());

        var strings = new string[5];
        int at = FixedSize;
        for (int i = 0; i < strings.Length; i++)
        {
            if (at >= signed.Length || at + 1 + signed[at] > signed.Length)
                throw new HwVaultUnsupportedDeviceInfoException(data.Length);
            strings[i] = Encoding.UTF8.GetString(signed.Slice(at + 1, signed[at]));
            at += 1 + signed[at];
        }
        (SerialNumber, FirmwareVersion, ModelCode, Variant, ServerLabel) = (strings[0], strings[1], strings[2], strings[3], strings[4]);
    }

    public byte[] Data { get; }

    public Hk5PinAuthStatus PinStatus { get; }

    public byte RemainingPinAttemptsBoot { get; }

    public byte RemainingPinAttemptsTotal { get; }

    public byte PakeKdfProfile { get; }

    public uint? DeviceEpoch { get; }

    public DateTimeOffset? DeviceTimeUtc { get; }

    public GetDeviceProfileReply Profile { get; }

    public string SerialNumber { get; }

    public string FirmwareVersion { get; }

    public string ModelCode { get; }

    public string Variant { get; }

    /// <summary>The server the vault is bound to; empty when unbound.</summary>
    public string ServerLabel { get; }
}
