/*
 * Runs a sync of the primary eligible vault with the server and brackets it with a start and an
 * end state message. Each sync request is capped at three minutes. If the reply says
 * authentication is required, it asks for the PIN once through the reauthentication service and
 * retries once. A null result means there is nothing to report: no vault, the vault went offline,
 * or reauthentication returned false. The shared Unexpected failure stands for timeouts,
 * exceptions, refused requests and replies that carry nothing usable.
 */
using SolriRio.Common.HwVault;
using SolriRio.Common.Utils;
using SolriRio.Core.Modules.HwVault;
using SolriRio.Modules.HwVaultAuthentication;
using SolriRio.PubSubMessages;
using Meta.Lib.Modules.PubSubPipe;
using Microsoft.Extensions.Logging;

namespace SolriRio.Modules.HwVaultServerSync
{
    /// <summary>
    /// Runs a server sync against the primary vault, prompting for its PIN when the service has none, and tells the
    /// rest of the client when the flow starts and ends.
    /// </summary>
    internal sealed class HwVaultServerSyncFlow : IHwVaultServerSyncFlow
    {
        /// <summary>
        /// Applies to each RunAsync call separately, so a sync that prompts for the PIN can take up
        /// to two limits plus the time the prompt takes.
        /// </summary>
        internal static readonly TimeSpan SyncLimit = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Evaluated on each access. This is the single failure shape for every outcome that has no
        /// server-side reason to report.
        /// </summary>
        private static HwVaultIpcServerSyncResultDto Unexpected =>
            HwVaultIpcServerSyncResultDto.Failed(Common.Enums.ServerFailure.Unexpected);

        private readonly IHwVaultSessionAccessor _sessions;
        private readonly IPubSubPipeClient _pipeClient;
        private readonly IHwVaultReauthentication _reauthentication;
        private readonly TimeProvider _timeProvider;
        private readonly ILogger<HwVaultServerSyncFlow> _logger;

        public HwVaultServerSyncFlow(
            IHwVaultSessionAccessor sessions,
            IPubSubPipeClient pipeClient,
            IHwVaultReauthentication reauthentication,
            TimeProvider timeProvider,
            ILogger<HwVaultServerSyncFlow> logger)
        {
            _sessions = sessions ?? throw new ArgumentNullException(nameof(sessions));
            _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
            _reauthentication = reauthentication ?? throw new ArgumentNullException(nameof(reauthentication));
            _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <inheritdoc />
        public async Task<HwVaultIpcServerSyncResultDto?> SyncPrimaryVaultAsync(CancellationToken cancellationToken = default)
        {
            // Returning here comes before any state message, so listeners see no start and end
            // pair when no vault is connected.
            if (!_sessions.TryGetClientForPrimaryEligibleVault(out var client, out var hwVaultId))
            {
                _logger.LogInformation("HwVault server sync: no connected primary vault; nothing to sync.");
                return null;
            }

            // The start notice is published before the try, so the finally publishes the end
            // notice on every later exit path, including exceptions and cancellation.
            await MetaPubSubUtils.SafePublish(_pipeClient.MetaPubSub,
                new HwVaultServerSyncStateChangedMessage(hwVaultId, true), _logger);
            try
            {
                var result = await RunAsync(client, hwVaultId, cancellationToken);
                // A null result (vault offline) or a reply without AuthenticationRequired goes
                // back unchanged, and only AuthenticationRequired leads to a PIN prompt.
                if (result is null || !result.AuthenticationRequired)
                    return result;

                _logger.LogInformation(
                    "HwVault server sync: {HwVault} needs its PIN; asking before syncing again.", hwVaultId);

                // A false result ends the flow with null, the same answer as having nothing to
                // sync.
                if (!await _reauthentication.AuthenticateAsync(cancellationToken))
                    return null;

                // The second attempt is final: if it again asks for authentication, that reply is
                // returned without another prompt.
                return await RunAsync(client, hwVaultId, cancellationToken);
            }
            finally
            {
                await MetaPubSubUtils.SafePublish(_pipeClient.MetaPubSub,
                    new HwVaultServerSyncStateChangedMessage(hwVaultId, false), _logger);
            }
        }

        private async Task<HwVaultIpcServerSyncResultDto?> RunAsync(
            IHwVaultSessionClient client,
            string hwVaultId,
            CancellationToken cancellationToken)
        {
            // Built on the injected TimeProvider, so the limit follows that clock rather than the
            // system timer directly.
            using var sync = new CancellationTokenSource(SyncLimit, _timeProvider);
            // The linked token is cancelled by either the caller's token or the three-minute
            // limit.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sync.Token);

            HwVaultIpcRpcResult<HwVaultIpcServerSyncResultDto> result;
            try
            {
                _logger.LogInformation("HwVault server sync: requesting a sync for {HwVault}.", hwVaultId);
                result = await client.SyncWithServerAsync(linked.Token);
            }
            catch (OperationCanceledException) when (sync.IsCancellationRequested)
            {
                // Only reached when the timeout source fired, so the log can blame the missing
                // reply and not the caller.
                _logger.LogWarning("HwVault server sync: no reply for {HwVault} within {Limit}; giving up.",
                    hwVaultId, SyncLimit);
                return Unexpected;
            }
            catch (Exception ex)
            {
                // Also catches an OperationCanceledException from the caller's token, so caller
                // cancellation returns Unexpected instead of propagating.
                _logger.LogWarning(ex, "HwVault server sync: request failed for {HwVault}.", hwVaultId);
                return Unexpected;
            }

            if (!result.IsSuccess)
            {
                // HwVaultOffline is read as the vault going away mid-sync and is reported as
                // null rather than a failure.
                if (result.Failure is { Code: HwVaultIpcErrorCode.HwVaultOffline })
                {
                    _logger.LogInformation(
                        "HwVault server sync: {HwVault} went offline during the sync.", hwVaultId);
                    return null;
                }

                // Covers every other failure code, and also a failed result with no Failure at
                // all, which logs a null code.
                _logger.LogWarning(
                    "HwVault server sync: service refused the sync for {HwVault} with {Code}.",
                    hwVaultId, result.Failure?.Code);
                return Unexpected;
            }

            _logger.LogInformation(
                "HwVault server sync: {HwVault} ended with outcome {Outcome}, failure {Failure}, authenticationRequired={AuthenticationRequired}, pinChangeRequired={PinChangeRequired}, rejected {RejectedTasks}.",
                hwVaultId, result.Value?.Outcome, result.Value?.Failure,
                result.Value?.AuthenticationRequired, result.Value?.PinChangeRequired, result.Value?.RejectedTasks);

            // A reply needs at least one meaningful field to pass through. For example, a reply
            // whose Outcome and Failure are null and whose two flags are false, or a null Value,
            // becomes Unexpected, while a reply with only PinChangeRequired true is returned as
            // is.
            return result.Value is
                { Outcome: not null }
                or { Failure: not null }
                or { AuthenticationRequired: true }
                or { PinChangeRequired: true }
                    ? result.Value
                    : Unexpected;
        }
    }
}
