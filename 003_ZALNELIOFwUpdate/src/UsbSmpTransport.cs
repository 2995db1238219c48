using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZALNELIO.FwUpdate;

/// <summary>
/// SMP channel over a USB CDC-ACM serial port: frames are written to the port's stream, and every
/// chunk read from it is raised through <see cref="NotificationReceived"/>.
/// </summary>
internal sealed class UsbSmpTransport : ISmpTransport
{
    /// <summary>
    /// Reported as MaxWriteSize; callers size each outgoing write to fit this.
    /// </summary>
    private const int DeviceNetbufSize = 1230;

    private readonly System.IO.Ports.SerialPort _port;
    private readonly ILogger _logger;
    private readonly Task _readLoop;
    private readonly CancellationTokenSource _readCts = new();
    /// <summary>
    /// Set to 1 once, by Interlocked.Exchange, so DisposeAsync runs its body only once.
    /// </summary>
    private int _disposed;

    private UsbSmpTransport(System.IO.Ports.SerialPort port, ILogger logger)
    {
        _port = port;
        _logger = logger;
        // Reading starts in the constructor, so handlers attached after CreateAsync can miss the
        // first bytes.
        _readLoop = Task.Run(() => ReadLoopAsync(_readCts.Token));
    }

    public event EventHandler<ReadOnlyMemory<byte>>? NotificationReceived;

    public int MaxWriteSize => DeviceNetbufSize;

    public static Task<UsbSmpTransport> CreateAsync(
        string portName,
        ILogger? logger = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var port = new System.IO.Ports.SerialPort(portName, 115200)
        {
            // DTR and RTS are both asserted so the device sees the host as present.
            DtrEnable    = true,
            RtsEnable    = true,
            ReadTimeout  = -1,
            WriteTimeout = 5000,
        };

        try { port.Open(); }
        catch (Exception ex) { throw new SmpException($"Failed to open {portName}: {ex.Message}", ex); }

        // Completes synchronously; the port is already open when the transport is returned.
        return Task.FromResult(new UsbSmpTransport(port, logger ?? NullLogger.Instance));
    }

    public async Task SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
    {
        try
        {
            await _port.BaseStream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new SmpException($"USB write failed: {ex.Message}", ex);
        }
    }

    private async Task ReadLoopAsync(CancellationToken cancellationToken)
    {
        var buf = new byte[4096];
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var read = await _port.BaseStream.ReadAsync(buf, cancellationToken).ConfigureAwait(false);
                if (read <= 0)
                    continue;

                var raiser = NotificationReceived;
                // Each chunk is copied, because buf is reused by the next read.
                raiser?.Invoke(this, buf.AsMemory(0, read).ToArray());
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.IO.IOException or ObjectDisposedException) { }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "USB SMP read loop ended unexpectedly.");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second or concurrent call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _readCts.Cancel();
        // Dispose before awaiting the read loop: closing the handle unparks a read blocked in the
        // driver, so the cancelled loop can end.
        try { _port.Dispose(); }
        catch { }

        try { await _readLoop.ConfigureAwait(false); }
        catch { }

        // Disposed only after the loop has finished, so the loop never reads a disposed token.
        _readCts.Dispose();
    }
}
