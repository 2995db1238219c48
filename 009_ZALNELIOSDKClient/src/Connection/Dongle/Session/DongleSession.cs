/*
 * Sends text commands to the dongle one at a time and pairs each with the next reply line read by
 * a background thread. SendAsync takes _commandGate, stores a TaskCompletionSource in
 * _pendingReply under _replyGate, writes the command and waits up to three seconds. Meanwhile
 * ReadLines assembles incoming bytes into lines, and OnLine either completes the pending reply or
 * raises EventReceived. Open must run first, since without the reader thread every command times
 * out; Dispose stops the reader loop and releases the port.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;

namespace ZALNELIO.SDK.Client.Connection.Dongle.Session;

/// <summary>
/// One open conversation with the ranging dongle over its serial port. Commands are lowercase words
/// ending in <c>\n</c>, sent one at a time; the reply is the next line that is not an async
/// <c>+…</c> line, or a <c>+FAIL</c> (a rejected command). Every <c>+…</c> line is also raised as an
/// <see cref="EventReceived"/> event.
/// </summary>
public sealed class DongleSession : IDisposable
{
    /// <summary>
    /// Each command waits at most this long for its reply; DisconnectAndAwaitLinkDownAsync uses it
    /// again for the +DISC wait.
    /// </summary>
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(3);

    private readonly IDongleSerialPort _port;
    private readonly ILogger<DongleSession> _logger;
    /// <summary>
    /// Lets only one command be in flight, so the next reply line can belong only to that command.
    /// </summary>
    private readonly SemaphoreSlim _commandGate = new(1, 1);
    private readonly object _replyGate = new();
    /// <summary>
    /// Set and cleared by SendAsync and completed by the reader thread, always under _replyGate; a
    /// reply line that arrives while this is null is dropped.
    /// </summary>
    private TaskCompletionSource<string>? _pendingReply;
    private Thread? _reader;
    /// <summary>
    /// Volatile so the reader thread sees the flag set by Dispose and leaves its loop.
    /// </summary>
    private volatile bool _disposed;

    public DongleSession(string portName, ILogger<DongleSession> logger)
        : this(new SerialDongleSerialPort(portName), logger)
    {
    }

    public DongleSession(IDongleSerialPort port, ILogger<DongleSession> logger)
    {
        _port = port;
        _logger = logger;
    }

    public bool IsOpen => _port.IsOpen && !_disposed;

    public event EventHandler<DongleEvent>? EventReceived;

    /// <summary>Opens the port and starts reading lines.</summary>
    public void Open()
    {
        _port.Open();
        // A background thread does not keep the process alive; with SerialDongleSerialPort a read
        // returns 0 after 500 ms of silence, so the loop rechecks _disposed regularly.
        _reader = new Thread(ReadLines) { IsBackground = true, Name = "DongleSession reader" };
        _reader.Start();
    }

    public async Task<DongleVersion> GetVersionAsync(CancellationToken cancellationToken = default) =>
        DongleVersion.Parse((await SendAsync("version", cancellationToken)).Line);

    public async Task<DongleStatus> GetStatusAsync(CancellationToken cancellationToken = default) =>
        DongleStatus.Parse((await SendAsync("status", cancellationToken)).Line);

    public async Task<DongleBonds> GetBondsAsync(CancellationToken cancellationToken = default) =>
        DongleBonds.Parse((await SendAsync("bonds", cancellationToken)).Line);

    public Task<DongleReply> SetScanningAsync(bool on, CancellationToken cancellationToken = default) =>
        SendAsync(on ? "scan on" : "scan off", cancellationToken);

    /// <summary>Starts a pairing; its stages arrive as <see cref="DonglePairEvent"/>s.</summary>
    public Task<DongleReply> PairAsync(DongleAddress address, CancellationToken cancellationToken = default) =>
        SendAsync($"pair {address}", cancellationToken);

    public Task<DongleReply> UnpairAsync(DongleAddress address, CancellationToken cancellationToken = default) =>
        SendAsync($"unpair {address}", cancellationToken);

    public Task<DongleReply> UnpairAllAsync(CancellationToken cancellationToken = default) =>
        SendAsync("unpair all", cancellationToken);

    /// <summary>Makes the dongle connect to <paramref name="address"/> whenever it is in range.</summary>
    public Task<DongleReply> ArmAutoconnectAsync(DongleAddress address, CancellationToken cancellationToken = default) =>
        SendAsync($"arm {address}", cancellationToken);

    public Task<DongleReply> DisarmAutoconnectAsync(CancellationToken cancellationToken = default) =>
        SendAsync("disarm", cancellationToken);

    public Task<DongleReply> ResumeAutoconnectAsync(CancellationToken cancellationToken = default) =>
        SendAsync("resume", cancellationToken);

    public Task<DongleReply> DisconnectAsync(CancellationToken cancellationToken = default) =>
        SendAsync("disconnect", cancellationToken);

    /// <summary>Disconnects and waits for the dongle's <c>+DISC</c> (a reply time at most).</summary>
    public async Task<DongleReply> DisconnectAndAwaitLinkDownAsync(CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously so the awaiting code does not run on the reader thread
        // that raises the event.
        var down = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnEvent(object? sender, DongleEvent e)
        {
            if (e is DongleDisconnectEvent)
                down.TrySetResult();
        }

        // Subscribes before sending, so a +DISC that follows the reply closely is not missed.
        EventReceived += OnEvent;
        try
        {
            DongleReply reply = await DisconnectAsync(cancellationToken);
            // Waits only when the dongle accepted the command; if no +DISC comes within three
            // seconds, WaitAsync throws TimeoutException.
            if (reply.IsOk)
                await down.Task.WaitAsync(ReplyTimeout, cancellationToken);
            return reply;
        }
        finally
        {
            EventReceived -= OnEvent;
        }
    }

    private async Task<DongleReply> SendAsync(string command, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        await _commandGate.WaitAsync(cancellationToken);
        try
        {
            var reply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Stored before the write so that even an immediate reply finds a source to complete.
            lock (_replyGate) _pendingReply = reply;
            _logger.LogDebug("Dongle <- {Command}", command);
            _port.Write(command + "\n");
            // Throws TimeoutException after three seconds or OperationCanceledException on
            // cancellation; the finally block runs in both cases.
            return new DongleReply(await reply.Task.WaitAsync(ReplyTimeout, cancellationToken));
        }
        finally
        {
            // Cleared before the gate is released, so the next command starts with its own fresh
            // source.
            lock (_replyGate) _pendingReply = null;
            _commandGate.Release();
        }
    }

    private void ReadLines()
    {
        var buffer = new byte[256];
        var line = new StringBuilder();
        try
        {
            while (!_disposed && _port.IsOpen)
            {
                int n = _port.Read(buffer, 0, buffer.Length);
                // Decodes each chunk as ASCII; a partial line stays in the builder until its '\n'
                // arrives in a later read.
                foreach (char c in Encoding.ASCII.GetString(buffer, 0, n))
                {
                    if (c != '\n')
                    {
                        line.Append(c);
                        continue;
                    }
                    // Trimming '\r' accepts both CRLF and LF endings, and blank lines are skipped.
                    string text = line.ToString().Trim('\r', ' ');
                    line.Clear();
                    if (text.Length > 0)
                        OnLine(text);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException)
        {
            _logger.LogWarning(ex, "The dongle's serial port stopped reading.");
        }
    }

    private void OnLine(string line)
    {
        _logger.LogDebug("Dongle -> {Line}", line);
        // A +FAIL line both answers the pending command and, since it starts with '+', is raised
        // as an event.
        bool isEvent = line.StartsWith('+');
        if (!isEvent || line.StartsWith("+FAIL", StringComparison.Ordinal))
        {
            lock (_replyGate) _pendingReply?.TrySetResult(line);
        }
        if (isEvent)
            EventReceived?.Invoke(this, DongleEvent.Parse(line));
    }

    public void Dispose()
    {
        // Set first so the reader loop stops on its next check instead of reading from a disposed
        // port.
        _disposed = true;
        _port.Dispose();
        _commandGate.Dispose();
    }
}
