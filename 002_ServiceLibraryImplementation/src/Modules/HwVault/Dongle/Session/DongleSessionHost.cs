using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Connection.Dongle.Events;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using ZALNELIO.SDK.Client.Connection.Dongle.Session;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

/// <summary>
/// Holds the one session on the ranging dongle's command port and polls its <c>status</c> into
/// <see cref="DongleLinkState"/>.
/// </summary>
internal sealed class DongleSessionHost : IDongleSessionHost
{
    /// <summary>The poll cadence; PollNow brings the next poll forward.</summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly IDongleSessionFactory _factory;
    private readonly TimeProvider _time;
    private readonly ILogger<DongleSessionHost> _logger;

    /// <summary>Serialises open, close and fault teardown; never held while events are raised.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private DongleSession? _session;
    private string? _handle;
    private DongleVersion? _version;
    private DongleLinkState _link = DongleLinkState.Closed;
    private CancellationTokenSource? _pollCts;
    private TaskCompletionSource _wake = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public DongleSessionHost(IDongleSessionFactory factory, TimeProvider time, ILogger<DongleSessionHost> logger)
    {
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public DongleSession? Session => _session;

    public DongleVersion? Version => _version;

    public DongleLinkState Link => _link;

    public event EventHandler<DongleLinkState>? LinkChanged;

    public event EventHandler<DongleEvent>? EventReceived;

    public event EventHandler? SessionFaulted;

    public bool IsOpenFor(string handle) =>
        _session is { IsOpen: true } && string.Equals(_handle, handle, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null when the port could not be opened or gave no version; the caller retries.
    /// </summary>
    public async Task<DongleVersion?> OpenAsync(UsbDeviceInfo dongle, CancellationToken cancellationToken)
    {
        DongleSession session;
        DongleVersion version;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsOpenFor(dongle.Handle))
                return _version;

            // One session only: whatever else is open goes first.
            Teardown();

            if (dongle.CommandPortName is not { } port)
                return null;

            session = _factory.Create(port);
            try
            {
                session.Open();
                version = await session.GetVersionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(ex, "The ranging dongle on {Port} did not answer the handshake.", port);
                session.Dispose();
                SessionFaulted?.Invoke(this, EventArgs.Empty);
                return null;
            }
            catch
            {
                session.Dispose();
                throw;
            }

            session.EventReceived += OnSessionEvent;
            _session = session;
            _handle = dongle.Handle;
            _version = version;
            _pollCts = new CancellationTokenSource();
            _ = PollLoopAsync(session, _pollCts.Token);
        }
        finally
        {
            _gate.Release();
        }

        // The first poll is what settles the link into Standby, and runs before the caller hears
        // the version.
        await PollOnceAsync(session, CancellationToken.None).ConfigureAwait(false);
        return version;
    }

    public async Task CloseAsync(string? handle = null)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_session is null || (handle is not null && !string.Equals(handle, _handle, StringComparison.OrdinalIgnoreCase)))
                return;
            Teardown();
        }
        finally
        {
            _gate.Release();
        }

        SetLink(DongleLinkState.Closed);
    }

    public void PollNow() => Volatile.Read(ref _wake).TrySetResult();

    /// <summary>Under _gate. Cancelling the poll and disposing the session ends any exchange in flight.</summary>
    private void Teardown()
    {
        if (_session is not { } session)
            return;

        _pollCts?.Cancel();
        _pollCts?.Dispose();
        _pollCts = null;
        session.EventReceived -= OnSessionEvent;
        session.Dispose();
        _session = null;
        _handle = null;
        _version = null;
        _logger.LogInformation("Ranging dongle session closed.");
    }

    private async Task PollLoopAsync(DongleSession session, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var wake = Volatile.Read(ref _wake);
            try
            {
                await Task.WhenAny(wake.Task, Task.Delay(PollInterval, _time, cancellationToken)).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { return; }

            if (wake.Task.IsCompleted)
                Interlocked.CompareExchange(ref _wake, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously), wake);

            if (!cancellationToken.IsCancellationRequested)
                await PollOnceAsync(session, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task PollOnceAsync(DongleSession session, CancellationToken cancellationToken)
    {
        DongleStatus status;
        try
        {
            status = await session.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            await FaultAsync(session, ex).ConfigureAwait(false);
            return;
        }
        catch (OperationCanceledException) { return; }

        // Connected to a device other than the armed one is a foreign peer. The bond-lost flag
        // travels in the vault's +DEVSTATUS telemetry, whose layout is not read here.
        var foreign = status.Connected && status.Peer is { } peer && !(status.Armed is { } armed && peer.SameDevice(armed))
            ? status.Peer
            : null;
        var link = new DongleLinkState(status.Armed, status.Relay, status.RelayMax, foreign, BondLost: false, IsRead: true);

        if (ReferenceEquals(session, _session))
            SetLink(link);
    }

    /// <summary>A session that stops answering while believed open is closed and reported.</summary>
    private async Task FaultAsync(DongleSession session, Exception ex)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(session, _session))
                return;
            _logger.LogWarning(ex, "The ranging dongle stopped answering; closing its session.");
            Teardown();
        }
        finally
        {
            _gate.Release();
        }

        SetLink(DongleLinkState.Closed);
        SessionFaulted?.Invoke(this, EventArgs.Empty);
    }

    private void SetLink(DongleLinkState link)
    {
        if (Interlocked.Exchange(ref _link, link) == link)
            return;
        LinkChanged?.Invoke(this, link);
    }

    private void OnSessionEvent(object? sender, DongleEvent e)
    {
        // A link coming up or going down is polled at once rather than at the next cadence.
        if (e is DongleConnectedEvent or DongleDisconnectEvent)
            PollNow();
        EventReceived?.Invoke(this, e);
    }
}
