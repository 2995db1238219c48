using System.Buffers.Binary;
using ZALNELIO.Protocol;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// The bare ZALNELIO command channel: the identity a Device Info block carries, read
/// without entering firmware update mode.
/// </summary>
/// <remarks>
/// The channel is the ZALNELIO request/reply one (protocol.md §3.2.1), spoken
/// through <see cref="UsbCommandPort"/>.
/// </remarks>
public sealed class Hk5CommandChannel : ILogPageSource, IDisposable
{
    /// <summary>STATUS bit 3: a serialized certificate is present (protocol.md §3.5.1).</summary>
    public const byte ProvisionedFlag = 0x08;

    /// <summary>STATUS bit 0: the identity fields hold a programmed serial (protocol.md §3.5.1).</summary>
    /// <remarks>
    /// What decides between a key the station has programmed and one still out
    /// of the box.
    /// </remarks>
    public const byte SerialProgrammedFlag = 0x01;

    private const byte DeviceGetInfoCommand = 0x02;
    private const byte DeviceGetCertificateCommand = 0x15;
    private const byte DeviceStatusCommand = 0x40;
    private const byte DeviceLogCommand = 0x44;
    private const int UnknownCommandStatus = 11;

    private readonly UsbCommandPort _port;
    private readonly TimeSpan _timeout;

    public Hk5CommandChannel(string portName, TimeSpan? timeout = null)
    {
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
        _port = UsbCommandPort.Open(portName);
    }

    /// <summary>
    /// The STATUS flag byte, or <c>null</c> when the key does not answer.
    /// </summary>
    /// <remarks>
    /// Read before anything that can refuse: the identity block arrives only
    /// once the key has one, so the flags are all an unprogrammed key can say.
    /// </remarks>
    public byte? TryGetStatusFlags()
    {
        var result = Exchange(DeviceStatusCommand, ReadOnlySpan<byte>.Empty);
        // Any reply length other than one byte is treated as no answer.
        return result.IsOk && result.Data.Length == 1 ? result.Data[0] : null;
    }

    /// <summary>
    /// The identity block (protocol.md §3.5.1), or <c>null</c> when there is
    /// none to read: no reply at all, a non-zero status, or a body that does
    /// not parse as a block.
    /// </summary>
    /// <remarks>
    /// A reply with an empty serial is a key before its programming step.
    /// </remarks>
    public DeviceInfoBlock? TryGetDeviceInfo()
    {
        var result = Exchange(DeviceGetInfoCommand, ReadOnlySpan<byte>.Empty);
        // Parse is what decides whether the body holds a whole block.
        return result.IsOk && result.Data.Length > 0
            ? DeviceInfoBlock.TryParse(result.Data)
            : null;
    }

    /// <summary>
    /// One page of the key's own log (protocol.md §3.5.5).
    /// </summary>
    public LogPageReply TryGetLogPage(uint startSeq, ushort startOffset)
    {
        var payload = new byte[6];
        // Payload layout: sequence as four little-endian bytes, then offset as two; for example
        // seq 1 and offset 2 give 01 00 00 00 02 00.
        BinaryPrimitives.WriteUInt32LittleEndian(payload, startSeq);
        BinaryPrimitives.WriteUInt16LittleEndian(payload.AsSpan(4), startOffset);

        var result = Exchange(DeviceLogCommand, payload);
        if (result.IsOk)
            return new LogPageReply(LogPageOutcome.Page, result.Data, null);

        // An 'Unknown command' status is a key on firmware that predates the
        // verb, so it is reported as unsupported - never as a page that simply
        // said nothing.
        if (result.Outcome == UsbCommandOutcome.StatusRefused
            && result.Status == UnknownCommandStatus)
            return new LogPageReply(
                LogPageOutcome.Unsupported, null, Hk5StatusCode.Describe(result.Status));

        if (result.Outcome == UsbCommandOutcome.StatusRefused)
            return new LogPageReply(
                LogPageOutcome.Refused, null, Hk5StatusCode.Describe(result.Status));

        // Anything other than OK or a refused status, such as a timeout, is reported as NoAnswer.
        return new LogPageReply(LogPageOutcome.NoAnswer, null, null);
    }

    /// <summary>
    /// The key's DER certificate (protocol.md §3.5.2), or <c>null</c> when it
    /// does not answer or refuses the verb.
    /// </summary>
    public byte[]? TryGetCertificateDer()
    {
        var result = Exchange(DeviceGetCertificateCommand, ReadOnlySpan<byte>.Empty);
        // An OK reply with no bytes counts as no certificate, so an empty array is never handed to
        // the parser.
        return result.IsOk && result.Data.Length > 0 ? result.Data : null;
    }

    private UsbCommandResult Exchange(byte command, ReadOnlySpan<byte> data) =>
        _port.Exchange(command, data, _timeout);

    public void Dispose() => _port.Dispose();
}

/// <summary>How one log-page read answered.</summary>
public readonly record struct LogPageReply(LogPageOutcome Outcome, byte[]? Page, string? Error);
