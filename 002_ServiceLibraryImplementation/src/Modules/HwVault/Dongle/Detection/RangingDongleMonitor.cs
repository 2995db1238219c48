namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;

using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Connection.Dongle.Protocol;
using SolriRio.Common.PubSubMessages;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Session;

/// <summary>
/// Owns the ranging dongle's session and reports whether the dongle is present.
///
/// <para>A port whose read fails is not opened again until the device reappears.</para>
/// </summary>
internal sealed class RangingDongleMonitor : IRangingDongleMonitor
{
    /// <summary>
    /// Delays notifications by this much and collapses a burst of them into one evaluation.
    /// </summary>
    internal static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(500);

    /// <summary>How many times opening the session is attempted.</summary>
    internal const int ReadAttempts = 3;

    /// <summary>Waited on between attempts: the port is only briefly refused while it enumerates.</summary>
    internal static readonly TimeSpan ReadRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Must match the product id the WinRT trigger watches for, or enumeration and notifications
    /// would disagree about which devices count.
    /// </summary>
    private const int RangingDongleProductId = 21005;

    private readonly IUsbDeviceEnumerator _enumerator;
    private readonly IRangingDongleChangeTrigger _trigger;
    private readonly IDongleSessionHost _host;
    private readonly TimeProvider _time;
    private readonly ILogger<RangingDongleMonitor> _logger;
    private readonly object _sync = new();

    // PubSub delivery is the one thing that must not run out of order. The trigger and its debounce
    // converge on the current answer rather than act on the change they saw, so a fresh thread can
    // reach here while this one is still delivering a stale answer.
    private readonly object _raiseSync = new();

    // Guarded by _sync, which is never held across an await.
    private readonly Dictionary<string, DongleVersion?> _versions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Handles with an open attempt in flight; the Add in Reevaluate keeps a burst of reevaluations
    /// from starting two opens for the same dongle.
    /// </summary>
    private readonly HashSet<string> _opening = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<UsbDeviceInfo> _attached = Array.Empty<UsbDeviceInfo>();
    private CancellationTokenSource? _cts;
    private ITimer? _debounceTimer;
    private RangingDongleStatus _current = RangingDongleStatus.None;
    /// <summary>
    /// Touched only under _raiseSync, so compare-and-set against it and the delivery that follows
    /// happen as one step.
    /// </summary>
    private RangingDongleStatus _lastRaised = RangingDongleStatus.None;

    public event EventHandler<RangingDongleStatus>? StatusChanged;

    /// <summary>
    /// The result of a previous recompute, so safe to read, but by the time it is read it may already
    /// be stale.
    /// </summary>
    public RangingDongleStatus Current { get { lock (_sync) return _current; } }

    public RangingDongleMonitor(
        IUsbDeviceEnumerator enumerator,
        IRangingDongleChangeTrigger trigger,
        IDongleSessionHost host,
        TimeProvider time,
        ILogger<RangingDongleMonitor> logger)
    {
        _enumerator = enumerator ?? throw new ArgumentNullException(nameof(enumerator));
        _trigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_cts is not null)
                return;
            _cts = new CancellationTokenSource();
            // Created disarmed; OnTriggerChanged arms it, and each rearm inside the window pushes
            // the single evaluation back by another Debounce.
            _debounceTimer = _time.CreateTimer(_ => Reevaluate(raise: true), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        // The trigger is hooked after this evaluation so that the answer below cannot race a
        // notification. _lastRaised starts at _current, so nothing here raises before subscribers
        // could hear it.
        Reevaluate(raise: false);
        // Taken outside _sync, in the same order RaiseIfChanged uses, so the two locks can never
        // deadlock.
        lock (_raiseSync)
        {
            lock (_sync)
                _lastRaised = _current;
        }
        // A faulted session is treated like a device change, so the next debounced recompute can
        // reopen it.
        _host.SessionFaulted += OnTriggerChanged;
        _trigger.Changed += OnTriggerChanged;
        try
        {
            // A failed start is logged, not thrown: the monitor still holds the answer from the
            // evaluation above, just without updates.
            _trigger.Start();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ranging dongle watcher could not be started; attach and detach will go unnoticed.");
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        ITimer? timer;
        lock (_sync)
        {
            cts = _cts;
            timer = _debounceTimer;
            _cts = null;
            _debounceTimer = null;
            // A report handler thread can still be inside a recompute, and without this it would
            // restart the session after the one below closed it.
            _attached = Array.Empty<UsbDeviceInfo>();
            _versions.Clear();
            _opening.Clear();
            // No raise follows, so _lastRaised keeps the last delivered status.
            _current = RangingDongleStatus.None;
        }
        if (cts is null)
            return;

        _host.SessionFaulted -= OnTriggerChanged;
        _trigger.Changed -= OnTriggerChanged;
        _trigger.Stop();
        timer?.Dispose();

        // Cancelling first is what lets a read the Advanced SDK is hung in return instead of keeping
        // CloseAsync above it waiting for one.
        cts.Cancel();
        cts.Dispose();
        // Not awaited: Stop stays synchronous, and the cancellation above is what lets the close
        // finish.
        _ = _host.CloseAsync();

        // Deliberately not raised: above is the end of a session, and this object is never used again.
    }

    public void Dispose() => Stop();

    private void OnTriggerChanged(object? sender, EventArgs e)
    {
        lock (_sync)
        {
            // Stop may have won between the trigger firing and here, and the timer is gone with it.
            var timer = _debounceTimer;
            if (timer is null)
                return;
            // Called on every notification; with no period the timer fires once, Debounce after
            // the last of a burst.
            timer.Change(Debounce, Timeout.InfiniteTimeSpan);
        }
    }

    private void Reevaluate(bool raise)
    {
        List<UsbDeviceInfo> attached;
        try
        {
            // Runs outside _sync because enumeration can be slow; the result is only published
            // under the lock.
            attached = _enumerator.Enumerate().Where(d => d.ProductId == RangingDongleProductId).ToList();
        }
        catch (Exception ex)
        {
            // Keeping the last answer, rather than concluding the dongle is gone, is what lets one
            // failed enumeration recover at the next event.
            _logger.LogWarning(ex, "Could not enumerate ranging dongles.");
            // Also skips the raise, so subscribers keep the last status they were given.
            return;
        }

        (UsbDeviceInfo Dongle, CancellationToken Token)? open = null;
        RangingDongleStatus previous;
        RangingDongleStatus next;

        lock (_sync)
        {
            // Stop may have cleared state after the enumeration above; writing here would bring a
            // stopped monitor back to life.
            if (_cts is null)
                return;

            previous = _current;
            _attached = attached;

            // Forgets versions, including remembered failures, of devices now gone, so a replug
            // gets a fresh open attempt.
            foreach (var handle in _versions.Keys.Where(h => !IsAttachedUnsafe(h)).ToList())
                _versions.Remove(handle);

            next = ComputeUnsafe();
            _current = next;

            // One is the whole of what the architecture tolerates; zero, and two or more, both mean
            // not what this component was written for, so both are closed.
            if (attached.Count is 1 && attached[0] is { CommandPortName: not null } d)
            {
                // A read that failed is not tried again here, only a session that was open before.
                if (_host.IsOpenFor(d.Handle) is false
                    && (!_versions.TryGetValue(d.Handle, out var known) || known is not null))
                {
                    // The session is opened outside the lock, since _sync is never held across an
                    // await.
                    if (_opening.Add(d.Handle))
                        open = (d, _cts.Token);
                }
            }
        }

        // Whether or not the session should be open, the log says it, so that what the service
        // believes and what it should believe disagree visibly instead of invisibly.
        if (next != previous || raise is false)
        {
            // Also logged when raise is false, so the initial state from Start always appears
            // once.
            _logger.LogInformation("Ranging dongles: {State}, {Count} attached [{Handles}].",
                next.State, attached.Count, string.Join(", ", attached.Select(d => d.Handle)));
        }

        // One is the whole of what the architecture tolerates, above.
        if (attached.Count is not 1)
            _ = _host.CloseAsync();

        if (raise)
            RaiseIfChanged();

        // Started after raising, so subscribers first see Present with no version, then a second
        // change once the version is known.
        if (open is not null)
            _ = OpenSessionAsync(open.Value.Dongle, open.Value.Token);
    }

    private async Task OpenSessionAsync(UsbDeviceInfo dongle, CancellationToken cancellationToken)
    {
        DongleVersion? version = null;
        var attempts = 0;
        try
        {
            while (attempts < ReadAttempts)
            {
                ++attempts;
                // Null means the port could not be read; a non-null result means the host now
                // holds a session.
                version = await _host.OpenAsync(dongle, cancellationToken).ConfigureAwait(false);
                if (version is not null)
                    break;

                // The port is listed by enumeration before Windows has finished making it, so opening
                // it can briefly fail.
                if (attempts < ReadAttempts)
                    await Task.Delay(ReadRetryDelay, _time, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Opening the ranging dongle session on {Port} threw.", dongle.CommandPortName);
        }

        bool stillHere;
        lock (_sync)
        {
            // Cleared on every path except cancellation, which only comes from Stop, and Stop
            // empties the set anyway.
            _opening.Remove(dongle.Handle);
            stillHere = _cts is not null && IsAttachedUnsafe(dongle.Handle);
            if (stillHere)
            {
                // A null version is stored on purpose; it marks the port as failed, and Reevaluate
                // will not retry until the device reappears.
                _versions[dongle.Handle] = version;
                _current = ComputeUnsafe();
            }
        }

        if (stillHere is false)
        {
            // Removed, or Stop, while this awaited a read: do not leave the session the host is
            // now holding for a device that is gone.
            if (version is not null)
                await _host.CloseAsync(dongle.Handle).ConfigureAwait(false);
            return;
        }

        if (version is not null)
        {
            _logger.LogInformation("Ranging dongle on {Port} is running {Variant} {Version}, serial {Serial}.",
                dongle.CommandPortName, version.Variant ?? "(unknown variant)", version.Version ?? "(unknown)",
                version.Serial ?? "(not programmed)");
        }
        else
        {
            _logger.LogWarning("Could not open a session on the ranging dongle's port {Port} after {Attempts} attempts.",
                dongle.CommandPortName, attempts);
        }

        // Called with no lock held, since subscribers may take time or call back into Current.
        RaiseIfChanged();
    }

    // Callers hold _sync.
    private bool IsAttachedUnsafe(string handle) =>
        _attached.Any(d => string.Equals(d.Handle, handle, StringComparison.OrdinalIgnoreCase));

    private RangingDongleStatus ComputeUnsafe()
    {
        if (_attached.Count == 0)
            return RangingDongleStatus.None;
        // Two or more dongles: neither version nor serial is reported, because no single device is
        // meant.
        if (_attached.Count > 1)
            return new(RangingDongleState.Multiple, null, null);

        var version = _versions.GetValueOrDefault(_attached[0].Handle);
        return new(RangingDongleState.Single, version?.Version, version?.Serial);
    }

    private void RaiseIfChanged()
    {
        lock (_raiseSync)
        {
            RangingDongleStatus now;
            lock (_sync)
                now = _current;
            // Record equality compares state, version and serial together, so a change in any of
            // them is delivered once.
            if (now.Equals(_lastRaised))
                return;
            _lastRaised = now;

            // A throwing subscriber is logged, not rethrown; _lastRaised has already moved, so the
            // same status is not sent again.
            try { StatusChanged?.Invoke(this, now); }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ranging dongle status handler threw.");
            }
        }
    }
}

/// <summary>
/// The state together with the firmware version and serial, so that a subscriber sees all of them
/// at once rather than as separate changes.
/// </summary>
internal sealed record RangingDongleStatus(RangingDongleState State, string? FirmwareVersion, string? SerialNumber)
{
    public static RangingDongleStatus None { get; } = new(RangingDongleState.None, null, null);

    public RangingDongleStateChangedMessage ToMessage() => new(State, FirmwareVersion, SerialNumber);
}
