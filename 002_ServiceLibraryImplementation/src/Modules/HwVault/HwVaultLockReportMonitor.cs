using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// The lock-triggered status report: with a vault session held, watches each vault's authentication
/// state and reports the lock the moment the vault transitions into <see cref="AuthState.BootLocked"/> or
/// <see cref="AuthState.FullLocked"/>, instead of waiting for the next connection.
///
/// <para>
/// A session only reports a transition once its connect-time status report has been marked on it.
/// A lock observed before that only seeds the session and is not reported.
/// </para>
/// </summary>
/// <remarks>
/// All state is mutated under an internal lock that is never held across the asynchronous report.
/// </remarks>
internal sealed class HwVaultLockReportMonitor : IHwVaultLockReportMonitor
{
    /// <summary>
    /// The marker is read here but set elsewhere; until it equals MarkerValue a session's lock
    /// transitions are not reported.
    /// </summary>
    private const string ConnectTimeStatusReportedProperty = HwVaultUserProperties.ConnectTimeStatusReported;
    private const string MarkerValue = "1";

    private readonly IHwVaultManager _hwVaultManager;
    private readonly IReportVaultStatusProcessor _reportProcessor;
    private readonly ILogger<HwVaultLockReportMonitor> _logger;
    private readonly object _sync = new();
    private readonly Dictionary<string, IHwVaultDevice> _sessionsById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds only the latest report task per device, so a newer lock replaces an older one and
    /// waiters see only the newest.
    /// </summary>
    private readonly Dictionary<string, Task> _inFlightById = new(StringComparer.OrdinalIgnoreCase);
    private bool _started;

    public HwVaultLockReportMonitor(
        IHwVaultManager hwVaultManager,
        IReportVaultStatusProcessor reportProcessor,
        ILogger<HwVaultLockReportMonitor> logger)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _reportProcessor = reportProcessor ?? throw new ArgumentNullException(nameof(reportProcessor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public void Start()
    {
        lock (_sync)
        {
            if (_started)
            {
                return;
            }

            _started = true;
        }

        // Handlers are attached outside the lock so event raising never runs while this monitor's
        // lock is held.
        _hwVaultManager.ClientConnected += OnClientConnected;
        _hwVaultManager.ClientDisconnecting += OnClientDisconnecting;
        _hwVaultManager.ClientDisconnected += OnClientDisconnected;
    }

    /// <inheritdoc />
    public void Stop()
    {
        lock (_sync)
        {
            if (!_started)
            {
                return;
            }

            _started = false;
        }

        // Detached before clearing the maps so no connect arriving mid-stop repopulates them.
        _hwVaultManager.ClientConnected -= OnClientConnected;
        _hwVaultManager.ClientDisconnecting -= OnClientDisconnecting;
        _hwVaultManager.ClientDisconnected -= OnClientDisconnected;

        lock (_sync)
        {
            foreach (var session in _sessionsById.Values)
            {
                session.AuthStateChanged -= OnAuthStateChanged;
            }

            _sessionsById.Clear();
            // Forgetting in-flight tasks does not cancel them; they still run to completion with
            // CancellationToken.None.
            _inFlightById.Clear();
        }
    }

    /// <inheritdoc />
    public Task WaitForInFlightReportAsync(string windowsDeviceId)
    {
        lock (_sync)
        {
            // An unknown or already detached device yields a completed task, so callers never wait
            // on it.
            return _inFlightById.TryGetValue(windowsDeviceId, out var task) ? task : Task.CompletedTask;
        }
    }

    private void OnClientConnected(object? sender, HwVaultConnectedEventArgs e)
    {
        lock (_sync)
        {
            SubscribeUnsafe(e.Device);
        }
    }

    /// <summary>
    /// Both disconnecting and disconnected detach; the second call finds nothing and is harmless.
    /// </summary>
    private void OnClientDisconnecting(object? sender, HwVaultDisconnectingEventArgs e)
        => Detach(e.WindowsDeviceId);

    private void OnClientDisconnected(object? sender, HwVaultDisconnectedEventArgs e)
        => Detach(e.WindowsDeviceId);

    private void Detach(string windowsDeviceId)
    {
        lock (_sync)
        {
            UnsubscribeUnsafe(windowsDeviceId);
        }
    }

    private void SubscribeUnsafe(IHwVaultDevice device)
    {
        var windowsDeviceId = device.WindowsDeviceId;

        // A reconnect hands a new, live session for the same OS path.
        if (_sessionsById.TryGetValue(windowsDeviceId, out var previous))
        {
            previous.AuthStateChanged -= OnAuthStateChanged;
        }

        // The previous session is unhooked first, so one device id never has two live
        // subscriptions.
        device.AuthStateChanged += OnAuthStateChanged;
        _sessionsById[windowsDeviceId] = device;
    }

    private void UnsubscribeUnsafe(string windowsDeviceId)
    {
        if (_sessionsById.TryGetValue(windowsDeviceId, out var device))
        {
            device.AuthStateChanged -= OnAuthStateChanged;
            _sessionsById.Remove(windowsDeviceId);
        }

        // Removed even when no session was registered, so a stale report task cannot be awaited
        // after detach.
        _inFlightById.Remove(windowsDeviceId);
    }

    private void OnAuthStateChanged(object? sender, HwVaultAuthStateChangedEventArgs e)
    {
        if (sender is not IHwVaultDevice device)
        {
            return;
        }

        // Only an unlocked to locked step counts; BootLocked to FullLocked is not a new lock and is
        // not reported.
        if (!IsLockTransition(e.Previous.Auth, e.Current.Auth))
        {
            return;
        }

        if (device.GetUserProperty(ConnectTimeStatusReportedProperty) != MarkerValue)
        {
            // Observed before the connect-time report: an initialization seed, not reported.
            _logger.LogDebug(
                "{HwVault}: lock transition {Previous} → {Current} observed before the connect-time report; treating it as an initialization seed and not reporting.",
                device.Id, e.Previous.Auth, e.Current.Auth);
            return;
        }

        // Started outside the lock, because the report awaits the server and the lock must never
        // span it.
        var report = ReportLockAsync(device, e.Current.Auth);

        lock (_sync)
        {
            // Recorded after the task starts, so a fast report may finish before it is stored;
            // waiters then get a completed task.
            _inFlightById[device.WindowsDeviceId] = report;
        }
    }

    private async Task ReportLockAsync(IHwVaultDevice device, AuthState lockState)
    {
        try
        {
            _logger.LogInformation(
                "{HwVault} transitioned into {LockState}; reporting the lock to the server.",
                device.Id, lockState);

            // CancellationToken.None lets the report finish even if the device detaches meanwhile.
            var outcome = await _reportProcessor.ReportAsync(
                device, HwVaultStatusReportMode.LockTriggered, CancellationToken.None);

            _logger.LogInformation(
                "Lock-triggered status report for {HwVault} completed with verdict {Verdict} (code '{ErrorCode}').",
                device.Id, outcome.Verdict, outcome.ErrorCode);
        }
        catch (Exception e)
        {
            // Best effort: a failure must never surface into the manager's event thread.
            _logger.LogWarning(e, "Lock-triggered status report for {HwVault} did not complete.", device.Id);
        }
    }

    private static bool IsLockTransition(AuthState previous, AuthState current)
        => !IsLocked(previous) && IsLocked(current);

    private static bool IsLocked(AuthState state)
        => state is AuthState.BootLocked or AuthState.FullLocked;
}
