/*
 * Broadcasts UI requests to a list of outbound channels and turns the channels' answer events back
 * into awaited results. Each prompt method registers a TaskCompletionSource and shows the prompt
 * on every channel in order. It then waits with a timeout and a cancellation token, and the event
 * handlers at the bottom complete that source, so the first answer from any channel wins. PIN and
 * password prompts are keyed by notification id in concurrent maps, so prompts with different ids
 * can run at once, while account selection uses one lock-guarded slot. A timeout or a cancellation
 * yields null rather than an exception.
 */
using System.Collections.Concurrent;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.CredentialProvider;

namespace ServiceLibrary.Implementation.Modules.ClientUi
{
    /// <summary>
    /// Fans client UI calls out to every outbound channel.
    /// Answers coming back from any channel complete the pending prompt.
    /// </summary>
    internal sealed class ClientUiProxyManager : IClientUiProxyManager
    {
        /// <summary>
        /// Snapshot of the channels taken once in the constructor; its order is the order in which
        /// every fan-out loop below calls them.
        /// </summary>
        private readonly IReadOnlyList<IClientUiOutboundChannel> _channels;
        private readonly ILogger<ClientUiProxyManager> _log;

        /// <summary>Pins awaited in-flight, keyed by prompt id. First answer wins.</summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<ClientUiPinReceivedEventArgs>> _pendingGetPins = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Password prompts in flight, keyed by notification id without regard to case, so "Id1"
        /// and "ID1" count as the same prompt and the second is refused.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pendingGetPasswords = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Holds the one account selection that may be pending; null means none. It is read and
        /// written only under _accountSelectionLock.
        /// </summary>
        private TaskCompletionSource<string>? _pendingAccountSelection;

        /// <summary>Guard for <see cref="_pendingAccountSelection"/> only — the pin and password maps are concurrent.</summary>
        private readonly object _accountSelectionLock = new object();

        public ClientUiProxyManager(
            IEnumerable<IClientUiOutboundChannel> channels,
            ILogger<ClientUiProxyManager> log)
        {
            // ToArray copies the sequence once, so a lazily built enumerable is not evaluated
            // again by each later loop.
            var channelList = channels?.ToArray()
                ?? throw new ArgumentNullException(nameof(channels));

            _channels = channelList;
            _log      = log ?? throw new ArgumentNullException(nameof(log));

            // Each channel's answer events go to the handlers at the bottom of the class, which
            // find the pending prompt by id.
            foreach (var channel in _channels)
            {
                channel.PinReceived              += OnChannelPinReceived;
                channel.PasswordReceived         += OnChannelPasswordReceived;
                channel.AccountSelectionReceived += OnChannelAccountSelectionReceived;
            }
        }

        public async Task SendErrorAsync(string message)
        {
            _log.LogDebug("ClientUi SendError: hasMessage={HasMessage}", !string.IsNullOrEmpty(message));
            // Channels are awaited one after another; if one throws, the exception propagates and
            // the later channels never get the message.
            foreach (var channel in _channels)
                await channel.SendErrorAsync(message);
        }

        public async Task SendNotificationAsync(string message, int level = 2, double? closeTimeout = null)
        {
            _log.LogDebug("ClientUi SendNotification: hasMessage={HasMessage}, level={Level}", !string.IsNullOrEmpty(message), level);
            foreach (var channel in _channels)
                await channel.SendNotificationAsync(message, level, closeTimeout);
        }

        public async Task ReportFailureAsync(string message, NotificationsTypes severity, string? title)
        {
            _log.LogInformation("ClientUi ReportFailure: severity={Severity}", severity);
            foreach (var channel in _channels)
                await channel.ReportFailureAsync(message, severity, title);
        }

        public async Task<string?> GetPinAsync(
            string notificationId,
            int timeoutMilliseconds,
            HwVaultPinPromptPurpose purpose,
            int minimumPinLength,
            CancellationToken cancellationToken = default)
        {
            // This purpose needs both the current and the new PIN from the answer, so it is
            // refused here and must go through GetCurrentAndNewPinAsync.
            if (purpose == HwVaultPinPromptPurpose.ChangeRequiredWithCurrent)
                throw new ArgumentException(
                    "A prompt for the current and new PIN goes through GetCurrentAndNewPinAsync.",
                    nameof(purpose));

            // A null from PromptPinAsync (timeout, cancellation, or a channel sending a null PIN)
            // comes back as a null string.
            return (await PromptPinAsync(
                notificationId, timeoutMilliseconds, purpose, minimumPinLength, cancellationToken))?.Pin;
        }

        public async Task<ClientUiPinChangeAnswer?> GetCurrentAndNewPinAsync(
            string notificationId,
            int timeoutMilliseconds,
            int minimumPinLength,
            CancellationToken cancellationToken = default)
        {
            // A reply without both the current and the new PIN counts the same as none.
            var answer = await PromptPinAsync(
                notificationId, timeoutMilliseconds, HwVaultPinPromptPurpose.ChangeRequiredWithCurrent,
                minimumPinLength, cancellationToken);

            // For example, Pin "5678" with OldPin "1234" gives an answer with old "1234" and new
            // "5678". An empty or null OldPin gives null, as do a timeout and a cancellation.
            return answer is { Pin.Length: > 0, OldPin.Length: > 0 }
                ? new ClientUiPinChangeAnswer(answer.OldPin, answer.Pin)
                : null;
        }

        /// <summary>
        /// Shared core of both PIN entry points. It registers the prompt, shows it on every channel
        /// and waits for the first answer. Its finally removes the registration and hides the UI on
        /// every channel, even when showing or waiting threw.
        /// </summary>
        private async Task<ClientUiPinReceivedEventArgs?> PromptPinAsync(
            string notificationId,
            int timeoutMilliseconds,
            HwVaultPinPromptPurpose purpose,
            int minimumPinLength,
            CancellationToken cancellationToken)
        {
            ArgumentException.ThrowIfNullOrEmpty(notificationId);

            // RunContinuationsAsynchronously keeps the awaiting code, including this method's
            // finally with its hide calls, from running inline on the thread that raised the
            // channel event.
            var tcs = new TaskCompletionSource<ClientUiPinReceivedEventArgs>(
                TaskCreationOptions.RunContinuationsAsynchronously);

            // TryAdd makes registration atomic. A second call with the same id is refused before
            // any UI is shown, and because the try block is not yet entered, the first call's
            // registration stays intact.
            if (!_pendingGetPins.TryAdd(notificationId, tcs))
            {
                _log.LogWarning("GetPinAsync already pending for {NotificationId}", notificationId);
                throw new InvalidOperationException(
                    $"PIN entry is already in progress for notification id '{notificationId}'.");
            }

            try
            {
                foreach (var channel in _channels)
                    await channel.ShowPinUiAsync(notificationId, purpose, minimumPinLength);

                try
                {
                    // WaitAsync throws TimeoutException when the span elapses, and a span of -1 ms
                    // waits without limit. A null result set by TryCancelGetPin also comes
                    // straight back as null.
                    return await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMilliseconds), cancellationToken);
                }
                catch (TimeoutException)
                {
                    _log.LogInformation("GetPinAsync timed out for {NotificationId}", notificationId);
                    // Completing the source with null turns any answer that arrives later into a
                    // TrySetResult that does nothing.
                    tcs.TrySetResult(null);
                    return null;
                }
                catch (OperationCanceledException)
                {
                    // A cancelled token returns null instead of throwing, the same as a timeout.
                    tcs.TrySetResult(null);
                    return null;
                }
            }
            finally
            {
                // The registration is removed before hiding, so an answer raised while the UI
                // closes finds no pending prompt.
                _pendingGetPins.TryRemove(notificationId, out _);

                foreach (var channel in _channels)
                {
                    try
                    {
                        // A failing channel is logged and skipped, so the remaining channels are
                        // still hidden and the method's own result or exception is kept.
                        await channel.HidePinUiAsync(notificationId);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "HidePinUiAsync failed for channel {Channel}", channel.GetType().Name);
                    }
                }
            }
        }

        /// <summary>
        /// Hides the PIN UI on every channel without touching the pending map, so a waiting
        /// PromptPinAsync keeps waiting for an answer, a timeout or a cancellation.
        /// </summary>
        public async Task HidePinUiAsync(string notificationId)
        {
            ArgumentException.ThrowIfNullOrEmpty(notificationId);

            foreach (var channel in _channels)
            {
                try
                {
                    await channel.HidePinUiAsync(notificationId);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "HidePinUiAsync failed for channel {Channel}", channel.GetType().Name);
                }
            }
        }

        public async Task<string?> GetPasswordAsync(
            string notificationId,
            int timeoutMilliseconds,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(notificationId);

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Same registration rule as the PIN path: a duplicate id, compared without regard to
            // case, throws before any UI is shown.
            if (!_pendingGetPasswords.TryAdd(notificationId, tcs))
            {
                _log.LogWarning("GetPasswordAsync already pending for {NotificationId}", notificationId);
                throw new InvalidOperationException(
                    $"Password entry is already in progress for notification id '{notificationId}'.");
            }

            try
            {
                foreach (var channel in _channels)
                    await channel.ShowPasswordUiAsync(notificationId);

                try
                {
                    return await tcs.Task.WaitAsync(
                        TimeSpan.FromMilliseconds(timeoutMilliseconds), cancellationToken);
                }
                catch (TimeoutException)
                {
                    _log.LogInformation("GetPasswordAsync timed out for {NotificationId}", notificationId);
                    // Completing with null makes a late password answer a no-op.
                    tcs.TrySetResult(null);
                    return null;
                }
                catch (OperationCanceledException)
                {
                    tcs.TrySetResult(null);
                    return null;
                }
            }
            finally
            {
                // The registration is removed before the hide calls, and each channel's hide
                // failure is logged so the others still run.
                _pendingGetPasswords.TryRemove(notificationId, out _);
                foreach (var channel in _channels)
                {
                    try { await channel.HidePasswordUiAsync(notificationId); }
                    catch (Exception ex)
                    {
                        _log.LogWarning(ex, "HidePasswordUiAsync failed for channel {Channel}", channel.GetType().Name);
                    }
                }
            }
        }

        public async Task<string?> SelectAccountAsync(
            string promptText,
            IReadOnlyList<AccountListItem> items,
            int timeoutMilliseconds,
            CancellationToken cancellationToken = default)
        {
            // An empty list is refused before the slot is taken, so the bad call leaves no
            // selection pending.
            ArgumentNullException.ThrowIfNull(items);
            if (items.Count == 0)
                throw new ArgumentException("An account selection needs at least one account.", nameof(items));

            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The check and the set happen under one lock, so two concurrent callers cannot both
            // claim the slot; the loser throws without showing anything.
            lock (_accountSelectionLock)
            {
                if (_pendingAccountSelection != null)
                {
                    _log.LogWarning("SelectAccountAsync is already pending");
                    throw new InvalidOperationException("Account selection is already in progress.");
                }
                _pendingAccountSelection = tcs;
            }

            try
            {
                _log.LogInformation("ClientUi SelectAccount: {ItemCount} account(s)", items.Count);
                foreach (var channel in _channels)
                    await channel.ShowAccountSelectionAsync(promptText, items);

                try
                {
                    // Unlike the PIN and password paths, the source is not completed on timeout or
                    // cancellation. An answer that lands before the finally clears the slot
                    // completes a task nobody awaits.
                    return await tcs.Task.WaitAsync(TimeSpan.FromMilliseconds(timeoutMilliseconds), cancellationToken);
                }
                catch (TimeoutException)
                {
                    _log.LogInformation("SelectAccountAsync timed out after {TimeoutMs} ms", timeoutMilliseconds);
                    return null;
                }
                catch (OperationCanceledException)
                {
                    _log.LogInformation("SelectAccountAsync was canceled before an account was picked");
                    return null;
                }
            }
            finally
            {
                // The finally only clears the slot; the account list is not hidden here, which is
                // left to HideAccountSelectionAsync.
                lock (_accountSelectionLock)
                {
                    // Only clear the slot if this call is still the pending one.
                    if (ReferenceEquals(_pendingAccountSelection, tcs))
                        _pendingAccountSelection = null;
                }
            }
        }

        public async Task HideAccountSelectionAsync()
        {
            foreach (var channel in _channels)
            {
                try
                {
                    await channel.HideAccountSelectionAsync();
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "HideAccountSelectionAsync failed for channel {Channel}", channel.GetType().Name);
                }
            }
        }

        public async Task ShowBindingPromptAsync(string hwVaultId)
        {
            ArgumentException.ThrowIfNullOrEmpty(hwVaultId);
            _log.LogDebug("ClientUi ShowBindingPrompt: {HwVaultId}", hwVaultId);
            foreach (var channel in _channels)
                await channel.ShowBindingPromptAsync(hwVaultId);
        }

        public async Task<bool> TryOfferBindingRetryAsync(
            string hwVaultId,
            HwVaultBindingOutcome outcome,
            TimeSpan answerWindow,
            CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrEmpty(hwVaultId);

            // Channels are asked one at a time, and each may take up to answerWindow. The first
            // true stops the loop, so later channels are never offered a retry. A channel that
            // throws, even on cancellation, is logged and the next one is asked. False means no
            // channel returned true.
            foreach (var channel in _channels)
            {
                try
                {
                    if (await channel.TryOfferBindingRetryAsync(hwVaultId, outcome, answerWindow, cancellationToken))
                    {
                        _log.LogInformation("ClientUi BindingRetry: {HwVaultId} — user asked to try again", hwVaultId);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "TryOfferBindingRetryAsync failed for channel {Channel}", channel.GetType().Name);
                }
            }

            _log.LogInformation("ClientUi BindingRetry: {HwVaultId} — no retry requested", hwVaultId);
            return false;
        }

        public async Task CompleteBindingPromptAsync(string hwVaultId, HwVaultBindingOutcome outcome)
        {
            ArgumentException.ThrowIfNullOrEmpty(hwVaultId);
            _log.LogDebug("ClientUi CompleteBindingPrompt: {HwVaultId}, outcome={Outcome}", hwVaultId, outcome);
            foreach (var channel in _channels)
            {
                try
                {
                    // Each channel's failure is logged and skipped, so every channel is told the
                    // outcome.
                    await channel.CompleteBindingPromptAsync(hwVaultId, outcome);
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "CompleteBindingPromptAsync failed for channel {Channel}", channel.GetType().Name);
                }
            }
        }

        // ------------------------------------------------------------------
        // Inbound: every channel forwards its user's answer here, and the
        // first one to arrive completes the pending prompt.
        // ------------------------------------------------------------------

        private void OnChannelPinReceived(object? sender, ClientUiPinReceivedEventArgs e)
        {
            // A null PIN is how a channel declines. It completes the pending prompt with null, so
            // PromptPinAsync returns null at once instead of waiting out the timeout.
            if (e.Pin == null)
            {
                TryCancelGetPin(e.HwVaultId);
                return;
            }
            TryCompleteGetPin(e);
        }

        private void TryCompleteGetPin(ClientUiPinReceivedEventArgs answer)
        {
            // The answer's HwVaultId is the lookup key, so a channel must answer with the same id
            // it was shown. An answer whose id matches no pending prompt is dropped without a log
            // entry.
            if (_pendingGetPins.TryGetValue(answer.HwVaultId, out var tcs))
                tcs.TrySetResult(answer);
        }

        private void OnChannelPasswordReceived(object? sender, ClientUiPasswordReceivedEventArgs e)
        {
            // The password is not checked for null, so a null password completes the prompt with
            // null.
            if (_pendingGetPasswords.TryGetValue(e.HwVaultId, out var tcs))
                tcs.TrySetResult(e.Password);
            else
                _log.LogWarning("A password arrived for {NotificationId} with no prompt pending; ignoring", e.HwVaultId);
        }

        private void TryCancelGetPin(string notificationId)
        {
            if (_pendingGetPins.TryGetValue(notificationId, out var tcs))
                tcs.TrySetResult(null);
        }

        private void OnChannelAccountSelectionReceived(object? sender, ClientUiAccountSelectedEventArgs e)
        {
            TaskCompletionSource<string> tcs;
            // The slot is read under the lock but completed outside it. TrySetResult on a source
            // that is already completed does nothing.
            lock (_accountSelectionLock)
                tcs = _pendingAccountSelection;

            if (tcs == null)
            {
                _log.LogWarning("Account {AccountId} was picked with no selection pending; ignoring", e.AccountId);
                return;
            }
            tcs.TrySetResult(e.AccountId);
        }
    }
}
