/*
 * Runs the ranging dongle user flows: adding a device, removing a pairing, and switching to an
 * armed or a known paired vault. Each server request goes through the pub/sub pipe with a
 * 30-second wait limit. For removing a pair and the two vault requests, a failed request is logged
 * and folded into a negative result rather than thrown. Dialogs come from the dialog factory.
 * UseKnownPairedVaultAsync reuses AddDeviceAsync when the service asks for a new device.
 */
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Contracts.RangingDongle;
using SolriRio.Contracts.Services;
using SolriRio.Helpers;
using SolriRio.Modules.DialogFactory;
using SolriRio.Views.Dialogs;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Globalization;
using System.Threading.Tasks;
using RangingDonglePubSubMessages = global::SolriRio.Common.PubSubMessages.RangingDongle;

namespace SolriRio.Modules.RangingDongle;

internal sealed class RangingDongleFlow : IRangingDongleFlow
{
    /// <summary>
    /// Six times the presence-hold client's wait, used for every request in this flow.
    /// </summary>
    private const int ResponseTimeoutMs = 30000;

    private readonly IPubSubPipeClient _pubSubPipeClient;
    private readonly IDialogFactory _dialogFactory;
    private readonly INotificationsService _notifications;
    private readonly ILogger<RangingDongleFlow> _logger;

    public RangingDongleFlow(
        IPubSubPipeClient pubSubPipeClient,
        IDialogFactory dialogFactory,
        INotificationsService notifications,
        ILogger<RangingDongleFlow> logger)
    {
        _pubSubPipeClient = pubSubPipeClient ?? throw new ArgumentNullException(nameof(pubSubPipeClient));
        _dialogFactory = dialogFactory ?? throw new ArgumentNullException(nameof(dialogFactory));
        _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task AddDeviceAsync()
    {
        AddDongleDeviceDialog dialog = _dialogFactory.GetAddDongleDeviceDialog();
        // The dialog is shown but not awaited yet, so the view model can start while the dialog is
        // already open.
        Task<ContentDialogResult> dialogTask = dialog.ShowAsync().AsTask();

        try
        {
            // If StartAsync throws, the dialog task is never awaited, but the finally block still
            // stops the view model.
            await dialog.ViewModel.StartAsync();
            await dialogTask;
        }
        finally
        {
            // Runs after the dialog closes or after any failure, so the view model is always
            // stopped once started.
            await dialog.ViewModel.StopAsync();
        }
    }

    public async Task<bool> RemovePairAsync(HwVaultDeviceDto device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The display name falls back from DeviceName to Id to DeviceId, in that order.
        string deviceName = device.DeviceName ?? device.Id ?? device.DeviceId;

        ContentDialogResult confirmation = await _dialogFactory.GetPromptDialog(
            string.Format(
                CultureInfo.CurrentUICulture,
                "RangingDongle_RemovePair_Confirm_Title".Localize(),
                deviceName),
            "RangingDongle_RemovePair_Confirm_Message".Localize(),
            "RangingDongle_RemovePair_Confirm_Button".Localize(),
            "Button_Cancel".Localize()).ShowAsync();

        // Cancel, or any other non-primary close, returns false before any request is sent and
        // shows no toast.
        if (confirmation != ContentDialogResult.Primary)
        {
            return false;
        }

        // Stays false when the request throws, so an exception and a reply of Removed = false end
        // the same way.
        bool removed = false;
        try
        {
            global::SolriRio.Common.PubSubMessages.RangingDongle.RangingDongleRemovePairReply reply = await _pubSubPipeClient.
                ProcessOnServer<
                    global::SolriRio.Common.PubSubMessages.RangingDongle.RangingDongleRemovePairMessage,
                    global::SolriRio.Common.PubSubMessages.RangingDongle.RangingDongleRemovePairReply>(
                    new global::SolriRio.Common.PubSubMessages.RangingDongle.RangingDongleRemovePairMessage()
                    {
                        DeviceId = device.DeviceId
                    },
                    ResponseTimeoutMs);
            removed = reply.Removed;
        }
        catch (Exception ex)
        {
            // The exception is only logged here; the user learns of it through the error toast
            // below.
            _logger.LogWarning(ex, "Remove pair request failed for {HwVault}.", deviceName);
        }

        // One error toast covers both a refused removal and a failed request.
        if (!removed)
        {
            _notifications.Notify(
                "RangingDongle_RemovePair_Failed".Localize(),
                HwVaultToastTitle.From(device.DeviceName),
                NotificationsTypes.Error);
        }

        return removed;
    }

    public async Task<bool> UseArmedVaultAsync()
    {
        try
        {
            RangingDonglePubSubMessages.RangingDongleUseArmedVaultReply reply = await _pubSubPipeClient.
                ProcessOnServer<
                    RangingDonglePubSubMessages.RangingDongleUseArmedVaultMessage,
                    RangingDonglePubSubMessages.RangingDongleUseArmedVaultReply>(
                    new RangingDonglePubSubMessages.RangingDongleUseArmedVaultMessage(),
                    ResponseTimeoutMs);

            // Done is returned as is; a false reply gives no toast or log here.
            return reply.Done;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Use this key request failed.");
            // Unlike RemovePairAsync, a failure here shows no notification; the caller only sees
            // false.
            return false;
        }
    }

    public async Task UseKnownPairedVaultAsync()
    {
        // A failed request is treated as Failed, so the add-device dialog only opens when the
        // service answers AddDevice.
        RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultResult result;
        try
        {
            RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultReply reply = await _pubSubPipeClient.
                ProcessOnServer<
                    RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultMessage,
                    RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultReply>(
                    new RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultMessage(),
                    ResponseTimeoutMs);

            result = reply.Result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Back to my key / Add another key request failed.");
            result = RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultResult.Failed;
        }

        // Every other result, including Failed from a thrown request, ends the flow with no
        // dialog.
        if (result == RangingDonglePubSubMessages.RangingDongleUseKnownPairedVaultResult.AddDevice)
        {
            await AddDeviceAsync();
        }
    }
}
