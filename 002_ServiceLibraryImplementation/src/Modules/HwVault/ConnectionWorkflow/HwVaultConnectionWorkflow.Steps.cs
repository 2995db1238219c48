/*
 * Runs one connection workflow over a device session that is already open, one gate after another:
 * it waits for the device to initialize, then checks protocol compatibility, the server's verdict
 * on the vault, the vault overview, stored tasks and the wipe gate, the binding reset gate, user
 * authorization and task delivery, and, when asked, the Windows unlock. Each gate that fails
 * returns at once through Exit, which records the exit kind and whether the console session was
 * locked when the run began. The handler for session disconnects is attached before the first gate
 * and detached in the finally block on every path, exceptions included.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Protocol;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;
using ServiceLibrary.Implementation.Modules.HwVault.Exceptions;
using ServiceLibrary.Implementation.Modules.HwVault.Services;
using ServiceLibrary.Implementation.ServerCommunication.Models.Response;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;

/// <summary>
/// The ordered steps of one run: initialization, compatibility, server checks, PIN, tasks and,
/// when asked, the Windows unlock.
/// </summary>
internal sealed partial class HwVaultConnectionWorkflow
{
    // How long a run that is to unlock waits for the credential provider to connect.
    private static readonly TimeSpan UnlockerConnectTimeout = TimeSpan.FromSeconds(10);

    private async Task<HwVaultConnectionWorkflowResult> RunWorkflowStepsAsync(
        string flowId,
        HwVaultConnectionId connectionId,
        HwVaultConnectionWorkflowOptions options,
        CancellationToken cancellationToken)
    {
        // The run never connects a device itself; it works only on the session handed in through
        // the options.
        IHwVaultDevice device = options.ExistingSession;

        // The run's token also fires when the device drops its link; the handler is attached
        // before the first step so no drop is missed.
        _sessionDisconnectWorkflowCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        CancellationToken ct = _sessionDisconnectWorkflowCts.Token;
        device.ConnectionStateChanged += OnSessionDeviceConnectionStateChanged;

        try
        {
            _screenActivator.StartPeriodicScreenActivation();
            // This is read once, before any step, so every exit reports the lock state from the
            // start of the run, even after a successful unlock.
            bool sessionLocked = _workstationHelper.IsConsoleSessionLocked();

            try
            {
                await _deviceInitializationProcessor.WaitInitializationAsync(connectionId, device, ct);
            }
            catch (TimeoutException)
            {
                // Only a timeout maps to an exit kind here; any other exception from
                // initialization leaves the method, and the finally block still detaches the
                // handler.
                return Exit(HwVaultConnectionWorkflowExitKind.DeviceInitializationTimeout, sessionLocked);
            }
            catch (HwVaultCommandException ex) when (ex.AuthReason is Hk5AuthErrorReason.UntrustedDevice or Hk5AuthErrorReason.IdentityNotValidated)
            {
                // The device's identity is read and checked while it initializes.
                _logger.LogWarning("ZALNELIO workflow ({FlowId}): {HwVault} failed its identity check ({Reason}, trust {Trust}).", flowId, device.Id, ex.AuthReason, device.Trust);
                // Only these two auth reasons count as a failed identity check; a command
                // exception with any other reason propagates.
                return Exit(HwVaultConnectionWorkflowExitKind.IdentityValidationFailed, sessionLocked);
            }

            // A non-null kind means the device's profile cannot be used, and the run ends; null
            // lets it go on.
            if (ToIncompatibleExitKind(device.PakeProfileCompatibility) is { } incompatible)
            {
                return ExitIncompatible(flowId, device, incompatible, sessionLocked, ct);
            }

            HwVaultStatusReportOutcome report;
            try
            {
                report = await _reportVaultStatusProcessor.ReportAsync(device, HwVaultStatusReportMode.ConnectTime, ct);
            }
            catch (HwVaultStatusRejectedException)
            {
                // A rejection thrown by the report is its own exit kind, apart from a Rejected
                // verdict returned in the outcome below.
                return Exit(HwVaultConnectionWorkflowExitKind.VaultStatusRejected, sessionLocked);
            }

            if (report.Verdict == HwVaultStatusReportVerdict.NoVerdict)
            {
                // With no verdict from the server, the run stops rather than going on with a vault
                // it has not checked.
                return Exit(HwVaultConnectionWorkflowExitKind.ServerVerdictUnavailable, sessionLocked);
            }

            if (report.Verdict == HwVaultStatusReportVerdict.Rejected)
            {
                // A rejection with the not-assigned code takes the unassigned exit, which is
                // awaited; a rejection with any other code ends as VaultNotFoundOnServer.
                return report.ErrorCode == ValvavanErrorCode.HardwareVaultNotAssigned
                    ? await ExitUnassignedAsync(flowId, device, sessionLocked, ct)
                    : Exit(HwVaultConnectionWorkflowExitKind.VaultNotFoundOnServer, sessionLocked);
            }

            try
            {
                await _fetchVaultInfoProcessor.FetchVaultOverwiewAsync(device, ct);
            }
            catch (VaultNotFoundOnServerException)
            {
                return Exit(HwVaultConnectionWorkflowExitKind.VaultNotFoundOnServer, sessionLocked);
            }
            catch (VaultOwnerNotFoundException)
            {
                // A vault with no owner takes the same unassigned exit as the not-assigned verdict
                // above.
                return await ExitUnassignedAsync(flowId, device, sessionLocked, ct);
            }

            // Tasks are fetched and stored before the wipe gate and the pending-bind check that
            // follow.
            await _taskDeliveryService.FetchAndStoreAsync(device, ct);
            // A non-null result from the wipe gate is returned as the run's result; null means the
            // gate let the run through.
            if (await TryRunServerWipeGateAsync(flowId, device, sessionLocked, ct) is { } wipeExit)
            {
                return wipeExit;
            }

            // A queued bind on a vault still anchored to a server cannot run until the vault is
            // reset; the user is asked and the run ends here.
            if (_taskDeliveryService.HasPendingBindTask(device) && _bindingResetGate.IsResetRequired(device))
            {
                try
                {
                    await _bindingResetGate.TryRequestResetAsync(device);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // A declined or failed reset request is only logged, and the run ends with
                    // BindingRequiresReset either way; cancellation is not caught here.
                    _logger.LogInformation(ex, "ZALNELIO workflow ({FlowId}): binding reset for {HwVault} was declined.", flowId, device.Id);
                }
                return Exit(HwVaultConnectionWorkflowExitKind.BindingRequiresReset, sessionLocked);
            }

            try
            {
                await _userAuthorizationProcessor.AuthorizeUserAsync(device, connectionId.WindowsDeviceId, ct);
            }
            catch (UserAuthorizationFailedException ex)
            {
                // Authorization comes only after every server check has passed; its failure
                // exception is turned into the result by AuthorizationFailed.
                return AuthorizationFailed(ex, device, sessionLocked);
            }

            // Delivery is best effort: of its outcome, only an incomplete binding ends the run.
            HwVaultTaskDeliveryOutcome delivery = await DeliverPendingTasksBestEffortAsync(flowId, device, ct);
            if (delivery.BindingIncomplete)
            {
                return Exit(HwVaultConnectionWorkflowExitKind.BindingNotCompleted, sessionLocked);
            }

            if (options.TryUnlock)
            {
                if (!await WaitForUnlockerAsync(ct))
                {
                    // If the credential provider is not there in time, no unlock is attempted.
                    return Exit(HwVaultConnectionWorkflowExitKind.WorkstationUnlockerConnectTimeout, sessionLocked);
                }

                // AttemptingUnlock fires before the unlock and UnlockAttempted fires in the
                // finally block, so listeners get both events even when the unlock throws.
                AttemptingUnlock?.Invoke(this, connectionId.WindowsDeviceId);
                HwVaultWorkstationUnlockOutcome unlock;
                try
                {
                    unlock = await _workstationUnlockProcessor.UnlockWorkstation(
                        device.Id, device, new LogonGatedWorkstationUnlocker(_workstationUnlocker, options.LogonGate), ct);
                }
                finally
                {
                    UnlockAttempted?.Invoke(this, connectionId.WindowsDeviceId);
                }

                if (unlock != HwVaultWorkstationUnlockOutcome.LogonSucceeded)
                {
                    // Each known failed outcome gets its own exit kind; any outcome not listed
                    // falls to WorkstationUnlockFailed.
                    return Exit(unlock switch
                    {
                        HwVaultWorkstationUnlockOutcome.NoCredentials => HwVaultConnectionWorkflowExitKind.WorkstationUnlockSkipped,
                        HwVaultWorkstationUnlockOutcome.SelectionAbandoned => HwVaultConnectionWorkflowExitKind.WorkstationUnlockAccountNotSelected,
                        HwVaultWorkstationUnlockOutcome.PasswordPromptAbandoned => HwVaultConnectionWorkflowExitKind.WorkstationUnlockPasswordNotEntered,
                        HwVaultWorkstationUnlockOutcome.PasswordRejected => HwVaultConnectionWorkflowExitKind.WorkstationUnlockPasswordRejected,
                        _ => HwVaultConnectionWorkflowExitKind.WorkstationUnlockFailed,
                    }, sessionLocked);
                }
            }

            // The firmware check starts only on the success path, once every gate and any unlock
            // have passed.
            StartFirmwareAvailabilityCheck(device, ct);
            return Exit(HwVaultConnectionWorkflowExitKind.Success, sessionLocked);
        }
        finally
        {
            DetachSessionDisconnectHandler(device);
        }
    }

    private static HwVaultConnectionWorkflowResult Exit(HwVaultConnectionWorkflowExitKind kind, bool sessionLocked) =>
        new() { Kind = kind, WasWorkstationLocked = sessionLocked };

    /// <summary>True once the credential provider is connected; false when it does not connect in time.</summary>
    private async Task<bool> WaitForUnlockerAsync(CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the waiting code from running inline on the thread
        // that raises Connected.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnConnected(object sender, NamedPipes.ClientConnectedEventArgs e) => connected.TrySetResult();
        // The handler is attached before IsConnected is checked, so a connection that lands
        // between the check and the wait still completes the task.
        _workstationUnlocker.Connected += OnConnected;
        try
        {
            if (_workstationUnlocker.IsConnected)
            {
                return true;
            }
            // WaitAsync throws TimeoutException after ten seconds, which becomes false; if ct
            // fires, OperationCanceledException propagates instead.
            await connected.Task.WaitAsync(UnlockerConnectTimeout, ct);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        finally
        {
            // Detached on every path, so a later Connected event does not touch a task nothing is
            // waiting for.
            _workstationUnlocker.Connected -= OnConnected;
        }
    }
}
