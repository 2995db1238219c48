/*
 * Runs the device and server steps of a bind in a fixed order, where each step feeds the next: the
 * epoch is needed for the grant, the grant for the bind command, and the bind reply's receipt for
 * the server post. Failures before the prompt is shown return Failed without touching the prompt.
 * Every later exit goes through ReportAsync, which completes the prompt with the outcome. Retries
 * are bounded by the constants below.
 */
using System;
using System.Threading.Tasks;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.HwVault;
using ZALNELIO.SDK.Client.Commands.Model.Device;
using ZALNELIO.SDK.Client.Device;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using ServiceLibrary.Implementation.ServerCommunication;

namespace ServiceLibrary.Implementation.Modules.HwVault.Services;

/// <summary>
/// Server-backed binding ceremony: read the device epoch, request the server-signed grant, deliver it over
/// CMD_BIND_SERVER (which waits for the physical button itself), post the device's receipt to the server, and complete
/// the binding prompt with the outcome. A timed-out bind may be retried once when the user accepts the retry offer; a
/// receipt post is tried up to three times.
/// </summary>
internal sealed class HwVaultBindingCeremony : IHwVaultBindingCeremony
{
    /// <summary>
    /// With three attempts and a 2-second delay, a receipt post waits at most about 4 seconds in
    /// delays, plus the time the three requests take.
    /// </summary>
    private const int ReceiptPostAttempts = 3;
    private static readonly TimeSpan ReceiptRetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// This is how long the user is given to answer the retry offer after an unconfirmed bind.
    /// </summary>
    private static readonly TimeSpan RetryAnswerWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// This counts the first dispatch, so at most one retry is possible.
    /// </summary>
    private const int BindDispatchAttempts = 2;

    private readonly IWebApiClient _webApiClient;
    private readonly IClientUiProxyManager _clientUi;
    private readonly ILogger<HwVaultBindingCeremony> _log;

    public HwVaultBindingCeremony(IWebApiClient webApiClient, IClientUiProxyManager clientUi, ILogger<HwVaultBindingCeremony> log)
    {
        _webApiClient = webApiClient ?? throw new ArgumentNullException(nameof(webApiClient));
        _clientUi = clientUi ?? throw new ArgumentNullException(nameof(clientUi));
        _log = log ?? throw new ArgumentNullException(nameof(log));
    }

    public async Task<HwVaultBindingOutcome> ExecuteAsync(IHwVaultDevice session, string serverUrl, string token, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(session);
        var serial = session.SerialNumber;
        var windowsDeviceId = session.WindowsDeviceId;
        // Without a serial, neither the grant request nor the receipt post could name the device.
        if (string.IsNullOrWhiteSpace(serial))
        {
            _log.LogWarning("Binding: session has no serial number; cannot bind");
            return HwVaultBindingOutcome.Failed;
        }

        uint deviceEpoch;
        try
        {
            // The epoch is read fresh from the device and is sent with the grant request. Any
            // exception here, cancellation included, ends as Failed.
            uint? epochReading = (await session.GetDeviceInfoAsync(ct)).DeviceEpoch;
            if (!epochReading.HasValue)
            {
                _log.LogWarning("Binding: device epoch unavailable for {Serial}; cannot bind", serial);
                return HwVaultBindingOutcome.Failed;
            }
            deviceEpoch = epochReading.Value;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Binding: failed to re-read device info for {Serial}", serial);
            return HwVaultBindingOutcome.Failed;
        }

        byte[] grant;
        try
        {
            // The server returns the grant as Base64. Malformed text throws FormatException, and
            // that is handled like a failed request.
            grant = Convert.FromBase64String(await _webApiClient.RequestBindGrantAsync(serverUrl, serial, deviceEpoch, token, ct));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Binding: grant request failed for {Serial}", serial);
            return HwVaultBindingOutcome.Failed;
        }

        // The prompt is shown only after the grant is in hand, so earlier failures never open a
        // prompt that would need completing.
        await _clientUi.ShowBindingPromptAsync(windowsDeviceId);

        BindServerReply reply;
        // The loop has no upper bound of its own; it ends by breaking on a Bound reply or by
        // returning through the check below.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                _log.LogInformation("Binding: sending CMD_BIND_SERVER for {Serial} (attempt {Attempt}/{Max}); awaiting button press", serial, attempt, BindDispatchAttempts);
                reply = await session.BindServerAsync(grant, ct);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Binding: BindServer threw for {Serial}", serial);
                return await ReportAsync(windowsDeviceId, HwVaultBindingOutcome.Failed);
            }

            // A Bound reply without a receipt counts as Failed, because the server cannot be
            // told of the bind without it.
            if (reply.Outcome == BindServerOutcome.Bound && reply.Receipt != null)
            {
                break;
            }

            // Only NotConfirmed keeps its own outcome; every other non-bound reply, including
            // Bound without a receipt, is reported as Failed.
            var outcome = reply.Outcome == BindServerOutcome.NotConfirmed ? HwVaultBindingOutcome.NotConfirmed : HwVaultBindingOutcome.Failed;
            _log.LogInformation("Binding: device did not bind for {Serial} on attempt {Attempt} (outcome {Outcome}, status 0x{Status:X2})", serial, attempt, reply.Outcome, reply.Status);

            // For example, if attempt 1 is NotConfirmed and the user accepts the offer, attempt 2
            // runs. If attempt 2 is also NotConfirmed, attempt >= 2 reports it without asking
            // again. Failed replies are never offered a retry.
            if (outcome != HwVaultBindingOutcome.NotConfirmed || attempt >= BindDispatchAttempts
                || !await _clientUi.TryOfferBindingRetryAsync(windowsDeviceId, outcome, RetryAnswerWindow, ct))
            {
                return await ReportAsync(windowsDeviceId, outcome);
            }
        }

        var receiptB64 = Convert.ToBase64String(reply.Receipt);
        // Each post sends the same Base64 receipt, and the first accepted post reports Bound.
        for (var post = 1; post <= ReceiptPostAttempts; post++)
        {
            try
            {
                await _webApiClient.SubmitBindReceiptAsync(serverUrl, serial, receiptB64, token, ct);
                _log.LogInformation("Binding: {Serial} bound and receipt accepted", serial);
                return await ReportAsync(windowsDeviceId, HwVaultBindingOutcome.Bound);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                _log.LogWarning("Binding: receipt post canceled for {Serial} on attempt {Attempt}/{Max}", serial, post, ReceiptPostAttempts);
                break;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Binding: receipt post attempt {Attempt}/{Max} failed for {Serial}", post, ReceiptPostAttempts, serial);
            }

            if (post < ReceiptPostAttempts)
            {
                // No delay follows the last attempt, and a cancellation during the delay also
                // stops the retries.
                try { await Task.Delay(ReceiptRetryDelay, ct); }
                catch (OperationCanceledException) { break; }
            }
        }

        // This is reached after three failed posts or after cancellation. The device stays bound,
        // yet the prompt is completed as Failed.
        _log.LogError("Binding: {Serial} is bound on the device but the receipt could not be delivered; server is out of sync", serial);
        return await ReportAsync(windowsDeviceId, HwVaultBindingOutcome.Failed);
    }

    /// <summary>
    /// Completes the binding prompt for the device and returns the same outcome, so callers can
    /// report and return in one step.
    /// </summary>
    private async Task<HwVaultBindingOutcome> ReportAsync(string windowsDeviceId, HwVaultBindingOutcome outcome)
    {
        await _clientUi.CompleteBindingPromptAsync(windowsDeviceId, outcome);
        return outcome;
    }
}
