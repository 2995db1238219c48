/*
 * Reports the vault's serial number and base64-encoded device info to the server, then turns the
 * answer into an outcome. A missing serial number, server address, bearer token or device info
 * stops the report early: it logs a warning and returns NoVerdict. Server rejections with the
 * codes hardwarevault_not_found or hardwarevault_not_assigned return RejectedWith that code in
 * both modes. Any other rejection code is also returned in lock-triggered mode, but in
 * connect-time mode it flags the session and throws. Cancellation is always rethrown, and any
 * remaining failure gives NoVerdict.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Device;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.Modules.HwVault.Exceptions;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors
{
    /// <summary>
    /// Reports the vault's status to the server and reacts to the verdict.
    /// Used for both the connect-time report and the lock-triggered resend.
    /// </summary>
    internal sealed class ReportVaultStatusProcessor : IReportVaultStatusProcessor
    {
        private readonly IWebApiClient _apiClient;
        private readonly IAuthTokenProvider _tokenProvider;
        private readonly IServerAddressProvider _serverAddress;
        private readonly ILogger<ReportVaultStatusProcessor> _logger;

        public ReportVaultStatusProcessor(
            IWebApiClient apiClient,
            IAuthTokenProvider tokenProvider,
            IServerAddressProvider serverAddress,
            ILogger<ReportVaultStatusProcessor> logger)
        {
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            _tokenProvider = tokenProvider ?? throw new ArgumentNullException(nameof(tokenProvider));
            _serverAddress = serverAddress ?? throw new ArgumentNullException(nameof(serverAddress));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<HwVaultStatusReportOutcome> ReportAsync(
            IHwVaultDevice session, HwVaultStatusReportMode mode, CancellationToken ct)
        {
            // Mark the initial report as done up front, regardless of outcome.
            if (mode == HwVaultStatusReportMode.ConnectTime)
            {
                // Because the flag is written before every check, a connect-time report that later
                // returns NoVerdict or throws still leaves it set to "1".
                session.SetUserProperty("HDZ_ConnectTimeStatusReported", "1");
            }

            string serialNumber = session.SerialNumber;
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                _logger.LogWarning("Serial number not available; skipping vault status report.");
                return HwVaultStatusReportOutcome.NoVerdict;
            }

            string serverUrl = _serverAddress.Address;
            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                _logger.LogWarning("Server address not configured; skipping vault status report.");
                return HwVaultStatusReportOutcome.NoVerdict;
            }

            // The token is requested for the same address the report is sent to; a null, empty or
            // whitespace token counts as unavailable.
            string? token = await _tokenProvider.GetToken(serverUrl);
            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("Bearer token unavailable; skipping vault status report.");
                return HwVaultStatusReportOutcome.NoVerdict;
            }

            string deviceInfoBase64;
            try
            {
                var deviceInfo = await session.GetDeviceInfoAsync(ct);
                // The raw device info bytes travel to the server as a base64 string.
                deviceInfoBase64 = Convert.ToBase64String(deviceInfo.Data);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown ahead of the general catch, so a cancelled read is
                // never reported as NoVerdict.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read device info for serial {SerialNumber}; skipping vault status report.", serialNumber);
                return HwVaultStatusReportOutcome.NoVerdict;
            }

            try
            {
                // Success is signalled only by the absence of an exception; a rejection arrives as
                // a ServerActionException carrying the server's error code.
                await _apiClient.ReportVaultStatusAsync(serverUrl, serialNumber, deviceInfoBase64, token, ct);
                _logger.LogInformation("Vault status accepted by the server for serial {SerialNumber}.", serialNumber);
                return HwVaultStatusReportOutcome.Accepted;
            }
            // Server answers about the device itself: log and return the code; never lock.
            catch (ServerActionException ex) when (ex.ErrorCode == "hardwarevault_not_found")
            {
                _logger.LogWarning(
                    "Server does not know the vault with serial {SerialNumber}: code {ErrorCode}, message '{ErrorMessage}'.",
                    serialNumber, ex.ErrorCode, ex.Message);
                return HwVaultStatusReportOutcome.RejectedWith(ex.ErrorCode);
            }
            catch (ServerActionException ex) when (ex.ErrorCode == "hardwarevault_not_assigned")
            {
                _logger.LogWarning(
                    "Server reports the vault with serial {SerialNumber} is not assigned to a user: code {ErrorCode}, message '{ErrorMessage}'.",
                    serialNumber, ex.ErrorCode, ex.Message);
                return HwVaultStatusReportOutcome.RejectedWith(ex.ErrorCode);
            }
            catch (ServerActionException ex)
            {
                // Only codes other than the two filtered above reach this catch. For example, a
                // code "x" in LockTriggered mode returns RejectedWith("x") and leaves the session
                // untouched.
                _logger.LogWarning(ex, "Server rejected the vault status for serial {SerialNumber}: code {ErrorCode}.", serialNumber, ex.ErrorCode);

                if (mode == HwVaultStatusReportMode.LockTriggered)
                {
                    return HwVaultStatusReportOutcome.RejectedWith(ex.ErrorCode);
                }

                // In connect-time mode the session is marked as rejected before the exception is
                // thrown. The exception carries the serial number, the code and the server's
                // message to the caller.
                session.SetUserProperty("HDZ_VaultStatusRejected", "1");
                throw new HwVaultStatusRejectedException(serialNumber, ex.ErrorCode, ex.Message);
            }
            catch (OperationCanceledException)
            {
                // This catch sits after the ServerActionException catches, so cancellation during
                // the API call also propagates instead of becoming NoVerdict.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure (network outage, unexpected error) gives no verdict.
                _logger.LogWarning(ex, "Vault status report did not complete for serial {SerialNumber}.", serialNumber);
                // A network outage is treated like a missing precondition: the caller gets no
                // verdict and nothing is written to the session.
                return HwVaultStatusReportOutcome.NoVerdict;
            }
        }
    }
}
