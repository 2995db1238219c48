using System.Threading.Tasks;
using SolriRio.Common.PubSubMessages;
using ZALNELIO.SDK.Client.Management;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Detection;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Pairing;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Ranging;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;

namespace ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;

/// <summary>
/// Owns the ZALNELIO vault manager/transport lifetime: Windows BLE while no ranging
/// dongle is present, the dongle once one is plugged in. A single active
/// attachment point, shared — and restarted — by the dongle consumers.
/// </summary>
internal sealed class HwVaultTransportModeArbiter : IHwVaultTransportModeArbiter
{
    /// <summary>
    /// Transitions slower than this are logged as a warning.
    /// </summary>
    internal static readonly TimeSpan SlowTransition = TimeSpan.FromSeconds(10);

    private enum Mode
    {
        NotApplied,
        Bluetooth,
        Dongle,
        Stopped
    }

    /// <summary>
    /// Serialises the initial apply and every reconcile so only one transition touches the manager
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IRangingDongleMonitor _monitor;
    private readonly IHwVaultManager _hwVaultManager;
    private readonly IHwVaultTransportSelection _selection;
    private readonly IDongleLinkSupervisor _supervisor;
    private readonly IDonglePairingStateMonitor _pairingState;
    private readonly IDongleRangingController _ranging;
    private readonly TimeProvider _time;
    private readonly ILogger<HwVaultTransportModeArbiter> _logger;
    private Mode _applied;
    /// <summary>
    /// Volatile because Stop sets it from the caller's thread while a reconcile loop on another
    /// thread reads it.
    /// </summary>
    private volatile bool _stopped;

    public HwVaultTransportModeArbiter(
        IRangingDongleMonitor monitor,
        IHwVaultManager hwVaultManager,
        IHwVaultTransportSelection selection,
        IDongleLinkSupervisor supervisor,
        IDonglePairingStateMonitor pairingState,
        IDongleRangingController ranging,
        TimeProvider time,
        ILogger<HwVaultTransportModeArbiter> logger)
    {
        _monitor = monitor ?? throw new ArgumentNullException(nameof(monitor));
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _selection = selection ?? throw new ArgumentNullException(nameof(selection));
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        _pairingState = pairingState ?? throw new ArgumentNullException(nameof(pairingState));
        _ranging = ranging ?? throw new ArgumentNullException(nameof(ranging));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Subscribes before applying the current state, so a transition arriving
    /// mid-apply re-reconciles instead of racing it. The initial apply itself
    /// is synchronous.
    /// </summary>
    public void Start()
    {
        _monitor.StatusChanged += OnStatusChanged;
        _monitor.Start();

        // Blocks synchronously on the same gate a reconcile triggered by an early status event
        // would take, so that reconcile waits until the initial mode is applied.
        _gate.Wait();
        try
        {
            // Only the first Start applies a mode; a repeated Start just reconciles.
            if (_applied == Mode.NotApplied)
            {
                var status = _monitor.Current;
                var mode = ModeFor(status);
                StartIn(mode);
                _applied = mode;
                _logger.LogInformation("ZALNELIO transport mode at start: {Mode} (ranging dongles: {State}).", mode, status.State);
            }
        }
        finally
        {
            _gate.Release();
        }

        // Catch up with any change that arrived during the initial apply.
        _ = ReconcileAsync();
    }

    public void Stop()
    {
        // Set first so any reconcile loop in flight exits at its next check instead of starting a
        // new mode.
        _stopped = true;
        _ranging.Stop();
        _monitor.StatusChanged -= OnStatusChanged;
        _monitor.Stop();
        _supervisor.Stop();
        _pairingState.Stop();
    }

    /// <summary>
    /// Delivered by the monitor's worker, so reconcile asynchronously: the
    /// transition ends in an awaited stop of the manager, which must never
    /// stall that monitor.
    /// </summary>
    private void OnStatusChanged(object? sender, RangingDongleStatus status)
    {
        _ = ReconcileAsync();
    }

    /// <summary>
    /// Re-targets after each apply instead of assuming the monitor raised at
    /// most one event per transition: the verdict can change again (plug/unplug
    /// flicker) while an apply is in flight.
    /// </summary>
    private async Task ReconcileAsync()
    {
        await _gate.WaitAsync();
        try
        {
            while (!_stopped)
            {
                var status = _monitor.Current;
                var target = ModeFor(status);
                // Ends once the applied mode matches the monitor; a later event starts a new
                // reconcile.
                if (target == _applied)
                    return;
                await ApplyAsync(target, status);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ZALNELIO transport mode transition failed.");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ApplyAsync(Mode target, RangingDongleStatus status)
    {
        var previous = _applied;
        var started = _time.GetTimestamp();
        _logger.LogInformation("ZALNELIO transport mode: {Previous} -> {Target} (ranging dongles: {State}).", previous, target, status.State);

        // The consumers are stopped before the manager so none of them uses it while it is
        // stopping; the selection can only be switched once the watcher is stopped.
        if (previous is Mode.Bluetooth or Mode.Dongle)
        {
            _ranging.Stop();
            _supervisor.Stop();
            _pairingState.Stop();
            await _hwVaultManager.StopAsync();
            // Marked Stopped before re-targeting, so if StartIn throws the next reconcile does not
            // stop the manager a second time.
            _applied = Mode.Stopped;
            // The state can flip again while the slow BLE enumeration stop is
            // in flight: re-target from what the monitor reports at handoff.
            target = _stopped ? Mode.Stopped : ModeFor(_monitor.Current);
        }

        StartIn(target);
        _applied = target;

        var elapsed = _time.GetElapsedTime(started);
        if (elapsed > SlowTransition)
            _logger.LogWarning(
                "ZALNELIO transport mode {Previous} -> {Target} took {ElapsedSeconds:F1}s.",
                previous,
                target,
                elapsed.TotalSeconds);
    }

    /// <summary>
    /// Select must come before the manager starts: the transport watcher refuses a switch once
    /// started. Stopped starts nothing and leaves the previous selection in place.
    /// </summary>
    private void StartIn(Mode target)
    {
        switch (target)
        {
            case Mode.Bluetooth:
                _selection.Select(HwVaultTransport.WindowsBluetooth);
                _hwVaultManager.Start();
                break;
            case Mode.Dongle:
                _selection.Select(HwVaultTransport.Dongle);
                _hwVaultManager.Start();
                _supervisor.Start();
                _pairingState.Start();
                _ranging.Start();
                break;
        }
    }

    /// <summary>
    /// Any state other than None or Single leaves both transports down.
    /// </summary>
    private static Mode ModeFor(RangingDongleStatus status)
    {
        return status.State switch
        {
            RangingDongleState.None => Mode.Bluetooth,
            RangingDongleState.Single => Mode.Dongle,
            _ => Mode.Stopped
        };
    }
}
