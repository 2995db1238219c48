using System.Buffers.Binary;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using Sdk = ZALNELIO.SDK.Client.Protocol.Hk5StatusCode;

namespace ZALNELIO.Protocol;

/// <summary>How one command on the key's USB command port was answered.</summary>
public enum UsbCommandOutcome
{
    /// <summary>The key answered with the OK status.</summary>
    Ok,

    /// <summary>The key answered with another status.</summary>
    StatusRefused,

    /// <summary>Nothing whole arrived before the timeout.</summary>
    NoReply,
}

/// <summary>One reply: its outcome, the key's status byte and the reply's data.</summary>
public readonly record struct UsbCommandResult(UsbCommandOutcome Outcome, int Status, byte[] Data)
{
    public bool IsOk => Outcome == UsbCommandOutcome.Ok;
}

/// <summary>
/// The key's request/reply command port (protocol.md §3.2.1). A request is
/// <c>[command u8][length u16 LE][data]</c>; the reply is <c>[status u8][length u16 LE][data]</c>,
/// status 0x01 meaning OK.
/// </summary>
public sealed class UsbCommandPort : IDisposable
{
    private const int HeaderSize = 3;

    private readonly Stream _stream;

    private UsbCommandPort(Stream stream) => _stream = stream;

    /// <summary>Opens the port by name through <see cref="UsbPorts.OpenCommand"/>.</summary>
    public static UsbCommandPort Open(string portName) => new(UsbPorts.OpenCommand(portName));

    /// <summary>Sends one command and reads its one reply within <paramref name="timeout"/>.</summary>
    public UsbCommandResult Exchange(byte command, ReadOnlySpan<byte> data, TimeSpan timeout)
    {
        var frame = new byte[HeaderSize + data.Length];
        frame[0] = command;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(1), (ushort)data.Length);
        data.CopyTo(frame.AsSpan(HeaderSize));
        _stream.Write(frame);
        _stream.Flush();

        if (_stream.CanTimeout) _stream.ReadTimeout = (int)timeout.TotalMilliseconds;
        try
        {
            var header = new byte[HeaderSize];
            _stream.ReadExactly(header);
            var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(1))];
            _stream.ReadExactly(body);
            return new UsbCommandResult(
                header[0] == Sdk.Ok ? UsbCommandOutcome.Ok : UsbCommandOutcome.StatusRefused, header[0], body);
        }
        catch (Exception ex) when (ex is TimeoutException or EndOfStreamException)
        {
            return new UsbCommandResult(UsbCommandOutcome.NoReply, 0, []);
        }
    }

    public void Dispose() => _stream.Dispose();
}

/// <summary>
/// The identity record GET_DEVICE_INFO returns: <c>[sig_len][signature][signed_bytes]</c>
/// (<see cref="DeviceInfoSignature"/>), the signed bytes a run of fields
/// <c>[tag u8][length u8][value]</c>: 1 serial, 2 variant, 3 firmware version, 4 model code
/// (UTF-8 text), 5 device epoch (u32 LE). Unknown tags are skipped.
/// </summary>
public sealed class DeviceInfoBlock
{
    public const byte SerialTag = 1, VariantTag = 2, VersionTag = 3, ModelTag = 4, EpochTag = 5;

    public string? SerialNumber { get; private init; }
    public bool IsSigned { get; private init; }
    public string? Variant { get; private init; }
    public string? FirmwareVersion { get; private init; }
    public string? ModelCode { get; private init; }
    public uint? DeviceEpoch { get; private init; }

    /// <summary>The block, or <c>null</c> when the record is malformed.</summary>
    public static DeviceInfoBlock? TryParse(byte[] data)
    {
        if (!DeviceInfoSignature.TrySplit(data, out var signature, out var fields)) return null;
        var fieldsByTag = new Dictionary<byte, byte[]>();
        for (int i = 0; i < fields.Length;)
        {
            if (i + 2 > fields.Length || i + 2 + fields[i + 1] > fields.Length) return null;
            fieldsByTag[fields[i]] = fields.Slice(i + 2, fields[i + 1]).ToArray();
            i += 2 + fields[i + 1];
        }
        string? Text(byte tag) => fieldsByTag.TryGetValue(tag, out var v) ? System.Text.Encoding.UTF8.GetString(v) : null;
        return new DeviceInfoBlock
        {
            IsSigned = signature.Length > 0,
            SerialNumber = Text(SerialTag),
            Variant = Text(VariantTag),
            FirmwareVersion = Text(VersionTag),
            ModelCode = Text(ModelTag),
            DeviceEpoch = fieldsByTag.TryGetValue(EpochTag, out var e) && e.Length == 4
                ? BinaryPrimitives.ReadUInt32LittleEndian(e) : null,
        };
    }
}

/// <summary>Text for the key's status bytes (the codes of the SDK's <see cref="Sdk"/>).</summary>
public static class Hk5StatusCode
{
    public static string Describe(int status) => status switch
    {
        Sdk.Ok => "OK",
        Sdk.ErrGeneral => "general error",
        Sdk.ErrInvalidParam => "invalid parameter",
        Sdk.ErrPinInvalid => "wrong PIN",
        Sdk.ErrPinBlocked => "PIN blocked",
        Sdk.ErrPinAuthBlocked => "authentication blocked",
        Sdk.ErrNotProvisioned => "not provisioned",
        Sdk.ErrPukNotSet => "PUK not set",
        Sdk.ErrPukInvalid => "wrong PUK",
        Sdk.ErrPukBlocked => "PUK blocked",
        Sdk.ErrInvalidCommand => "unknown command",
        Sdk.ErrCrc => "CRC check failed",
        Sdk.ErrInvalidState => "not allowed in the current state",
        Sdk.ErrNoCertificate => "no certificate",
        Sdk.ErrCrypto => "cryptographic operation failed",
        Sdk.ErrNotAuthenticated => "PIN verification required",
        Sdk.ErrPinTimeout => "timed out waiting for the user",
        Sdk.ErrPinChangeRequired => "PIN change required",
        Sdk.ErrStorageTableNotFound => "storage table not found",
        Sdk.ErrStorageRecordNotFound => "storage record not found",
        Sdk.ErrStorageValueTooBig => "storage value too big",
        Sdk.ErrStorageFull => "storage full",
        Sdk.ErrStorageIo => "storage I/O error",
        _ => $"status {status}",
    };
}
