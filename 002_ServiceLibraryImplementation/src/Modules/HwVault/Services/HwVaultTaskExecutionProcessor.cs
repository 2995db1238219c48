/*
 * Runs a batch of server-queued hardware vault tasks against a connected device session and
 * reports which tasks were applied, which were rejected, and whether the session has to stop. A
 * wipe task takes precedence over everything else. Otherwise an auth token is fetched, the device
 * time may be synced, and the tasks run in the order bind, sync_profile, then the rest, using
 * either the binding ceremony or TryDispatchAsync. Applied tasks are acknowledged to the server by
 * deleting them, while skipped or failed tasks stay queued. Loss of authentication, a required PIN
 * change or a failed time sync halts the batch, and the cause comes back as a session gate in the
 * result.
 */
using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using ZALNELIO.SDK.Client.Protocol;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.Models;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// All fields are readonly and set once. Each batch keeps its executed and rejected ids in locals,
/// so no per-batch state survives between calls.
/// </summary>
internal sealed class HwVaultTaskExecutionProcessor : IHwVaultTaskExecutionProcessor
{
    /// <summary>
    /// Applies only to the acknowledgement after a successful bind, independent of the caller's
    /// token. The timer is built on _timeProvider rather than the system clock.
    /// </summary>
    private static readonly TimeSpan BindAcknowledgementTimeout = TimeSpan.FromSeconds(5);
    private readonly IWebApiClient _webApiClient;
    private readonly IAuthTokenProvider _tokenProvider;
    private readonly IServerAddressProvider _serverAddress;
    private readonly IHwVaultBindingCeremony _bindingCeremony;
    private readonly IHwVaultBindingResetGate _resetGate;
    private readonly IHwVaultServerWipeProcessor _serverWipe;
    private readonly HwVaultProfilePayloadReader _profileReader;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HwVaultTaskExecutionProcessor> _log;

    public HwVaultTaskExecutionProcessor(
        IWebApiClient webApiClient,
        IAuthTokenProvider tokenProvider,
        IServerAddressProvider serverAddress,
        IHwVaultBindingCeremony bindingCeremony,
        IHwVaultBindingResetGate resetGate,
        IHwVaultServerWipeProcessor serverWipe,
        HwVaultProfilePayloadReader profileReader,
        TimeProvider timeProvider,
        ILogger<HwVaultTaskExecutionProcessor> log)
    {
        _webApiClient = webApiClient ?? throw new ArgumentNullException(nameof(webApiClient));
        _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
        _serverAddress = serverAddress ?? throw new ArgumentNullException(nameof(serverAddress));
        _bindingCeremony = bindingCeremony ?? throw new ArgumentNullException(nameof(bindingCeremony));
        _resetGate = resetGate ?? throw new ArgumentNullException(nameof(resetGate));
        _serverWipe = serverWipe ?? throw new ArgumentNullException(nameof(serverWipe));
        _profileReader = profileReader ?? throw new ArgumentNullException(nameof(profileReader));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    /// <summary>
    /// This is the full batch path: a wipe task can pre-empt the batch, and the device time is
    /// synced before any task runs.
    /// </summary>
    public Task<HwVaultTaskExecutionResult> ExecuteAsync(
        IHwVaultDevice session, IReadOnlyList<HardwareVaultTaskResponse> tasks, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(tasks);
        return ExecuteBatchAsync(session, tasks, syncTimeFirst: true, ct);
    }

    public Task<HwVaultTaskExecutionResult> ExecuteProfilesAsync(
        IHwVaultDevice session, IReadOnlyList<HardwareVaultTaskResponse> profileTasks, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(profileTasks);
        // Every task that is not sync_profile is dropped here, including wipe and bind, so neither
        // can pre-empt or reorder this batch. With no upfront time sync, the only syncs are the
        // ones that follow each applied profile.
        var batch = profileTasks.Where(t => t.Type == "sync_profile").ToList();
        return ExecuteBatchAsync(session, batch, syncTimeFirst: false, ct);
    }

    public Task<HwVaultTaskSessionGate> ApplyPendingBindProfileAsync(
        IHwVaultDevice session, HardwareVaultTaskResponse bindTask, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(bindTask);

        // When HwVaultServerAnchor.IsHeld reports true for the session, the bind's profile is not
        // applied and no device command is sent.
        if (HwVaultServerAnchor.IsHeld(session))
        {
            return Task.FromResult(HwVaultTaskSessionGate.Passed);
        }

        // A null serial becomes an empty string. In ApplyBindProfileAsync it is used only in log
        // messages.
        return ApplyBindProfileAsync(session, session.SerialNumber ?? string.Empty, bindTask, ct);
    }

    private async Task<HwVaultTaskExecutionResult> ExecuteBatchAsync(
        IHwVaultDevice session, IReadOnlyList<HardwareVaultTaskResponse> tasks, bool syncTimeFirst, CancellationToken ct)
    {
        var accountsChanged = false;
        var bindCompleted = false;
        var executedTaskIds = new List<string>();
        var serial = session.SerialNumber;
        // Returns before any device or network call, so a batch with a blank serial ignores even a
        // wipe task.
        if (string.IsNullOrWhiteSpace(serial) || tasks.Count == 0)
        {
            return HwVaultTaskExecutionResult.Nothing;
        }

        // Only the first wipe task is run. When one is present, no other task in the batch runs
        // here, and the wipe's outcome is carried in ServerWipe.
        var wipeTask = tasks.FirstOrDefault(t => t.Type == "wipe");
        if (wipeTask is not null)
        {
            var outcome = await _serverWipe.RunAsync(session, wipeTask, ct);
            _log.LogInformation("Task execution: batch for {Serial} carried wipe task {TaskId}; ended with {Outcome}, no other task run",
                serial, wipeTask.Id, outcome);
            return HwVaultTaskExecutionResult.Nothing with { ServerWipe = outcome };
        }

        var serverUrl = _serverAddress.Address;
        // Without a token no device command is sent and nothing is acknowledged, so the whole
        // batch stays queued.
        var token = await TryGetTokenAsync(serverUrl, serial);
        if (token is null)
        {
            return HwVaultTaskExecutionResult.Nothing;
        }

        // A sync that does not pass stops the batch before any task runs. Its gate is returned
        // with empty id lists.
        if (syncTimeFirst)
        {
            var gate = await SyncTimeGateAsync(session, serial, "before the batch", ct);
            if (gate != HwVaultTaskSessionGate.Passed)
            {
                return HwVaultTaskExecutionResult.Nothing with { SessionGate = gate };
            }
        }

        var rejectedTaskIds = new List<string>();
        // Binds come first so that later profile and account tasks reach a bound key.
        foreach (var task in OrderForExecution(tasks))
        {
            HwVaultTaskDispatchResult dispatch;
            if (task.Type == "bind")
            {
                // Stops before the ceremony. Tasks already applied in this batch are still
                // reported, and the remaining ones stay queued.
                if (_resetGate.IsResetRequired(session))
                {
                    _log.LogInformation("Task execution: {Serial} needs a reset before binding; halting remaining tasks", serial);
                    return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, false, bindCompleted)
                    {
                        RejectedTaskIds = rejectedTaskIds
                    };
                }

                // Bind tasks never go through TryDispatchAsync. The ceremony uses the server
                // address and the token fetched for this batch.
                var outcome = await _bindingCeremony.ExecuteAsync(session, serverUrl, token, ct);
                if (outcome == HwVaultBindingOutcome.Bound)
                {
                    executedTaskIds.Add(task.Id);
                    bindCompleted = true;
                    using CancellationTokenSource acknowledgementTimeout = new(BindAcknowledgementTimeout, _timeProvider);
                    // Awaited but bounded to BindAcknowledgementTimeout. A timeout or failure is
                    // logged and swallowed inside AcknowledgeAsync, so the bind still counts as
                    // completed.
                    await AcknowledgeAsync(serverUrl, serial, task.Id, token, acknowledgementTimeout.Token);
                    // Uses the caller's token, not the acknowledgement timeout. A gate other than
                    // Passed ends the batch after the bind has already been recorded.
                    var gate = await ApplyBindProfileAsync(session, serial, task, ct);
                    if (gate != HwVaultTaskSessionGate.Passed)
                    {
                        return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, false, bindCompleted)
                        {
                            SessionGate = gate,
                            RejectedTaskIds = rejectedTaskIds
                        };
                    }
                    continue;
                }

                // Any outcome other than Bound stops the batch. Unlike every other early return,
                // this one passes true as the third result argument.
                _log.LogWarning("Task execution: binding did not complete for {Serial} (outcome {Outcome}); halting remaining tasks",
                    serial, outcome);
                return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, true, bindCompleted)
                {
                    RejectedTaskIds = rejectedTaskIds
                };
            }

            try
            {
                // Exceptions are sorted by the filters below, in order: not authenticated, then
                // PIN change required, then everything else.
                dispatch = await TryDispatchAsync(session, task, ct);
            }
            catch (Exception ex) when (IsSessionNotAuthenticated(ex))
            {
                // The session is no longer authenticated; the remaining tasks must not run.
                dispatch = HwVaultTaskDispatchResult.AuthenticationRequired;
            }
            catch (Exception ex) when (IsPinChangeRequired(ex))
            {
                // The device requires a PIN change before it accepts further commands.
                _log.LogWarning("Task execution: {Serial} requires a PIN change at task {TaskId} ({Type}); halting remaining tasks, which stay queued",
                    serial, task.Id, task.Type);
                // Marks the session before returning, as the time-sync and bind-profile paths also
                // do when they see the same reason.
                HwVaultPinChangeMark.Mark(session);
                return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, false, bindCompleted)
                {
                    SessionGate = HwVaultTaskSessionGate.PinChangeRequired,
                    RejectedTaskIds = rejectedTaskIds
                };
            }
            catch (Exception ex)
            {
                // BLE send error — leave queued, never Delete
                _log.LogWarning(ex, "Task execution: BLE dispatch failed for task {TaskId}", task.Id);
                // Any other exception, cancellation included, only skips this task. It is neither
                // executed nor rejected and is not acknowledged, and the loop moves on to the next
                // task.
                continue;
            }

            // Reached both from the caught exception above and from a reply that TryDispatchAsync
            // mapped to AuthenticationRequired.
            if (dispatch == HwVaultTaskDispatchResult.AuthenticationRequired)
            {
                _log.LogWarning("Task execution: PIN session ended at task {TaskId} ({Type}) for {Serial}; halting remaining tasks, which stay queued",
                    task.Id, task.Type, serial);
                return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, false, bindCompleted)
                {
                    SessionGate = HwVaultTaskSessionGate.AuthenticationRequired,
                    RejectedTaskIds = rejectedTaskIds
                };
            }

            // A rejected task is not acknowledged, so it stays queued, but the batch continues.
            if (dispatch == HwVaultTaskDispatchResult.Rejected)
            {
                rejectedTaskIds.Add(task.Id);
            }

            if (dispatch == HwVaultTaskDispatchResult.Applied)
            {
                executedTaskIds.Add(task.Id);
                // Only account tasks set the flag. An applied sync_profile task leaves it
                // unchanged.
                if (task.Type is "sync_account" or "delete_account")
                {
                    accountsChanged = true;
                    _log.LogInformation("Task execution: account task {TaskId} ({Type}) applied — marking accounts changed for {Serial}",
                        task.Id, task.Type, serial);
                }

                // Fire-and-forget with no cancellation, so the batch does not wait for the server.
                // AcknowledgeAsync catches its own exceptions, so the discarded task does not
                // fault.
                _ = AcknowledgeAsync(serverUrl, serial, task.Id, token, ct: CancellationToken.None);

                // Runs only after a profile was applied. A skipped profile task causes no time
                // sync.
                if (task.Type == "sync_profile")
                {
                    // Re-sync the device time once the new profile is in place.
                    var gate = await SyncTimeGateAsync(session, serial, "after the profile", ct);
                    if (gate != HwVaultTaskSessionGate.Passed)
                    {
                        return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, false, bindCompleted)
                        {
                            SessionGate = gate,
                            RejectedTaskIds = rejectedTaskIds
                        };
                    }
                }
            }
        }

        // TotalCount includes skipped and rejected tasks. For example, 5 tasks with one skipped
        // and one rejected log executed 3/5, rejected 1.
        _log.LogInformation(
            "Task execution: batch complete for {Serial}; executed {ExecutedCount}/{TotalCount}, rejected {RejectedCount}, accountsChanged={AccountsChanged}, bindCompleted={BindCompleted}",
            serial, executedTaskIds.Count, tasks.Count, rejectedTaskIds.Count, accountsChanged, bindCompleted);

        return new HwVaultTaskExecutionResult(executedTaskIds, accountsChanged, false, bindCompleted)
        {
            RejectedTaskIds = rejectedTaskIds
        };
    }

    /// <summary>
    /// Returns null both when the provider throws and when it returns an empty token. Either way
    /// the failure is logged with the serial.
    /// </summary>
    private async Task<string?> TryGetTokenAsync(string serverUrl, string serial)
    {
        string? token;
        try
        {
            token = await _tokenProvider.GetToken(serverUrl);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Task execution: failed to get auth token for {Serial}", serial);
            return null;
        }

        if (string.IsNullOrEmpty(token))
        {
            _log.LogWarning("Task execution: no auth token available for {Serial}", serial);
            return null;
        }
        return token;
    }

    /// <summary>
    /// Maps time-sync failures to a gate. The when text is used only in log messages.
    /// OperationCanceledException is not caught, so cancellation propagates to the caller.
    /// </summary>
    private async Task<HwVaultTaskSessionGate> SyncTimeGateAsync(
        IHwVaultDevice session, string serial, string when, CancellationToken ct)
    {
        try
        {
            await session.SyncTimeAsync(ct);
            _log.LogInformation("Task execution: device time synced {When} for {Serial}", when, serial);
            return HwVaultTaskSessionGate.Passed;
        }
        catch (Exception ex) when (IsSessionNotAuthenticated(ex))
        {
            _log.LogWarning("Task execution: SyncTime {When} answered not authenticated for {Serial}; the remaining tasks stay queued",
                when, serial);
            return HwVaultTaskSessionGate.AuthenticationRequired;
        }
        catch (Exception ex) when (IsPinChangeRequired(ex))
        {
            _log.LogWarning("Task execution: SyncTime {When} answered ERR_PIN_CHANGE_REQUIRED for {Serial}; the remaining tasks stay queued",
                when, serial);
            HwVaultPinChangeMark.Mark(session);
            return HwVaultTaskSessionGate.PinChangeRequired;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Task execution: SyncTime {When} failed for {Serial}; the remaining tasks stay queued",
                when, serial);
            return HwVaultTaskSessionGate.Failed;
        }
    }

    /// <summary>
    /// A bind task may carry the key's device profile, applied to the session the bind
    /// landed on. A payload that cannot be read leaves the session's profile unchanged;
    /// a device that refuses it for other reasons keeps the session going.
    /// </summary>
    private async Task<HwVaultTaskSessionGate> ApplyBindProfileAsync(
        IHwVaultDevice session, string serial, HardwareVaultTaskResponse bindTask, CancellationToken ct)
    {
        // A bind task without a readable profile passes without touching the device and without a
        // time sync.
        var payload = _profileReader.Read(bindTask);
        if (payload is null)
        {
            return HwVaultTaskSessionGate.Passed;
        }

        try
        {
            await session.SetProfileAsync(HwVaultDeviceProfileMapper.ToDeviceProfile(payload), ct);
        }
        catch (Exception ex) when (IsSessionNotAuthenticated(ex))
        {
            _log.LogWarning("Task execution: setting the bind's profile answered not authenticated for {Serial}; the remaining tasks stay queued",
                serial);
            return HwVaultTaskSessionGate.AuthenticationRequired;
        }
        catch (Exception ex) when (IsPinChangeRequired(ex))
        {
            _log.LogWarning("Task execution: setting the bind's profile answered ERR_PIN_CHANGE_REQUIRED for {Serial}; the remaining tasks stay queued",
                serial);
            HwVaultPinChangeMark.Mark(session);
            return HwVaultTaskSessionGate.PinChangeRequired;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Other failures keep the session going, and no time sync follows, because this return
            // skips the sync at the end of the method.
            _log.LogWarning(ex, "Task execution: setting the bind's profile failed for {Serial}; the batch goes on under the key's own profile",
                serial);
            return HwVaultTaskSessionGate.Passed;
        }

        _log.LogInformation("Task execution: set the bind's profile for {Serial} (PIN minimum {PinMinLen})",
            serial, payload.PinMinLen);
        // Re-sync the device time after the profile, as a sync_profile task does.
        return await SyncTimeGateAsync(session, serial, "after the bind profile", ct);
    }

    /// <summary>
    /// True when the SDK reports that the session is not (or no longer) authenticated.
    /// </summary>
    private static bool IsSessionNotAuthenticated(Exception ex)
    {
        // Covers both the session-expired exception and a command exception whose auth reason is
        // NotAuthenticated. Any other command exception falls through to the next checks.
        return ex is HwVaultSessionExpiredException
            || ex is HwVaultCommandException command
                && command.AuthReason == Hk5AuthErrorReason.NotAuthenticated;
    }

    /// <summary>
    /// True when the device refuses the command until the PIN is changed (ERR_PIN_CHANGE_REQUIRED).
    /// </summary>
    private static bool IsPinChangeRequired(Exception ex)
    {
        return ex is HwVaultCommandException command
            && command.AuthReason == Hk5AuthErrorReason.PinChangeRequired;
    }

    /// <summary>
    /// bind → sync_profile → everything else, so account tasks run after the key is bound
    /// and its profile is set.
    /// </summary>
    private static IEnumerable<HardwareVaultTaskResponse> OrderForExecution(IReadOnlyList<HardwareVaultTaskResponse> tasks)
    {
        // The three filters are disjoint, so each task appears exactly once and keeps its relative
        // order within its group. For example, [sync_account A, bind B, sync_profile C,
        // delete_account D] runs as B, C, A, D. Unknown types go last with the account tasks.
        return tasks.Where(t => t.Type == "bind")
            .Concat(tasks.Where(t => t.Type == "sync_profile"))
            .Concat(tasks.Where(t => t.Type is not "bind" and not "sync_profile"));
    }

    private async Task<HwVaultTaskDispatchResult> TryDispatchAsync(
        IHwVaultDevice session, HardwareVaultTaskResponse task, CancellationToken ct)
    {
        switch (task.Type)
        {
            case "sync_account":
            case "delete_account":
                byte[] commandBytes;
                try
                {
                    // Null Data is decoded as an empty string, which yields an empty byte array,
                    // and that empty array is then sent as the command.
                    commandBytes = Convert.FromBase64String(task.Data ?? string.Empty);
                }
                catch (FormatException ex)
                {
                    _log.LogWarning(ex, "Task execution: task {TaskId} has malformed Base64 data; skipping without acknowledgement",
                        task.Id);
                    // Skipped tasks are neither executed nor rejected and are not acknowledged, so
                    // they stay queued for a later batch.
                    return HwVaultTaskDispatchResult.Skipped;
                }

                var reply = await session.SendServerCommandAsync(commandBytes, ct);
                if (reply.Outcome == ServerCommandOutcome.Applied)
                {
                    return HwVaultTaskDispatchResult.Applied;
                }
                // A reply that was not applied halts the batch only when it signals lost
                // authentication. Any other reply marks just this task as rejected.
                _log.LogWarning(
                    "Task execution: server command for task {TaskId} ({Type}) not applied (outcome {Outcome}, status 0x{Status:X2}); leaving queued",
                    task.Id, task.Type, reply.Outcome, reply.Status);
                // Status 0x10 means the session is not authenticated.
                return reply.Outcome == ServerCommandOutcome.NotAuthenticated
                    || reply.Status == 0x10
                    ? HwVaultTaskDispatchResult.AuthenticationRequired
                    : HwVaultTaskDispatchResult.Rejected;

            case "sync_profile":
                var payload = _profileReader.Read(task);
                if (payload is null)
                {
                    _log.LogWarning("Task execution: profile task {TaskId} has no readable profile; skipping without acknowledgement",
                        task.Id);
                    return HwVaultTaskDispatchResult.Skipped;
                }

                // Exceptions here are not caught in this method. They reach the filters in
                // ExecuteBatchAsync, which halt the batch on auth or PIN-change reasons and
                // otherwise skip the task.
                await session.SetProfileAsync(HwVaultDeviceProfileMapper.ToDeviceProfile(payload), ct);
                return HwVaultTaskDispatchResult.Applied;

            // Unknown types are left queued rather than rejected, because Skipped adds the task to
            // neither list.
            default:
                _log.LogWarning("Task execution: unknown task type '{Type}' for task {TaskId}, skipping",
                    task.Type, task.Id);
                return HwVaultTaskDispatchResult.Skipped;
        }
    }

    /// <summary>
    /// Deletes the task from the server queue as its acknowledgement. Every exception, including
    /// cancellation from the bind timeout, is logged and swallowed, so callers never see an
    /// acknowledgement failure.
    /// </summary>
    private async Task AcknowledgeAsync(string serverUrl, string serial, string taskId, string token, CancellationToken ct)
    {
        try
        {
            await _webApiClient.DeleteVaultTaskAsync(serverUrl, serial, taskId, token, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Task execution: DELETE failed for task {TaskId}", taskId);
        }
    }
}
