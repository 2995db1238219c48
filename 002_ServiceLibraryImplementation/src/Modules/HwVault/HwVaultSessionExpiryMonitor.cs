using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// Watches each connected vault's authorized session: while the vault reports
/// <see cref="AuthState.Authenticated"/>, the session is checked with a device-info request every
/// <see cref="PollInterval"/>, so a session that ends inside the device is noticed. The watch stops
/// when the vault leaves the authorized state or disconnects.
/// </summary>
internal sealed class HwVaultSessionExpiryMonitor : IHwVaultSessionExpiryMonitor
{
    /// <summary>
    /// The interval between two session checks.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(30);

    private readonly IHwVaultManager _hwVaultManager;
    private readonly TimeProvider _time;
    private readonly ILogger<HwVaultSessionExpiryMonitor> _logger;

    private readonly object _sync = new();

    private bool _started;
    private readonly Dictionary<string, IHwVaultDevice> _sessionsById = new(StringComparer.OrdinalIgnoreCase);

    // One schedule per watched vault; the token is the schedule's proof of ownership, so a
    // loop ending for whatever reason removes only its own entry.
    private readonly Dictionary<string, CancellationTokenSource> _schedulesById = new(StringComparer.OrdinalIgnoreCase);

    public HwVaultSessionExpiryMonitor(
        IHwVaultManager hwVaultManager,
        TimeProvider time,
        ILogger<HwVaultSessionExpiryMonitor> logger)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _time = time ?? throw new ArgumentNullException(nameof(time));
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

            // The keys are copied because cancelling removes entries from the dictionary being
            // walked.
            foreach (var windowsDeviceId in _schedulesById.Keys.ToList())
            {
                CancelScheduleUnsafe(windowsDeviceId);
            }
        }
    }

    // ---- Watch scheduling

    private void OnClientConnected(object? sender, HwVaultConnectedEventArgs e)
    {
        var device = e.Device;

        lock (_sync)
        {
            if (_sessionsById.TryGetValue(device.WindowsDeviceId, out var previous))
            {
                previous.AuthStateChanged -= OnAuthStateChanged;
            }

            device.AuthStateChanged += OnAuthStateChanged;
            _sessionsById[device.WindowsDeviceId] = device;
        }

        // A vault that connects with an authorized session is watched right away.
        if (device.CurrentAuth.Auth == AuthState.Authenticated)
        {
            // Checked outside the lock; StartSchedule re-checks the session is still registered.
            StartSchedule(device);
        }
    }

    private void OnClientDisconnecting(object? sender, HwVaultDisconnectingEventArgs e)
        => Detach(e.WindowsDeviceId);

    private void OnClientDisconnected(object? sender, HwVaultDisconnectedEventArgs e)
        => Detach(e.WindowsDeviceId);

    private void Detach(string windowsDeviceId)
    {
        lock (_sync)
        {
            if (_sessionsById.Remove(windowsDeviceId, out var device))
            {
                device.AuthStateChanged -= OnAuthStateChanged;
            }

            CancelScheduleUnsafe(windowsDeviceId);
        }
    }

    private void OnAuthStateChanged(object? sender, HwVaultAuthStateChangedEventArgs e)
    {
        if (sender is not IHwVaultDevice device)
        {
            return;
        }

        if (e.Current.Auth == AuthState.Authenticated)
        {
            // A repeated Authenticated report does not restart the schedule, so the 30 s cadence is
            // not reset.
            if (e.Previous.Auth != AuthState.Authenticated)
            {
                StartSchedule(device);
            }
        }
        else
        {
            lock (_sync)
            {
                CancelScheduleUnsafe(device.WindowsDeviceId);
            }
        }
    }

    private void StartSchedule(IHwVaultDevice device)
    {
        var cts = new CancellationTokenSource();

        // A newer schedule replaces any earlier one for the same device.
        lock (_sync)
        {
            // Without this check a schedule could start for a device already detached and run
            // forever.
            if (!_sessionsById.ContainsKey(device.WindowsDeviceId))
            {
                // Detached between the state change and the scheduling (disconnect race).
                cts.Dispose();
                return;
            }
            // Cancelling the old schedule makes its loop exit and skip removal, since the entry is
            // no longer its token.
            CancelScheduleUnsafe(device.WindowsDeviceId);
            _schedulesById[device.WindowsDeviceId] = cts;
        }

        // Fire and forget: the loop catches its own cancellation, and a failed check is logged,
        // not thrown.
        _ = WatchAsync(device, cts);
    }

    private void CancelScheduleUnsafe(string windowsDeviceId)
    {
        if (_schedulesById.Remove(windowsDeviceId, out var cts))
        {
            cts.Cancel();
        }
    }

    // ---- The watch itself -------------------------------------------------

    private async Task WatchAsync(IHwVaultDevice device, CancellationTokenSource cts)
    {
        var ct = cts.Token;

        try
        {
            while (true)
            {
                // The first check comes one interval after start, e.g. 30 s after the vault
                // becomes authorized.
                await Task.Delay(PollInterval, _time, ct);
                await CheckAsync(device, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopped, vault detached, or a newer scheduler took over.
        }
        finally
        {
            lock (_sync)
            {
                // Removes the entry only if it is still this loop's token, so a newer schedule is
                // not dropped.
                if (_schedulesById.TryGetValue(device.WindowsDeviceId, out var registered)
                    && ReferenceEquals(registered, cts))
                {
                    _schedulesById.Remove(device.WindowsDeviceId);
                }
            }

            // Disposed here by the loop that owns it; CancelScheduleUnsafe only cancels and never
            // disposes.
            cts.Dispose();
        }
    }

    /// <summary>
    /// One check: a single device-info request. A failed check is logged and retried on the next round.
    /// </summary>
    private async Task CheckAsync(IHwVaultDevice device, CancellationToken ct)
    {
        try
        {
            // The result is ignored; the request only proves the session still answers.
            await device.GetDeviceInfoAsync(ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _logger.LogWarning(e, "{HwVault}: the session check failed; checking again in {Seconds} s.",
                device.Id, PollInterval.TotalSeconds);
        }
    }
}
