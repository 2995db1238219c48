using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// Reads <see cref="ILiveLogPort"/> and hands over one log line per call to <see cref="FollowAsync"/>'s callback.
///
/// <para>Kept apart from <see cref="SerialLiveLogPort"/> so it can run without hardware. Lines are split on <c>\n</c>, not on <c>\r</c>.
/// A carriage return without a line feed does not end a line.</para>
/// </summary>
public sealed class LiveLogFollower
{
    /// <summary>
    /// How often a pending read is checked for liveness. A blocked read cannot see a port that went away,
    /// so the port's presence is sampled instead.
    /// </summary>
    public static readonly TimeSpan PresenceCheckInterval = TimeSpan.FromMilliseconds(300);

    private readonly Func<string, ILiveLogPort> _open;
    private readonly Func<string?> _currentPort;
    private readonly TimeSpan _checkInterval;

    /// <summary>
    /// <paramref name="currentPort"/> is how a dropped port is followed. It is read again on each attempt
    /// rather than captured once. Null from it means the panel is detached right now, so keep trying.
    /// </summary>
    public LiveLogFollower(Func<string?> currentPort, Func<string, ILiveLogPort>? open = null, TimeSpan? checkInterval = null)
    {
        _currentPort = currentPort;
        _open = open ?? UsbPorts.OpenLiveLog;
        _checkInterval = checkInterval ?? PresenceCheckInterval;
    }

    /// <summary>
    /// Follows until <paramref name="cancellationToken"/> is cancelled, reporting each complete line and each loss or reopen of the port.
    /// </summary>
    public async Task FollowAsync(string firstPort, Action<string> onLine, Action<LiveLogPortEvent, string> onEvent,
        CancellationToken cancellationToken)
    {
        // One splitter serves the whole follow, so a line cut by a read boundary is completed by
        // the next read.
        var splitter = new LiveLogLineSplitter();
        var portName = firstPort;
        // The first open is not retried. If it throws, FollowAsync fails. Only later losses go
        // through ReopenAsync.
        ILiveLogPort? port = _open(firstPort);
        var buffer = new byte[4096];

        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (port == null)
                {
                    (port, portName) = await ReopenAsync(portName, cancellationToken).ConfigureAwait(false);
                    if (port == null)
                        return;
                    onEvent(LiveLogPortEvent.Reopened, portName);
                }

                var read = await ReadWhileAliveAsync(port, buffer, cancellationToken).ConfigureAwait(false);
                if (read > 0)
                {
                    // read is at most 4096 here, and only the filled part of the buffer is split.
                    foreach (var line in splitter.Append(buffer.AsSpan(0, read)))
                        onLine(line);
                    continue;
                }

                // Nothing was read. The port counts as lost only if it no longer answers.
                if (cancellationToken.IsCancellationRequested)
                    return;
                // A zero-byte read from a live port is waited out for one interval, so the loop
                // does not spin.
                if (port.IsAlive)
                {
                    if (!await DelayAsync(cancellationToken).ConfigureAwait(false))
                        return;
                    continue;
                }

                // The unfinished line is emitted now, so that bytes arriving after a reopen are
                // not glued onto it.
                var partial = splitter.Flush();
                if (partial != null)
                    onLine(partial);
                port.Dispose();
                port = null;
                onEvent(LiveLogPortEvent.Lost, portName);
            }
        }
        finally
        {
            // port is null after a loss or a cancelled reopen, so only a port still held is
            // disposed here.
            port?.Dispose();
        }
    }

    /// <summary>
    /// Reads until bytes arrive or the panel is seen to have gone away.
    ///
    /// <para>The pending read is supervised through <see cref="ILiveLogPort.IsAlive"/>, because a serial read
    /// does not reliably end when the port disappears.</para>
    /// </summary>
    private async Task<int> ReadWhileAliveAsync(ILiveLogPort port, byte[] buffer, CancellationToken cancellationToken)
    {
        using var readCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A linked source lets this method cancel the read on loss without cancelling the caller's
        // token.
        var read = port.ReadAsync(buffer, readCancel.Token);

        while (!read.IsCompleted)
        {
            // The delay shares the caller's token, so cancellation wakes the loop at once. WhenAny
            // does not throw for the cancelled delay.
            await Task.WhenAny(read, Task.Delay(_checkInterval, cancellationToken)).ConfigureAwait(false);
            if (read.IsCompleted)
                break;

            // The read may not honour the cancellation. Its eventual fault is observed so it does not go unobserved.
            if (cancellationToken.IsCancellationRequested || !port.IsAlive)
            {
                await readCancel.CancelAsync().ConfigureAwait(false);
                // Reading t.Exception marks a late fault as observed, so it does not surface as an
                // unobserved task exception.
                _ = read.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                return 0;
            }
        }

        try
        {
            // Exception types other than those caught below propagate out of FollowAsync.
            return await read.ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException or TimeoutException)
        {
            // Exit like a read that returned nothing. The caller decides whether the port is gone.
            return 0;
        }
    }

    /// <summary>Null port means cancelled while waiting.</summary>
    private async Task<(ILiveLogPort? Port, string PortName)> ReopenAsync(string lastName, CancellationToken cancellationToken)
    {
        // Each attempt waits one interval first, so the first reopen comes at least one interval
        // after the loss.
        while (await DelayAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_currentPort() is not { } port)
                continue;
            try
            {
                return (_open(port), port);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Not there yet: ask again after the next interval.
            }
        }
        return (null, lastName);
    }

    /// <returns>False if cancelled.</returns>
    private async Task<bool> DelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_checkInterval, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}

/// <summary>
/// A real serial port for the live log.
/// </summary>
public sealed class SerialLiveLogPort : ILiveLogPort
{
    private readonly SerialPort _port;

    private SerialLiveLogPort(SerialPort port)
    {
        _port = port;
    }

    public static ILiveLogPort Open(string portName)
    {
        // Reads go through BaseStream as raw bytes, so Encoding only affects SerialPort's string
        // APIs. Decoding is left to the splitter.
        var port = new SerialPort(portName, 115200)
        {
            Encoding = Encoding.Latin1,
            WriteTimeout = 1000,
            DtrEnable = true,
        };
        try
        {
            port.Open();
            return new SerialLiveLogPort(port);
        }
        catch
        {
            // A failed Open must not leave the SerialPort undisposed. The exception still reaches
            // ReopenAsync, which retries on the IO types it catches.
            port.Dispose();
            throw;
        }
    }

    public Task<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken) =>
        _port.BaseStream.ReadAsync(buffer, cancellationToken).AsTask();

    public bool IsAlive
    {
        // BytesToRead queries the driver; a vanished or closed port answers with an exception.
        get
        {
            try
            {
                _ = _port.BytesToRead;
                return true;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    public void Dispose()
    {
        try
        {
            if (_port.IsOpen)
                _port.Close();
        }
        catch (IOException)
        {
            // Gone already.
        }
        // This runs even when Close failed because the device vanished.
        _port.Dispose();
    }
}

/// <summary>
/// Assembles the transport reads into lines: split on <c>\n</c>, terminator dropped, ANSI escapes and
/// trailing <c>\r</c> stripped.
/// </summary>
public sealed partial class LiveLogLineSplitter
{
    private readonly List<byte> _pending = new();

    /// <summary>
    /// The complete lines among <paramref name="bytes"/>, in order; an unterminated remainder is kept for the next call,
    /// and <see cref="Flush"/> returns it if it never completes.
    /// </summary>
    public IReadOnlyList<string> Append(ReadOnlySpan<byte> bytes)
    {
        var lines = new List<string>();
        foreach (var b in bytes)
        {
            // Splitting on byte 0x0A before decoding suits UTF-8. That byte never occurs inside a
            // multi-byte sequence, so a character split across reads is still decoded whole.
            if (b == (byte)'\n')
            {
                lines.Add(Clean(_pending));
                _pending.Clear();
            }
            else
            {
                _pending.Add(b);
            }
        }
        return lines;
    }

    /// <summary>
    /// The unterminated remainder at end of stream, cleaned the same way, or null if there is none.
    /// </summary>
    public string? Flush()
    {
        if (_pending.Count == 0)
            return null;
        var line = Clean(_pending);
        _pending.Clear();
        return line;
    }

    /// <summary>
    /// Decodes the line, removes ANSI escape sequences, then trims trailing <c>\r</c>s.
    /// </summary>
    private static string Clean(List<byte> bytes)
    {
        var text = Encoding.UTF8.GetString(bytes.ToArray());
        text = AnsiEscape().Replace(text, string.Empty);
        // Escapes are removed before trimming, so "ok\r\x1B[0m" ends as "ok".
        return text.TrimEnd('\r');
    }

    /// <summary>
    /// Matches CSI sequences: ESC, '[', parameter bytes, intermediate bytes, then one final byte.
    /// "\x1B[1;31m" is a single match.
    /// </summary>
    [GeneratedRegex(@"\x1B\[[0-9;?]*[ -/]*[@-~]")]
    private static partial Regex AnsiEscape();
}
