/*
 * Carries out a server-requested wipe of a vault. It declines while the console session is locked.
 * Otherwise it publishes a request, waits up to AnswerWindow for the user's answer message, and
 * runs the wipe through the per-vault gate, unpairing only after a completed wipe. Concurrent
 * calls for the same WindowsDeviceId share one run: the first caller registers its task in
 * _running, and later callers await it. Answers arrive through the subscription made in the
 * constructor and are matched to the waiting request by vault id.
 */
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Common.Utils.WorkstationHelper;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Device;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication.Models;
using System.Collections.Concurrent;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

internal sealed class HwVaultServerWipeProcessor : IHwVaultServerWipeProcessor
{
    // How long a wipe request waits for the user's answer.
    internal static readonly TimeSpan AnswerWindow = TimeSpan.FromSeconds(60);

    private readonly IWorkstationHelper _workstationHelper;
    private readonly IMetaPubSub _metaPubSub;
    private readonly PerHwVaultAsyncGate _gate;
    private readonly IHwVaultPostWipeUnpairer _unpairer;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<HwVaultServerWipeProcessor> _log;
    /// <summary>
    /// Holds one waiting answer per vault id, using ordinal keys. AskToStartAsync adds and removes
    /// entries, and OnAnswer completes them.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<bool>> _pendingAnswers = new(StringComparer.Ordinal);

    // Two identical wipe tasks for one vault can be in flight at once: the first asks the user,
    // the second waits for that one's outcome.
    private readonly Dictionary<string, Task<HwVaultServerWipeOutcome>> _running = new(StringComparer.Ordinal);

    public HwVaultServerWipeProcessor(
        IWorkstationHelper workstationHelper,
        IMetaPubSub metaPubSub,
        PerHwVaultAsyncGate gate,
        IHwVaultPostWipeUnpairer unpairer,
        TimeProvider timeProvider,
        ILogger<HwVaultServerWipeProcessor> log)
    {
        _workstationHelper = workstationHelper ?? throw new ArgumentNullException(nameof(workstationHelper));
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _unpairer = unpairer ?? throw new ArgumentNullException(nameof(unpairer));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _log = log ?? throw new ArgumentNullException(nameof(log));

        _metaPubSub.Subscribe<HwVaultServerWipeAnswerMessage>(
            MetaPubSubUtils.GetSafeHandler<HwVaultServerWipeAnswerMessage>(OnAnswer, _log));
    }

    public async Task<HwVaultServerWipeOutcome> RunAsync(IHwVaultDevice device, HardwareVaultTaskResponse wipeTask, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(wipeTask);

        // This check comes before anything is registered in _running, so a locked workstation
        // publishes no finished message.
        if (_workstationHelper.IsConsoleSessionLocked())
        {
            _log.LogInformation("Server wipe: {HwVault} has a pending wipe task {TaskId}, but the workstation is locked; not wiping", device.Id, wipeTask.Id);
            return HwVaultServerWipeOutcome.RequiresSignIn;
        }

        var hwVaultId = device.WindowsDeviceId;

        TaskCompletionSource<HwVaultServerWipeOutcome>? mine;
        Task<HwVaultServerWipeOutcome> outcomeTask;
        // The lock makes the lookup and insert atomic, so exactly one caller per vault id becomes
        // the owner that runs the wipe.
        lock (_running)
        {
            if (_running.TryGetValue(hwVaultId, out var inFlight))
            {
                mine = null;
                outcomeTask = inFlight;
            }
            else
            {
                // Continuations run asynchronously, so callers waiting on this task do not resume
                // inline inside the owner's TrySetResult.
                mine = new TaskCompletionSource<HwVaultServerWipeOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
                outcomeTask = mine.Task;
                _running[hwVaultId] = outcomeTask;
            }
        }

        if (mine is null)
        {
            _log.LogInformation("Server wipe: {HwVault} is already being wiped; waiting for that outcome", device.Id);
            // A waiter's own token stops only its wait, not the owner's run. If the owner fails or
            // is cancelled, the waiter sees the same exception or cancellation.
            return await outcomeTask.WaitAsync(ct).ConfigureAwait(false);
        }

        try
        {
            var outcome = await RunExclusiveAsync(device, hwVaultId, wipeTask, ct).ConfigureAwait(false);
            // The owner passes its outcome, cancellation or exception on to every caller sharing
            // the run.
            mine.TrySetResult(outcome);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            mine.TrySetCanceled();
            throw;
        }
        catch (Exception ex)
        {
            mine.TrySetException(ex);
            throw;
        }
        finally
        {
            lock (_running)
            {
                // Removing the entry in finally lets the next wipe task for this vault start a
                // fresh run, which asks the user again.
                _running.Remove(hwVaultId);
            }
        }
    }

    private async Task<HwVaultServerWipeOutcome> RunExclusiveAsync(
        IHwVaultDevice device,
        string hwVaultId,
        HardwareVaultTaskResponse wipeTask,
        CancellationToken ct)
    {
        // Starts as NotCompleted, so the finished message reports NotCompleted when the user
        // declines, the request times out, or an exception escapes.
        var outcome = HwVaultServerWipeOutcome.NotCompleted;
        try
        {
            if (!await AskToStartAsync(device, hwVaultId, wipeTask.Id, ct).ConfigureAwait(false))
            {
                return outcome;
            }

            outcome = await WipeAsync(device, ct).ConfigureAwait(false);

            if (outcome == HwVaultServerWipeOutcome.Completed)
            {
                // Unpairing runs only after a completed wipe. Its result is logged but does not
                // change the outcome.
                var unpaired = await _unpairer.UnpairAsync(hwVaultId).ConfigureAwait(false);
                _log.LogInformation("Server wipe: {HwVault} wiped for task {TaskId}; unpaired={Unpaired}", device.Id, wipeTask.Id, unpaired);
            }

            return outcome;
        }
        finally
        {
            // This publishes in finally, so a finished message goes out even on cancellation or
            // failure.
            await MetaPubSubUtils.SafePublish(_metaPubSub,
                new HwVaultServerWipeFinishedMessage { HwVaultId = hwVaultId, Outcome = outcome }, _log).ConfigureAwait(false);
        }
    }

    private async Task<bool> AskToStartAsync(IHwVaultDevice device, string hwVaultId, string taskId, CancellationToken ct)
    {
        // Each request gets its own completion source, so answers for different requests cannot
        // mix.
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Only for the waiting's own duration, so a late answer from an earlier request can never be
        // read by this one.
        _pendingAnswers[hwVaultId] = answer;
        try
        {
            _log.LogInformation("Server wipe: asking to start the wipe of {HwVault} for task {TaskId}", device.Id, taskId);

            await MetaPubSubUtils.SafePublish(_metaPubSub, new HwVaultServerWipeRequestedMessage { HwVaultId = hwVaultId }, _log).ConfigureAwait(false);

            // After 60 seconds with no answer this throws TimeoutException, handled below.
            // Cancelling ct throws OperationCanceledException instead, which is not caught here
            // and propagates.
            var start = await answer.Task.WaitAsync(AnswerWindow, _timeProvider, ct).ConfigureAwait(false);
            _log.LogInformation("Server wipe: the user {Answer} the wipe of {HwVault}", start ? "started" : "cancelled", device.Id);
            return start;
        }
        catch (TimeoutException)
        {
            _log.LogInformation("Server wipe: the request to wipe {HwVault} expired unanswered; the task stays queued", device.Id);
            return false;
        }
        finally
        {
            // The key-value overload removes the entry only if it still points to this request's
            // answer. A newer request registered for the same vault keeps its entry.
            _pendingAnswers.TryRemove(new KeyValuePair<string, TaskCompletionSource<bool>>(hwVaultId, answer));
        }
    }

    private Task OnAnswer(HwVaultServerWipeAnswerMessage msg)
    {
        // An answer with no request waiting is logged and dropped. TrySetResult also ignores any
        // second answer for the same request.
        if (_pendingAnswers.TryGetValue(msg.HwVaultId, out var answer))
        {
            answer.TrySetResult(msg.Start);
        }
        else
        {
            _log.LogInformation("Server wipe: answer for {VaultId} arrived with no request waiting; ignoring", msg.HwVaultId);
        }
        return Task.CompletedTask;
    }

    private async Task<HwVaultServerWipeOutcome> WipeAsync(IHwVaultDevice device, CancellationToken ct)
    {
        WipeReply reply;
        try
        {
            // The token ct is passed to the gate, while the device wipe command itself receives
            // CancellationToken.None.
            reply = await _gate.RunAsync(device.WindowsDeviceId, () => device.WipeAsync(CancellationToken.None), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as NotCompleted.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Server wipe: the wipe command failed for {HwVault}", device.Id);
            return HwVaultServerWipeOutcome.NotCompleted;
        }

        // Only IsWiped counts as Completed. Otherwise the reply's outcome is logged and its status
        // is shown as two hex digits, for example 0x0A.
        if (reply.IsWiped)
        {
            return HwVaultServerWipeOutcome.Completed;
        }

        _log.LogWarning("Server wipe: {HwVault} was not wiped (outcome {Outcome}, status 0x{Status:X2}); the task stays queued",
            device.Id, reply.Outcome, reply.Status);
        return HwVaultServerWipeOutcome.NotCompleted;
    }
}
