using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Enums;
using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.ClientUi;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Helpers;
using SolriRio.Modules.DialogFactory;
using SolriRio.Tasks;
using Microsoft.Extensions.Logging;

namespace SolriRio.Modules.HwVaultAuthentication
{
    /// <summary>
    /// Default <see cref="IHwVaultAuthenticationFlow"/> port implementation.
    ///
    /// Runs the state-matched client flow against the freshly-opened IPC session bound
    /// to one device: SetPin for a fresh card, EnterPin for a keyed card, the
    /// change-PIN take-over for a required-change card, or nothing at all without a
    /// card (already-authenticated session). Wrong-PIN counters are surfaced to the
    /// user via the shared <see cref="SolriRio.Tasks.GetPinProc"/> retry dialog, and the overall flow respects
    /// the device's <c>PinMinLength</c> reported by the host service.
    /// </summary>
    internal sealed class HwVaultAuthenticationFlow : IHwVaultAuthenticationFlow, IHwVaultReauthenticationFlow, IHwVaultAuthenticationProgress
    {
        private readonly IDialogFactory _dialogFactory;
        private readonly INotificationsService _notificationService;
        private readonly ILogger<HwVaultAuthenticationFlow> _logger;
        private readonly object _sync = new();

        /// <summary>
        /// This holds the task of the current or last run; a completed task is replaced by the next
        /// owner under _sync.
        /// </summary>
        private Task<HwVaultAuthenticationResult> _running;
        /// <summary>
        /// This is per-run state, written only by the owning run, through NotifyFailure.
        /// </summary>
        private bool _failureNotified;

        public HwVaultAuthenticationFlow(
            IDialogFactory dialogFactory,
            INotificationsService notificationService,
            ILogger<HwVaultAuthenticationFlow> logger)
        {
            _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public bool IsInProgress
        {
            get { lock (_sync) { return _running is { IsCompleted: false }; } }
        }

        public async Task<bool> AuthenticateAsync(
            HwVaultDeviceDto device,
            IHwVaultSessionClient client,
            CancellationToken cancellationToken = default)
        {
            // Only Authenticated counts as success; Reported and NotCompleted both return false.
            var result = await RunExclusiveAsync(device, client, deliverPendingTasks: true, cancellationToken);
            return result == HwVaultAuthenticationResult.Authenticated;
        }

        public Task<HwVaultAuthenticationResult> ReauthenticateAsync(
            HwVaultDeviceDto device,
            IHwVaultSessionClient client,
            CancellationToken cancellationToken = default)
            => RunExclusiveAsync(device, client, deliverPendingTasks: false, cancellationToken);

        private async Task<HwVaultAuthenticationResult> RunExclusiveAsync(
            HwVaultDeviceDto device, IHwVaultSessionClient client, bool deliverPendingTasks, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(device);
            ArgumentNullException.ThrowIfNull(client);

            // At most one authentication at a time: a second detection that
            // lands while the first authentication flow is in progress must join it —
            // never drive a second pipe (which would disturb the live session) and never
            // stack a second PIN dialog. A completed slot is replaced by the next run.
            TaskCompletionSource<HwVaultAuthenticationResult> own = null;
            Task<HwVaultAuthenticationResult> alreadyRunning = null;
            lock (_sync)
            {
                if (_running is { IsCompleted: false } current)
                    alreadyRunning = current;
                else
                    _running = (own = new TaskCompletionSource<HwVaultAuthenticationResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            if (alreadyRunning != null)
            {
                _logger.LogInformation(
                    "HwVault authentication for {HwVault} joins the one already in progress.",
                    device.ToVaultId());
                // A joiner gets the first run's result, including that run's deliverPendingTasks
                // choice, whichever device it passed. Its own token only abandons its wait; it
                // never cancels the run it joined.
                return await alreadyRunning.WaitAsync(cancellationToken);
            }

            // Every exit must complete the slot: without SetResult, SetCanceled or SetException
            // here, _running would never complete, IsInProgress would stay true and every later
            // caller would join a task that never ends.
            try
            {
                // This is reset only after this call owns the slot. A notification left over from
                // an earlier run would otherwise turn this run's silent abort into Reported.
                _failureNotified = false;

                var result = await RunAsync(device, client, deliverPendingTasks, cancellationToken);
                own.SetResult(result);
                return result;
            }
            catch (OperationCanceledException)
            {
                // Joiners see this cancellation as cancelled too, and the completed slot lets the
                // next call start a fresh run.
                own.SetCanceled();
                throw;
            }
            catch (Exception ex)
            {
                own.SetException(ex);
                throw;
            }
        }

        private async Task<HwVaultAuthenticationResult> RunAsync(
            HwVaultDeviceDto device, IHwVaultSessionClient client, bool deliverPendingTasks, CancellationToken cancellationToken)
        {
            // Terminal device states need no PIN prompt; the user is told directly.
            if (device.AuthState == HwVaultAuthStateDto.BootLocked)
            {
                // The boot-lock message here uses the device's reported total counter, since no
                // PIN attempt has been made in this run.
                NotifyFailure(BuildBootLockedMessage(device.RemainingPinAttemptsTotal), device);
                return HwVaultAuthenticationResult.Reported;
            }
            if (device.AuthState == HwVaultAuthStateDto.FullLocked)
            {
                NotifyFailure(LocalizationExtensions.Localize("HwVaultPinDialog_Error_FullLocked"), device);
                return HwVaultAuthenticationResult.Reported;
            }

            var pinPath =
                device.AuthState == HwVaultAuthStateDto.Uninitialized ? "set PIN (device has none)" :
                device.AuthState == HwVaultAuthStateDto.Authenticated ? "already authenticated" :
                device.AuthState == HwVaultAuthStateDto.PinChangeRequired ? "change PIN (the key requires a new one)" :
                "enter PIN";
            _logger.LogInformation(
                "HwVault authentication path for {HwVault}: {Path} (auth state {AuthState}).",
                device.ToVaultId(), pinPath, device.AuthState);

            // BootLocked and FullLocked have already returned, so the default arm covers
            // Unauthenticated and any other state with the enter-PIN dialog.
            var authenticated = device.AuthState switch
            {
                HwVaultAuthStateDto.Uninitialized => await RunSetPinFlowAsync(device, client, cancellationToken),
                HwVaultAuthStateDto.Unauthenticated => await RunEnterPinFlowAsync(device, client, cancellationToken),
                HwVaultAuthStateDto.PinChangeRequired => await RunChangeRequiredFlowAsync(device, client, cancellationToken),
                HwVaultAuthStateDto.Authenticated => true,
                _ => await RunEnterPinFlowAsync(device, client, cancellationToken)
            };

            if (!authenticated)
            {
                // A run that already told the user through NotifyFailure reports that;
                // a silent abort (cancelled, device lost mid-prompt) is not announced
                // as a failure.
                _logger.LogInformation(
                    "HwVault authentication did not complete for {HwVault}; the user cancelled or the device rejected the PIN.",
                    device.ToVaultId());
                // Example: a cancelled dialog gives NotCompleted, while a boot lock reported
                // through NotifyFailure gives Reported. AuthenticateAsync maps both to false.
                return _failureNotified ? HwVaultAuthenticationResult.Reported : HwVaultAuthenticationResult.NotCompleted;
            }

            // A successful PIN authentication (or a SetPin that immediately establishes
            // the secure channel) leaves the session authenticated; EnsureAuthenticated
            // is the explicit reconciliation step before any state-dependent RPC.
            var ensureResult = await client.EnsureAuthenticatedAsync(cancellationToken);
            if (!ensureResult.IsSuccess)
            {
                _logger.LogWarning(
                    "HwVault EnsureAuthenticated failed for {HwVault}: {Code}",
                    device.ToVaultId(), ensureResult.Failure?.Code);
                return HwVaultAuthenticationResult.NotCompleted;
            }

                _logger.LogInformation(
                    "HwVault session confirmed for {HwVault}; authentication flow succeeded.",
                    device.ToVaultId());

            // Best-effort time-sync: a device rejecting it must not fail the unlock,
            // so the failure is swallowed.
            try
            {
                await client.SyncTimeAsync(cancellationToken);
            }
            catch (Exception syncEx)
            {
                _logger.LogWarning(syncEx, "HwVault SyncTime best-effort failed for {HwVault}; continuing.", device.ToVaultId());
            }

            // A user-initiated re-authentication is not a connection: delivering the
            // host's queued tasks belongs to a new link or an explicit manual sync, so
            // the renewal stops right after the session is confirmed.
            if (!deliverPendingTasks)
            {
                _logger.LogInformation(
                    "HwVault session renewed for {HwVault}; pending tasks are left for the next connection or a manual sync.",
                    device.ToVaultId());
                // Reauthentication still syncs the clock; only delivery is skipped.
                return HwVaultAuthenticationResult.Authenticated;
            }

            // Delivery may run long, so it is a fire-and-forget that must not hold up
            // the unlock; failures are only logged. The continuation is decoupled
            // from the outer token.
            var vaultName = device.ToVaultId();
            // OnlyOnFaulted logs only faults, so a cancelled delivery is not logged. The id is
            // taken once, before the continuation is scheduled, and the continuation reads only
            // the first inner exception.
            _ = client.DeliverPendingTasksAsync(CancellationToken.None).ContinueWith(
                t => _logger.LogWarning(t.Exception.InnerException, "HwVault DeliverPendingTasks failed for {HwVault}.", vaultName),
                CancellationToken.None,
                TaskContinuationOptions.OnlyOnFaulted,
                TaskScheduler.Default);

            return HwVaultAuthenticationResult.Authenticated;
        }

        /// <summary>
        /// The flag is set before the toast, and RunAsync reads it to tell Reported from
        /// NotCompleted.
        /// </summary>
        private void NotifyFailure(string message, HwVaultDeviceDto device)
        {
            _failureNotified = true;
            _notificationService.Notify(message, HwVaultToastTitle.From(device.DeviceName), NotificationsTypes.Warning);
        }

        private async Task<bool> RunSetPinFlowAsync(HwVaultDeviceDto device, IHwVaultSessionClient hwVaultSession, CancellationToken cancellationToken)
        {
            // A retry from this dialog calls SetPin again before authenticating. If an earlier
            // SetPin went through but the AuthenticatePin after it failed, the retry may end with
            // the AlreadySet message.
            var pinEntry = await PromptPinAsync(device.DeviceId, HwVaultPinDialogMode.WithConfirm, cancellationToken, async (entry, ct) =>
            {
                HwVaultIpcRpcResult setResult;
                try
                {
                    setResult = await hwVaultSession.SetPinAsync(entry.Pin, ct);
                }
                catch (TimeoutException timeoutEx)
                {
                    _logger.LogWarning(timeoutEx, "HwVault SetPin timed out for {HwVault}.", device.ToVaultId());
                    return MapSetPinFailure(HwVaultIpcErrorCode.Timeout);
                }

                if (!setResult.IsSuccess)
                {
                    _logger.LogWarning(
                        "HwVault SetPin failed for {HwVault}: {Code}",
                        device.ToVaultId(), setResult.Failure?.Code);
                    // Firmware- or client-outdated codes stop the dialog; every other code maps to
                    // a retry message that keeps it open.
                    return StopIfIncompatible(setResult.Failure?.Code, device)
                           ?? MapSetPinFailure(setResult.Failure?.Code);
                }

                _logger.LogInformation(
                    "HwVault SetPin succeeded for {HwVault}; the device now has a PIN. Establishing a session with it.",
                    device.ToVaultId());

                HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome> authResult;
                try
                {
                    authResult = await hwVaultSession.AuthenticatePinAsync(entry.Pin, ct);
                }
                catch (TimeoutException timeoutEx)
                {
                    _logger.LogWarning(timeoutEx, "HwVault AuthenticatePin after SetPin timed out for {HwVault}.", device.ToVaultId());
                    return MapSetPinFailure(HwVaultIpcErrorCode.Timeout);
                }

                if (!authResult.IsSuccess)
                {
                    _logger.LogWarning(
                        "HwVault AuthenticatePin after SetPin failed for {HwVault}: {Code}",
                        device.ToVaultId(), authResult.Failure?.Code);
                    return StopIfIncompatible(authResult.Failure?.Code, device)
                           ?? MapSetPinFailure(authResult.Failure?.Code);
                }

                var mapped = MapAuthOutcome(authResult.Value, device);
                return mapped;
            }, minimumPinLength: device.PinMinLength);

            // A null PIN from the dialog, whether from cancel or Stop, counts as not
            // authenticated.
            return pinEntry != null;
        }

        /// <summary>
        /// Ends the flow for wire codes that cannot improve on a retry (the live
        /// key has an older firmware or needs a newer client): closes the
        /// prompt with the localized explanation and stops. <c>null</c> for every
        /// other code (dialog handling unchanged).
        /// </summary>
        internal PinCheckResult StopIfIncompatible(HwVaultIpcErrorCode? code, HwVaultDeviceDto device)
        {
            string messageKey = code switch
            {
                HwVaultIpcErrorCode.HwVaultFirmwareOutdated => "HwVaultPinDialog_Error_FirmwareOutdated",
                HwVaultIpcErrorCode.HwVaultClientOutdated => "HwVaultPinDialog_Error_ClientOutdated",
                _ => null
            };
            if (messageKey == null)
                return null;

            _logger.LogWarning(
                "HwVault {HwVault} cannot be authenticated by this client ({Code}); closing the PIN dialog.",
                device.ToVaultId(), code);
            // Notifying here makes the run end as Reported rather than NotCompleted.
            NotifyFailure(LocalizationExtensions.Localize(messageKey), device);
            return PinCheckResult.Stop;
        }

        /// <summary>
        /// Maps a rejected SetPin to a retry message shown in the dialog, so the user
        /// sees the reason and can enter another PIN or close the dialog.
        /// </summary>
        private static PinCheckResult MapSetPinFailure(HwVaultIpcErrorCode? code)
        {
            var messageKey = code switch
            {
                HwVaultIpcErrorCode.InvalidArgument => "HwVaultPinDialog_Error_SetPinInvalid",
                HwVaultIpcErrorCode.SessionBusy => "HwVaultPinDialog_Error_DeviceUnavailable",
                HwVaultIpcErrorCode.Timeout => "HwVaultPinDialog_Error_DeviceUnavailable",
                HwVaultIpcErrorCode.HwVaultInvalidState => "HwVaultPinDialog_Error_SetPinAlreadySet",
                _ => "HwVaultPinDialog_Error_SetPinFailed"
            };

            return PinCheckResult.Retry(LocalizationExtensions.Localize(messageKey));
        }

        private async Task<bool> RunEnterPinFlowAsync(HwVaultDeviceDto device, IHwVaultSessionClient hwVaultSession, CancellationToken cancellationToken)
        {
            // When the key accepts the PIN but demands a change, the dialog carries
            // on asking only for the new PIN; the accepted PIN is reused as the
            // current one.
            var acceptedPin = (string)null;
            var pinEntry = await PromptPinAsync(device.DeviceId, HwVaultPinDialogMode.EnterOnly, cancellationToken, async (entry, ct) =>
            {
                // Once set, every later entry in this dialog is treated as the new PIN.
                // acceptedPin is never cleared, so a wrong-PIN or same-as-old answer keeps reusing
                // it as the current PIN.
                if (acceptedPin != null)
                {
                    var changeResult = await ChangeRequiredPinAsync(device, hwVaultSession, acceptedPin, entry.Pin, ct);
                        
                    return changeResult;
                }

                var pin = entry.Pin;
                HwVaultIpcRpcResult<HwVaultIpcPinAuthOutcome> unlockResult;
                try
                {
                    unlockResult = await hwVaultSession.AuthenticatePinAsync(pin, ct);
                }
                catch (TimeoutException timeoutEx)
                {
                    _logger.LogWarning(timeoutEx, "HwVault AuthenticatePin timed out for {HwVault}.", device.ToVaultId());

                    var timeoutResult = PinCheckResult.Retry(LocalizationExtensions.Localize("HwVaultPinDialog_Error_DeviceUnavailable"));
                        
                    return timeoutResult;
                }

                if (!unlockResult.IsSuccess)
                {
                    _logger.LogWarning(
                        "HwVault AuthenticatePin failed for {HwVault}: {Code}",
                        device.ToVaultId(), unlockResult.Failure?.Code);
                    // Unlike SetPin, any other wire failure here closes the dialog without a
                    // retry. If nothing was notified, RunAsync then reports NotCompleted.
                    PinCheckResult failureResult = StopIfIncompatible(unlockResult.Failure?.Code, device)
                                                   ?? PinCheckResult.Stop;
                        
                    return failureResult;
                }

                if (unlockResult.Value is { Kind: HwVaultIpcPinAuthOutcomeKind.ChangeRequired })
                {
                    _logger.LogInformation(
                        "HwVault PIN accepted for {HwVault}, but the key requires a PIN change; asking for a new PIN in the same dialog.",
                        device.ToVaultId());
                    // This must be stored before SwitchTo, so the next entry takes the change
                    // branch above.
                    acceptedPin = pin;

                    // Example: PinMinLength null gives a minimum of 4 for the new PIN, the same
                    // default PromptPinAsync applies.
                    var changeStep = PinCheckResult.SwitchTo(HwVaultPinDialogMode.ChangeRequired, MinimumPinLength(device));
                        
                    return changeStep;
                }

                var authResult = MapAuthOutcome(unlockResult.Value, device);
                return authResult;
            });

            return pinEntry != null;
        }

        /// <summary>
        /// The card demands a PIN change (<see cref="HwVaultAuthStateDto.PinChangeRequired"/>):
        /// the dialog opens in its change mode, asking for the current PIN and
        /// a new one together.
        /// </summary>
        private async Task<bool> RunChangeRequiredFlowAsync(HwVaultDeviceDto device, IHwVaultSessionClient hwVaultSession, CancellationToken cancellationToken)
        {
            var pinEntry = await PromptPinAsync(device.DeviceId, HwVaultPinDialogMode.ChangeRequiredWithCurrent, cancellationToken, (entry, ct) =>
                    ChangeRequiredPinAsync(device, hwVaultSession, entry.CurrentPin ?? String.Empty, entry.Pin, ct),
                    minimumPinLength: device.PinMinLength);

            return pinEntry != null;
        }

        /// <summary>
        /// This must stay in step with the default of 4 in PromptPinAsync, or the dialog hint and
        /// the min-length error could disagree.
        /// </summary>
        private static int MinimumPinLength(HwVaultDeviceDto device) => device.PinMinLength ?? 4;

        /// <summary>
        /// The take-over write step itself: one <c>ChangePin</c> wire call plus the
        /// wire-failure → retry mapping, shared by the change-required flow
        /// (<see cref="RunChangeRequiredFlowAsync"/>) and the in-dialog switch of the
        /// enter-PIN flow (<see cref="RunEnterPinFlowAsync"/>).
        ///
        /// Success ends the dialog; NewPinRejected keeps it open with a hint; wrong-PIN
        /// and lock outcomes are mapped like an authentication attempt; anything else
        /// becomes a retry with a localized message.
        /// </summary>
        internal async Task<PinCheckResult> ChangeRequiredPinAsync(
            HwVaultDeviceDto device, IHwVaultSessionClient hwVaultSession,
            string currentPin, string newPin, CancellationToken cancellationToken)
        {
            HwVaultIpcRpcResult<HwVaultIpcChangePinOutcomeDto> changeResult;
            try
            {
                changeResult = await hwVaultSession.ChangePinAsync(currentPin, newPin, cancellationToken);
            }
            catch (TimeoutException timeoutEx)
            {
                _logger.LogWarning(timeoutEx, "HwVault ChangePin timed out for {HwVault}.", device.ToVaultId());
                return PinCheckResult.Retry(LocalizationExtensions.Localize("HwVaultPinDialog_Error_DeviceUnavailable"));
            }

            if (!changeResult.IsSuccess)
            {
                _logger.LogWarning(
                    "HwVault ChangePin failed for {HwVault}: {Code}",
                    device.ToVaultId(), changeResult.Failure?.Code);

                // Example: PinMinLength 6 formats the min-length message with 6; null formats it
                // with 4.
                return changeResult.Failure?.Code switch
                {
                    HwVaultIpcErrorCode.InvalidArgument => PinCheckResult.Retry(
                        String.Format(CultureInfo.CurrentCulture, LocalizationExtensions.Localize("HwVaultPinDialog_Validation_MinLength"), MinimumPinLength(device))),
                    HwVaultIpcErrorCode.SessionBusy or HwVaultIpcErrorCode.Timeout
                        => PinCheckResult.Retry(LocalizationExtensions.Localize("HwVaultPinDialog_Error_DeviceUnavailable")),
                    _ => PinCheckResult.Retry(LocalizationExtensions.Localize("HwVaultPinDialog_Error_ChangePinFailed"))
                };
            }

            var outcome = changeResult.Value;
            _logger.LogInformation("HwVault ChangePin for {HwVault} ended with {Outcome}.", device.ToVaultId(), outcome?.Kind);

            switch (outcome?.Kind)
            {
                // Success here closes the dialog, and RunAsync then goes on to EnsureAuthenticated
                // like any other successful PIN.
                case HwVaultIpcChangePinOutcomeKind.Success:
                    // The dialog closes on success; the confirmation toast is the
                    // only notification for this event.
                    _notificationService.Notify(
                        LocalizationExtensions.Localize("HwVault_Notification_PinChanged"),
                        HwVaultToastTitle.From(device.DeviceName),
                        NotificationsTypes.Informational);
                    return PinCheckResult.Success;

                case HwVaultIpcChangePinOutcomeKind.NewPinRejected:
                    return PinCheckResult.Retry(
                        LocalizationExtensions.Localize("HwVaultPinDialog_Error_NewPinMustDiffer"));

                case HwVaultIpcChangePinOutcomeKind.WrongCurrentPin:
                case HwVaultIpcChangePinOutcomeKind.BootLocked:
                case HwVaultIpcChangePinOutcomeKind.FullLocked:
                    // Mapped like an authentication attempt, so the wrong-PIN
                    // counters and lock messages read the same.
                    HwVaultIpcPinAuthOutcomeKind kind = outcome.Kind switch
                    {
                        HwVaultIpcChangePinOutcomeKind.WrongCurrentPin => HwVaultIpcPinAuthOutcomeKind.WrongPin,
                        HwVaultIpcChangePinOutcomeKind.BootLocked => HwVaultIpcPinAuthOutcomeKind.BootLocked,
                        _ => HwVaultIpcPinAuthOutcomeKind.FullLocked
                    };

                    // The change outcome's counters are carried over unchanged, so wrong-PIN and
                    // lock messages read the same as after AuthenticatePin.
                    var unlockOutcome = new HwVaultIpcPinAuthOutcome(kind, outcome.RemainingBootAttempts, outcome.RemainingTotalAttempts);

                    return MapAuthOutcome(unlockOutcome, device);

                default:
                    return PinCheckResult.Retry(
                        LocalizationExtensions.Localize("HwVaultPinDialog_Error_ChangePinFailed"));
            }
        }

        /// <summary>
        /// Translates <see cref="HwVaultIpcPinAuthOutcome"/> (the success branch of
        /// the result, including wrong-PIN outcomes — those are not failures
        /// at the IPC level) into a retry/Stop decision that the dialog consumes.
        /// </summary>
        internal PinCheckResult MapAuthOutcome(HwVaultIpcPinAuthOutcome outcome, HwVaultDeviceDto device)
        {
            // A null outcome stops the dialog without a notification, so the run ends as
            // NotCompleted.
            if (outcome == null)
                return PinCheckResult.Stop;

            switch (outcome.Kind)
            {
                case HwVaultIpcPinAuthOutcomeKind.Success:
                    _logger.LogInformation("HwVault PIN accepted for {HwVault}; encrypted session active.", device.ToVaultId());
                    return PinCheckResult.Success;

                case HwVaultIpcPinAuthOutcomeKind.WrongPin:
                    _logger.LogWarning(
                        "HwVault wrong PIN for {HwVault}. RemainingBoot={RemainingBoot} RemainingTotal={RemainingTotal}.",
                        device.ToVaultId(), outcome.RemainingBootAttempts, outcome.RemainingTotalAttempts);

                    // Checked before BuildWrongPinMessage, so a zero boot counter never produces a
                    // retry message with 0 attempts left.
                    if (outcome.RemainingBootAttempts is 0)
                    {
                        // A zero boot counter on a wrong PIN leaves the lock kind
                        // unknown — show the generic locked message rather than an
                        // empty retry.
                        _logger.LogWarning(
                            "HwVault PIN attempt locked {HwVault} but the lock kind is unknown; showing the remedy-free locked message.",
                            device.ToVaultId());
                        NotifyFailure(LocalizationExtensions.Localize("HwVaultPinDialog_Error_LockedKindUnknown"), device);
                        return PinCheckResult.Stop;
                    }

                    return PinCheckResult.Retry(BuildWrongPinMessage(outcome));

                case HwVaultIpcPinAuthOutcomeKind.BootLocked:
                    _logger.LogWarning("HwVault authentication boot-locked for {HwVault}, remaining total {RemainingTotal}.",
                        device.ToVaultId(), outcome.RemainingTotalAttempts);
                    NotifyFailure(BuildBootLockedMessage(outcome), device);
                    return PinCheckResult.Stop;

                case HwVaultIpcPinAuthOutcomeKind.FullLocked:
                    _logger.LogWarning("HwVault authentication full-locked for {HwVault}.", device.ToVaultId());
                    NotifyFailure(LocalizationExtensions.Localize("HwVaultPinDialog_Error_FullLocked"), device);
                    return PinCheckResult.Stop;

                // In the enter-PIN flow ChangeRequired is handled before this point, so it reaches
                // here only from the SetPin path. Neither case notifies, so the run ends as
                // NotCompleted.
                case HwVaultIpcPinAuthOutcomeKind.InvalidState:
                case HwVaultIpcPinAuthOutcomeKind.ChangeRequired:
                    _logger.LogWarning(
                        "HwVault authentication stopped for {HwVault} with outcome {Outcome}.",
                        device.ToVaultId(), outcome.Kind);
                    return PinCheckResult.Stop;

                default:
                    _logger.LogWarning(
                        "HwVault authentication returned unknown outcome for {HwVault}: {Outcome}.",
                        device.ToVaultId(), outcome.Kind);
                    return PinCheckResult.Stop;
            }
        }

        private static string BuildWrongPinMessage(HwVaultIpcPinAuthOutcome outcome)
        {
            var remainingBoot = outcome.RemainingBootAttempts;
            var remainingTotal = outcome.RemainingTotalAttempts;

            if (remainingBoot is null)
                return LocalizationExtensions.Localize("HwVaultPinDialog_Error_WrongPin");

            // The _One variants are used without String.Format, so only the _Many patterns take
            // the count.
            var hitsLock = remainingTotal == 1 
                ? LocalizationExtensions.Localize("HwVaultPinDialog_Error_WrongPinLock_One") 
                : LocalizationExtensions.Localize("HwVaultPinDialog_Error_WrongPinLock_Many");

            // When no fewer boot attempts than total attempts remain, only this message is shown.
            // Example: boot 3 and total 3 give the _Many text formatted with 3 and no total
            // warning.
            if (remainingTotal is not null && remainingBoot >= remainingTotal)
                return remainingTotal == 1 
                    ? hitsLock 
                    : String.Format(CultureInfo.CurrentCulture, hitsLock, remainingTotal);

            var remainingPinAttempts = remainingBoot == 1 
                ? LocalizationExtensions.Localize("HwVaultPinDialog_Error_WrongPinBoot_One") 
                : LocalizationExtensions.Localize("HwVaultPinDialog_Error_WrongPinBoot_Many");

            var wrongPin = remainingBoot == 1 
                ? remainingPinAttempts 
                : String.Format(CultureInfo.CurrentCulture, remainingPinAttempts, remainingBoot);

            // The total warning is added only when 5 or fewer total attempts remain. Example: boot
            // 2 and total 8 give only the boot text, while boot 2 and total 4 give the boot text,
            // a newline, then the total warning formatted with 4.
            if (remainingTotal is null or > 5) 
                return wrongPin;

            var warningLocalized = remainingTotal == 1 
                ? LocalizationExtensions.Localize("HwVaultPinDialog_Warning_TotalLock_One") 
                : LocalizationExtensions.Localize("HwVaultPinDialog_Warning_TotalLock_Many");

            var remainingTotalAttempts = remainingTotal == 1 
                ? warningLocalized 
                : String.Format(CultureInfo.CurrentCulture, warningLocalized, remainingTotal);

            return wrongPin + "\n" + remainingTotalAttempts;
        }

        private static string BuildBootLockedMessage(HwVaultIpcPinAuthOutcome outcome)
            => BuildBootLockedMessage(outcome.RemainingTotalAttempts);

        private static string BuildBootLockedMessage(byte? remainingTotal)
        {
            var bootLocked = LocalizationExtensions.Localize("HwVaultPinDialog_Error_BootLocked");

            if (remainingTotal is null)
                return bootLocked;

            // A count of 0 is not special-cased and is formatted into the _Many pattern.
            if (remainingTotal == 1)
                return LocalizationExtensions.Localize("HwVaultPinDialog_Error_BootLockedWithTotal_One");

            var remainingTotalAttemptsPattern = LocalizationExtensions.Localize("HwVaultPinDialog_Error_BootLockedWithTotal_Many");

            return String.Format(CultureInfo.CurrentCulture, remainingTotalAttemptsPattern, remainingTotal);
        }

        private async Task<string> PromptPinAsync(
            string windowsDeviceId,
            HwVaultPinDialogMode mode,
            CancellationToken cancellationToken,
            Func<PinDialogEntry, CancellationToken, Task<PinCheckResult>> serverCheck = null,
            byte? minimumPinLength = null)
        {
            // A fresh GUID in "N" form makes each prompt's id distinct, even for repeated prompts
            // on the same device.
            var prompt = new ShowHwVaultPinDialogMessage(
                $"{windowsDeviceId}:{Guid.NewGuid():N}",
                mode,
                minimumPinLength ?? 4);

            var proc = new GetPinProc(_dialogFactory, _logger, prompt, serverCheck);
            var result = await proc.Run(cancellationToken);
            return result?.Pin;
        }
    }
}
