using System.IO.Ports;
using System.Text;
using ZALNELIO.Protocol;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Reads the dongle's ring buffer through its log port (protocol.md §3.3.1).
/// </summary>
/// <remarks>
/// Exists for when the dongle's own firmware log is the only evidence of what
/// the key and the dongle talked about.
/// </remarks>
public sealed class DongleLogChannel : ILogPageSource, IDisposable
{
    private readonly SerialPort _port;
    private readonly TimeSpan _timeout;

    public DongleLogChannel(string portName, TimeSpan? timeout = null)
    {
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
        _port = new SerialPort(portName, 115200)
        {
            Encoding = Encoding.ASCII,
            NewLine = "\n",
            ReadTimeout = (int)_timeout.TotalMilliseconds,
            WriteTimeout = 5000,
            DtrEnable = true,
        };
        _port.Open();
        // The pause and the discard drop whatever the dongle prints once the port opens, so the
        // first line read belongs to the request.
        Thread.Sleep(200);
        _port.DiscardInBuffer();
    }

    /// <inheritdoc />
    public LogPageReply TryGetLogPage(uint startSeq, ushort startOffset)
    {
        try
        {
            _port.Write($"log {startSeq} {startOffset}\n");
            var deadline = DateTime.UtcNow + _timeout;
            // Lines that do not parse as a reply are skipped until the deadline; ReadLine's own
            // timeout ends the wait for a silent port.
            while (DateTime.UtcNow < deadline)
            {
                if (ParseReply(_port.ReadLine()) is { } reply) return reply;
            }
        }
        catch (Exception ex)
            when (ex is TimeoutException or IOException or InvalidOperationException)
        {
        }

        // Timeouts and port errors become NoAnswer, but a malformed OK line from ParseReply still
        // throws.
        return new LogPageReply(LogPageOutcome.NoAnswer, null, null);
    }

    /// <summary>Parses one reply line, or <c>null</c> for a line that is not one.</summary>
    /// <remarks>
    /// The reply to any other command is no reply to this one: ignore it and keep
    /// reading until the deadline. Public for its tests rather than for callers.
    /// </remarks>
    public static LogPageReply? ParseReply(string line)
    {
        line = line.Trim('\r', '\n', ' ');

        if (line.StartsWith("OK ", StringComparison.Ordinal))
        {
            byte[] page;
            try
            {
                // Everything after "OK " must be hex; for example "OK 0aff" gives the two bytes
                // 0x0A and 0xFF.
                page = Convert.FromHexString(line.AsSpan(3));
            }
            catch (FormatException)
            {
                // A bad page is thrown rather than mapped to NoAnswer, so a garbled reply is not
                // mistaken for silence.
                throw new FormatException("the dongle's log reply is not hex");
            }
            return new LogPageReply(LogPageOutcome.Page, page, null);
        }

        // A dongle that predates the verb answers 'ERR unknown command'; every
        // other 'ERR ' reply is a refusal whose suffix says why.
        if (line.StartsWith("ERR unknown command", StringComparison.Ordinal))
        {
            // Slicing at 4 keeps the reason text, so "ERR unknown command" yields "unknown
            // command".
            return new LogPageReply(LogPageOutcome.Unsupported, null, line[4..]);
        }
        if (line.StartsWith("ERR ", StringComparison.Ordinal))
        {
            return new LogPageReply(LogPageOutcome.Refused, null, line[4..]);
        }

        return null;
    }

    public void Dispose() => _port.Dispose();
}
