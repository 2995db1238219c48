/*
 * Wires the HW Vault monitors, processors and transport arbiter together, and runs the connection
 * workflow at most once at a time per Windows device id. Runs start from a vault connect event or
 * from TryUnlockAsync, and both go through RunAsync. RunAsync admits the run into _runs under its
 * lock and runs the workflow with the registration as logon gate. It then settles held failures
 * and locked-session suppression, removes the entry, and raises the run-state and finished events.
 * Session switches refresh the connect policy and cancel the runs the switch ends. Initialize
 * wires everything once, and DisposeAsync undoes it and waits for the runs admitted so far.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceLibrary.Implementation.Modules.Audit;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Transport;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.WorkstationSession;

namespace ServiceLibrary.Implementation.Modules.HwVault;

/// <summary>
/// The hub of the HW Vault module: starts and stops its monitors and the transport arbiter, admits
/// one credential-workflow run per device (on connect while the session is unlocked, or through
/// <see cref="TryUnlockAsync"/>), ends runs a session switch outlives, and reports each run.
/// </summary>
internal sealed class HwVaultConnectionOrchestrator : IHwVaultUnlockTrigger, IHwVaultWorkingStatus, IAsyncDisposable
{
    // How long an unlock waits for a lock report still reading the device.
    private static readonly TimeSpan InFlightReportWait = TimeSpan.FromSeconds(5);

    private readonly IHwVaultManager _hwVaultManager;
    private readonly IHwVaultConnectionWorkflow _workflow;
    private readonly IHwVaultConnectPolicy _connectPolicy;
    private readonly IWorkstationHelper _workstationHelper;
    private readonly IConsoleSessionMonitor _consoleSessionMonitor;
    private readonly IHwVaultLockReportMonitor _lockReportMonitor;
    private readonly IHwVaultProximityLockMonitor _proximityLockMonitor;
    private readonly IHwVaultProximityUnlockProcessor _proximityUnlockProcessor;
    private readonly IHwVaultManualConnectionProcessor _manualConnectionProcessor;
    private readonly IHwVaultBatteryMonitor _batteryMonitor;
    private readonly IHwVaultButtonGestureMonitor _buttonGestureMonitor;
    private readonly IHwVaultSessionExpiryMonitor _sessionExpiryMonitor;
    private readonly IHwVaultTransportModeArbiter _transportModeArbiter;
    /// <summary>
    /// Optional: null when no tap processor is supplied, and every use goes through the
    /// null-conditional operator.
    /// </summary>
    private readonly IHwVaultTapProcessor? _tapProcessor;
    private readonly IHwVaultHeldFailureStore _heldFailures;
    private readonly IHwVaultAttemptFailureReporter _failureReporter;
    /// <summary>
    /// EndRunAsync adds devices here after locked-session runs whose exit kind calls for
    /// suppression.
    /// </summary>
    private readonly AdvertisementIgnoreList _ignoreList;
    private readonly IMetaPubSub _metaPubSub;
    private readonly ILogger<HwVaultConnectionOrchestrator> _logger;

    // Admitted runs by Windows device id; guarded by itself.
    private readonly Dictionary<string, HwVaultRunRegistration> _runs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Completion signals of the admitted runs, which DisposeAsync awaits. The list is changed only
    /// while holding the _runs lock.
    /// </summary>
    private readonly List<Task> _runTasks = new();
    /// <summary>
    /// A 0/1 flag swapped with Interlocked.Exchange. Initialize wires things only on the 0→1
    /// change, and DisposeAsync tears down only on the 1→0 change, so each happens once per start.
    /// </summary>
    private int _initialized;

    public HwVaultConnectionOrchestrator(
        IHwVaultManager hwVaultManager,
        IHwVaultConnectionWorkflow workflow,
        IHwVaultConnectPolicy connectPolicy,
        IWorkstationHelper workstationHelper,
        IConsoleSessionMonitor consoleSessionMonitor,
        IHwVaultLockReportMonitor lockReportMonitor,
        IHwVaultProximityLockMonitor proximityLockMonitor,
        IHwVaultProximityUnlockProcessor proximityUnlockProcessor,
        IHwVaultManualConnectionProcessor manualConnectionProcessor,
        IHwVaultBatteryMonitor batteryMonitor,
        IHwVaultButtonGestureMonitor buttonGestureMonitor,
        IHwVaultSessionExpiryMonitor sessionExpiryMonitor,
        IHwVaultTransportModeArbiter transportModeArbiter,
        IHwVaultHeldFailureStore heldFailures,
        IHwVaultAttemptFailureReporter failureReporter,
        AdvertisementIgnoreList ignoreList,
        IMetaPubSub metaPubSub,
        ILogger<HwVaultConnectionOrchestrator> logger,
        IHwVaultTapProcessor? tapProcessor = null)
    {
        _hwVaultManager = hwVaultManager ?? throw new ArgumentNullException(nameof(hwVaultManager));
        _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
        _connectPolicy = connectPolicy ?? throw new ArgumentNullException(nameof(connectPolicy));
        _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
        _consoleSessionMonitor = consoleSessionMonitor ?? throw new ArgumentNullException(nameof(consoleSessionMonitor));
        _lockReportMonitor = lockReportMonitor ?? throw new ArgumentNullException(nameof(lockReportMonitor));
        _proximityLockMonitor = proximityLockMonitor ?? throw new ArgumentNullException(nameof(proximityLockMonitor));
        _proximityUnlockProcessor = proximityUnlockProcessor ?? throw new ArgumentNullException(nameof(proximityUnlockProcessor));
        _manualConnectionProcessor = manualConnectionProcessor ?? throw new ArgumentNullException(nameof(manualConnectionProcessor));
        _batteryMonitor = batteryMonitor ?? throw new ArgumentNullException(nameof(batteryMonitor));
        _buttonGestureMonitor = buttonGestureMonitor ?? throw new ArgumentNullException(nameof(buttonGestureMonitor));
        _sessionExpiryMonitor = sessionExpiryMonitor ?? throw new ArgumentNullException(nameof(sessionExpiryMonitor));
        _transportModeArbiter = transportModeArbiter ?? throw new ArgumentNullException(nameof(transportModeArbiter));
        _heldFailures = heldFailures ?? throw new ArgumentNullException(nameof(heldFailures));
        _failureReporter = failureReporter ?? throw new ArgumentNullException(nameof(failureReporter));
        _ignoreList = ignoreList ?? throw new ArgumentNullException(nameof(ignoreList));
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _tapProcessor = tapProcessor;
    }

    /// <summary>True while the workflow runs for any device.</summary>
    public bool IsMainWorkflowRunning => _workflow.IsMainWorkflowRunning;

    /// <summary>The workflow's own start and end, forwarded.</summary>
    public event EventHandler<string>? Started
    {
        add => _workflow.Started += value;
        remove => _workflow.Started -= value;
    }

    public event EventHandler<string>? Finished
    {
        add => _workflow.Finished += value;
        remove => _workflow.Finished -= value;
    }

    /// <summary>Raised once a device's run has ended and its reservation is gone.</summary>
    public event EventHandler<HwVaultWorkflowCompletedEventArgs>? DeviceFinishedMainFlow;

    /// <summary>Raised when a device's run is admitted and when it ends.</summary>
    public event EventHandler<HwVaultWorkflowRunStateEventArgs>? MainFlowRunStateChanged;

    public void Initialize()
    {
        if (Interlocked.Exchange(ref _initialized, 1) != 0)
            return;

        // Seeds the policy with the current lock state before any handler is attached. Later
        // changes come through OnSessionSwitch, which re-reads the same helper.
        _connectPolicy.SetLockedSession(_workstationHelper.IsConsoleSessionLocked());
        _consoleSessionMonitor.SessionSwitch += OnSessionSwitch;
        _hwVaultManager.ClientConnected += OnClientConnected;
        _hwVaultManager.DeviceUnsupported += OnDeviceUnsupported;

        _lockReportMonitor.Start();
        _sessionExpiryMonitor.Start();
        _batteryMonitor.Start();
        _buttonGestureMonitor.Start();
        _proximityLockMonitor.Start();
        // Both processors receive this instance, which implements the unlock-trigger and
        // working-status interfaces, so they can call back into TryUnlockAsync and IsWorking.
        _proximityUnlockProcessor.Start(this);
        _manualConnectionProcessor.Start(this, this);
        _tapProcessor?.Start();
        // The arbiter starts the vault manager on the chosen transport, so every listener above
        // is in place before the first vault connects.
        _transportModeArbiter.Start();
        _logger.LogInformation("ZALNELIO orchestrator: started.");
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _initialized, 0) != 1)
            return;

        // Handlers are detached and the arbiter stopped first, the reverse of Initialize, so no
        // connect or session switch starts or ends a run while the monitors shut down.
        _hwVaultManager.ClientConnected -= OnClientConnected;
        _hwVaultManager.DeviceUnsupported -= OnDeviceUnsupported;
        _consoleSessionMonitor.SessionSwitch -= OnSessionSwitch;
        _transportModeArbiter.Stop();
        _tapProcessor?.Stop();
        _manualConnectionProcessor.Stop();
        _proximityUnlockProcessor.Stop();
        _proximityLockMonitor.Stop();
        _buttonGestureMonitor.Stop();
        _batteryMonitor.Stop();
        _sessionExpiryMonitor.Stop();
        _lockReportMonitor.Stop();

        HwVaultRunRegistration[] runs;
        Task[] running;
        // Both collections are snapshotted under the lock and the runs are cancelled outside it.
        // Each run's finally block takes the same lock to remove itself, so cancelling while
        // holding the lock could stall those removals.
        lock (_runs)
        {
            runs = _runs.Values.ToArray();
            running = _runTasks.ToArray();
        }
        foreach (HwVaultRunRegistration run in runs)
            run.Cancel();
        // The awaited tasks are the runs' done signals, which are only ever completed with
        // TrySetResult. A run that threw therefore does not make WhenAll throw.
        await Task.WhenAll(running);
    }

    public bool IsWorking(string windowsDeviceId)
    {
        // The lookup ignores case, matching the comparer the table was built with.
        lock (_runs)
            return _runs.ContainsKey(windowsDeviceId);
    }

    /// <summary>
    /// Outcomes are as follows. NoSession means there is still no connected device after the
    /// optional reconnect. RunFailed means another run is admitted, the run threw, or the workflow
    /// skipped. Succeeded means the result reported success. Refused means the logon gate recorded
    /// LogonAccepted as false. Any other unsuccessful result is RunFailed.
    /// </summary>
    public async Task<HwVaultUnlockAttemptResult> TryUnlockAsync(string hwVaultId, bool activateProximityLock, WorkstationActionCause cause, CancellationToken cancellationToken)
    {
        // A vault released at a session lock kept its link and PIN session: the unlock brings it back.
        if (_hwVaultManager.IsDetached(hwVaultId))
            await _hwVaultManager.ConnectAsync(hwVaultId, null, cancellationToken);
        IHwVaultDevice? device = _hwVaultManager.TryGetConnectedDevice(hwVaultId);
        if (device is null)
        {
            _logger.LogInformation("ZALNELIO orchestrator: no session for {HwVault}; nothing to unlock with.", hwVaultId);
            return HwVaultUnlockAttemptResult.NoSession;
        }

        // A lock report still reading the device finishes first; the wait is capped.
        await Task.WhenAny(_lockReportMonitor.WaitForInFlightReportAsync(device.WindowsDeviceId), Task.Delay(InFlightReportWait, cancellationToken));

        // The lock state is read here, not taken from the caller, and becomes the workflow's
        // TryUnlock option. If the token is cancelled during the capped wait above, WhenAny
        // returns the cancelled delay without throwing, so cancellation first takes effect in the
        // run.
        bool unlockPending = _workstationHelper.IsConsoleSessionLocked();
        var (registration, result) = await RunAsync(device, unlockPending, cause, cancellationToken);
        if (registration is null)
            return HwVaultUnlockAttemptResult.RunFailed;

        if (result is { IsSuccess: true })
        {
            // The proximity monitor hears of the unlock only on success, and only when the caller
            // asked for proximity lock.
            if (activateProximityLock)
                _proximityLockMonitor.NotifyWorkstationUnlocked(device.WindowsDeviceId);
            return HwVaultUnlockAttemptResult.Succeeded;
        }

        // The registration served as the workflow's LogonGate, so LogonAccepted reflects the
        // gate's decision. Only a false there maps to Refused.
        return registration.LogonAccepted == false ? HwVaultUnlockAttemptResult.Refused : HwVaultUnlockAttemptResult.RunFailed;
    }

    private void OnClientConnected(object? sender, HwVaultConnectedEventArgs e)
    {
        // On a locked session a connect alone runs nothing: the proximity or manual path asks for
        // the unlock. On an unlocked one the vault is brought up for the desktop.
        if (_connectPolicy.MayAttemptAutomaticConnect() || IsWorking(e.Device.WindowsDeviceId))
            return;

        // Fire-and-forget is acceptable because RunAsync catches the workflow's exceptions itself
        // and tracks the run in _runTasks for disposal. The IsWorking check above only skips an
        // obvious duplicate; TryAdd under the lock still decides admission.
        _ = RunAsync(e.Device, unlockPending: false, cause: null, CancellationToken.None);
    }

    /// <summary>
    /// A missing device name is reported as an empty string.
    /// </summary>
    private void OnDeviceUnsupported(object? sender, HwVaultUnsupportedEventArgs e) =>
        _ = _failureReporter.ReportUnsupportedDeviceAsync(e.DeviceName ?? string.Empty);

    private void OnSessionSwitch(object? sender, SessionSwitchReason reason)
    {
        // The policy takes the helper's current lock state rather than deriving it from the switch
        // reason.
        _connectPolicy.SetLockedSession(_workstationHelper.IsConsoleSessionLocked());

        // Cancelling outside the lock: a run's own ending takes it to leave the table.
        HwVaultRunRegistration[] runs;
        lock (_runs)
            runs = _runs.Values.ToArray();
        foreach (HwVaultRunRegistration run in runs)
        {
            // Each registration decides from the reason whether the switch ends it. Cancel then
            // reaches the workflow through the token source the registration was built with.
            if (run.TryEndBySessionSwitch(reason))
            {
                _logger.LogInformation("ZALNELIO orchestrator: {Reason} ends the run for {HwVault}.", reason, run.Device.Id);
                run.Cancel();
            }
        }
    }

    /// <summary>
    /// Admits and runs one workflow for the device; a null registration means another run for it
    /// is already admitted or the run threw.
    /// </summary>
    private async Task<(HwVaultRunRegistration? Registration, HwVaultConnectionWorkflowResult? Result)> RunAsync(
        IHwVaultDevice device, bool unlockPending, WorkstationActionCause? cause, CancellationToken cancellationToken)
    {
        string deviceId = device.WindowsDeviceId;
        // The linked source lets either the caller's token or registration.Cancel end the
        // workflow. The using disposes it only when RunAsync returns, after the finally block.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var registration = new HwVaultRunRegistration(device, cancellation, unlockPending, cause,
            c => MetaPubSubUtils.SafePublish(_metaPubSub, new RecordWorkstationActionCauseMessage(c), _logger));
        // RunContinuationsAsynchronously keeps DisposeAsync's continuation from running inline
        // inside this method's finally block.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (_runs)
        {
            // TryAdd under the lock is the admission check. A second run for the same id returns
            // (null, null) before any event is raised or the workflow starts, and ids differing
            // only in case count as the same.
            if (!_runs.TryAdd(deviceId, registration))
            {
                _logger.LogInformation("ZALNELIO orchestrator: a run for {HwVault} is already admitted.", device.Id);
                return (null, null);
            }
            _runTasks.Add(done.Task);
        }
        // This is raised outside the lock, and the matching false is raised in finally, so every
        // admitted run reports both a start and an end.
        MainFlowRunStateChanged?.Invoke(this, new HwVaultWorkflowRunStateEventArgs(deviceId, true));

        HwVaultConnectionWorkflowResult? result = null;
        try
        {
            result = await _workflow.RunAsync(new HwVaultConnectionId(deviceId), new HwVaultConnectionWorkflowOptions
            {
                TryUnlock = unlockPending,
                ExistingSession = device,
                LogonGate = registration,
            }, cancellation.Token);
            // EndRunAsync sits inside the try, so its failure is logged like a workflow failure
            // while result keeps the workflow's value for the events below.
            await EndRunAsync(device, result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ZALNELIO orchestrator: the run for {HwVault} threw.", device.Id);
        }
        finally
        {
            lock (_runs)
            {
                // The entry is removed before done is set and before the events fire, so
                // DeviceFinishedMainFlow handlers already see IsWorking as false for this device.
                _runs.Remove(deviceId);
                _runTasks.Remove(done.Task);
            }
            done.TrySetResult();
            MainFlowRunStateChanged?.Invoke(this, new HwVaultWorkflowRunStateEventArgs(deviceId, false));
            // The third argument is true only for the VaultStatusRejected exit kind. A run that
            // threw reports false for both flags.
            DeviceFinishedMainFlow?.Invoke(this, new HwVaultWorkflowCompletedEventArgs(deviceId,
                result?.IsSuccess ?? false, result?.Kind == HwVaultConnectionWorkflowExitKind.VaultStatusRejected));
        }

        // A skipped run returns a null registration just like an unadmitted one, even though its
        // start and end events were raised.
        return (result is null || result.WasSkipped ? null : registration, result);
    }

    /// <summary>Holds the server's refusal for the UI and settles what a locked-session run leaves behind.</summary>
    private async Task EndRunAsync(IHwVaultDevice device, HwVaultConnectionWorkflowResult result)
    {
        // Skipped runs leave no trace: no gesture notice, no held failure and no suppression.
        if (result.WasSkipped)
            return;

        if (result.IsSuccess)
            _buttonGestureMonitor.NotifyWorkflowSucceeded(device.WindowsDeviceId);

        // Only exit kinds the mapping translates are stored for the device. For other kinds the
        // held-failure store is not touched here.
        if (HwVaultHeldFailureMapping.FromExitKind(result.Kind) is { } failure)
            _heldFailures.Set(device.WindowsDeviceId, failure);

        // The rest applies only to runs that found the workstation locked.
        if (!result.WasWorkstationLocked)
            return;

        // Kinds for which the policy returns no disposition match neither case, so the device is
        // neither ignored nor released here.
        switch (LockedSessionDispositionPolicy.TryGet(result.Kind))
        {
            case LockedSessionDisposition.DisconnectAndSuppress:
                _ignoreList.Ignore(device.WindowsDeviceId);
                await _hwVaultManager.ReleaseAsync(device.WindowsDeviceId);
                break;
            case LockedSessionDisposition.SuppressOnly:
                _ignoreList.Ignore(device.WindowsDeviceId);
                break;
        }
    }
}
