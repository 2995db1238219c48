/*
 * Looks up the owner of a connected vault on the server by serial number and copies the owner's
 * name and email onto the device as user properties. Three preconditions are checked in turn: a
 * serial number, a configured server address and a bearer token for that address. If any is
 * missing, a warning is logged and null is returned without a request. Server errors are sorted by
 * error code into not-found-on-server or owner-not-found exceptions. Other failures not caused by
 * cancellation are logged and yield null. Callers therefore see an overview, null, or an
 * exception.
 */
using System.Threading;
using System.Threading.Tasks;
using ZALNELIO.SDK.Client.Device;
using Microsoft.Extensions.Logging;
using ServiceLibrary.Implementation.Modules.HwVault.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication;
using ServiceLibrary.Implementation.ServerCommunication.Authentication;
using ServiceLibrary.Implementation.ServerCommunication.Exceptions;
using ServiceLibrary.Implementation.ServerCommunication.Models;

namespace ServiceLibrary.Implementation.Modules.HwVault.ConnectionWorkflow.Processors
{
    /// <summary>
    /// HTTP owner-info fetch. An assigned vault stamps the user email/name into device
    /// properties; unassigned throws <see cref="VaultOwnerNotFoundException"/>.
    /// Other failures are logged and yield no result.
    /// </summary>
    internal sealed class FetchVaultInfoProcessor : IFetchVaultInfoProcessor
    {
        private readonly IWebApiClient _apiClient;
        private readonly IAuthTokenProvider _tokenProvider;
        private readonly IServerAddressProvider _serverAddress;
        private readonly ILogger<FetchVaultInfoProcessor> _logger;

        public FetchVaultInfoProcessor(
            IWebApiClient apiClient,
            IAuthTokenProvider tokenProvider,
            IServerAddressProvider serverAddress,
            ILogger<FetchVaultInfoProcessor> logger)
        {
            _apiClient = apiClient ?? throw new System.ArgumentNullException(nameof(apiClient));
            _tokenProvider = tokenProvider ?? throw new System.ArgumentNullException(nameof(tokenProvider));
            _serverAddress = serverAddress ?? throw new System.ArgumentNullException(nameof(serverAddress));
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        public async Task<HardwareVaultOverview?> FetchVaultOverwiewAsync(IHwVaultDevice session, CancellationToken ct)
        {
            string? serialNumber = session.SerialNumber;

            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                _logger.LogWarning("Serial number not available; skipping owner info fetch.");
                return null;
            }

            string? serverUrl = _serverAddress.Address;

            if (string.IsNullOrWhiteSpace(serverUrl))
            {
                _logger.LogWarning("Server address not configured; skipping owner info fetch.");
                return null;
            }

            // The token is requested for the same server URL that the request will go to.
            string? token = await _tokenProvider.GetToken(serverUrl);

            if (string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("Bearer token unavailable; skipping owner info fetch.");
                return null;
            }

            try
            {
                var overview = await _apiClient.GetVaultOverviewAsync(serverUrl, serialNumber, token, ct);

                // A null overview returns null without writing any device property.
                if (overview == null)
                    return null;

                if (!overview.IsUserAssigned)
                    throw new VaultOwnerNotFoundException(serialNumber);

                // Each property is written only when its value is non-blank. A blank name or email
                // causes no SetUserProperty call for that key.
                if (!string.IsNullOrWhiteSpace(overview.UserName))
                    session.SetUserProperty("HDZ_OwnerName", overview.UserName);

                if (!string.IsNullOrWhiteSpace(overview.UserEmail))
                    session.SetUserProperty("HDZ_OwnerEmail", overview.UserEmail);

                _logger.LogInformation(
                    "Fetched owner info for serial {SerialNumber}: Name='{OwnerName}', Email='{OwnerEmail}'",
                    serialNumber, overview.UserName, overview.UserEmail);

                return overview;
            }
            catch (VaultOwnerNotFoundException)
            {
                // The unassigned verdict thrown inside the try is rethrown here first, so the
                // catch-all at the end, which returns null, cannot swallow it.
                throw;
            }
            // Category before the generic swallow below: "the server doesn't know this
            // vault" is a verdict, not a transient hiccup.
            catch (ServerActionException ex) when (ex.ErrorCode == "hardwarevault_not_found")
            {
                // hardwarevault_not_found is turned into its own exception type, distinct from the
                // owner-not-found cases that follow.
                _logger.LogWarning("Server does not know the vault with serial {SerialNumber} while retrieving owner info: code {ErrorCode}.", serialNumber, ex.ErrorCode);
                throw new VaultNotFoundOnServerException(serialNumber);
            }
            catch (ServerActionException ex) when (ex.ErrorCode == "hardwarevault_not_assigned")
            {
                _logger.LogWarning("Server reports the vault with serial {SerialNumber} is not assigned to a user: code {ErrorCode}.", serialNumber, ex.ErrorCode);
                // A not-assigned code from the server ends the same way as an overview with
                // IsUserAssigned false.
                throw new VaultOwnerNotFoundException(serialNumber);
            }
            catch (ServerActionException actionEx)
            {
                // Any other server error: treat the vault as having no usable owner.
                _logger.LogWarning(actionEx, "Server action failed while retrieving owner info for serial {SerialNumber}", serialNumber);
                throw new VaultOwnerNotFoundException(serialNumber);
            }
            catch (System.Exception ex) when (!ct.IsCancellationRequested)
            {
                // Reached only while cancellation has not been requested. Once ct is cancelled,
                // the filter is false and the exception propagates instead of becoming null.
                _logger.LogWarning(ex, "Failed to retrieve owner info for serial {SerialNumber}; continuing.", serialNumber);
                return null;
            }
        }
    }
}
