using SolriRio.Common.HwVault;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using ZALNELIO.FwUpdate;
using ZALNELIO.SDK.Client.Management;
using Meta.Lib.Modules.PubSub;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionProcessors;
using ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow;
using ServiceLibrary.Implementation.Modules.HwVault.Dongle.Vault;
using ServiceLibrary.Implementation.ServerCommunication;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <remarks>
/// <para>
/// <b>The pipeline is expected to be asleep while this runs.</b> The update ignores the vault's
/// advertisements, suspends its reconnect and disconnects it for the whole transfer, then restores
/// the session afterwards by waiting for the device to come back and triggering its unlock. A
/// dongle session's link is paused for the same span.
/// </para>
/// <para>
/// <b>USB or BLE, decided here rather than by the UI.</b> USB only when the single key on USB
/// reads back as this session's vault, BLE otherwise. A dongle session has no BLE path of its own,
/// so it is blocked while its own key on USB is missing, foreign or unreadable. The choice is
/// checked again after the disconnect, since the user can swap the key on USB in the meantime.
/// </para>
/// </remarks>
internal sealed class HwVaultFirmwareUpdateService : IHwVaultFirmwareUpdateService
{
    /// <summary>
    /// Bounds the whole operation, from the disconnect to the end of the transfer.
    /// </summary>
    private static readonly TimeSpan OverallTimeout = TimeSpan.FromMinutes(4);

    /// <summary>How long to wait for the device to come back before restoring its session.</summary>
    private static readonly TimeSpan ReconnectWaitTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Polled every half second, so a session that returns is noticed within about 500 ms; the
    /// two-minute wait makes at most about 240 checks.
    /// </summary>
    private static readonly TimeSpan ReconnectPollInterval = TimeSpan.FromMilliseconds(500);

    private readonly IHwVaultManager _manager;
    private readonly IWebApiClient _webApiClient;
    private readonly IHwVaultFirmwareOffers _offers;
    private readonly IHwVaultConnectionWorkflow _workflow;
    private readonly AdvertisementIgnoreList _ignoreList;
    private readonly PerHwVaultAsyncGate _gate;
    private readonly IHwVaultDfuDriver _dfu;
    private readonly IHwVaultUnlockTrigger _unlockTrigger;
    private readonly IDongleLinkPause _donglePause;
    private readonly IMetaPubSub _metaPubSub;
    private readonly ILogger<HwVaultFirmwareUpdateService> _logger;

    public HwVaultFirmwareUpdateService(
        IHwVaultManager manager,
        IWebApiClient webApiClient,
        IHwVaultFirmwareOffers offers,
        IHwVaultConnectionWorkflow workflow,
        AdvertisementIgnoreList ignoreList,
        PerHwVaultAsyncGate gate,
        IHwVaultDfuDriver dfu,
        IHwVaultUnlockTrigger unlockTrigger,
        IDongleLinkPause donglePause,
        IMetaPubSub metaPubSub,
        ILogger<HwVaultFirmwareUpdateService> logger)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _webApiClient = webApiClient ?? throw new ArgumentNullException(nameof(webApiClient));
        _offers = offers ?? throw new ArgumentNullException(nameof(offers));
        _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
        _ignoreList = ignoreList ?? throw new ArgumentNullException(nameof(ignoreList));
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _dfu = dfu ?? throw new ArgumentNullException(nameof(dfu));
        _unlockTrigger = unlockTrigger ?? throw new ArgumentNullException(nameof(unlockTrigger));
        _donglePause = donglePause ?? throw new ArgumentNullException(nameof(donglePause));
        _metaPubSub = metaPubSub ?? throw new ArgumentNullException(nameof(metaPubSub));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The refusals run in order of cost: session lookup, workflow check, version, offer, then a
    /// fresh USB read. All of them run before anything is paused, ignored or disconnected, so a
    /// refused update leaves the session exactly as it was.
    /// </summary>
    public async Task<HwVaultFirmwareUpdateResult> UpdateAsync(string vaultId, string firmwareId,
        string? expectedVersion = null,
        IProgress<HwVaultFirmwareUpdateTransport>? transportSelected = null,
        IProgress<double>? progress = null, Action? onInstalling = null,
        CancellationToken cancellationToken = default)
    {
        var session = _manager.TryGetConnectedDevice(vaultId);
        if (session is null)
        {
            _logger.LogWarning("Firmware update refused for {VaultId}: no connected session.", vaultId);
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.Offline);
        }

        // Checked before anything disconnects: an update while a connection workflow is running
        // is refused rather than queued, so clicking Update during a reconnect leaves that
        // reconnect intact.
        if (_workflow.IsMainWorkflowRunning)
        {
            _logger.LogInformation("Firmware update refused for {VaultId}: a connection workflow is running.", vaultId);
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.Busy);
        }

        // An offer that is not newer than the running firmware is stale: installing it would
        // reinstall or downgrade the key.
        if (!string.IsNullOrWhiteSpace(expectedVersion)
            && !FirmwareVersionComparer.IsNewer(session.FirmwareVersion, expectedVersion, out var comparable)
            && comparable)
        {
            _logger.LogInformation("Firmware update refused for {VaultId}: offered {Offered} is not newer than the running {Running}.",
                vaultId, expectedVersion, session.FirmwareVersion);
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.AlreadyUpToDate);
        }

        if (!IsOffered(vaultId, firmwareId, HwVaultFirmwareVariant.Of(session)))
        {
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.NotOffered);
        }

        // The session's USB serial, compared against the key on USB.
        string? vaultSerial = session.SerialNumber;

        // Reads the key on USB uncached here, unlike the public PlanAsync, so a stale cached
        // serial cannot send the update to a swapped key.
        var plan = await PlanAsync(vaultId, vaultSerial, useCache: false, cancellationToken);
        if (!plan.CanStart)
        {
            _logger.LogInformation("Firmware update refused for {VaultId}: {Blocker}.", vaultId, plan.Blocker);
            // Every blocker from the plan is reported as UsbKeyRequired; the exact blocker appears
            // only in the log.
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.UsbKeyRequired);
        }

        // The checks above run outside the per-vault gate, so two calls for one vault can both
        // pass them; the gate then runs their updates one at a time.
        return await _gate.RunAsync(vaultId,
            () => RunUpdateAsync(vaultId, firmwareId, session.BluetoothAddress, vaultSerial,
                plan.Transport, transportSelected, progress, onInstalling, cancellationToken),
            cancellationToken);
    }

    public Task<HwVaultFirmwareUpdatePlan> PlanAsync(string vaultId, CancellationToken cancellationToken = default)
    {
        // A missing session yields a null serial, so the plan can never pick USB for it.
        var serial = _manager.TryGetConnectedDevice(vaultId)?.SerialNumber;
        return PlanAsync(vaultId, serial, useCache: true, cancellationToken);
    }

    /// <summary>
    /// Waits until the session reappears, then triggers its unlock and announces whether the
    /// session came back.
    /// </summary>
    private async Task RestoreSessionAfterUpdateAsync(string vaultId)
    {
        // Runs detached from its caller, so every failure is caught here and still announced as
        // not restored; an exception escaping it would otherwise go unobserved.
        try
        {
            var deadline = DateTimeOffset.UtcNow + ReconnectWaitTimeout;
            while (DateTimeOffset.UtcNow < deadline)
            {
                if (_manager.TryGetConnectedDevice(vaultId) is not null)
                {
                    _logger.LogInformation("Firmware update: {VaultId} is back; running the connection workflow to restore it.", vaultId);
                    // The unlock is awaited but its result is ignored, so restored only means the
                    // session came back, not that it unlocked.
                    await _unlockTrigger.TryUnlockAsync(vaultId, false, null, CancellationToken.None);
                    await AnnounceReconnectAsync(vaultId, restored: true);
                    return;
                }
                await Task.Delay(ReconnectPollInterval);
            }

            _logger.LogWarning("Firmware update: {VaultId} did not reconnect within {Timeout}; its state stays unrestored until it does.", vaultId, ReconnectWaitTimeout);
            await AnnounceReconnectAsync(vaultId, restored: false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Firmware update: restoring {VaultId} after the update failed.", vaultId);
            await AnnounceReconnectAsync(vaultId, restored: false);
        }
    }

    private Task AnnounceReconnectAsync(string vaultId, bool restored) =>
        _metaPubSub.SafePublish(
            new HwVaultFirmwareUpdateReconnectedMessage(vaultId, restored), _logger);

    /// <summary>
    /// Checks the request against what the server offered, so that a direct call — tooling, a stale
    /// UI — cannot ask this service to install an image nothing vouched for, or one built for
    /// another variant than the vault's.
    /// </summary>
    private bool IsOffered(string vaultId, string firmwareId, string vaultVariant)
    {
        var offer = _offers.TryGet(vaultId);
        // Firmware ids are compared case-sensitively (ordinal), unlike the variant.
        if (offer is null || !string.Equals(offer.FirmwareId, firmwareId, StringComparison.Ordinal))
        {
            _logger.LogWarning("Firmware update refused for {VaultId}: {FirmwareId} is not the offered firmware ({Offered}).",
                vaultId, firmwareId, offer?.FirmwareId ?? "none");
            return false;
        }
        if (!HwVaultFirmwareVariant.Matches(offer.Variant, vaultVariant))
        {
            _logger.LogWarning("Firmware update refused for {VaultId}: {FirmwareId} is built for {OfferVariant}, the vault runs {VaultVariant}.",
                vaultId, firmwareId, offer.Variant, vaultVariant);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Decides where this session's firmware update can be sent and why it cannot, for one vault of
    /// this service's manager. <paramref name="serial"/> is the session's USB serial, or
    /// <see langword="null"/> when it has none.
    /// </summary>
    private async Task<HwVaultFirmwareUpdatePlan> PlanAsync(string vaultId, string? serial, bool useCache,
        CancellationToken cancellationToken)
    {
        var overDongle = RangingDongleVaultId.IsDongleVault(vaultId);

        int attachedKeys;
        try
        {
            // Counts every ZALNELIO key on USB, not only this vault's; the count decides which branch
            // below applies.
            attachedKeys = _dfu.CountAttachedUsbDevices();
        }
        catch (Exception ex)
        {
            // A failed probe counts as no key on USB.
            _logger.LogWarning(ex, "Firmware update: USB enumeration failed for {VaultId}; counting no key on USB.", vaultId);
            attachedKeys = 0;
        }

        // Exactly one ZALNELIO key is plugged in: use it only when it is this session's vault. A
        // directly connected USB key that is someone else's is left alone — its BLE session stays
        // the thing to update.
        if (attachedKeys == 1)
        {
            var usbSerial = await _dfu.ReadUsbSerialAsync(useCache, cancellationToken);
            // A null on either side never matches, so a key with no USB serial is never updated
            // over USB.
            if (usbSerial is not null
                && serial is not null
                && string.Equals(usbSerial, serial, StringComparison.OrdinalIgnoreCase))
            {
                return HwVaultFirmwareUpdatePlan.Over(HwVaultFirmwareUpdateTransport.Usb);
            }

            _logger.LogInformation(
                "Firmware update for {VaultId}: the key on USB is not confirmed as this vault's (USB SN {UsbSerial}, vault SN {VaultSerial}).",
                vaultId, usbSerial ?? "(unread)", serial ?? "(unknown)");

            // A dongle session has no BLE path of its own, so it is blocked; the reason tells an
            // unreadable serial apart from a key that is someone else's.
            var reason = usbSerial is null || serial is null
                ? HwVaultFirmwareUpdateBlocker.UnrecognizedUsbKey
                : HwVaultFirmwareUpdateBlocker.OtherUsbKey;

            return overDongle
                ? HwVaultFirmwareUpdatePlan.Blocked(reason)
                : HwVaultFirmwareUpdatePlan.Over(HwVaultFirmwareUpdateTransport.Ble);
        }

        if (attachedKeys > 1)
        {
            // Ambiguous, not failed: several keys plugged in cannot be told apart, so the USB door
            // is unusable, but a BLE update of a directly connected key never needed to know which
            // USB key was which.
            _logger.LogInformation(
                "Firmware update for {VaultId}: {Count} ZALNELIO keys attached over USB, which cannot be told apart.",
                vaultId, attachedKeys);
        }

        // Over the dongle there is no BLE session to drive, so a key without its own key on USB
        // is blocked outright.
        if (!overDongle)
        {
            return HwVaultFirmwareUpdatePlan.Over(HwVaultFirmwareUpdateTransport.Ble);
        }
        // A dongle session reaches here only with zero or several keys on USB; the case of exactly
        // one returned above.
        return HwVaultFirmwareUpdatePlan.Blocked(attachedKeys == 0
            ? HwVaultFirmwareUpdateBlocker.NoUsbKey
            : HwVaultFirmwareUpdateBlocker.SeveralUsbKeys);
    }

    private async Task<HwVaultFirmwareUpdateResult> RunUpdateAsync(string vaultId, string firmwareId,
        ulong bluetoothAddress, string? serial,
        HwVaultFirmwareUpdateTransport transport,
        IProgress<HwVaultFirmwareUpdateTransport>? transportSelected,
        IProgress<double>? progress, Action? onInstalling, CancellationToken cancellationToken)
    {
        var useUsb = transport == HwVaultFirmwareUpdateTransport.Usb;
        // Reported before the download, so a caller shows the transport even when the download
        // then fails.
        transportSelected?.Report(transport);
        _logger.LogInformation("Firmware update for {VaultId} will use {Transport}.", vaultId, transport);

        byte[] image;
        try
        {
            image = await _webApiClient.DownloadFirmwareAsync(firmwareId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Firmware update: download failed for {VaultId} firmware {FirmwareId}.", vaultId, firmwareId);
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.DownloadFailed);
        }

        // An empty image is refused before the dongle pause and the disconnect, so nothing has to
        // be restored afterwards.
        if (image is null || image.Length == 0)
        {
            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.DownloadFailed);
        }

        // A dongle session's link stays paused for the whole update, not just the disconnect; it
        // is resumed when the transfer ends.
        IAsyncDisposable? donglePause = RangingDongleVaultId.IsDongleVault(vaultId)
            ? await _donglePause.PauseAsync(cancellationToken)
            : null;

        try
        {
            // Suppress before releasing, so the vault cannot be rediscovered inside the window.
            _ignoreList.IgnoreUntilCleared(vaultId);
            // Must be undone in the finally below whatever happens, or the vault would stay
            // unreconnectable and ignored.
            _manager.SetReconnectSuspended(vaultId, true);
            try
            {
                // The deadline starts after the download and the pause, so neither counts against
                // the four minutes.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(OverallTimeout);
                var token = timeoutCts.Token;

                await _metaPubSub.SafePublish(
                    new HwVaultFirmwareUpdateReleasingMessage(vaultId), _logger);

                await _manager.DisconnectAsync(vaultId, token);

                // `int` rather than bool, for Interlocked: reports can come from different threads.
                var installingAnnounced = 0;
                var uploadProgress = new Progress<UploadProgress>(p =>
                {
                    progress?.Report(p.Percent);
                    // A zero or negative Total never counts as complete, so onInstalling only
                    // fires once the reported offset reaches a known positive total.
                    if (p.Total <= 0 || p.Offset < p.Total)
                    {
                        return;
                    }
                    // The upload is complete: this is the point of no return.
                    if (Interlocked.Exchange(ref installingAnnounced, 1) == 0)
                    {
                        onInstalling?.Invoke();
                    }
                });
                if (useUsb)
                {
                    // The disconnect above is a wait during which the user can swap the key on
                    // USB. Re-read it now, so the USB door is taken only for the vault the update
                    // was chosen for; if the key changed, the BLE door is taken instead.
                    var current = await PlanAsync(vaultId, serial, useCache: false, token);
                    // On a fallback a dongle session has already been disconnected; the finally
                    // below still resumes the reconnect and restores the session.
                    if (current.Transport != HwVaultFirmwareUpdateTransport.Usb || !current.CanStart)
                    {
                        // A dongle session has no BLE door to fall back to.
                        if (RangingDongleVaultId.IsDongleVault(vaultId))
                        {
                            return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.UsbKeyRequired);
                        }
                        _logger.LogInformation("Firmware update for {VaultId}: the key on USB changed; updating over BLE instead.", vaultId);
                        useUsb = false;
                        // Reported a second time, so a caller that already showed USB sees the
                        // switch to BLE.
                        transportSelected?.Report(HwVaultFirmwareUpdateTransport.Ble);
                    }
                }
                var runningVersion = await _dfu.UpdateAsync(useUsb, bluetoothAddress, image, uploadProgress, token);

                _logger.LogInformation("Firmware update succeeded for {VaultId}; running {Version}.", vaultId, runningVersion);
                return HwVaultFirmwareUpdateResult.Success(runningVersion);
            }
            catch (SmpTimeoutException ex)
            {
                _logger.LogWarning(ex, "Firmware update for {VaultId}: device stopped answering.", vaultId);
                return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.Stalled, ex.Message);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Firmware update for {VaultId}: timed out or was cancelled.", vaultId);
                return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.Stalled);
            }
            catch (SmpException ex)
            {
                var outcome = ClassifySmpFailure(ex);
                _logger.LogWarning(ex, "Firmware update for {VaultId} failed: {Outcome}.", vaultId, outcome);
                return HwVaultFirmwareUpdateResult.Fail(outcome, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Firmware update for {VaultId}: unexpected error.", vaultId);
                return HwVaultFirmwareUpdateResult.Fail(HwVaultFirmwareUpdateOutcome.Failed, ex.Message);
            }
            finally
            {
                // Reconnect is resumed and the vault is un-ignored before the restore starts
                // polling, so the device can actually come back.
                _manager.SetReconnectSuspended(vaultId, false);
                _ignoreList.Remove(vaultId);
                // Fired and not awaited: the wait can run for a couple of minutes and must not hold
                // the gate's slot for this vault, which is this method's own caller.
                _ = RestoreSessionAfterUpdateAsync(vaultId);
            }
        }
        finally
        {
            if (donglePause is not null)
            {
                await donglePause.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Maps a driver failure to an outcome the UI can act on. Messages that are not recognised
    /// map to <see cref="HwVaultFirmwareUpdateOutcome.Failed"/>.
    /// </summary>
    private static HwVaultFirmwareUpdateOutcome ClassifySmpFailure(SmpException ex)
    {
        var message = ex.Message;
        // Matched on message text from the driver, case-insensitively; a change to that wording
        // silently turns these into Failed.
        if (message.Contains("already running this exact image", StringComparison.OrdinalIgnoreCase))
        {
            return HwVaultFirmwareUpdateOutcome.AlreadyUpToDate;
        }
        if (message.Contains("refused to swap", StringComparison.OrdinalIgnoreCase)
            || message.Contains("rebooted but is running", StringComparison.OrdinalIgnoreCase))
        {
            return HwVaultFirmwareUpdateOutcome.SwapRefused;
        }
        return HwVaultFirmwareUpdateOutcome.Failed;
    }
}
