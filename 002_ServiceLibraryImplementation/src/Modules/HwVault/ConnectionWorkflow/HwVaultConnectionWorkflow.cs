using System;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.BLE.Common;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Device;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.CredentialProvider;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using ServiceLibrary.Implementation.Modules.HwVault.Exceptions;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.ScreenActivation;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using UserAuthorizationFailure = ServiceLibrary.Implementation.Modules.HwVault.Exceptions.UserAuthorizationFailure;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// Coordinates the main ZALNELIO Windows unlock workflow and keeps the lightweight workflow events.
/// </summary>
internal sealed partial class HwVaultConnectionWorkflow : IHwVaultConnectionWorkflow
{
    // 0 = idle, 1 = running; Interlocked.CompareExchange claims the single main-flow slot.
    private int _mainWorkflowInterlock;

    // Cancelled when the session's device drops its BLE link during the flow.
    // Mutated on the connection-state thread, read on the flow thread.
    private CancellationTokenSource _sessionDisconnectWorkflowCts;
    private bool _runCancelled;

    private readonly IClientUiProxyManager _clientUi;
    private readonly IWorkstationHelper _workstationHelper;
    private readonly IWorkstationUnlocker _workstationUnlocker;
    private readonly IScreenActivator _screenActivator;
    private readonly IHwVaultDeviceInitializationProcessor _deviceInitializationProcessor;
    private readonly IReportVaultStatusProcessor _reportVaultStatusProcessor;
    private readonly IFetchVaultInfoProcessor _fetchVaultInfoProcessor;
    private readonly IUserAuthorizationProcessor _userAuthorizationProcessor;
    private readonly IHwVaultWorkstationUnlockProcessor _workstationUnlockProcessor;
    private readonly IHwVaultTaskDeliveryService _taskDeliveryService;
    private readonly IHwVaultBindingResetGate _bindingResetGate;
    private readonly IHwVaultFirmwareAvailabilityProcessor _firmwareAvailabilityProcessor;
    private readonly IHwVaultServerWipeProcessor _serverWipeProcessor;
    private readonly IHwVaultAttemptFailureReporter _failureReporter;
    private readonly ILogger<HwVaultConnectionWorkflow> _logger;

    public bool IsMainWorkflowRunning { get; private set; }
    public event EventHandler<string> Started;
    public event EventHandler<string> Finished;
    public event EventHandler<string> AttemptingUnlock;
    public event EventHandler<string> UnlockAttempted;

    /// <summary>
    /// Initializes a new instance of the <see cref="HwVaultConnectionWorkflow"/> class.
    /// </summary>
    /// <param name="clientUi">Sends notifications, errors, and PIN UI updates to the client UI.</param>
    /// <param name="workstationHelper">Reports workstation and console session lock state.</param>
    /// <param name="workstationUnlocker">Handles credential provider Windows authentication.</param>
    /// <param name="screenActivator">Keeps the screen active while the workflow runs.</param>
    /// <param name="deviceInitializationProcessor">Prepares the connected device for the main unlock flow.</param>
    /// <param name="reportVaultStatusProcessor">Reports active and lost vault state to the server.</param>
    /// <param name="fetchVaultInfoProcessor">Fetches account and workstation metadata.</param>
    /// <param name="userAuthorizationProcessor">Authorizes the connected user before workstation unlock.</param>
    /// <param name="workstationUnlockProcessor">Unlocks the workstation after successful login.</param>
    /// <param name="taskDeliveryService">Retrieves pending hardware-vault server tasks and dispatches them to the vault.</param>
    /// <param name="bindingResetGate">Applies server-requested binding resets.</param>
    /// <param name="firmwareAvailabilityProcessor">
    /// Triggers the device-update check in the background when the vault's firmware is outdated.
    /// </param>
    /// <param name="serverWipeProcessor">
    /// Claims and executes a pending server wipe on the connected device.
    /// </param>
    /// <param name="failureReporter">Submits the end-of-run failure report.</param>
    /// <param name="logger">Writes workflow diagnostics.</param>
    /// <exception cref="ArgumentNullException">Thrown when a required collaborator is null.</exception>
    public HwVaultConnectionWorkflow(
        IClientUiProxyManager clientUi,
        IWorkstationHelper workstationHelper,
        IWorkstationUnlocker workstationUnlocker,
        IScreenActivator screenActivator,
        IHwVaultDeviceInitializationProcessor deviceInitializationProcessor,
        IReportVaultStatusProcessor reportVaultStatusProcessor,
        IFetchVaultInfoProcessor fetchVaultInfoProcessor,
        IUserAuthorizationProcessor userAuthorizationProcessor,
        IHwVaultWorkstationUnlockProcessor workstationUnlockProcessor,
        IHwVaultTaskDeliveryService taskDeliveryService,
        IHwVaultBindingResetGate bindingResetGate,
        IHwVaultFirmwareAvailabilityProcessor firmwareAvailabilityProcessor,
        IHwVaultServerWipeProcessor serverWipeProcessor,
        IHwVaultAttemptFailureReporter failureReporter,
        ILogger<HwVaultConnectionWorkflow> logger)
    {
        _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
        _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
        _workstationUnlocker = workstationUnlocker ?? throw new ArgumentNullException(nameof(workstationUnlocker));
        _screenActivator = screenActivator ?? throw new ArgumentNullException(nameof(screenActivator));
        _deviceInitializationProcessor = deviceInitializationProcessor ?? throw new ArgumentNullException(nameof(deviceInitializationProcessor));
        _reportVaultStatusProcessor = reportVaultStatusProcessor ?? throw new ArgumentNullException(nameof(reportVaultStatusProcessor));
        _fetchVaultInfoProcessor = fetchVaultInfoProcessor ?? throw new ArgumentNullException(nameof(fetchVaultInfoProcessor));
        _userAuthorizationProcessor = userAuthorizationProcessor ?? throw new ArgumentNullException(nameof(userAuthorizationProcessor));
        _workstationUnlockProcessor = workstationUnlockProcessor ?? throw new ArgumentNullException(nameof(workstationUnlockProcessor));
        _taskDeliveryService = taskDeliveryService ?? throw new ArgumentNullException(nameof(taskDeliveryService));
        _bindingResetGate = bindingResetGate ?? throw new ArgumentNullException(nameof(bindingResetGate));
        _firmwareAvailabilityProcessor = firmwareAvailabilityProcessor ?? throw new ArgumentNullException(nameof(firmwareAvailabilityProcessor));
        _serverWipeProcessor = serverWipeProcessor ?? throw new ArgumentNullException(nameof(serverWipeProcessor));
        _failureReporter = failureReporter ?? throw new ArgumentNullException(nameof(failureReporter));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Runs the ZALNELIO connection, vault processing, authorization, unlock, and event reporting flow.
    /// </summary>
    /// <param name="connectionId">Connection identity of the device.</param>
    /// <param name="options">Options for this invocation (not persisted as service state).</param>
    /// <param name="cancellationToken">Stops the workflow.</param>
    /// <returns>The outcome of the flow.</returns>
    /// <exception cref="OperationCanceledException">Thrown when the flow is canceled.</exception>
    public async Task<HwVaultConnectionWorkflowResult> RunAsync(
        HwVaultConnectionId connectionId,
        HwVaultConnectionWorkflowOptions options,
        CancellationToken cancellationToken)
    {
        // Only the caller that swaps 0 to 1 runs the flow; any overlapping call returns at once
        // without touching the events, the screen activator or the failure report.
        if (Interlocked.CompareExchange(ref _mainWorkflowInterlock, 1, 0) != 0)
        {
            _logger.LogInformation("ZALNELIO workflow: already running; skip duplicate start.");
            return HwVaultConnectionWorkflowResult.SkippedConcurrent;
        }

        // A fresh id per run ties the Started and Finished events and every log line of one run
        // together.
        string flowId = Guid.NewGuid().ToString();
        // The flag is set only after the slot is claimed and cleared in the finally block, so it
        // mirrors the interlock for readers that do not use it.
        IsMainWorkflowRunning = true;
        Started?.Invoke(this, flowId);

        HwVaultConnectionWorkflowResult result = null;

        try
        {
            _logger.LogInformation("ZALNELIO workflow: started flow {FlowId} {HwVault}.", flowId, connectionId.WindowsDeviceId);

            result = await RunWorkflowBodyAsync(flowId, connectionId, options, cancellationToken);

            // The failure report is sent only when the body returns a result; if it throws,
            // including on cancellation, nothing is reported. Its own failures are only logged.
            await ReportFailureAsync(flowId, result, connectionId.WindowsDeviceId);

            return result;
        }
        finally
        {
            // Screen activation is stopped on every exit, including thrown exceptions, so the
            // screen is never kept awake after a run.
            _screenActivator.StopPeriodicScreenActivation();

            // The slot is released before Finished fires, so a handler that starts a new run is
            // not rejected as concurrent.
            Interlocked.Exchange(ref _mainWorkflowInterlock, 0);
            IsMainWorkflowRunning = false;
            _logger.LogInformation(
                "ZALNELIO workflow: finished flow {FlowId} {HwVault} with exit kind {ExitKind}.",
                flowId,
                connectionId.WindowsDeviceId,
                result?.Kind);
            Finished?.Invoke(this, flowId);
        }
    }

    private async Task<HwVaultConnectionWorkflowResult> RunWorkflowBodyAsync(
        string flowId,
        HwVaultConnectionId connectionId,
        HwVaultConnectionWorkflowOptions options,
        CancellationToken cancellationToken)
    {
        // Starts as UnexpectedError so that cleanup still receives a kind when the steps throw
        // before a result exists.
        var exitKind = HwVaultConnectionWorkflowExitKind.UnexpectedError;
        var workflowFinishedSuccessfully = false;
        // The flag is reset per run because the workflow instance is shared across runs; a stale
        // true would turn the next run's result into Canceled.
        _runCancelled = false;

        try
        {
            HwVaultConnectionWorkflowResult result = await RunWorkflowStepsAsync(flowId, connectionId, options, cancellationToken);

            // This has to run after the steps return, because the detach step records whether the
            // disconnect token fired only once the steps are over.
            result = EndCancelledRun(flowId, result, cancellationToken);

            exitKind = result.Kind;
            workflowFinishedSuccessfully = result.IsSuccess;

            return result;
        }
        finally
        {
            // Cleanup runs even when the steps throw, so the PIN and account prompts are always
            // hidden.
            await RunWorkflowCleanupAsync(flowId, connectionId.WindowsDeviceId, workflowFinishedSuccessfully, exitKind);
        }
    }

    // A run cancelled part-way (its session device's BLE link dropping, or the caller's token
    // firing) is reported to the caller as Canceled, not as whatever step it aborted at.
    // Results that survive cancellation are reported as reached.
    private HwVaultConnectionWorkflowResult EndCancelledRun(
        string flowId,
        HwVaultConnectionWorkflowResult result,
        CancellationToken cancellationToken)
    {
        // A run counts as cancelled when its disconnect token fired or the caller's token was
        // signalled. An existing Canceled result is kept as it is, so the log line is not written
        // twice.
        if ((_runCancelled || cancellationToken.IsCancellationRequested)
            && !result.SurvivesCancellation
            && result.Kind != HwVaultConnectionWorkflowExitKind.Canceled)
        {
            _logger.LogInformation(
                "ZALNELIO workflow ({FlowId}): the run was cancelled before it returned {ExitKind}; ending it as Canceled.",
                flowId,
                result.Kind);
            // Only the session lock flag is carried over; failure text from the aborted step is
            // dropped.
            return new HwVaultConnectionWorkflowResult
            {
                Kind = HwVaultConnectionWorkflowExitKind.Canceled,
                WasWorkstationLocked = result.WasWorkstationLocked
            };
        }

        return result;
    }

    private async Task ReportFailureAsync(
        string flowId,
        HwVaultConnectionWorkflowResult result,
        string windowsDeviceId)
    {
        try
        {
            await _failureReporter.ReportRunAsync(result, windowsDeviceId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ZALNELIO workflow ({FlowId}): failure report for exit kind {ExitKind} failed.", flowId, result.Kind);
        }
    }

    private async Task RunWorkflowCleanupAsync(
        string flowId,
        string sessionDeviceId,
        bool workflowFinishedSuccessfully,
        HwVaultConnectionWorkflowExitKind exitKind)
    {
        try
        {
            // The prompts are hidden whatever the outcome, so none stays on screen after the run.
            await _clientUi.HidePinUiAsync(sessionDeviceId);
            await _clientUi.HideAccountSelectionAsync();

            // The error text is cleared only on success, Canceled or an unlocker connect timeout;
            // any other failure leaves its error on screen and only the notification is cleared.
            if (workflowFinishedSuccessfully || ShouldClearCleanupNotifications(exitKind))
            {
                await _clientUi.SendErrorAsync(string.Empty);
                await _clientUi.SendNotificationAsync(string.Empty, 2, null);
            }
            else
            {
                await _clientUi.SendNotificationAsync(string.Empty, 2, null);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "ZALNELIO workflow ({FlowId}): cleanup UI phase failed for {HwVault}, exit kind {ExitKind}.",
                flowId,
                sessionDeviceId,
                exitKind);
        }
    }

    private static HwVaultConnectionWorkflowResult AuthorizationFailed(
        UserAuthorizationFailedException ex,
        IHwVaultDevice device,
        bool sessionLocked)
    {
        HwVaultConnectionWorkflowExitKind exitKind;

        // The device's own auth state is also checked, so a device that locked itself during the
        // attempt is reported as DeviceLocked even when the exception does not say so.
        if (ex.IsDeviceLocked || device.CurrentAuth.Auth is AuthState.BootLocked or AuthState.FullLocked)
        {
            exitKind = HwVaultConnectionWorkflowExitKind.DeviceLocked;
        }
        else if (ex.Failure == UserAuthorizationFailure.PinChangeNotCompleted)
        {
            exitKind = HwVaultConnectionWorkflowExitKind.PinChangeNotCompleted;
        }
        else
        {
            exitKind = HwVaultConnectionWorkflowExitKind.PinOrDeviceStateFailed;
        }

        return new HwVaultConnectionWorkflowResult
        {
            Kind = exitKind,
            WasWorkstationLocked = sessionLocked,
            FailureText = UserAuthorizationFailureText.For(ex.Failure, ex.RemainingTotalAttempts)
        };
    }

    private async Task<HwVaultTaskDeliveryOutcome> DeliverPendingTasksBestEffortAsync(
        string flowId,
        IHwVaultDevice device,
        CancellationToken ct)
    {
        try
        {
            return await _taskDeliveryService.DeliverPendingTasksAsync(device, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Best-effort: a delivery failure is not a flow failure.
            _logger.LogWarning(ex, "ZALNELIO workflow ({FlowId}): DeliverPendingTasksAsync best-effort failed for {HwVault}; continuing.", flowId, device.Id);
            // A failed delivery is reported as Delivered, so the flow goes on as if nothing was
            // pending.
            return HwVaultTaskDeliveryOutcome.Delivered;
        }
    }

    private async Task<HwVaultConnectionWorkflowResult> ExitUnassignedAsync(
        string flowId,
        IHwVaultDevice device,
        bool sessionLocked,
        CancellationToken ct)
    {
        try
        {
            // Tasks are fetched before the wipe check so that a wipe stored by this fetch is found
            // in the same run.
            await _taskDeliveryService.FetchAndStoreAsync(device, ct);
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            _logger.LogWarning(ex, "ZALNELIO workflow ({FlowId}): task fetch for unassigned {HwVault} failed.", flowId, device.Id);
        }

        // A pending wipe takes precedence over the VaultNotAssigned exit.
        HwVaultConnectionWorkflowResult wipeGateExit =
            await TryRunServerWipeGateAsync(flowId, device, sessionLocked, ct);
        if (wipeGateExit != null)
        {
            return wipeGateExit;
        }

        return new HwVaultConnectionWorkflowResult
        {
            Kind = HwVaultConnectionWorkflowExitKind.VaultNotAssigned,
            WasWorkstationLocked = sessionLocked
        };
    }

    /// <summary>
    /// Claims and executes a pending server wipe for the connected device, if one is stored.
    /// Returns null when there is no pending wipe task.
    /// </summary>
    private async Task<HwVaultConnectionWorkflowResult> TryRunServerWipeGateAsync(
        string flowId,
        IHwVaultDevice device,
        bool sessionLocked,
        CancellationToken ct)
    {
        ServiceLibrary.Implementation.ServerCommunication.Models.HardwareVaultTaskResponse pendingWipeTask =
            _taskDeliveryService.GetPendingWipeTask(device);
        if (pendingWipeTask == null)
        {
            return null;
        }

        _logger.LogInformation(
            "ZALNELIO workflow ({FlowId}): {HwVault} has a pending server wipe task {TaskId}; it will not be used to sign in.",
            flowId, device.Id, pendingWipeTask.Id);

        SolriRio.Common.PubSubMessages.HwVault.HwVaultServerWipeOutcome wipeOutcome =
            await _serverWipeProcessor.RunAsync(device, pendingWipeTask, ct);

        HwVaultConnectionWorkflowExitKind wipeExitKind = ToServerWipeExitKind(wipeOutcome);
        return new HwVaultConnectionWorkflowResult
        {
            Kind = wipeExitKind,
            WasWorkstationLocked = sessionLocked,
            // A completed wipe survives run cancellation.
            SurvivesCancellation = wipeOutcome ==
                SolriRio.Common.PubSubMessages.HwVault.HwVaultServerWipeOutcome.Completed
        };
    }

    private static HwVaultConnectionWorkflowExitKind ToServerWipeExitKind(
        SolriRio.Common.PubSubMessages.HwVault.HwVaultServerWipeOutcome outcome)
    {
        return outcome switch
        {
            SolriRio.Common.PubSubMessages.HwVault.HwVaultServerWipeOutcome.Completed
                => HwVaultConnectionWorkflowExitKind.ServerWipeCompleted,
            SolriRio.Common.PubSubMessages.HwVault.HwVaultServerWipeOutcome.RequiresSignIn
                => HwVaultConnectionWorkflowExitKind.ServerWipeRequiresSignIn,
            _ => HwVaultConnectionWorkflowExitKind.ServerWipeNotCompleted
        };
    }

    /// <summary>
    /// Maps the device-reported firmware/client PAKE verdict to the stable exit kind. Compatible and
    /// unknown devices return null: the workflow proceeds unchanged.
    /// </summary>
    private static HwVaultConnectionWorkflowExitKind? ToIncompatibleExitKind(
        ZALNELIO.SDK.Client.Auth.PakeProfileCompatibility? compatibility)
    {
        return compatibility switch
        {
            ZALNELIO.SDK.Client.Auth.PakeProfileCompatibility.DeviceOlder => HwVaultConnectionWorkflowExitKind.FirmwareOutdated,
            ZALNELIO.SDK.Client.Auth.PakeProfileCompatibility.DeviceNewer => HwVaultConnectionWorkflowExitKind.ClientOutdated,
            _ => null
        };
    }

    /// <summary>
    /// Ends the run for an incompatible PAKE profile. Firmware-outdated devices on an unlocked
    /// session still get the device-update check.
    /// </summary>
    private HwVaultConnectionWorkflowResult ExitIncompatible(
        string flowId,
        IHwVaultDevice device,
        HwVaultConnectionWorkflowExitKind exitKind,
        bool sessionLocked,
        CancellationToken ct)
    {
        _logger.LogWarning(
            "ZALNELIO workflow ({FlowId}): {HwVault} runs firmware {Firmware} whose PAKE profile this client cannot use; exiting as {ExitKind}.",
            flowId,
            device.Id,
            device.FirmwareVersion,
            exitKind);

        // The update check starts only on an unlocked session and only for outdated firmware;
        // ClientOutdated never triggers it.
        if (!sessionLocked && exitKind == HwVaultConnectionWorkflowExitKind.FirmwareOutdated)
        {
            StartFirmwareAvailabilityCheck(device, ct);
        }

        return new HwVaultConnectionWorkflowResult
        {
            Kind = exitKind,
            WasWorkstationLocked = sessionLocked
        };
    }

    private void StartFirmwareAvailabilityCheck(IHwVaultDevice device, CancellationToken ct)
    {
        // A run that is already cancelled, for example because the link dropped, does not start a
        // check.
        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Fire and forget: the exit never waits for the check, which outlives the run.
        _ = _firmwareAvailabilityProcessor.CheckAsync(device, CancellationToken.None);
    }

    private static bool ShouldClearCleanupNotifications(HwVaultConnectionWorkflowExitKind exitKind)
    {
        // These exit kinds are grouped with success so that cleanup clears their stale error text.
        return exitKind == HwVaultConnectionWorkflowExitKind.Canceled ||
               exitKind == HwVaultConnectionWorkflowExitKind.WorkstationUnlockerConnectTimeout;
    }

    private void DetachSessionDisconnectHandler(IHwVaultDevice session)
    {
        // The handler is removed before the token is released, so a late disconnect event finds
        // either a live token or null.
        session.ConnectionStateChanged -= OnSessionDeviceConnectionStateChanged;

        CancellationTokenSource disconnectWorkflowCts = _sessionDisconnectWorkflowCts;
        _sessionDisconnectWorkflowCts = null;
        // The cancellation state is read before Dispose, because it cannot be checked reliably
        // afterwards; EndCancelledRun relies on this value.
        _runCancelled = disconnectWorkflowCts?.IsCancellationRequested ?? false;
        disconnectWorkflowCts?.Dispose();
    }

    // Fires when the session's device drops its BLE link mid-flow; cancels the workflow token so
    // a pending wait or device command ends the attempt instead of blocking. A token that was
    // already released is tolerated.
    private void OnSessionDeviceConnectionStateChanged(
        object sender,
        HwVaultConnectionStateChangedEventArgs e)
    {
        // Only a change from connected to disconnected cancels the run; connecting and repeated
        // disconnect events are ignored.
        if (!e.WasConnected || e.IsConnected)
        {
            return;
        }

        // The field is read into a local once because the flow thread may set it to null at the
        // same time.
        CancellationTokenSource disconnectWorkflowCts = _sessionDisconnectWorkflowCts;
        if (disconnectWorkflowCts == null)
        {
            return;
        }

        string deviceId = sender is IHwVaultDevice device ? device.WindowsDeviceId : "(unknown)";
        try
        {
            _logger.LogInformation(
                "ZALNELIO workflow: BLE link lost during flow; canceling workflow for {HwVault}.",
                deviceId);
            disconnectWorkflowCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The flow finished and released the token.
        }
    }
}
