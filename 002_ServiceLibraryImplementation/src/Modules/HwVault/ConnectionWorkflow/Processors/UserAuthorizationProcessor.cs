using System;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Localize;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.Utils;
using ZALNELIO.SDK.Client.Auth;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Commands.Model.Pin;
using ZALNELIO.SDK.Client.Device;
using ZALNELIO.SDK.Client.Exceptions;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.Audit.Messages;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.Modules.HwVault.Exceptions;
using ServiceLibrary.Implementation.Modules.HwVault.Services;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors;

/// <summary>
/// HwVault's connection-authorization workflow, chosen by the device's
/// <see cref="IHwVaultDevice.CurrentAuth"/> state: the set-PIN flow for an uninitialized
/// device, the enter-PIN prompt for an auth-required device, or the PIN-change flow when a
/// change is required. Boot- and fully-locked devices are refused.
/// </summary>
internal sealed class UserAuthorizationProcessor : IUserAuthorizationProcessor
{
    /// <summary>
    /// How many consecutively empty set/enter/change PIN prompts (cancel, timeout, closed UI) are
    /// tolerated before the workflow gives up.
    /// </summary>
    private const int MaxConsecutiveEmptyPinPrompts = 3;

    /// <summary>
    /// How many consecutively too-short set/change PIN entries are allowed before the workflow
    /// abandons. A too-short new PIN is re-prompted with an inline hint
    /// (<c>HwVault.Pin.MinLength</c>) until the user types a long-enough PIN, cancels, or hits this cap.
    /// </summary>
    private const int MaxConsecutivePinLengthRejections = 10;

    private readonly IClientUiProxyManager _clientUi;
    private readonly IHwVaultPinPolicy _pinPolicy;
    private readonly IHwVaultPinChanger _pinChanger;
    private readonly IHwVaultTaskDeliveryService _taskDelivery;
    private readonly IMetaPubSub _metaPubSub;
    private readonly ILogger<UserAuthorizationProcessor> _logger;

    /// <summary>
    /// Creates the processor with the client-UI manager and PIN policy and changer for the device
    /// PIN prompts, plus the pending-task delivery service used after a successful authentication
    /// to deliver a pending profile.
    /// </summary>
    public UserAuthorizationProcessor(IClientUiProxyManager clientUi, IHwVaultPinPolicy pinPolicy,
        IHwVaultPinChanger pinChanger, IHwVaultTaskDeliveryService taskDelivery,
        IMetaPubSub metaPubSub, ILogger<UserAuthorizationProcessor> logger)
    {
        _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
        _pinPolicy = pinPolicy ?? throw new ArgumentNullException(nameof(pinPolicy));
        _pinChanger = pinChanger ?? throw new ArgumentNullException(nameof(pinChanger));
        _taskDelivery = taskDelivery ?? throw new ArgumentNullException(nameof(taskDelivery));
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task AuthorizeUserAsync(IHwVaultDevice session, string deviceNotificationId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        // The per-prompt PIN UI timeout in milliseconds: 120000 ms is two minutes.
        // ChangeRequiredPinAsync passes the same value separately.
        int timeout = 120000;
        // The auth state is read once here. Both the dispatch and the decision to publish an audit
        // event use this snapshot, not a later re-read.
        AuthState lackAuth = session.CurrentAuth.Auth;
        _logger.LogInformation(
            "ZALNELIO auth: starting for {HwVault}, auth state {AuthState}, PIN UI timeout {TimeoutMs} ms.",
            session.Id, lackAuth, timeout);

        // An already authenticated session produces no authentication event. Cancellation is
        // not an authentication failure.
        bool producesAuthEvent = lackAuth != AuthState.Authenticated;
        try
        {
            // Any failure other than a cancellation publishes a failed result and is rethrown.
            // While the token is cancelled, exceptions skip the catch filter, so no audit event is
            // published for them.
            await RunAuthorizationAsync(session, deviceNotificationId, lackAuth, timeout, cancellationToken);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            if (producesAuthEvent)
                await _metaPubSub.SafePublish(new HardwareVaultAuthenticationResultMessage(
                    false, session.SerialNumber), _logger);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
        // Reached only when the whole workflow, including the final EnsureAuthenticatedAsync,
        // returned without throwing.
        if (producesAuthEvent)
            await _metaPubSub.SafePublish(new HardwareVaultAuthenticationResultMessage(
                true, session.SerialNumber), _logger);
    }

    /// <summary>
    /// Dispatches on <see cref="IHwVaultDevice"/>'s <see cref="IHwVaultDevice.CurrentAuth"/> auth state. The caller passes
    /// the PIN timeout used for every prompt (set, change, unlock).
    /// </summary>
    private async Task RunAuthorizationAsync(IHwVaultDevice session, string deviceNotificationId, AuthState auth, int timeout, CancellationToken cancellationToken)
    {
        switch (auth)
        {
            case AuthState.BootLocked:
                _logger.LogWarning("ZALNELIO auth: blocked — {HwVault} is boot-locked.", session.Id);
                throw new UserAuthorizationFailedException(
                    "Device PIN state prevents authorization: BootLocked.",
                    UserAuthorizationFailure.BootLocked);

            case AuthState.FullLocked:
                _logger.LogWarning("ZALNELIO auth: blocked — {HwVault} is fully locked.", session.Id);
                throw new UserAuthorizationFailedException(
                    "Device PIN state prevents authorization: FullLocked.",
                    UserAuthorizationFailure.FullLocked);

            case AuthState.Authenticated:
                _logger.LogDebug("ZALNELIO auth: {HwVault} already authenticated; verifying session.", session.Id);
                break;

            case AuthState.Uninitialized:
                _logger.LogInformation("ZALNELIO auth: {HwVault} uninitialized — running set-PIN workflow.", session.Id);
                await RunSetPinWorkflowAsync(session, deviceNotificationId, timeout, cancellationToken);
                break;

            // This guarded case must stay above the plain Unauthenticated case. Otherwise a session
            // marked for a PIN change would fall into the enter-PIN flow instead of resuming the
            // change.
            case AuthState.Unauthenticated when HwVaultPinChangeMark.IsSet(session):
            case AuthState.PinChangeRequired:
                _logger.LogInformation("ZALNELIO auth: {HwVault} requires a PIN change — running the change workflow with the current PIN.", session.Id);
                // Without a known current PIN, the change workflow uses the combined prompt that
                // asks for both the current and the new PIN.
                await RunPinChangeWorkflowAsync(session, enteredPin: null, deviceNotificationId, timeout, cancellationToken);
                break;

            case AuthState.Unauthenticated:
            // Any auth state not listed above is treated like Unauthenticated and gets the enter-PIN
            // prompt.
            default:
                _logger.LogInformation("ZALNELIO auth: {HwVault} requires PIN — running enter-PIN workflow.", session.Id);
                await RunEnterPinWorkflowAsync(session, deviceNotificationId, timeout, cancellationToken);
                break;
        }

        // This runs after every non-throwing branch, including the already-authenticated one, so
        // the session is verified before the workflow reports completion.
        await session.EnsureAuthenticatedAsync(cancellationToken);
        _logger.LogInformation("ZALNELIO auth: completed — session authenticated for {HwVault}.", session.Id);
    }

    /// <summary>
    /// First-time set-PIN flow for an uninitialized vault: prompt for a new PIN, set it, and
    /// authenticate with it immediately. The PIN must reach the policy's minimum length in
    /// UTF-16 code points. A rejected SetPin or a wrong-PIN outcome re-prompts; a successful
    /// authentication ends the loop.
    /// </summary>
    private async Task RunSetPinWorkflowAsync(IHwVaultDevice session, string deviceNotificationId, int timeoutMs, CancellationToken ct)
    {
        (byte minimumPinLength, SetDeviceProfileRequest profile) = _pinPolicy.GetSetPinRule(session);
        // These two counters track consecutive failures separately. Each one resets once its own
        // check passes.
        int emptyPrompts = 0;
        int shortPins = 0;
        while (!ct.IsCancellationRequested)
        {
            await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.Pin.NewPinMessage"], 2);

            string pin = await _clientUi.GetPinAsync(session.Id, timeoutMs, HwVaultPinPromptPurpose.Setup, minimumPinLength, ct);
            if (string.IsNullOrEmpty(pin))
            {
                if (++emptyPrompts >= MaxConsecutiveEmptyPinPrompts)
                {
                    _logger.LogInformation("ZALNELIO auth: set-PIN — canceled or timed out {Count} times for {HwVault}; giving up.", emptyPrompts, session.Id);
                    await _clientUi.SendNotificationAsync(string.Empty, 2);
                    throw new UserAuthorizationFailedException("Set-PIN abandoned: the PIN prompt was canceled.",
                        UserAuthorizationFailure.Abandoned);
                }
                _logger.LogDebug("ZALNELIO auth: set-PIN — empty or canceled PIN prompt for {HwVault}; retrying.", session.Id);
                continue;
            }
            // Only consecutive empty prompts count toward the cap. For example, empty, empty, then
            // a too-short PIN, then empty leaves the count at 1, not 3.
            emptyPrompts = 0;
            // Client-side length pre-check in UTF-16 code points against the policy minimum,
            // so the user gets instant feedback for too-short PINs before the SetPin round-trip.
            if (Hk5PinEncoding.CodePoints(pin) < minimumPinLength)
            {
                if (++shortPins >= MaxConsecutivePinLengthRejections)
                {
                    _logger.LogInformation("ZALNELIO auth: set-PIN — PIN shorter than the {Minimum}-character minimum {Count} times for {HwVault}; giving up.", minimumPinLength, shortPins, session.Id);
                    await _clientUi.SendNotificationAsync(string.Empty, 2);
                    throw new UserAuthorizationFailedException("Set-PIN abandoned: the PIN did not meet the minimum length.",
                        UserAuthorizationFailure.Abandoned);
                }
                _logger.LogDebug("ZALNELIO auth: set-PIN — PIN shorter than the {Minimum}-character minimum for {HwVault}; re-prompting.", minimumPinLength, session.Id);
                await _clientUi.SendErrorAsync(TranslationSource.Instance.Format("HwVault.Pin.MinLength", minimumPinLength));
                continue;
            }
            // A long-enough PIN clears the short-PIN streak, even if the device later rejects it.
            shortPins = 0;

            await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.Pin.PleaseWait"], 2);
            // This clears any inline error left from the previous attempt before the device
            // round-trip.
            await _clientUi.SendErrorAsync(string.Empty);

            try
            {
                _logger.LogDebug("ZALNELIO auth: sending SetPin for {HwVault}; carries the bind profile: {CarriesProfile}, minimum {PinMinLength}.",
                    session.Id, profile != null, minimumPinLength);
                await session.SetPinAsync(new SetPinRequest(pin) { Profile = profile }, ct);
            }
            catch (ArgumentException ex)
            {
                _logger.LogDebug(ex, "ZALNELIO auth: SetPin rejected PIN length/format for {HwVault}.", session.Id);
                // Only a PIN under the minimum is too short; one the SDK refuses otherwise (too long, a NUL)
                // gets the set-PIN rule again.
                await _clientUi.SendErrorAsync(TranslationSource.Instance[Hk5PinEncoding.CodePoints(pin) < Hk5CredentialLimits.MinPinLength
                    ? "HwVault.Pin.TooShort" : "HwVault.Pin.NewPinMessage"]);
                // Rejections raised by SetPin itself do not count toward either cap. They
                // re-prompt until the user cancels or the token is cancelled.
                continue;
            }
            catch (HwVaultCommandException cmdEx)
            {
                // Device-side SetPin failures also re-prompt without touching the counters.
                await HandleSetPinFailureAsync(cmdEx, deviceNotificationId);
                continue;
            }

            var outcome = await session.AuthenticateAsync(pin, ct);
            // afterSetPin only changes the log text. A wrong PIN with boot attempts left returns
            // false, and the loop asks for a brand-new PIN again.
            if (await TryFinishAuthenticateOutcomeAsync(session, outcome, deviceNotificationId, afterSetPin: true))
            {
                // The PIN just set is passed on, so a change demanded by delivery can reuse it as
                // the current PIN.
                await ApplyPendingProfileAsync(session, pin, deviceNotificationId, timeoutMs, ct);
                return;
            }
        }
        // Reached only when the token is cancelled between loop iterations.
        throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Normal password-prompt flow for an <see cref="AuthState.Unauthenticated"/> vault:
    /// prompt the user; verify. <see cref="AuthenticatePinResult.ChangeRequired"/> switches to the
    /// change-PIN workflow. A wrong PIN with attempts left is reported and re-prompted; lock
    /// outcomes surface as <see cref="UserAuthorizationFailedException"/>.
    /// </summary>
    private async Task RunEnterPinWorkflowAsync(IHwVaultDevice session, string deviceNotificationId, int timeoutMs, CancellationToken ct)
    {
        int emptyPrompts = 0;
        while (!ct.IsCancellationRequested)
        {
            await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.Pin.EnterMessage"], 2);

            // The unlock prompt uses a fixed minimum of 4 instead of the policy minimum used by
            // the set and change flows.
            string pin = await _clientUi.GetPinAsync(session.Id, timeoutMs, HwVaultPinPromptPurpose.Enter, 4, ct);
            if (string.IsNullOrEmpty(pin))
            {
                if (++emptyPrompts >= MaxConsecutiveEmptyPinPrompts)
                {
                    _logger.LogInformation("ZALNELIO auth: enter-PIN — canceled or timed out {Count} times for {HwVault}; giving up.", emptyPrompts, session.Id);
                    await _clientUi.SendNotificationAsync(string.Empty, 2);
                    throw new UserAuthorizationFailedException("PIN entry abandoned: the PIN prompt was canceled.",
                        UserAuthorizationFailure.Abandoned);
                }
                _logger.LogDebug("ZALNELIO auth: enter-PIN — empty or canceled PIN prompt for {HwVault}; retrying.", session.Id);
                continue;
            }
            emptyPrompts = 0;

            await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.Pin.PleaseWait"], 2);
            await _clientUi.SendErrorAsync(string.Empty);

            try
            {
                var outcome = await session.AuthenticateAsync(pin, ct);
                // ChangeRequired must be handled before TryFinishAuthenticateOutcomeAsync. That
                // method has no case for it and would throw it as an unexpected outcome.
                if (outcome is AuthenticatePinResult.ChangeRequired)
                {
                    _logger.LogInformation("ZALNELIO auth: the PIN is correct but {HwVault} requires a PIN change.", session.Id);
                    // The PIN just verified becomes the current PIN, so only the new PIN is asked
                    // for. Pending-profile delivery is not run on this path.
                    await RunPinChangeWorkflowAsync(session, pin, deviceNotificationId, timeoutMs, ct);
                    return;
                }
                if (await TryFinishAuthenticateOutcomeAsync(session, outcome, deviceNotificationId, afterSetPin: false))
                {
                    await ApplyPendingProfileAsync(session, pin, deviceNotificationId, timeoutMs, ct);
                    return;
                }
            }
            catch (HwVaultUnsupportedPakeProfileException ex) when (ex.Compatibility == PakeProfileCompatibility.NotProvisioned)
            {
                // Device PAKE not provisioned (pake_kdf_profile = 0x00). Surface as not-provisioned
                // so the UI can send the user down the initialize-device path instead of treating
                // it as a generic client-handshake failure.
                _logger.LogError(
                    "ZALNELIO auth: {HwVault} entered enter-PIN flow but pake_kdf_profile is 0x00 (not provisioned). SetPin must be performed first.",
                    session.Id);
                // This throws right away instead of re-prompting, since no PIN entry can succeed
                // until a PIN has been set.
                throw new UserAuthorizationFailedException(
                    "Device PAKE is not provisioned; SetPin is required before authentication.",
                    UserAuthorizationFailure.NotProvisioned);
            }
        }
        // Reached only when the token is cancelled between loop iterations.
        throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Delivers the pending profile once the vault is authenticated. When delivery requires a
    /// PIN change, runs the change workflow — reusing the entered PIN when the caller holds it,
    /// otherwise via the UI combined prompt.
    /// </summary>
    private async Task ApplyPendingProfileAsync(IHwVaultDevice session, string? enteredPin,
        string deviceNotificationId, int timeoutMs, CancellationToken ct)
    {
        // Every gate value other than PinChangeRequired ends the workflow with no further prompts.
        var gate = await _taskDelivery.DeliverPendingProfileAsync(session, ct);
        if (gate != HwVaultTaskSessionGate.PinChangeRequired)
            return;

        _logger.LogInformation("ZALNELIO auth: the pending profile requires a PIN change on {HwVault}; asking for a new PIN.",
            session.Id);
        // enteredPin may be null here. The change workflow then falls back to the combined
        // current-and-new prompt.
        await RunPinChangeWorkflowAsync(session, enteredPin, deviceNotificationId, timeoutMs, ct);
    }

    /// <summary>
    /// Change-required workflow: change the PIN through <see cref="IHwVaultPinChanger"/>, asking
    /// the user for both the current and the new PIN.
    /// </summary>
    public Task ChangeRequiredPinAsync(IHwVaultDevice session, string deviceNotificationId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This uses the same 120000 ms (two-minute) prompt timeout as AuthorizeUserAsync.
        return RunPinChangeWorkflowAsync(session, enteredPin: null, deviceNotificationId,
            120000, cancellationToken);
    }

    private async Task RunPinChangeWorkflowAsync(IHwVaultDevice session, string? enteredPin, string deviceNotificationId, int timeoutMs, CancellationToken ct)
    {
        // Marks the session so that a later auth-required state resumes the change workflow.
        HwVaultPinChangeMark.Mark(session);
        // The change flow takes only the policy minimum. Unlike set-PIN, it sends no profile with
        // the new PIN.
        byte minimumPinLength = _pinPolicy.GetMinimumPinLength(session);

        int emptyPrompts = 0;
        int shortPins = 0;
        while (!ct.IsCancellationRequested)
        {
            await _clientUi.SendNotificationAsync(
                TranslationSource.Instance.Format("HwVault.Pin.ChangeRequiredMessage", minimumPinLength),
                2);

            (string? currentPin, string? newPin) = await PromptPinChangeAsync(session, enteredPin, timeoutMs, minimumPinLength, ct);
            // A missing current PIN or a missing new PIN counts as one empty prompt. The combined
            // prompt yields both as null when it returns nothing.
            if (string.IsNullOrEmpty(currentPin) || string.IsNullOrEmpty(newPin))
            {
                if (++emptyPrompts >= MaxConsecutiveEmptyPinPrompts)
                {
                    // This failure is reported as PinChangeNotCompleted rather than Abandoned,
                    // because the vault may already be unlocked at this point.
                    _logger.LogInformation("ZALNELIO auth: PIN change — canceled or timed out {Count} times for {HwVault}; giving up, the vault stays connected.", emptyPrompts, session.Id);
                    await _clientUi.SendNotificationAsync(string.Empty, 2);
                    throw new UserAuthorizationFailedException("PIN change abandoned: the prompt was canceled.",
                        UserAuthorizationFailure.PinChangeNotCompleted);
                }
                continue;
            }
            // Only the new PIN is length-checked on the client. The current PIN goes to the
            // changer as entered.
            emptyPrompts = 0;

            // Client-side length pre-check in UTF-16 code points, before the ChangePin round-trip:
            // instant feedback for too-short new PINs.
            if (Hk5PinEncoding.CodePoints(newPin) < minimumPinLength)
            {
                if (++shortPins >= MaxConsecutivePinLengthRejections)
                {
                    await _clientUi.SendNotificationAsync(string.Empty, 2);
                    throw new UserAuthorizationFailedException("PIN change abandoned: the new PIN did not meet the minimum length.",
                        UserAuthorizationFailure.PinChangeNotCompleted);
                }
                await _clientUi.SendErrorAsync(TranslationSource.Instance.Format("HwVault.Pin.MinLength", minimumPinLength));
                continue;
            }
            shortPins = 0;
            await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.Pin.PleaseWait"], 2);
            await _clientUi.SendErrorAsync(string.Empty);

            // The new PIN is sent only after the client-side length check passed. The changer's
            // result alone decides whether to retry or stop.
            var outcome = await _pinChanger.ChangeAsync(session, currentPin, newPin, ct);
            switch (outcome)
            {
                case ChangePinResult.Success:
                    _logger.LogInformation("ZALNELIO auth: the PIN of {HwVault} was changed.", session.Id);
                    await _clientUi.SendNotificationAsync(TranslationSource.Instance["HwVault.Pin.Changed"], 2);
                    return;

                case ChangePinResult.NewPinRejected:
                    // enteredPin is kept on this path, so a known current PIN still skips the
                    // combined prompt and only the new PIN is asked for again.
                    await _clientUi.SendErrorAsync(TranslationSource.Instance["HwVault.Pin.NewPinMustDiffer"]);
                    continue;

                case ChangePinResult.WrongCurrentPin rejected:
                    // The entered current PIN was wrong on this very change; the counters come
                    // with the error, and the usual wrong-PIN feedback (including the
                    // approaching-lock warnings) applies. Prompt again for both PINs.
                    enteredPin = null;
                    // The boolean result is ignored. If the boot counter reached 0, this call
                    // throws the lock failure and ends the change workflow.
                    await TryFinishAuthenticateOutcomeAsync(
                        session, new AuthenticatePinResult.WrongPin(rejected.RemainingBoot, rejected.RemainingTotal),
                        deviceNotificationId, afterSetPin: false);
                    continue;

                case ChangePinResult.BootLocked boot:
                    throw new UserAuthorizationFailedException("PIN change stopped: BootLocked.",
                        UserAuthorizationFailure.BootLocked, boot.RemainingTotal);

                case ChangePinResult.FullLocked:
                    throw new UserAuthorizationFailedException("PIN change stopped: FullLocked.",
                        UserAuthorizationFailure.FullLocked);

                // Any unlisted change result ends the workflow as Abandoned, with the result text
                // included in the message.
                default:
                    _logger.LogWarning("ZALNELIO auth: PIN change for {HwVault} failed with {Outcome}.", session.Id, outcome);
                    throw new UserAuthorizationFailedException($"PIN change failed: {outcome}.",
                        UserAuthorizationFailure.Abandoned);
            }
        }
        throw new OperationCanceledException(ct);
    }

    /// <summary>
    /// Obtains the current and new PIN for a change: when the current PIN is already known,
    /// asks only for the new PIN; otherwise the UI combined prompt asks for both. Either missing
    /// value is reported as cancellation by the caller.
    /// </summary>
    private async Task<(string? CurrentPin, string? NewPin)> PromptPinChangeAsync(
        IHwVaultDevice session, string? enteredPin, int timeoutMs, int minimumPinLength, CancellationToken ct)
    {
        // A known current PIN means only the new PIN is prompted for, so the user never retypes a
        // PIN that was just verified.
        if (enteredPin != null)
        {
            string? newPin = await _clientUi.GetPinAsync(session.Id, timeoutMs,
                HwVaultPinPromptPurpose.ChangeRequired, minimumPinLength, ct);
            return (enteredPin, newPin);
        }

        var pair = await _clientUi.GetCurrentAndNewPinAsync(session.Id, timeoutMs, minimumPinLength, ct);
        // A null pair yields two nulls, which the caller counts as an empty prompt.
        return (pair?.CurrentPin, pair?.NewPin);
    }

    /// <summary>
    /// Renders the error text for a set-PIN <see cref="HwVaultCommandException"/>: a too-short
    /// PIN gets the same <c>HwVault.Pin.TooShort</c> hint as the client-side pre-check, a lock
    /// status gets <c>HwVault.Pin.Locked</c>, anything else the wrong-PIN text. The workflow
    /// re-prompts afterwards.
    /// </summary>
    private async Task HandleSetPinFailureAsync(HwVaultCommandException ex, string deviceNotificationId)
    {
        _logger.LogWarning(ex, "ZALNELIO auth: SetPin failed with status 0x{Status:X2}.", ex.Status);

        // The status is matched as a raw number. Statuses not listed fall through to the
        // single-wrong-PIN text.
        string message = ex.Status switch
        {
            3 => TranslationSource.Instance["HwVault.Pin.TooShort"],
            5 or 6 => TranslationSource.Instance["HwVault.Pin.Locked"],
            _ => TranslationSource.Instance["HwVault.Pin.WrongPinOne"],
        };

        // The set-PIN loop always re-prompts after this message. No status shown here ends the
        // workflow by itself.
        await _clientUi.SendErrorAsync(message);
    }

    /// <summary>
    /// Maps an <see cref="AuthenticatePinResult"/> outcome onto UI feedback. Returns true for
    /// <see cref="AuthenticatePinResult.Success"/>; false for a
    /// <see cref="AuthenticatePinResult.WrongPin"/> with boot attempts left, so the caller
    /// re-prompts. A wrong PIN that used up the boot attempts,
    /// <see cref="AuthenticatePinResult.BootLocked"/>, <see cref="AuthenticatePinResult.FullLocked"/>,
    /// <see cref="AuthenticatePinResult.InvalidState"/> and any other outcome throw
    /// <see cref="UserAuthorizationFailedException"/>.
    /// </summary>
    private async Task<bool> TryFinishAuthenticateOutcomeAsync(
        IHwVaultDevice session, AuthenticatePinResult outcome, string deviceNotificationId, bool afterSetPin)
    {
        switch (outcome)
        {
            case AuthenticatePinResult.Success:
                _logger.LogInformation(afterSetPin
                    ? "ZALNELIO auth: Authenticate succeeded after set-PIN."
                    : "ZALNELIO auth: Authenticate succeeded.");
                // Clears the device popup on every successful authentication.
                await _clientUi.SendNotificationAsync(string.Empty, 2);
                // Success is the only outcome that returns true. Every other path either returns
                // false to re-prompt or throws.
                return true;

            case AuthenticatePinResult.WrongPin wrong:
            {
                _logger.LogWarning(
                    "ZALNELIO auth: wrong PIN; remaining boot attempts {RemainingBoot}, total {RemainingTotal}.",
                    wrong.RemainingBoot, wrong.RemainingTotal);

                // No boot attempts left means this attempt locked the device; the state the
                // device reports decides which lock is reported.
                if (wrong.RemainingBoot == 0)
                {
                    // The device state is re-read after the attempt, not taken from the snapshot
                    // made at workflow start.
                    var (category, remainingTotal) = LockedOnThisAttempt(session, wrong);
                    throw new UserAuthorizationFailedException(
                        "PIN authorization stopped: the attempt locked the device.",
                        category, remainingTotal);
                }

                // This runs only while boot attempts remain, so the counts shown are never 0.
                await SendWrongPinFeedbackAsync(wrong, deviceNotificationId);
                // Re-prompt for workflows that still have attempts left.
                return false;
            }

            case AuthenticatePinResult.BootLocked boot:
                _logger.LogWarning("ZALNELIO auth: boot-locked — remaining total {RemainingTotal}.", boot.RemainingTotal);
                // The remaining total travels with the failure so the caller can report how many
                // attempts are left.
                throw new UserAuthorizationFailedException(
                    "PIN authorization stopped: BootLocked.",
                    UserAuthorizationFailure.BootLocked, boot.RemainingTotal);

            case AuthenticatePinResult.FullLocked:
                _logger.LogWarning("ZALNELIO auth: full-locked during PIN entry.");
                throw new UserAuthorizationFailedException(
                    "PIN authorization stopped: FullLocked.",
                    UserAuthorizationFailure.FullLocked);

            case AuthenticatePinResult.InvalidState:
                _logger.LogWarning("ZALNELIO auth: stopped — outcome {Outcome}.", outcome.GetType().Name);
                // InvalidState stops the workflow instead of re-prompting. It is reported as
                // Abandoned.
                throw new UserAuthorizationFailedException(
                    "PIN authorization stopped: " + outcome.GetType().Name + ".",
                    UserAuthorizationFailure.Abandoned);

            default:
                _logger.LogError("ZALNELIO auth: unexpected AuthenticatePin outcome type {OutcomeType}.", outcome.GetType().Name);
                throw new UserAuthorizationFailedException(
                    "Unexpected PIN outcome: " + outcome.GetType().Name + ".",
                    UserAuthorizationFailure.Abandoned);
        }
    }

    /// <summary>
    /// Maps the lock state the device reports right after an attempt whose remaining-boot counter
    /// reached 0 onto a failure category and the remaining total attempts.
    /// </summary>
    private (UserAuthorizationFailure Category, byte? RemainingTotal) LockedOnThisAttempt(
        IHwVaultDevice session, AuthenticatePinResult.WrongPin wrong)
    {
        // This reflects the device state after the failed attempt, which can differ from the state
        // the workflow started with.
        AuthState current = session.CurrentAuth.Auth;
        _logger.LogWarning(
            "ZALNELIO auth: the attempt locked {HwVault}; device reports {AuthState}, remaining total {RemainingTotal}.",
            session.Id, current, wrong.RemainingTotal);

        switch (current)
        {
            case AuthState.BootLocked:
                return (UserAuthorizationFailure.BootLocked, wrong.RemainingTotal);
            case AuthState.FullLocked:
                // No remaining total is reported for a full lock.
                return (UserAuthorizationFailure.FullLocked, null);
            default:
                // Defensive: the observed state should agree with remainingBoot == 0; treat an
                // unexpected one as a boot-lock, the recoverable case.
                return (UserAuthorizationFailure.BootLocked, null);
        }
    }
    /// <summary>
    /// Posts the wrong-PIN hint to the device UI. When the boot counter is no lower than the
    /// total counter, the lock warning is shown; when five or fewer total attempts remain, the
    /// total-lock warning is added under the remaining-boot-attempts text.
    /// </summary>
    private async Task SendWrongPinFeedbackAsync(AuthenticatePinResult.WrongPin wrong, string deviceNotificationId)
    {
        string message;
        // Without a boot counter, only the generic wrong-PIN text is shown, with no counts.
        if (wrong.RemainingBoot == null)
        {
            message = TranslationSource.Instance["HwVault.Pin.WrongPin"];
        }
        else if (wrong.RemainingTotal != null && wrong.RemainingBoot >= wrong.RemainingTotal)
        {
            // The total counter runs out no later than the boot counter, so the next lock is the
            // total one.
            message = wrong.RemainingTotal == 1
                ? TranslationSource.Instance["HwVault.Pin.WrongPinLock_One"]
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    TranslationSource.Instance["HwVault.Pin.WrongPinLock_Many"], wrong.RemainingTotal);
        }
        else if (wrong.RemainingTotal != null && wrong.RemainingTotal <= 5)
        {
            // Approaching the total lock threshold.
            string next = wrong.RemainingBoot == 1
                ? TranslationSource.Instance["HwVault.Pin.WrongPinBoot_One"]
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    TranslationSource.Instance["HwVault.Pin.WrongPinBoot_Many"], wrong.RemainingBoot);
            string total = wrong.RemainingTotal == 1
                ? TranslationSource.Instance["HwVault.Pin.Warning.TotalLock_One"]
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    TranslationSource.Instance["HwVault.Pin.Warning.TotalLock_Many"], wrong.RemainingTotal);
            // The newline puts the total-lock warning on its own line under the boot text.
            message = $"{next}\n{total}";
        }
        else
        {
            // A count of 1 uses the singular resource. Other counts are formatted in the current
            // culture.
            string main = wrong.RemainingBoot == 1
                ? TranslationSource.Instance["HwVault.Pin.WrongPinBoot_One"]
                : string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    TranslationSource.Instance["HwVault.Pin.WrongPinBoot_Many"], wrong.RemainingBoot);
            message = main;
        }

        await _clientUi.SendErrorAsync(message);
    }
}
