/*
 * Shows a localized waiting notification in the client UI and waits up to 15 seconds for the vault
 * device to finish initializing. It then sends an empty notification to remove the message,
 * whether the wait succeeded or not.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.ClientUi;
using SolriRio.Common.Localize;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors
{
    /// <summary>
    /// Awaits ZALNELIO device initialization, then always clears the client's
    /// "Initializing…" indicator.
    /// </summary>
    internal sealed class HwVaultDeviceInitializationProcessor : IHwVaultDeviceInitializationProcessor
    {
        private readonly IClientUiProxyManager _clientUi;
        private readonly ILogger<HwVaultDeviceInitializationProcessor> _logger;

        public HwVaultDeviceInitializationProcessor(
            IClientUiProxyManager clientUi,
            ILogger<HwVaultDeviceInitializationProcessor> logger)
        {
            _clientUi = clientUi ?? throw new System.ArgumentNullException(nameof(clientUi));
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        public async Task WaitInitializationAsync(
            HwVaultConnectionId connectionId, ZALNELIO.SDK.Client.Device.IHwVaultDevice session, CancellationToken cancellationToken)
        {
            // Checked before any notification is sent, so an already-cancelled call shows nothing
            // and leaves nothing to clear.
            cancellationToken.ThrowIfCancellationRequested();

            const int timeoutMs = 15_000;

            _logger.LogInformation("ZALNELIO device init: waiting for readiness for {HwVault}, timeout {TimeoutMs} ms.",
                session.Id, timeoutMs);

            string text = TranslationSource.Instance["HwVault.Initialization.WaitingMessage"];
            // Both UI sends pass default rather than cancellationToken, so the caller's
            // cancellation does not cut them short. This matters most for the clearing send in
            // finally. This send sits outside the try, so if it throws, no clearing send follows.
            await _clientUi.SendNotificationAsync(text, 2, default);
            try
            {
                // The timeout is passed to the device wait itself. Any exception from this wait
                // reaches the caller only after the finally block has sent the clearing
                // notification.
                await session.WaitInitializationAsync(cancellationToken, timeoutMs);

                _logger.LogInformation("ZALNELIO device init: WaitInitializationAsync finished for {HwVault}.", session.Id);
            }
            finally
            {
                // Clear on every exit (ready, timeout, disconnect, cancellation).
                await _clientUi.SendNotificationAsync(string.Empty, 2, default);
            }
        }
    }
}
