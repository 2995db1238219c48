/*
 * Wraps a user action so that a HwVaultAuthenticationRequiredException from its first run leads to
 * re-authentication and then exactly one retry. Authentication picks the primary eligible vault
 * through the session accessor and finds its entry in the catalog. It rewrites the entry's
 * AuthState on a copy to choose the prompt, brings the main window forward, and hands the copy to
 * the flow. If the vault or the entry is missing, or the prompt ends NotCompleted, the user gets
 * an error toast. Only an Authenticated result lets the retry go ahead.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolriRio.Common.Enums;
using SolriRio.Common.PubSubMessages.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Contracts.Services;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Helpers;
using SolriRio.Modules.Subroutines.Messages;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace SolriRio.Modules.HwVaultAuthentication
{
    // Runs a user action; when the action meets a vault whose PIN session ended
    // or that requires a PIN change, asks the user to authenticate and then
    // retries the action once.
    internal sealed class HwVaultReauthentication : IHwVaultReauthentication
    {
        private readonly IHwVaultReauthenticationFlow _flow;
        private readonly IHwVaultSessionAccessor _sessionAccessor;
        private readonly IServiceHwVaultsManager _vaults;
        private readonly IPubSubPipeClient _pipeClient;
        private readonly INotificationsService _notifications;
        private readonly ILogger<HwVaultReauthentication> _logger;

        public HwVaultReauthentication(
            IHwVaultReauthenticationFlow flow,
            IHwVaultSessionAccessor sessionAccessor,
            IServiceHwVaultsManager vaults,
            IPubSubPipeClient pipeClient,
            INotificationsService notifications,
            ILogger<HwVaultReauthentication> logger)
        {
            _flow = flow ?? throw new ArgumentNullException(nameof(flow));
            _sessionAccessor = sessionAccessor ?? throw new ArgumentNullException(nameof(sessionAccessor));
            _vaults = vaults ?? throw new ArgumentNullException(nameof(vaults));
            _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
            _notifications = notifications ?? throw new ArgumentNullException(nameof(notifications));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns true when the action succeeds on the first run, or after authentication, a true
        /// result from beforeRetry, and a successful retry. Returns false when authentication fails
        /// or beforeRetry returns false. Other exceptions from the first run propagate. Any
        /// exception from the retry propagates too, including a second authentication-required
        /// exception, because there is no second catch.
        /// </summary>
        public async Task<bool> RunAsync(
            Func<CancellationToken, Task> action,
            CancellationToken cancellationToken,
            Func<CancellationToken, Task<bool>>? beforeRetry = null)
        {
            ArgumentNullException.ThrowIfNull(action);

            bool pinChangeRequired;
            try
            {
                await action(cancellationToken);
                return true;
            }
            catch (HwVaultAuthenticationRequiredException ex)
            {
                // The exception's flag decides whether the prompt asks for a PIN change or for the
                // PIN.
                pinChangeRequired = ex.PinChangeRequired;
                _logger.LogInformation(pinChangeRequired
                    ? "A user action met a key that requires a PIN change; asking for the change."
                    : "A user action met an ended PIN session; asking for the PIN.");
            }

            if (!await AuthenticateAsync(pinChangeRequired, cancellationToken))
                return false;

            // Let the caller refresh what the action needs before the retry.
            if (beforeRetry is not null && !await beforeRetry(cancellationToken))
                return false;

            // A cancelled token is passed on unchanged, so the retry honours the same cancellation
            // as the first run.
            await action(cancellationToken);
            return true;
        }

        /// <summary>
        /// Explicit re-authentication, always treated as a PIN request. A BootLocked vault is still
        /// prompted as Unauthenticated.
        /// </summary>
        public Task<bool> AuthenticateAsync(CancellationToken cancellationToken)
        {
            return AuthenticateAsync(pinChangeRequired: false, cancellationToken);
        }

        private async Task<bool> AuthenticateAsync(bool pinChangeRequired, CancellationToken cancellationToken)
        {
            // If no vault is eligible, the user gets a PIN-required toast with a fixed title and
            // no prompt opens.
            if (!_sessionAccessor.TryGetClientForPrimaryEligibleVault(
                    out var client, out string? vaultId))
            {
                _logger.LogWarning("Re-authentication requested, but no vault is available.");
                NotifyPinRequired("Valvavan Key");
                return false;
            }

            // Matching ignores case, as the notifier's ID set does. A vault the accessor returns
            // but the catalog lacks ends the same way as having no vault.
            var device = _vaults.Devices.FirstOrDefault(d =>
                string.Equals(d.DeviceId, vaultId, StringComparison.OrdinalIgnoreCase));

            if (device is null)
            {
                _logger.LogWarning("Re-authentication requested for {HwVaultId}, but the vault is not in the catalog.", vaultId);
                NotifyPinRequired("Valvavan Key");
                return false;
            }

            // The prompt works on a copy of the vault carrying the state it
            // should show; a temporary block is prompted as a PIN request.
            if (pinChangeRequired)
            {
                // A requested PIN change overrides whatever state the catalog holds, BootLocked
                // included.
                device = device with { AuthState = HwVaultAuthStateDto.PinChangeRequired };
            }
            else if (device.AuthState == HwVaultAuthStateDto.BootLocked)
            {
                device = device with { AuthState = HwVaultAuthStateDto.Unauthenticated };
            }

            // Bring the main window forward so the prompt is visible.
            await MetaPubSubUtils.SafePublish(_pipeClient.MetaPubSub, new ShowActivateMainWindowMessage(), _logger);

            // The flow receives the rewritten copy, and `with` leaves the catalog's own record
            // unchanged. The result is logged against the copy.
            var result = await _flow.ReauthenticateAsync(device, client, cancellationToken);
            _logger.LogInformation("Re-authentication for {HwVault} ended with {Result}.", device.ToVaultId(), result);

            // Only NotCompleted produces a follow-up toast, chosen by the state the prompt was
            // shown with. For example, a PIN-change prompt that ends NotCompleted shows the
            // continue-with-PIN-change message. Other non-Authenticated results return false with
            // no toast.
            if (result == HwVaultAuthenticationResult.NotCompleted)
            {
                if (device.AuthState == HwVaultAuthStateDto.PinChangeRequired)
                {
                    _notifications.Notify(
                        "HwVault_Notification_PinChangeToContinue".Localize(),
                        HwVaultToastTitle.From(device.DeviceName),
                        NotificationsTypes.Error);
                }
                else
                {
                    NotifyPinRequired(HwVaultToastTitle.From(device.DeviceName));
                }
            }

            return result == HwVaultAuthenticationResult.Authenticated;
        }

        private void NotifyPinRequired(string title)
        {
            _notifications.Notify(
                "HwVault_Notification_PinRequired".Localize(),
                title,
                NotificationsTypes.Error);
        }
    }
}
